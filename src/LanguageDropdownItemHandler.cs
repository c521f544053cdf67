/*
 * Hides the divider bar on the last item of an opened language dropdown list.
 */
using System.Collections;
using TMPro;
using UnityEngine;

public class LanguageDropdownItemHandler : MonoBehaviour
{
    [SerializeField]
    private GameObject bottomBar;

    [SerializeField]
    private TMP_Text label;

    [SerializeField]
    private TMP_Dropdown dropdown;

    [SerializeField]
    private RectTransform dropdownContent;

    /// <summary>
    /// Polls once per frame until the dropdown reports expanded, then compares this item with the
    /// list content's last child.
    /// </summary>
    IEnumerator Start()
    {
        while(dropdown.IsExpanded == false)
        {
            yield return null;
        }

        if (dropdownContent != null)
            if (dropdownContent.GetChild(dropdownContent.childCount - 1) == transform)
                bottomBar.SetActive(false);
    }
}
