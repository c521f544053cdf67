using System.Collections.Generic;
using Theme;
using UnityEngine;

public class ThemeManager : MonoBehaviour
{
    /// <summary>
    /// One colour per ImageColors value, in the enum's order; set in the scene.
    /// </summary>
    [SerializeField]
    private List<Color> imageColors = new();

    public Color GetImageThemedColor(ImageColors imageColor)
    {
        return imageColors[(int)imageColor];
    }
}
