/*
 * Adds a floating-placeholder animation and a colored contour to a TMP_InputField: selecting the
 * field raises the placeholder, deselecting lowers it only when the text is blank, and
 * SetErrorContour, SetOkColor and ResetContour switch the contour between themed error, detail and
 * icon colors or hide it. SetField must run before the other methods, which is why OnEnable calls
 * it first.
 */
using TMPro;
using Theme;
using UnityEngine;
using UnityEngine.UI;

public class InputFieldExtra : MonoBehaviour
{
    [SerializeField]
    private bool useAnim = true;
    
    [SerializeField]
    private bool resetContourWhileTyping = true;
    
    [SerializeField]
    private Image contour;

    [SerializeField]
    private bool alwaysUseContour;
    
    private TMP_InputField field;
    private Animator anim;

    private void SetPlaceholderUp()
    {
        if (useAnim)
        {
            anim.SetBool("select", true); 
        }
    }
    private void SetPlaceholderDown()
    {
        if (useAnim)
        {
            if (string.IsNullOrWhiteSpace(field.text))
            {
                anim.SetBool("select", false);
            } 
        }
    }

    private void OnEnable()
    {
        SetField();

        ResetContour();
    }

    public void SetField()
    {
        if (useAnim)
        {
            if (anim == null)
            {
                anim = GetComponent<Animator>();
            }
        }
        
        // The null check makes the listeners register once, even though OnEnable calls SetField on
        // every enable.
        if (field == null)
        {
            field = GetComponent<TMP_InputField>();  
            field.onSelect.AddListener((c) => { SetPlaceholderUp(); });
            field.onDeselect.AddListener((c) => { SetPlaceholderDown(); });
            
            if (resetContourWhileTyping)
            {
                field.onValueChanged.AddListener((c) => { ResetContour(); });
            }
        }
    }
    public void SetErrorContour()
    {
        SetContourColor(UIManager.instance.theme.GetImageThemedColor(ImageColors.error));

        // Lowers the placeholder on error only when the field is empty; typed text keeps it
        // raised.
        SetPlaceholderDown();
    }
    public void TogglePasswordView(bool state)
    {
        if(state)
        {
            field.contentType = TMP_InputField.ContentType.Standard;
        }
        else
        {
            field.contentType = TMP_InputField.ContentType.Password;
        }

        // Refreshes the shown text so the switch between masked and plain characters appears at
        // once.
        field.ForceLabelUpdate();
    }

    private void SetContourColor(Color color)
    {
        if (contour != null)
        {
            contour.enabled = true;
            contour.color = color;
        }
    }

    public void ResetContour()
    {
        if (contour != null)
        {
            // With alwaysUseContour the contour stays visible and returns to the themed icon color
            // instead of being hidden.
            if (!alwaysUseContour)
            {
                contour.enabled = false;
            }
            else
            {
                contour.color = UIManager.instance.theme.GetImageThemedColor(ImageColors.icon);
            }
        } 
    }
    
    public void SetOkColor()
    {
        SetContourColor(UIManager.instance.theme.GetImageThemedColor(ImageColors.detail));
    }
}
