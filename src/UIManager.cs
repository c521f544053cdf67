/*
 * Central screen controller: it registers and selects localization locales, switches between the
 * external and internal views and the panels inside each by activating exactly one GameObject per
 * array, and shows the loading overlay while APIManager reports work. The chosen language index is
 * saved to PlayerPrefs and restored in Start, which also opens the Login and Main panels. Other UI
 * scripts reach it through the static instance and its theme.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
[SuppressMessage("ReSharper", "InconsistentNaming")]
public class UIManager : MonoBehaviour
{
    public static UIManager instance;

    /// <summary>
    /// Indexes into views, externalContent and internalContent, in the scene's order.
    /// </summary>
    public static class ViewType { public const int External = 0, Internal = 1; }
    public static class ExternalLauncherContent { public const int Login = 0, Nickname = 1; }
    public static class InternalLauncherContent { public const int Main = 0, AppPage = 1; }

    public ThemeManager theme;

    [SerializeField]
    private TMP_Text versionLabel;

    [SerializeField]
    private TMP_Dropdown[] languageDropdowns;

    [SerializeField]
    private GameObject loadingView;

    [SerializeField]
    private GameObject[] views;
    
    [SerializeField]
    private GameObject[] externalContent;

    [SerializeField]
    private GameObject[] internalContent;
    private int currentViewIndex;
    private int currentExternalIndex;
    private int currentInternalIndex;

    [SerializeField]
    private ExternalLauncherBehaviour externalLauncher;

    [SerializeField]
    private InternalLauncherBehaviour internalLauncher;

    [SerializeField]
    private GameObject titleBarButtons;

    /// <summary>
    /// Order matters: locales[0] is the startup locale, and positions here match the language
    /// dropdown values and the saved PlayerPrefs int.
    /// </summary>
    [SerializeField]
    List<Locale> locales;
    
    [SerializeField]
    private bool allowDebug;


    void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
        }
        else
        {
            instance = this;
        }
        
        // Adds each listed locale the localization system doesn't already know, so selecting it
        // below works; SessionManager.instance must already be assigned when this Awake runs.
        foreach (var locale in locales)
        {
            if (!LocalizationSettings.AvailableLocales.Locales.Contains(locale))
            {
                LocalizationSettings.AvailableLocales.AddLocale(locale);
            }
        } 
        
        LocalizationSettings.SelectedLocale = locales[0];
        SessionManager.instance.SetCurrentLanguage(LocalizationSettings.SelectedLocale.Identifier.Code);
    }

    private void Start()
    {
        // Test takes precedence over Dev when both flags are set.
        if (APIManager.instance.IsTest)
        {
            versionLabel.text = "Test - v" + Application.version; 
        }
        else if (APIManager.instance.IsDev)
        {
            versionLabel.text = "Dev - v" + Application.version; 
        }
        else
        {
            versionLabel.text = "v" + Application.version; 
        } 
        
        // theme stays null until Start runs, so themed color lookups must come later.
        theme = GetComponent<ThemeManager>();
        
        if(PlayerPrefs.HasKey("language"))
        {
            // Goes through ChangeLocale, which also resets fields and saves the index again.
            ChangeLocale(PlayerPrefs.GetInt("language"));
        }
        
        GoToExternalContent(ExternalLauncherContent.Login);
        GoToInternalContent(InternalLauncherContent.Main);
    }

    private void OnEnable()
    {
        loadingView.SetActive(false);
        // OnEnable runs before Start, so every enable returns to the external view with the
        // loading overlay hidden.
        GoToView(ViewType.External);

        APIManager.OnLoading += Loading;
    }

    private void OnDisable()
    {
        APIManager.OnLoading -= Loading;
    }
    
    /// <summary>
    /// An index outside locales throws before anything changes.
    /// </summary>
    public void ChangeLocale(int index)
    {
        LocalizationSettings.SelectedLocale = locales[index];
        SessionManager.instance.SetCurrentLanguage(locales[index].Identifier.Code);

        externalLauncher.ResetExternalLauncherFields();
        ResetTextFields();

        // App list and welcome text are refetched only for a signed-in user, so they show in the
        // new language.
        if (SessionManager.instance.CurrentUserDto != null)
        {
            print("will get apps");
            APIManager.instance.GetAppList();
            internalLauncher.SetWelcomeText();
        }

        PlayerPrefs.SetInt("language", index);
        PlayerPrefs.Save();
        
        print(LocalizationSettings.SelectedLocale.Identifier.Code);
    }

    public static string GetLocalizedString(string key, object[] args = null)
    {
        LocalizedString localizedString = new LocalizedString
        {
            TableReference = "PelnoRelLauncher",
            TableEntryReference = key
        };

        // Arguments are set only for a non-empty array, so keys without placeholders are looked up
        // plainly.
        if (args != null && args.Length > 0)
        {
            localizedString.Arguments = args;
        }

        return localizedString.GetLocalizedString();
    }
    
    private void ResetTextFields()
    {
        // GetComponentsInChildren skips inactive objects, so only fields under the view GoToView
        // left active are reached.
        foreach (GameObject view in views)
        {
            foreach (TMP_InputField field in view.GetComponentsInChildren<TMP_InputField>())
            {
                // Email and password keep their text across a language change; every other field
                // is emptied.
                if (field != externalLauncher.emailField && field != externalLauncher.passwordField)
                {
                    field.text = "";
                }
                
                if (field.GetComponent<InputFieldExtra>() != null)
                {
                    field.GetComponent<InputFieldExtra>().ResetContour();
                }
            }
        }
    }

    public void GoToView(int index)
    {
        currentViewIndex = index;

        // Exactly one entry ends up active; an index outside the array hides them all without
        // throwing.
        for (int v = 0; v < views.Length; v++)
        {
            views[v].SetActive(v == currentViewIndex);
        }
        
        // Clearing the selection stops a control on the hidden panel from staying selected.
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }
    public void GoToExternalContent(int index)
    {
        currentExternalIndex = index;

        for (int v = 0; v < externalContent.Length; v++)
        {
            externalContent[v].SetActive(v == currentExternalIndex);
        }
        
        // Returning to Login also clears the login form through the external launcher.
        if (index == ExternalLauncherContent.Login) externalLauncher.ResetExternalLauncherFields();
        
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }
    public void GoToInternalContent(int index)
    {
        currentInternalIndex = index;

        for (int v = 0; v < internalContent.Length; v++)
        {
            internalContent[v].SetActive(v == currentInternalIndex);
        }
        
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public void Loading(bool state)
    {
        // The title bar buttons are hidden while loading and shown again when it ends.
        loadingView.SetActive(state);

        titleBarButtons.SetActive(!state);
    }
}
