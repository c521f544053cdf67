/*
 * Shows the signed-in user's app catalog and manages installing, updating and launching each app.
 * The catalog arrives as JSON and is split into two grids by appType. Buttons are built one at a
 * time, each waiting for its thumbnail. Selecting an app makes the session raise its set-app
 * event, which fills the detail page and requests the picture. When the picture arrives,
 * SetAppButton inspects the install folder and its version.txt files and rewires the open button
 * to install, update data, or launch. The updatingApp and updatingCC flags carry state between an
 * install request and the events that follow it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class InternalLauncherBehaviour : MonoBehaviour
{
    [SerializeField] private TMP_Text welcomeText;
    [SerializeField] private TMP_Text userRoleText;
    
    [SerializeField] private Transform appListGeral;
    [SerializeField] private Transform appListCC;
    
    [SerializeField] private GameObject appPrefab;
    [SerializeField] private GameObject miniAppPrefab;

    [SerializeField] private GridLayoutGroup appListLayoutGroupGeral;
    [SerializeField] private GridLayoutGroup appListLayoutGroupCC;

    /// <summary>
    /// When true, the compact prefab and the denser grid layout are used.
    /// </summary>
    private bool isMaximized;

    [SerializeField] private GameObject returnFlag;
    [SerializeField] private GameObject currentAppTitleObj;
    [SerializeField] private GameObject currentAppDescriptionObj;
    [SerializeField] private GameObject currentAppBuildVersionObj;

    [SerializeField] private GameObject appDownloadErrorPopup;
    private TMP_Text currentAppTitleField;
    private TMP_Text currentAppDescriptionField;
    private TMP_Text currentAppBuildVersionField;

    /// <summary>
    /// Set through an AppStorage thumbnail event; SetAppButtons waits on it before creating the
    /// next button.
    /// </summary>
    private bool thumbnailSet;
    
    [SerializeField] private Image currentAppPicture;

    [SerializeField] private Toggle profileToggle;
    [SerializeField] private Animator profileMenuAnim;
    [SerializeField] private TMP_Text profileToggleText;
    
    [SerializeField] private Button openAppButton;
    [SerializeField] private Button backButton;
    
    [SerializeField] private Button logoutButton;
    [SerializeField] private GameObject logoutPopup;

    private List<AppDTO> apps = new List<AppDTO>();

    /// <summary>
    /// True while SetAppButtons rebuilds the grids, so a resize waits for the rebuild instead of
    /// starting a second one alongside it.
    /// </summary>
    private bool isSettingAppButtons;
    /// <summary>
    /// Set by CheckAppVersion when a newer build exists. InstallApp, the not-installed branch of
    /// SetAppButton and the up-to-date branch of CheckAppVersion clear it.
    /// </summary>
    private bool updatingApp;
    /// <summary>
    /// When true, the next SetAppButton call requests the data package instead of checking the
    /// install. InstallApp sets it when the app has an installDataUrl, and CheckAppVersion sets it
    /// when both build and data are outdated.
    /// </summary>
    private bool updatingCC;
    
    UserDTO _currentUserDto;
    /// <summary>
    /// Assigned only by SelectApp; every method that reads it assumes an app button was clicked
    /// first.
    /// </summary>
    private AppDTO currentAppDto;

    private void Awake()
    {
        currentAppTitleField = currentAppTitleObj.GetComponent<TMP_Text>();
        currentAppDescriptionField = currentAppDescriptionObj.GetComponent<TMP_Text>();
        currentAppBuildVersionField = currentAppBuildVersionObj.GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
        APIManager.OnGotApps += APIManager_OnGotApps;
        SessionManager.OnSetApp += SessionManager_OnSetApp;
        APIManager.OnPictureDownloaded += APIManager_OnPictureDownloaded;
        APIManager.OnAppDownloadError += APIManagerOnAppDownloadError;
        DeviceFileManager.OnAppInstalled += DeviceFileManager_OnAppInstalled;
        APIManager.OnCCDataDownloaded += APIManager_OnCCDataDownloaded;
        profileToggle.onValueChanged.AddListener(ToggleProfileMenu);
        
        appDownloadErrorPopup.SetActive(false);
        profileMenuAnim.SetBool("show",false);

        // Assumes the session already holds a user; the role and welcome texts read it without a
        // null check.
        _currentUserDto = SessionManager.instance.CurrentUserDto;

        userRoleText.text = UIManager.GetLocalizedString(_currentUserDto.role.ToString());
        SetWelcomeText();

        logoutButton.onClick.AddListener(() =>
        {
            logoutPopup.SetActive(true);
        });
        logoutPopup.SetActive(false);

        // The app list is requested only once a license is present; without one, this method
        // requests nothing.
        if (SessionManager.instance != null && SessionManager.instance.CurrentLicenseDto != null)
        {
            APIManager.instance.GetAppList();
        }
    }

    private void OnDisable()
    {
        APIManager.OnGotApps -= APIManager_OnGotApps;
        SessionManager.OnSetApp -= SessionManager_OnSetApp;
        APIManager.OnPictureDownloaded -= APIManager_OnPictureDownloaded;
        APIManager.OnAppDownloadError -= APIManagerOnAppDownloadError;
        DeviceFileManager.OnAppInstalled -= DeviceFileManager_OnAppInstalled;
        APIManager.OnCCDataDownloaded -= APIManager_OnCCDataDownloaded;
        profileToggle.onValueChanged.RemoveListener(ToggleProfileMenu);
        // RemoveAllListeners is used because the lambda added in OnEnable has no reference to
        // remove it by.
        logoutButton.onClick.RemoveAllListeners();
    }

    public void SetWelcomeText()
    {
        Dictionary<string, string> nameArgument = new Dictionary<string, string>();
        UserDTO userDto = SessionManager.instance.CurrentUserDto;
        // The first and last name joined by a space fill the name placeholder of the localized
        // "welcome" string, passed as a one-element array of named arguments.
        nameArgument.Add("name", userDto.firstName + " " + userDto.lastName);
        Dictionary<string, string>[] arguments = new[] { nameArgument };
        welcomeText.text = UIManager.GetLocalizedString("welcome", arguments);
    }
    
    public void SetAppListSize(bool maximized)
    {
        isMaximized = maximized;

        Vector2 size;
        Vector2 spacing;
        int constraintCount;
        // Maximized mode uses 100x160 cells in 7 columns, versus 200x320 in 4 columns otherwise,
        // so nearly twice as many buttons fit per row.
        if (isMaximized)
        {
            size = new Vector2(100, 160);
            spacing = new Vector2(20,40);
            constraintCount = 7;
        }
        else
        {
            size = new Vector2(200, 320);
            spacing = new Vector2(15, 30);
            constraintCount = 4;
        }
         appListLayoutGroupGeral.cellSize = size;
         appListLayoutGroupGeral.spacing = spacing;
         appListLayoutGroupGeral.constraintCount = constraintCount;

         appListLayoutGroupCC.cellSize = size;
         appListLayoutGroupCC.spacing = spacing;
         appListLayoutGroupCC.constraintCount = constraintCount;

         // Coroutines cannot start on an inactive object, so the rebuild runs only while enabled.
         // Otherwise the new layout takes effect the next time the list is loaded.
         if (isActiveAndEnabled)
         {
             StartCoroutine(WaitForButtonsToBeSet());
         }
         
    }

    /// <summary>
    /// Waits one frame at a time for any running rebuild to finish, then rebuilds from the cached
    /// list so every button uses the prefab that matches the new size.
    /// </summary>
    IEnumerator WaitForButtonsToBeSet()
    {
        while (isSettingAppButtons)
        {
            yield return null;
        }
        if (apps != null && apps.Count > 0)
        {
            StartCoroutine(SetAppButtons(apps));    
        }
    }

    /// <summary>
    /// Starts the installer download and locks the open and back buttons. They are unlocked only by
    /// the install-finished path in CheckAppInstallation or by the download-error handler.
    /// </summary>
    public void InstallApp()
    {
        if (updatingApp)
        {
            print("is updating app == atualizar");
            DeviceFileManager deviceManager = DeviceFileManager.instance;
            string currentAppName = deviceManager.GetCurrentAppExecutableName();
            string currentAppPath;
            if (currentAppDto.appType != 2)
            {
                currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, currentAppName);    
            }
            else
            {
                currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, "ClinicalCase");
                print("is updating app == " + currentAppPath);
            }

            // Clearing the flag here marks the pending update as started.
            updatingApp = false;
        }
        
        openAppButton.interactable = false;
        backButton.interactable = false;

        // With a data package URL, the data download is queued through updatingCC. It runs on the
        // next SetAppButton call, after the installation completes.
        if (!string.IsNullOrWhiteSpace(SessionManager.instance.CurrentAppDto.installDataUrl))
        {
            updatingCC = true;    
        }

        print("will download app");
        APIManager.instance.DownloadAppInstaller();
    }
    /// <summary>
    /// Maps the selected locale code to the language name written into Session.txt; any code other
    /// than the three listed gives "English".
    /// </summary>
    private string GetCurrentLocalization()
    {
        string language = "English";
        string appLanguage = LocalizationSettings.SelectedLocale.Identifier.Code;
        switch (appLanguage)
        {
            case "pt-BR":
                language = "Portuguese_BR";
                break;
            case "es-ES":
                language = "Spanish";
                break;
            case "en-US":
                language = "English";
                break;
            default:
                break;
        }
        return language;
    }
    /// <summary>
    /// appType 2 apps share one ClinicalCase install, so a session file first tells it which
    /// content to open; other types run their own executable.
    /// </summary>
    public void OpenApp()
    {
        DeviceFileManager deviceManager = DeviceFileManager.instance;
        string currentAppName = deviceManager.GetCurrentAppExecutableName();
        string currentAppPath;
        // We need the installer name so we can delete the file later
        string currentInstallerPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, currentAppDto.installer.name + "." + currentAppDto.installer.extension);
        if (currentAppDto.appType == 2)
        {
            currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, "ClinicalCase");
            string txtPath = System.IO.Path.Combine(currentAppPath, "ClinicalCase_Data", "StreamingAssets", "Session.txt");
            currentAppPath = System.IO.Path.Combine(currentAppPath, "ClinicalCase.exe");
            // The first line holds the executable name and the second the language name followed
            // by a space, for example the name, a newline, then "Spanish ".
            System.IO.File.WriteAllText(txtPath, currentAppName + "\n" + GetCurrentLocalization() + " ");
        }
        else
        {
            // An executable name X resolves to AppsFolderPath/X/X.exe.
            currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, currentAppName, currentAppName + ".exe");
        }

        // The installer file is removed when the app is first opened, not when installation
        // finishes.
        if (System.IO.File.Exists(currentInstallerPath))
        {
            System.IO.File.Delete(currentInstallerPath);
        }

        LogApp();
        
        DeviceFileManager.instance.OpenAppByCommandLine(currentAppPath, true);
    }

    private void LogApp()
    {
        AppLogDTO appLogDto = new AppLogDTO()
        {
            id = currentAppDto.id,
            ProductIdentifier = currentAppDto.productIdentifier,
            Name = currentAppDto.name
        };
        APIManager.instance.LogApp(appLogDto);
    }

    /// <summary>
    /// Setting isOn to the value it already holds raises no new onValueChanged, so calling this
    /// from the listener does not loop. Calling it from code keeps the toggle and the menu in sync.
    /// The text colour switches between two theme colours.
    /// </summary>
    public void ToggleProfileMenu(bool state)
    {
        profileMenuAnim.SetBool("show", state);
        profileToggle.isOn = state;
        if (state)
        {
            profileToggleText.color = UIManager.instance.theme.GetImageThemedColor(Theme.ImageColors.formSolidBg2);
        }
        else
        {
            profileToggleText.color = UIManager.instance.theme.GetImageThemedColor(Theme.ImageColors.icon);
        }
    }

    /// <summary>
    /// Closes the popup, sends the logout log, and resets internal content to Main so the next
    /// login starts there. It then shows the login screen and clears the session last.
    /// </summary>
    public void Logout()
    {
        logoutPopup.SetActive(false);
        APIManager.instance.RegisterLogoutLog();
        UIManager.instance.GoToInternalContent(UIManager.InternalLauncherContent.Main);
        UIManager.instance.GoToView(UIManager.ViewType.External);
        UIManager.instance.GoToExternalContent(UIManager.ExternalLauncherContent.Login);
        SessionManager.instance.ResetSession();
    }
    
    private void APIManager_OnGotApps(string json)
    {
        print("Apps    " + json);
        // Kept in the field so a resize can rebuild the buttons without fetching the list again.
        apps = JsonConvert.DeserializeObject<List<AppDTO>>(json);
        StartCoroutine(SetAppButtons(apps));
    }
    
    /// <summary>
    /// LoadImage replaces the 1x1 placeholder with the decoded image and its real size, so the
    /// sprite rect covers the whole picture. SetAppButton then refreshes the open button, so the
    /// button state is recomputed each time a selected app's picture arrives.
    /// </summary>
    private void APIManager_OnPictureDownloaded(byte[] data)
    {
        // Create a new texture
        Texture2D texture = new Texture2D(1, 1);

        // Carrega os bytes PNG no Texture2D
        texture.LoadImage(data);
        texture.Apply();
        // Converte o Texture2D para Sprite
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        currentAppPicture.sprite = sprite;
        SetAppButton();
    }

    /// <summary>
    /// Re-enables the buttons InstallApp locked, shows the error popup, and recomputes what the
    /// open button should do.
    /// </summary>
    private void APIManagerOnAppDownloadError()
    {
        appDownloadErrorPopup.SetActive(true);
        openAppButton.interactable = true;
        backButton.interactable = true;
        SetAppButton();
    }

    private void DeviceFileManager_OnAppInstalled()
    {
        print("app instalado 01");
        // CheckAppInstallation polls once per frame until IsCurrentAppInstalled is true, and only
        // then unlocks the buttons and refreshes the open button.
        StartCoroutine(CheckAppInstallation());
    }

    /// <summary>
    /// Handles a finished data download. If ccdata.zip exists under StreamingAssets/CCData, it is
    /// extracted into a subfolder named after the current executable. That subfolder's version.txt
    /// is written with the session app's dataVersion, and the version check runs again. If the zip
    /// is absent, the download is requested again.
    /// </summary>
    private void APIManager_OnCCDataDownloaded()
    {
        string currentAppExecutableName = DeviceFileManager.instance.GetCurrentAppExecutableName();
        string ccDataFolder = System.IO.Path.Combine( new string[]{DeviceFileManager.instance.AppsFolderPath, "ClinicalCase", "ClinicalCase_Data", "StreamingAssets", "CCData"} );
        string ccDataZipPath = System.IO.Path.Combine(ccDataFolder, "ccdata.zip");
        
        if (System.IO.File.Exists(ccDataZipPath))
        {
            print("ccdata.zip exists");
            ccDataFolder = System.IO.Path.Combine(ccDataFolder, currentAppExecutableName);
            Unity.SharpZipLib.Utils.ZipUtility.UncompressFromZip(ccDataZipPath, null, ccDataFolder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(ccDataFolder, "version.txt"),
                SessionManager.instance.CurrentAppDto.dataVersion);
            CheckAppVersion();
        }
        else
        {
            UpdateCCDataFile();
        }
    }

    /// <summary>
    /// Returns the subtitle text that marks a follow-up app in the selected locale; any other
    /// locale code gets the pt-BR value.
    /// </summary>
    string GetCurrentReturnTranslate()
    {
        string returnTranslation = "Retorno";
        string appLanguage = LocalizationSettings.SelectedLocale.Identifier.Code;
        switch (appLanguage)
        {
            case "pt-BR":
                returnTranslation = "Retorno";
                break;
            case "es-ES":
                returnTranslation = "Seguimiento";
                break;
            case "en-US":
                returnTranslation = "Follow-up visit";
                break;
            default:
                break;
        }
        return returnTranslation;
    }

    void SetVisibilityReturnFlag()
    {
        
        // The flag shows only when the subtitle matches the current locale's text exactly, so a
        // subtitle written in another language leaves it hidden.
        if (currentAppDto.subtitle == GetCurrentReturnTranslate())
        {
            returnFlag.SetActive(true);
            returnFlag.GetComponentInChildren<TextMeshProUGUI>().text = GetCurrentReturnTranslate();
        }
        else
        {
            returnFlag.SetActive(false);
        }
    }
    
    /// <summary>
    /// Runs after SelectApp through the session event. The open button stays disabled while any app
    /// download is in progress. The picture request later triggers SetAppButton through
    /// APIManager_OnPictureDownloaded.
    /// </summary>
    private void SessionManager_OnSetApp()
    {
        UIManager.instance.GoToInternalContent(UIManager.InternalLauncherContent.AppPage);
        openAppButton.interactable = APIManager.instance.AppDtoBeingDownloaded == null;
        
        currentAppTitleField.text = currentAppDto.title;
        currentAppTitleField.text = currentAppTitleField.text.ToUpper();
        
        currentAppDescriptionField.text = currentAppDto.description;
        APIManager.instance.GetAppPicture(currentAppDto.pictureUrl);
        SetVisibilityReturnFlag();
    }

    /// <summary>
    /// Rebuilds both grids. appType 2 entries go to the CC list and all others to the Geral list,
    /// using the full or compact prefab depending on isMaximized.
    /// </summary>
    private IEnumerator SetAppButtons(List<AppDTO> apps)
    {
        isSettingAppButtons = true;
        
        // Destroy only takes effect at the end of the frame, so the children are also detached to
        // leave both containers empty immediately for the new buttons.
        for (int i = 0; i < appListGeral.childCount; i++)
        {
            Destroy(appListGeral.GetChild(i).gameObject);
        }
        for (int i = 0; i < appListCC.childCount; i++)
        {
            Destroy(appListCC.GetChild(i).gameObject);
        }

        appListGeral.DetachChildren();
        appListCC.DetachChildren();

        foreach (var appDto in apps)
        {
            GameObject newApp;
            if (appDto.appType == 2)
            {
                if (!isMaximized)
                {
                    newApp = Instantiate(appPrefab, appListCC);
                }
                else
                {
                    newApp = Instantiate(miniAppPrefab, appListCC);
                }
            }
            else
            {
                    if (!isMaximized)
                    {
                        newApp = Instantiate(appPrefab, appListGeral);
                    }
                    else
                    {
                        newApp = Instantiate(miniAppPrefab, appListGeral);
                    }
            }

            var storage = newApp.GetComponent<AppStorage>();
            // Reset for each button, and subscribed before Init, so a thumbnail event raised
            // during Init is still caught by the wait below.
            thumbnailSet = false;
            storage.OnThumbnailSet += SetThumbnail;
            storage.Init(appDto);
            // The lambda captures this button's storage, so each click selects its own AppDto.
            newApp.GetComponent<Button>().onClick.AddListener(() => { SelectApp(storage.AppDto); });
            while (!thumbnailSet)
            {
                yield return null;
            }

            storage.OnThumbnailSet -= SetThumbnail;
        }
        // The loading overlay is hidden only after every button has reported its thumbnail.
        UIManager.instance.Loading(false);
        isSettingAppButtons = false;
    }
    
    IEnumerator CheckAppInstallation()
    {
        print("app instalado 02" + IsCurrentAppInstalled().ToString());
        while (!IsCurrentAppInstalled())
        {
            print("app not installed");
            yield return null;
        }

        openAppButton.interactable = true;
        backButton.interactable = true;
        
        SetAppButton();
    }
    
    IEnumerator WaitForLauncherSetupToOpen()
    {
        yield return new WaitForSeconds(2f);
        UnityEngine.Application.Quit();
    }

    private void SetThumbnail()
    {
        thumbnailSet = true;
    }

    private void SelectApp(AppDTO appDto)
    {
        currentAppDto = appDto;
        SessionManager.instance.SetCurrentApp(appDto);
    }

    /// <summary>
    /// An app counts as installed when its folder, the version.txt in that folder, and its
    /// executable all exist. For appType 2 with an installDataUrl,
    /// ClinicalCase_Data/StreamingAssets must also exist. For example, executable name X with
    /// another type checks AppsFolderPath/X/version.txt and AppsFolderPath/X/X.exe.
    /// </summary>
    private bool IsCurrentAppInstalled()
    {
        DeviceFileManager deviceManager = DeviceFileManager.instance;
        string currentAppName = deviceManager.GetCurrentAppExecutableName();
        string currentAppPath = deviceManager.AppsFolderPath;
        Debug.LogWarning("AppType =   " + currentAppDto.appType);
        
        try
        {
            if (currentAppDto.appType != 2)
            {
                currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, currentAppName);    
                print("currentAppPath   =>>>>> " + currentAppPath);
            }
            else
            {
                currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, "ClinicalCase");    
                
            }
        }
        catch(Exception e)
        {
            Debug.LogError("Erro ao definir currentAppPath: " + e.Message + "\nStackTrace: " + e.StackTrace + "\ncurrentAppPath: " + currentAppPath);
        }
        
        // The version file path is taken from the folder path before that variable is replaced by
        // the executable path below.
        string currentAppVersionFilePath = System.IO.Path.Combine(currentAppPath, "version.txt");
        Debug.LogWarning("currentAppPath    " + currentAppPath);
        if (System.IO.Directory.Exists(currentAppPath))
        {
            if (currentAppDto.appType != 2)
            {
                currentAppPath = System.IO.Path.Combine(currentAppPath, currentAppName + ".exe");    
            }
            else
            {
                currentAppPath = System.IO.Path.Combine(deviceManager.AppsFolderPath, "ClinicalCase");
                Debug.LogWarning("currentAppPath 22    " + currentAppPath);

                if (!string.IsNullOrWhiteSpace(currentAppDto.installDataUrl))
                {
                    string ccDataFolder = System.IO.Path.Combine(new string[]{DeviceFileManager.instance.AppsFolderPath, "ClinicalCase", "ClinicalCase_Data"});
                    Debug.LogWarning("dataPath    " + ccDataFolder);
                    if (!System.IO.Directory.Exists(ccDataFolder))
                    {
                        return false;
                    }

                    ccDataFolder = System.IO.Path.Combine(ccDataFolder, "StreamingAssets");
                    if (!System.IO.Directory.Exists(ccDataFolder))
                    {
                        return false;
                    }
                }
                
                currentAppPath = System.IO.Path.Combine(currentAppPath, "ClinicalCase.exe");  
                
                Debug.LogWarning("currentAppPath    " + currentAppPath);
            }
            print("app path: " + currentAppPath);

            if (System.IO.File.Exists(currentAppVersionFilePath))
            {
                print("app version file exists");
                if (System.IO.File.Exists(currentAppPath))
                {
                    print("app executable file exists");
                    return true;
                }
            }
        }
        else
        {
            Debug.LogWarning("NotFoundPath    " + currentAppPath);
        }

        return false;
    }

    /// <summary>
    /// Decides what the open button does. A queued data download is requested, and its flag
    /// cleared, without checking the install. Otherwise a missing app gets an install action, and
    /// an installed one goes through CheckAppVersion.
    /// </summary>
    private void SetAppButton()
    {
        print("app instalado 03");
        currentAppBuildVersionField.text = String.Empty;
        TMP_Text buttonText = openAppButton.GetComponentInChildren<TMP_Text>();
        if (updatingCC)
        {
            UpdateCCDataFile();
            updatingCC = false;
        }
        else
        {
            if (IsCurrentAppInstalled())
            {
                print("app is installed 2");
                CheckAppVersion();
            }
            else
            {
                print("app is not installed 2");
                buttonText.text = UIManager.GetLocalizedString("Instalar");
                updatingApp = false;
                // Listeners are cleared before adding one, so the button never triggers two
                // actions.
                openAppButton.onClick.RemoveAllListeners();
                openAppButton.onClick.AddListener(() =>
                {
                    InstallApp();
                });    
            }    
        }
        
    }
    
    /// <summary>
    /// Compares local version.txt files with the cloud versions and sets the open button to update
    /// or launch. For appType 2 the build version is ClinicalCase/version.txt. With an
    /// installDataUrl, the data version is StreamingAssets/CCData/&lt;executable
    /// name&gt;/version.txt. Other types use &lt;executable name&gt;/version.txt. Any missing
    /// folder or file counts as needing an update.
    /// </summary>
    private void CheckAppVersion()
    {
        string cloudBuildVersion = currentAppDto.buildVersion;
        string cloudDataVersion = currentAppDto.dataVersion;
        string currentAppName = DeviceFileManager.instance.GetCurrentAppExecutableName();
        string localBuildVersionFilePath;
        string localDataVersionFilePath = string.Empty;
        bool hasBuildUpdate = false;
        bool hasDataUpdate = false;
        
        if (currentAppDto.appType == 2)
        {
            localBuildVersionFilePath = System.IO.Path.Combine(DeviceFileManager.instance.AppsFolderPath, "ClinicalCase", "version.txt");
            
            if (!string.IsNullOrWhiteSpace(currentAppDto.installDataUrl))
            {
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(
                    DeviceFileManager.instance.AppsFolderPath,
                    "ClinicalCase", 
                    "ClinicalCase_Data", 
                    "StreamingAssets",
                    "CCData")))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(
                        DeviceFileManager.instance.AppsFolderPath,
                        "ClinicalCase",
                        "ClinicalCase_Data",
                        "StreamingAssets",
                        "CCData"));
                    hasDataUpdate = true;
                }

                localDataVersionFilePath = System.IO.Path.Combine(DeviceFileManager.instance.AppsFolderPath,
                    "ClinicalCase", "ClinicalCase_Data", "StreamingAssets", "CCData", currentAppName);
                if (!System.IO.Directory.Exists(localDataVersionFilePath))
                {
                    System.IO.Directory.CreateDirectory(localDataVersionFilePath);
                    hasDataUpdate = true;
                }

                localDataVersionFilePath = System.IO.Path.Combine(localDataVersionFilePath, "version.txt");
                Version localDataVersion;
                if (System.IO.File.Exists(localDataVersionFilePath))
                {
                    localDataVersion = Version.Parse(System.IO.File.ReadAllText(localDataVersionFilePath));
                }
                else
                {
                    // A missing data file forces a data update whatever the comparison below
                    // finds.
                    localDataVersion = Version.Parse(currentAppDto.dataVersion);
                    hasDataUpdate = true;
                }

                // System.Version compares component by component, so cloud 1.10 is greater than
                // local 1.9. A string that is not a valid version makes Parse throw.
                if (Version.Parse(cloudDataVersion) > localDataVersion)
                {
                    hasDataUpdate = true;
                }    
            }
        }
        else
        {
            localBuildVersionFilePath = System.IO.Path.Combine(DeviceFileManager.instance.AppsFolderPath, currentAppName, "version.txt");
        }

        Version localVersion;
        Version cloudVersion;

        if (System.IO.File.Exists(localBuildVersionFilePath))
        {
            print("build version file exists");
            localVersion = Version.Parse(System.IO.File.ReadAllText(localBuildVersionFilePath));
        }
        else
        {
            print("build version file does not exist");
            // A missing build file is written as "0.0" so the version text below can read it; the
            // build update is forced either way.
            localVersion = new Version("0.0");
            System.IO.File.WriteAllText(localBuildVersionFilePath, localVersion.ToString());
            hasBuildUpdate = true;
        }

        cloudVersion = Version.Parse(cloudBuildVersion); 
        print("cloud build version: " + cloudVersion);
        print("local build version: " + localVersion);
        if (cloudVersion > localVersion)
        {
            hasBuildUpdate = true;
        }
        
        TMP_Text buttonText = openAppButton.GetComponentInChildren<TMP_Text>();

        if (currentAppDto.appType == 2)
        {
            if (!string.IsNullOrWhiteSpace(cloudDataVersion))
            {
                if (System.IO.File.Exists(localDataVersionFilePath))
                {
                    // Shows the build and data versions on two lines, for example "b 1.2" then " v
                    // 3.0".
                    currentAppBuildVersionField.text = "b " + System.IO.File.ReadAllText(localBuildVersionFilePath) +
                                                       "\n v " + System.IO.File.ReadAllText(localDataVersionFilePath);
                }
                else
                {
                    currentAppBuildVersionField.text = "b " + System.IO.File.ReadAllText(localBuildVersionFilePath) +
                                                       "\n v " + "0.0";
                }
            }
            else
            {
                currentAppBuildVersionField.text = "b " + System.IO.File.ReadAllText(localBuildVersionFilePath);
            }
        }
        else
        {
            currentAppBuildVersionField.text = "b " + System.IO.File.ReadAllText(localBuildVersionFilePath);
        }
        
        if (hasBuildUpdate)
        {
            
            buttonText.text = UIManager.GetLocalizedString("Atualizar");
            updatingApp = true;
            openAppButton.onClick.RemoveAllListeners();
            openAppButton.onClick.AddListener(() =>
            {
                InstallApp();
            });
        }
        else
        {
            // With no build update the local file is rewritten with the cloud string, so a local
            // version above the cloud one is replaced by it.
            System.IO.File.WriteAllText(localBuildVersionFilePath, currentAppDto.buildVersion);
        }

        // Deleting the local data version file keeps the data marked outdated until the download
        // handler writes it again.
        if (hasDataUpdate)
        {
            if (System.IO.File.Exists(localDataVersionFilePath))
            {
                System.IO.File.Delete(localDataVersionFilePath);
            }
                
            buttonText.text = UIManager.GetLocalizedString("Atualizar");
            // When both are outdated, the build update runs first and the data download follows
            // through updatingCC. With only data outdated, the button requests the data directly.
            if (hasBuildUpdate)
            {
                updatingCC = true;
            }
            else
            {
                openAppButton.onClick.RemoveAllListeners();
                print("has ccdata update but not build update");
                openAppButton.onClick.AddListener(() =>
                {
                    UpdateCCDataFile();
                });    
            }
        }
        else
        {
            if (currentAppDto.appType == 2 && !string.IsNullOrWhiteSpace(currentAppDto.installDataUrl))
            {
                updatingCC = false;
                // Records the cloud dataVersion locally when the data is current, keeping the file
                // in step with the server string.
                System.IO.File.WriteAllText(localDataVersionFilePath, currentAppDto.dataVersion);
            }
        }

        // Only when both build and data are current does the button launch the app, using the
        // "Entrar" text.
        if (!hasBuildUpdate && !hasDataUpdate)
        {
            buttonText.text = UIManager.GetLocalizedString("Entrar");
            updatingApp = false;
            openAppButton.onClick.RemoveAllListeners();
            openAppButton.onClick.AddListener(() =>
            {
                OpenApp();
            });    
        }
    }

    /// <summary>
    /// The result comes back through APIManager_OnCCDataDownloaded, which extracts it or requests
    /// it again.
    /// </summary>
    private void UpdateCCDataFile()
    {
        print("will update ccdata");
        APIManager.instance.DownloadCCData();
    }

    private void CheckLauncherVersion()
    {
        APIManager.instance.CheckLauncherVersion(true);
    }
}
