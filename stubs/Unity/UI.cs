// Stand-in for Unity's UI (UnityEngine.UI, EventSystems, Events, Animator) and TextMeshPro
// (TMPro): the members the launcher's scripts call, with state transitions, selection and the
// dropdown's expansion. Each component says what it shows on the text screen. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T arg);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<UnityAction<T>> calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T arg) { foreach (var c in calls.ToList()) c(arg); }
    }
}

namespace UnityEngine
{
    public class Animator : MonoBehaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        internal override string Describe() => bools.Count == 0 ? null : "anim " + string.Join(",", bools.Select(b => b.Key + "=" + b.Value));
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public Vector2 delta;
        public bool dragging;
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }

        protected void OnEnable() => current = this;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            if (old) old.GetComponent<Selectable>()?.OnDeselect();
            if (selected) selected.GetComponent<Selectable>()?.OnSelect();
        }

        internal override string Describe() => "selected: " + (currentSelectedGameObject ? currentSelectedGameObject.name : "none");
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] internal Color? crossFadeColor;

        public virtual Color color { get => m_Color; set => m_Color = value; }

        /// <summary>
        /// Stores the target at once as the tint shown on the text screen and ignores duration,
        /// ignoreTimeScale and useAlpha, whereas Unity fades the canvas renderer's colour over the
        /// duration and leaves color unchanged.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => crossFadeColor = targetColor;

        internal string Colors => "color " + m_Color + (crossFadeColor.HasValue ? " tint " + crossFadeColor : "");
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
        internal override string Describe() => "image " + (sprite ? sprite.name + " " : "") + Colors;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        /// <summary>
        /// Left at the struct default in this stub, whereas Unity starts every Selectable with
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        [SerializeField] private ColorBlock m_Colors;
        [SerializeField] private bool m_Interactable = true;
        public Graphic targetGraphic;
        bool pressed;

        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        public bool IsInteractable() => m_Interactable;

        /// <summary>
        /// Never yields Highlighted, because this stub has no pointer hover; Unity enters
        /// Highlighted while the pointer is over the control.
        /// </summary>
        SelectionState State =>
            !IsInteractable() ? SelectionState.Disabled
            : pressed ? SelectionState.Pressed
            : EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject ? SelectionState.Selected
            : SelectionState.Normal;

        protected virtual void OnEnable() => DoStateTransition(State, true);
        protected virtual void Start() { }

        internal void OnSetProperty()
        {
            if (isActiveAndEnabled) DoStateTransition(State, false);
        }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            var c = state switch
            {
                SelectionState.Disabled => colors.disabledColor,
                SelectionState.Pressed => colors.pressedColor,
                SelectionState.Selected => colors.selectedColor,
                SelectionState.Highlighted => colors.highlightedColor,
                _ => colors.normalColor
            };
            // Always a colour tint with colorMultiplier ignored, whereas Unity multiplies the tint
            // by colorMultiplier and also offers sprite swap and animation transitions.
            if (targetGraphic) targetGraphic.CrossFadeColor(c, instant ? 0 : colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        internal virtual void OnSelect() => OnSetProperty();
        internal virtual void OnDeselect() => OnSetProperty();

        /// <summary>A click: pressed, selected, then released.</summary>
        internal void Press()
        {
            pressed = true;
            OnSetProperty();
            Select();
            pressed = false;
            OnClick();
            OnSetProperty();
        }

        internal virtual void OnClick() { }
        internal override string Describe() => (IsInteractable() ? "" : "disabled ") + GetType().Name;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        internal override void OnClick() => onClick.Invoke();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        internal override void OnClick() => isOn = !isOn;
        internal override string Describe() => base.Describe() + (isOn ? " on" : " off");
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_Value;
        public float minValue = 0, maxValue = 1;

        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (m_Value == v) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }

        internal override string Describe() => "slider " + m_Value.ToString("0.00");
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public Vector2 cellSize;
        public Vector2 spacing;
        public int constraintCount;
        internal override string Describe() => $"grid cells {cellSize} spacing {spacing} columns {constraintCount}";
    }
}

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : Graphic
    {
        [SerializeField] private string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        internal override string Describe() => "'" + text.Replace("\n", "\\n") + "' " + Colors;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        [SerializeField] private ContentType m_ContentType;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();

        public bool isFocused { get; private set; }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                ForceLabelUpdate();
                onValueChanged.Invoke(m_Text);
            }
        }

        public void ForceLabelUpdate()
        {
            if (textComponent) textComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (placeholder) placeholder.enabled = m_Text.Length == 0;
        }

        internal override void OnSelect()
        {
            isFocused = true;
            base.OnSelect();
            onSelect.Invoke(m_Text);
        }

        internal override void OnDeselect()
        {
            isFocused = false;
            base.OnDeselect();
            onDeselect.Invoke(m_Text);
        }

        internal override string Describe() => base.Describe() + (isFocused ? " focused" : "");
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        public RectTransform template;
        public TMP_Text captionText;
        public List<OptionData> options = new List<OptionData>();
        public DropdownEvent onValueChanged = new DropdownEvent();
        [SerializeField] private int m_Value;
        GameObject list;

        public bool IsExpanded => list;

        public int value
        {
            get => m_Value;
            set
            {
                value = Math.Max(0, Math.Min(value, options.Count - 1));
                if (m_Value == value) return;
                m_Value = value;
                RefreshShownValue();
                onValueChanged.Invoke(value);
            }
        }

        public void RefreshShownValue()
        {
            if (captionText && options.Count > 0) captionText.text = options[m_Value].text;
        }

        protected override void Start() => RefreshShownValue();

        internal override void OnClick() { if (IsExpanded) Hide(); else Show(); }

        /// <summary>Clones the template as the list, then one item per option from the template's item.</summary>
        public void Show()
        {
            // Clones a new list on every call, unlike Unity, whose Show returns at once when the
            // dropdown is already shown or not interactable; in this stub only OnClick checks
            // IsExpanded.
            list = Instantiate(template.gameObject, transform);
            list.name = "Dropdown List";
            list.SetActive(true);
            var item = list.GetComponentInChildren<Toggle>(true);
            var content = item.transform.parent;
            item.gameObject.SetActive(false);
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var clone = Instantiate(item.gameObject, content);
                clone.name = $"Item {i}: {options[i].text}";
                clone.GetComponentInChildren<TMP_Text>(true).text = options[i].text;
                var toggle = clone.GetComponent<Toggle>();
                toggle.isOn = i == m_Value;
                toggle.onValueChanged.AddListener(_ => { value = index; Hide(); });
                clone.SetActive(true);
            }
        }

        /// <summary>
        /// Destroys the list at once, whereas Unity fades it out and destroys it after a short
        /// delay.
        /// </summary>
        public void Hide()
        {
            if (list) Destroy(list);
            list = null;
        }

        internal override string Describe() => base.Describe() + (IsExpanded ? " expanded" : "");
    }
}
