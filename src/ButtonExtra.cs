/*
 * A Button whose state colors are cross-faded onto a chosen set of Graphics: the GraphicsGroup
 * list when one is attached and has entries, otherwise every active child Graphic not tagged
 * NoColorChange.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ButtonExtra : Button
{
    public List<Graphic> _graphicsGroup;

    protected override void Start()
    {
        GraphicsGroup groupTarget = GetComponent<GraphicsGroup>();

        if (groupTarget != null)
        {
            _graphicsGroup = groupTarget.graphicsGroup;
        }
    }
    /// <summary>
    /// Replaces the base transition entirely, so only the ColorBlock colors apply, whatever
    /// transition mode is set; instant changes use a zero fade, others colors.fadeDuration,
    /// ignoring time scale and including alpha.
    /// </summary>
    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        var color = state switch
        {
            SelectionState.Disabled => colors.disabledColor,
            SelectionState.Highlighted => colors.highlightedColor,
            SelectionState.Normal => colors.normalColor,
            SelectionState.Selected => colors.selectedColor,
            SelectionState.Pressed => colors.pressedColor,
            _ => Color.white
        };

        var useOnlyGroup = false; 
        if (_graphicsGroup != null)
        {
            if (_graphicsGroup.Count > 0)
            {
                useOnlyGroup = true;
            }
        }
        
        if (useOnlyGroup)
        {
            foreach(Graphic comp in _graphicsGroup)
            {
                comp.CrossFadeColor(color, instant ? 0f : colors.fadeDuration, true, true);
            }
        }
        else
        {
            // GetComponentsInChildren also returns Graphics on this object itself.
            foreach (var childComp in GetComponentsInChildren<Graphic>())
            {
                if (!childComp.gameObject.CompareTag("NoColorChange"))
                {
                    childComp.CrossFadeColor(color, instant ? 0f : colors.fadeDuration, true, true);
                }
            }
        }
    }
}
