/*
 * Holds the Graphics that ButtonExtra and ToggleExtra tint instead of their children.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class GraphicsGroup : MonoBehaviour
{
    public List<Graphic> graphicsGroup = new();
}
