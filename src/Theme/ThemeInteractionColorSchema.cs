/*
 * Asset holding four state colors for an interactive control, which it turns into a Unity UI
 * ColorBlock.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Theme
{
    [CreateAssetMenu(fileName = "ButtonColorSchema", menuName = "PelnoRel/Theme/ButtonColorSchema", order = 2)]
    public class ThemeInteractionColorSchema : ScriptableObject
    {
        public Color hover;
        public Color normal;
        public Color click;
        public Color disabled;

        public ColorBlock GetColorBlock()
        {
            // Selected reuses the hover color, and a multiplier of 1 applies the colors unscaled.
            return new ColorBlock
            {
                normalColor = normal,
                highlightedColor = hover,
                pressedColor = click,
                selectedColor = hover,
                disabledColor = disabled,
                colorMultiplier = 1f
            };
        }
    }
}
