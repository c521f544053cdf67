/*
 * Drives the launcher self-update. The check button asks APIManager for the latest version, and
 * the reply is compared part by part with Application.version to show either the update popup or
 * the no-update popup. Accepting the update asks APIManager to download the setup. When APIManager
 * reports the new installation, launchersetup.exe is run elevated from the Apps folder and the
 * launcher quits two seconds later.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class LauncherUpdateManager : MonoBehaviour
{
    public static LauncherUpdateManager Instance;
    
    [SerializeField] private Button checkUpdateButton;
    [SerializeField] private GameObject noLauncherUpdatePopup;
    [SerializeField] private GameObject launcherUpdatePopup;
    [SerializeField] private GameObject launcherUpdateErrorPopup;
    

    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnEnable()
    {
        APIManager.OnGotLauncherVersion += APIManager_OnGotLauncherVersion;
        APIManager.OnGotNewLauncherInstallation += APIManager_OnGotNewLauncherInstallation;
        APIManager.OnLauncherUpdateError += APIManager_OnLauncherUpdateError;
        
        checkUpdateButton.onClick.AddListener(CheckLauncherVersion);
        // All three popups start hidden each time the component is enabled.
        noLauncherUpdatePopup.SetActive(false);
        launcherUpdatePopup.SetActive(false);
        launcherUpdateErrorPopup.SetActive(false);
    }

    private void OnDisable()
    {
        APIManager.OnGotLauncherVersion -= APIManager_OnGotLauncherVersion;
        APIManager.OnGotNewLauncherInstallation -= APIManager_OnGotNewLauncherInstallation;
        APIManager.OnLauncherUpdateError -= APIManager_OnLauncherUpdateError;
        checkUpdateButton.onClick.RemoveListener(CheckLauncherVersion);
    }

    public void UpdateLauncher()
    {
        launcherUpdatePopup.SetActive(false);
        APIManager.instance.DownloadLauncherSetup();
    }
    
    public void CancelLauncherUpdate()
    {
        APIManager.instance.CancelLauncherUpdate();
    }

    private void CheckLauncherVersion()
    {
        APIManager.instance.CheckLauncherVersion(true);        
    }

    #region API Events

    /// <summary>
    /// Compares dot-separated numeric parts from left to right and stops at the first difference.
    /// Current 1.2.3 against 1.3.0 finds 2 &lt; 3 and offers the update, while current 1.4.0
    /// against 1.3.0 stops with no update. Versions with a different number of parts, such as 1.2
    /// against 1.2.0, always count as new. A non-numeric part makes int.Parse throw before any
    /// popup changes.
    /// </summary>
    private void APIManager_OnGotLauncherVersion(string version, bool isActivePanel = true)
    {
        print(version);
        string[] currentAppVersion = Application.version.Split('.');
        string[] newAppVersion = version.Split('.');

        bool hasNewAppVersion = false;

        if (currentAppVersion.Length == newAppVersion.Length)
        {
            for (int i = 0; i < newAppVersion.Length; i++)
            {
                int currentPart = int.Parse(currentAppVersion[i]);
                int newPart = int.Parse(newAppVersion[i]);

                if (currentPart < newPart)
                {
                    hasNewAppVersion = true;
                    break;
                }

                if (currentPart > newPart)
                {
                    break;
                }
            }
        }
        else
        {
            hasNewAppVersion = true;
        }

        if (hasNewAppVersion)
        {
            launcherUpdatePopup.SetActive(true);
        }
        else if (isActivePanel)
        {
            // Reached only when isActivePanel is true; with false, an up-to-date check stays
            // silent.
            noLauncherUpdatePopup.SetActive(true);
        }
    }

    private void APIManager_OnGotNewLauncherInstallation()
    {
        string appFilePath = Path.Combine(DeviceFileManager.instance.AppsFolderPath, "launchersetup.exe");

        Process proc = new Process
        {
            StartInfo =
            {
                FileName = appFilePath, UseShellExecute = true, Verb = "runas"
            }
        };

        proc.Start();

        StartCoroutine(WaitForLauncherSetupToOpen());
    }
    
    private void APIManager_OnLauncherUpdateError(long code)
    {
        launcherUpdateErrorPopup.SetActive(true);
    }

    private IEnumerator WaitForLauncherSetupToOpen()
    {
        // The launcher quits after a fixed two-second wait once the setup process has started.
        yield return new WaitForSeconds(2);

        Application.Quit();
    }

    #endregion
}
