/*
 * Drives a language TMP_Dropdown's error contour and open/closed animation, and forwards value
 * changes to UIManager.ChangeLocale.
 */
using TMPro;
using Theme;
using UnityEngine;
using UnityEngine.UI;

public class DropdownExtra : MonoBehaviour
{
    [SerializeField]
    private Image contour;

    private TMP_Dropdown dropdown;
    private Animator anim;

    private void OnEnable()
    {
        dropdown = GetComponent<TMP_Dropdown>();
        anim = GetComponent<Animator>();
        // Clears runtime listeners so repeated enables don't stack duplicates.
        dropdown.onValueChanged.RemoveAllListeners();

        if (contour != null)
        {
            contour.enabled = false;
            dropdown.onValueChanged.AddListener((c) => { ResetContour(); });
        }
        if (PlayerPrefs.HasKey("language"))
        {
            // Done before ChangeLocale is subscribed, so restoring the saved index updates the
            // display without switching the locale a second time.
            dropdown.value = PlayerPrefs.GetInt("language");
        }
        
        dropdown.onValueChanged.AddListener(UIManager.instance.ChangeLocale);
    }
    public void SetErrorContour()
    {
        SetContourColor(UIManager.instance.theme.GetImageThemedColor(ImageColors.error));
    }

    private void SetContourColor(Color color)
    {
        contour.enabled = true;
        contour.color = color;
    }
    public void ResetContour()
    {
        contour.enabled = false;
    }

    private void Update()
    {
        // Copies the expanded state into the Animator's select flag every frame.
        anim.SetBool("select", dropdown.IsExpanded);
    }
}
