/*
 * Acts as the single scene-wide client for the launcher's backend: it builds authenticated web
 * requests, runs each call as a coroutine and reports results through static events that other
 * components subscribe to. Public entry methods only start a coroutine. Most API coroutines first
 * run RefreshTokenRoutine and wait on the shared refreshingToken flag, then send a request built
 * by APIRequest, and route a 401 through UnauthorizedError before raising their event. App
 * installs are a sequential chain: the main installer file first, then each extra binary one at a
 * time. The chain shares lists of coroutines, requests and written file paths so that
 * CancelAppDownload can stop everything and delete partial files.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json;
using TMPro;

public class APIManager : MonoBehaviour
{
    //Singleton
    public static APIManager instance;
    //Delegates
    public delegate void ApiEventUpdate(string version, bool isActive);
    /// <summary>
    /// Handlers receive the raw response body, usually JSON, and parse it themselves.
    /// </summary>
    public delegate void ApiEvents(string json);
    /// <summary>
    /// Receives the downloaded bytes, or null when a thumbnail request fails.
    /// </summary>
    public delegate void ApiFilesEvents(byte[] data);
    public delegate void RequestEvents(bool state);
    public delegate void MachineNamesEvents();
    public delegate void DownloadEvents();
    /// <summary>
    /// Receives the HTTP status code of the failed request; it can be 0 when no response arrived.
    /// </summary>
    public delegate void HTTPEvents(long code);
    //Instanced events
    public static event ApiEvents OnLoggedIn;
    public static event ApiEvents OnLicenseActivated;
    public static event ApiEvents OnLicenseValidated;
    public static event ApiEvents OnLicenseFreed;
    public static event ApiEvents OnGotApps;
    public static event ApiEventUpdate OnGotLauncherVersion;
    public static event ApiEvents OnNicknameUpdateFailed;
    public static event MachineNamesEvents OnRegisteredMachineNames;
    public static event MachineNamesEvents OnNicknameUpdated;
    /// <summary>
    /// On failure this is raised with null rather than through OnRequestError, so subscribers must
    /// handle a null array.
    /// </summary>
    public static event ApiFilesEvents OnThumbnailDownloaded;
    public static event ApiFilesEvents OnPictureDownloaded;
    public static event DownloadEvents OnAppInstallerDownloaded;
    public static event DownloadEvents OnAppDownloadError;
    public static event DownloadEvents OnGotNewLauncherInstallation;
    public static event DownloadEvents OnCCDataDownloaded;
    public static event HTTPEvents OnRequestError;
    public static event HTTPEvents OnFreeLicenseError;
    public static event HTTPEvents OnLauncherUpdateError;
    /// <summary>
    /// Raised with true when a request starts and false when a flow ends or fails; not every path
    /// raises false.
    /// </summary>
    public static event RequestEvents OnLoading;
    /// <summary>
    /// When both isTest and isDev are set, isTest wins because it is checked first in Awake.
    /// </summary>
    [SerializeField] private bool isTest;
    [SerializeField] private bool isDev;
    [SerializeField] private string authHost;
    [SerializeField] private string host;
    /// <summary>
    /// Holds the current id and refresh tokens. It is replaced after login, after a refresh or
    /// through ChangeToken, and APIRequest reads idToken for the bearer header.
    /// </summary>
    [SerializeField] private TokenDTO tokenDTO;
    /// <summary>
    /// True while RefreshTokenRoutine runs; API coroutines wait until it is false again before
    /// building their request, so they always read the latest token.
    /// </summary>
    private bool refreshingToken;
    [Header("ENDPOINTS")]
    [SerializeField] private string getToken;
    [SerializeField] private string getUserInfo;
    [SerializeField] private string generateNewToken;
    [SerializeField] private string registerMachineNames;
    [SerializeField] private string validateLicense;
    [SerializeField] private string activateLicense;
    [SerializeField] private string updateNickname;
    [SerializeField] private string freeLicense;
    [SerializeField] private string getApps;
    [SerializeField] private string logApp;
    [SerializeField] private string logoutLogRegister;

    [Header("LAUNCHER APPS")]
    [SerializeField] private GameObject downloadPanel;
    [SerializeField] private Slider downloadProgressSlider;
    [SerializeField] private TMP_Text downloadProgressText;
    [SerializeField] private TMP_Text downloadText;
    /// <summary>
    /// The panel's original text, captured in Start, so that each download can show this label
    /// followed by the app name without the names piling up.
    /// </summary>
    private string downloadLabel;
    private AppDTO _appDtoBeingDownloaded;
    /// <summary>
    /// Every coroutine of the current install chain, kept so CancelAppDownload can stop them all.
    /// </summary>
    private List<Coroutine> appDownloadRoutines = new List<Coroutine>();
    private List<UnityWebRequest> downloadRequests = new List<UnityWebRequest>();
    /// <summary>
    /// Paths are recorded before each request writes to them, so a cancel can also delete files
    /// that are only partly written.
    /// </summary>
    private List<string> downloadedFilePaths = new List<string>();
    public AppDTO AppDtoBeingDownloaded => _appDtoBeingDownloaded;
    /// <summary>
    /// Working queue of extra binaries still to download; index 0 is always the one in progress.
    /// </summary>
    private List<AppBinaryDTO> _appBinaries;
    /// <summary>
    /// Main installer plus its binaries; each file can add at most 1/filesDownloadCount to the
    /// progress bar.
    /// </summary>
    private int filesDownloadCount;
    private int downloadedFiles;
    /// <summary>
    /// Overall progress of the install chain from 0 to 1, built up from per-frame deltas in
    /// CheckAppDownloadProgress.
    /// </summary>
    private float appDownloadProgress;

    [Header("LAUNCHER UPDATE")]
    [SerializeField] private string launcherVersionUrl;
    [SerializeField] private string launcherDownloadUrl;
    [SerializeField] private GameObject launcherDownloadPanel;
    [SerializeField] private Slider launcherDownloadProgressSlider;
    [SerializeField] private TMP_Text launcherDownloadProgressText;
    Coroutine launcherProgressRoutine;
    Coroutine launcherDownloadRoutine;
    /// <summary>
    /// Kept so CancelLauncherUpdate can abort the transfer while it is running.
    /// </summary>
    UnityWebRequest launcherDownloadRequest;

    public bool IsTest { get => isTest; }
    public bool IsDev { get => isDev; }
    public TokenDTO Token { get => tokenDTO; }

    private void Awake()
    {
        // A second copy of the manager destroys its own GameObject so that instance always points
        // to the first one.
        if (instance)
        {
            Destroy(gameObject);
        }
        else
        {
            instance = this;
        }

        // Environment selection rewrites the configured hosts by substring replacement, so the
        // configured host must contain "//api2." and authHost must contain "auth." for the switch
        // to take effect.
        if(isTest)
        {
            host = host.Replace("//api2.", "//test-api.");
            authHost = authHost.Replace("auth.", "test-auth.");

            launcherVersionUrl = "https://test-launcher.example/version.txt";
            launcherDownloadUrl = "https://test-launcher.example/LauncherSetup.exe";
        }
        else if(isDev)
        {
            host = host.Replace("//api2.", "//dev-api.");
            authHost = authHost.Replace("auth.", "test-auth.");

            launcherVersionUrl = "https://dev-launcher.example/version.txt";
            launcherDownloadUrl = "https://dev-launcher.example/LauncherSetup.exe";
        }
        else
        {
            launcherVersionUrl = "https://launcher.example/version.txt";
            launcherDownloadUrl = "https://launcher.example/LauncherSetup.exe";
        }

        print($"host: {host}");
    }

    private void Start() 
    {
        // Both panels start hidden and only appear while a download runs.
        downloadPanel.SetActive(false);
        // Must run before any download starts, because AppInstallerDownloadRoutine builds its
        // title from this value.
        downloadLabel = downloadText.text;

        launcherDownloadPanel.SetActive(false);
    }

    public void CheckUserInfo(string email, string password)
    {
        // Login is two requests in a row: TokenRoutine gets the tokens, then LoginRoutine fetches
        // user info with them.
        StartCoroutine(TokenRoutine(email, password));
    }

    public void RegisterLogoutLog()
    {
        StartCoroutine(LogoutLogRoutine());
    }

    public void ChangeToken(TokenDTO dto)
    {
        // Replaces the whole token object, so a later refresh or login overwrites whatever is set
        // here.
        this.tokenDTO = dto;
    }

    public void ActivateLicense(string nickname)
    {
        StartCoroutine(LicenseActivationRoutine(nickname));
    }

    public void ValidateLicense()
    {
        StartCoroutine(LicenseValidationRoutine());
    }

    public void RegisterMachineNames()
    {
        StartCoroutine(MachineNamesRegistrationRoutine());
    }

    public void FreeLicense()
    {
        StartCoroutine(FreeLicenseRoutine());
    }

    public void UpdateDeviceNickname(string newNickname)
    {
        StartCoroutine(UpdateDeviceNicknameRoutine(newNickname));
    }

    public void GetAppList()
    {
        StartCoroutine(AppListRoutine());
    }

    /// <summary>
    /// Returns the coroutine so a caller can yield on it and wait for OnThumbnailDownloaded to
    /// fire.
    /// </summary>
    public Coroutine GetAppThumbnail(string url)
    {
        return StartCoroutine(AppThumbnailRoutine(url));
    }

    public void LogApp(AppLogDTO dto)
    {
        StartCoroutine(AppLogRoutine(dto));
    }

    public void GetAppPicture(string url)
    {
        StartCoroutine(AppPictureRoutine(url));
    }

    public void DownloadAppInstaller()
    {
        // Any earlier install is stopped and its files deleted before the new one starts, so only
        // one install chain runs at a time.
        CancelAppDownload();

        _appDtoBeingDownloaded = SessionManager.instance.CurrentAppDto;

        print(SessionManager.instance.CurrentAppDto.name);


        // Fresh lists are created after the cancel so the new chain tracks only its own
        // coroutines, requests and files.
        appDownloadRoutines = new List<Coroutine>();
        downloadRequests = new List<UnityWebRequest>();
        downloadedFilePaths = new List<string>();

        appDownloadRoutines.Add(StartCoroutine(AppInstallerDownloadRoutine()));

    }

    public void DownloadCCData()
    {
        StartCoroutine(DownloadCCDataRoutine());
    }

    public void CancelAppDownload()
    {
        _appDtoBeingDownloaded = null;

        // Cleanup runs only when an install chain was started; with no routines registered, the
        // only effect is hiding the panel.
        if(appDownloadRoutines.Count > 0)
        {
            for (int i = 0; i < appDownloadRoutines.Count; i++)
            {
                StopCoroutine(appDownloadRoutines[i]);
            }

            for(int i = 0; i < downloadRequests.Count; i++)
            {
                // Aborting matters as well as stopping the coroutine: StopCoroutine does not
                // cancel a web request that is already sending.
                downloadRequests[i].Abort();
            }

            foreach(var downloadedPath in downloadedFilePaths)
            {
                if (File.Exists(downloadedPath))
                {
                    File.Delete(downloadedPath);
                }
            }

            downloadRequests.Clear();
            downloadedFilePaths.Clear();
            appDownloadRoutines.Clear();

            // Clears the whole apps folder as well, beyond the files tracked in
            // downloadedFilePaths.
            DeviceFileManager.instance.ClearAppsFolder();
        }

        downloadPanel.SetActive(false);
    }

    public void CheckLauncherVersion(bool isActivePanel = true)
    {
        StartCoroutine(LauncherVersionRoutine(isActivePanel));
    }

    public void DownloadLauncherSetup()
    {
        launcherDownloadRoutine = StartCoroutine(LauncherSetupDownload());
    }

    public void CancelLauncherUpdate()
    {
        // The null check stops a second cancel, or a cancel before any download, from stopping a
        // coroutine twice.
        if (launcherDownloadRoutine != null)
        {
            StopCoroutine(launcherDownloadRoutine);
            launcherDownloadRoutine = null;
            launcherDownloadRequest.Abort();
        }

        launcherDownloadPanel.SetActive(false);
    }

    void DownloadAppInstallerBinaries(List<AppBinaryDTO> appBinaries)
    {
        // Copies the list so that removing finished entries never changes the installer data held
        // by the app DTO.
        _appBinaries = new List<AppBinaryDTO>(appBinaries);

        print("first binary: " + _appBinaries[0].name + "." + _appBinaries[0].extension);

        appDownloadRoutines.Add(StartCoroutine(DownloadAppInstallerBinaryRoutine(_appBinaries[0])));
    }

    void AppInstallerBinariesQueue()
    {
        // Drops the binary that just finished; the next one in the queue is then at index 0.
        _appBinaries.RemoveAt(0);

        if(_appBinaries.Count > 0)
        {
            appDownloadRoutines.Add(StartCoroutine(DownloadAppInstallerBinaryRoutine(_appBinaries[0])));
        }
        else
        {
            _appDtoBeingDownloaded = null;
            OnAppInstallerDownloaded?.Invoke();
        }
    }

    void ManageAppDownloadProgress(UnityWebRequest firstRequest)
    {
        appDownloadProgress = 0;
        downloadedFiles = 0;
        // The +1 counts the main installer file. For example, two extra binaries give 3 files, so
        // each file fills a third of the bar.
        filesDownloadCount = _appDtoBeingDownloaded.installer.installers.Count + 1;

        print("files count: " + filesDownloadCount);

        downloadProgressSlider.value = 0;
        downloadProgressText.text = 0.ToString();

        // Only the first request is watched from here; each binary starts its own watcher in
        // DownloadAppInstallerBinaryRoutine.
        StartCoroutine(CheckAppDownloadProgress(firstRequest));
    }

    private IEnumerator TokenRoutine(string email, string password)
    {
        OnLoading?.Invoke(true);

        // The body is serialized to a string here, so APIRequest sends it unchanged instead of
        // running JsonUtility on it.
        string bodyPost = JsonConvert.SerializeObject(new Dictionary<string, string>
        {
            { "email", email },
            { "password", password }
        });

        // Identity call without a token, because none exists before login; APIRequest adds only
        // the referer header.
        UnityWebRequest request = APIRequest(
                url: authHost + getToken,
                method: "POST",
                body: bodyPost,
                isIdentity: true,
                identityWithToken: false
            );

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            // The new tokens must be stored before LoginRoutine starts, because its request sends
            // the bearer token read from tokenDTO.
            tokenDTO = JsonConvert.DeserializeObject<TokenDTO>(request.downloadHandler.text);
            StartCoroutine(LoginRoutine());
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnRequestError?.Invoke(request.responseCode);
            OnLoading?.Invoke(false);
        }
    }

    private IEnumerator LoginRoutine()
    {
        // Identity call that carries the bearer token just received from TokenRoutine.
        UnityWebRequest request = APIRequest(
                url: authHost + getUserInfo,
                method: "GET",
                body: null,
                isIdentity: true,
                identityWithToken: true
            );

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            print(request.downloadHandler.text);
            // Loading is not switched off on this path; the OnLoggedIn subscribers take over from
            // here.
            OnLoggedIn?.Invoke(request.downloadHandler.text);
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            Debug.LogError(request.downloadHandler.text);
            OnRequestError?.Invoke(request.responseCode);
            OnLoading?.Invoke(false);
        }
    }

    private IEnumerator LogoutLogRoutine()
    {
        // StartCoroutine runs the refresh synchronously up to its first yield, so a still-valid
        // token clears refreshingToken before the WaitUntil below is even checked.
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);

        string uri = authHost + logoutLogRegister;

        var request = APIRequest(uri, "POST",
        isIdentity: true, identityWithToken: true);

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            Debug.Log($"{request.responseCode}: Logout log registered.");
        }
        else if(request.result != UnityWebRequest.Result.InProgress)
        {
            Debug.Log($"{request.responseCode}: Logout log NOT registered.");
        }

        Debug.Log(request.downloadHandler.text);
    }

    private IEnumerator RefreshTokenRoutine()
    {
        // Raised before the expiry check, so a waiting caller never goes ahead while this routine
        // is deciding.
        refreshingToken = true;

        // No request is made while the current token is still valid; the flag is cleared at once
        // and the routine ends.
        if(tokenDTO.ExpiresAt() > DateTime.UtcNow)
        {
            refreshingToken = false;
            yield break;
        }

        string uri = authHost + generateNewToken;

        RefreshTokenDTO dto = new RefreshTokenDTO();

        print($"Session manager is null: {SessionManager.instance == null}");
        print($"Current user is null: {SessionManager.instance.CurrentUserDto == null}");
        print($"Current user id is null: {SessionManager.instance.CurrentUserDto.id == null}");


        // The refresh body needs the signed-in user's id together with the old id token and the
        // refresh token.
        dto.userId = SessionManager.instance.CurrentUserDto.id;
        dto.oldIdToken = tokenDTO.idToken;
        dto.refreshToken = tokenDTO.refreshToken;

        // Identity call without identityWithToken, so the expired id token is sent only in the
        // body and not as a bearer header.
        var request = APIRequest(uri, "POST", dto, isIdentity: true);
        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            TokenDTO newTokenDTO = JsonConvert.DeserializeObject<TokenDTO>(request.downloadHandler.text);

            ChangeToken(newTokenDTO);

        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            // Any failed refresh forces a logout, whatever the status code, because later calls
            // would have no valid token.
            UnauthorizedError(request, true);
        }

        // Cleared on failure too; otherwise every coroutine waiting on the flag would hang.
        refreshingToken = false;
    }

    private IEnumerator LicenseActivationRoutine(string nickname)
    {
        print("will activate license");
        StartCoroutine(RefreshTokenRoutine());

        // Loading is shown right away, during the token refresh wait, before the request is even
        // built.
        OnLoading?.Invoke(true);

        yield return new WaitUntil(() => refreshingToken == false);

        string url = host + activateLicense;

        print(DeviceFileManager.instance.MacAddress);

        LicenseActivationDTO dto = new LicenseActivationDTO
        {
            deviceName = SystemInfo.deviceName,
            deviceNickName = nickname,
            encodedMacAddress = Crypto.EncryptString(SecurityInfo.encryptKey, DeviceFileManager.instance.MacAddress),
        };
        // The default APIRequest options add the bearer header to the host API call.
        UnityWebRequest request = APIRequest(url, "POST", dto);

        print(request.url);
        yield return request.SendWebRequest();

        // Only a 401 stops here. Any other outcome, errors included, is passed on to
        // OnLicenseActivated with the response body.
        if (UnauthorizedError(request))
            yield break;

        print(request.downloadHandler.text);
        print(request.responseCode);

        OnLicenseActivated?.Invoke(request.downloadHandler.text);
    }

    private IEnumerator LicenseValidationRoutine()
    {
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);

        // Path built from saved license data: endpoint, then machine identity, a slash and the
        // license id.
        string url = host + validateLicense + DeviceFileManager.instance.SavedLicenseDto.machineIdentity + '/' + DeviceFileManager.instance.SavedLicenseDto.id;

        Dictionary<string, string> newHeaders = new Dictionary<string, string>()
        {
            {"encodedMachineName", Crypto.EncryptString(SecurityInfo.encryptKey, DeviceFileManager.instance.MacAddress)}
        };

        UnityWebRequest request = APIRequest(
            url: url,
            method: "POST",
            newHeaders: newHeaders
            );

        print(request.url);
        yield return request.SendWebRequest();

        if (UnauthorizedError(request))
            yield break;

        OnLicenseValidated?.Invoke(request.downloadHandler.text);
    }

    private IEnumerator MachineNamesRegistrationRoutine()
    {
        print("will register machine names");
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);

        string url = host + registerMachineNames;

        // The registry DTO is serialized with JsonUtility inside APIRequest, so only fields that
        // Unity can serialize are sent.
        MachineRegistryDTO dto = DeviceFileManager.instance.GetMachineRegistry();

        UnityWebRequest request = APIRequest(url, "POST", dto);
        yield return request.SendWebRequest();

        if (UnauthorizedError(request))
            yield break;

        print(request.url);
        print(request.responseCode);
        print(request.downloadHandler.text);

        // Raised whenever the response is not 401, even when the request failed.
        OnRegisteredMachineNames?.Invoke();

        // Registration is followed by a launcher version check; false is passed through to
        // OnGotLauncherVersion listeners.
        APIManager.instance.CheckLauncherVersion(false);

    }

    private IEnumerator UpdateDeviceNicknameRoutine(string newNickname)
    {
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);
        // Requires an active license in the session; its activation id says which device nickname
        // to change.
        print(SessionManager.instance.CurrentLicenseDto.licenseActivationId);

        UpdateNicknameDTO dto = new UpdateNicknameDTO
        {
            licenseActivationId = SessionManager.instance.CurrentLicenseDto.licenseActivationId,
            deviceNickName = newNickname,
        };

        string url = host + updateNickname;

        print(url);

        UnityWebRequest request = APIRequest(url, "PUT", dto);
        yield return request.SendWebRequest();

        // A 401 ends the session; other failures fall through to OnNicknameUpdateFailed below.
        if (UnauthorizedError(request))
            yield break;

        if (request.result == UnityWebRequest.Result.Success)
        {
            OnNicknameUpdated?.Invoke();
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnNicknameUpdateFailed?.Invoke(request.downloadHandler.text);
        }

        OnLoading?.Invoke(false);
    }

    private IEnumerator FreeLicenseRoutine()
    {
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);

        // Reads the license stored as JSON under the "license" PlayerPrefs key instead of the
        // session's license.
        LicenseDTO licenseDTO = JsonConvert.DeserializeObject<LicenseDTO>(PlayerPrefs.GetString("license"));

        // The license id is appended straight after the endpoint path, so the configured
        // freeLicense path must end with a separator.
        string url = host + freeLicense + licenseDTO.id;

        // PATCH with no body, so no upload handler or content type is set.
        UnityWebRequest request = APIRequest(url, "PATCH");

        print(url);

        yield return request.SendWebRequest();

        if (UnauthorizedError(request))
            yield break;

        print(request.downloadHandler.text);

        if (request.result == UnityWebRequest.Result.Success)
        {
            OnLicenseFreed?.Invoke(request.downloadHandler.text);
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnFreeLicenseError?.Invoke(request.responseCode);
        }

        OnLoading?.Invoke(false);
    }

    private IEnumerator AppListRoutine()
    {
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);
        OnLoading?.Invoke(true);

        // The session's current language is appended to the endpoint so the app list comes back
        // localized.
        string url = host + getApps + SessionManager.instance.CurrentLanguage;

        print(url);

        UnityWebRequest request = APIRequest(url, "GET");
        yield return request.SendWebRequest();

        if (UnauthorizedError(request))
            yield break;

        if (request.result == UnityWebRequest.Result.Success)
        {
            print(request.downloadHandler.text);

            OnGotApps?.Invoke(request.downloadHandler.text);
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            print("error: " + request.downloadHandler.text);

            print(request.responseCode);
            OnRequestError?.Invoke(request.responseCode);
        }
    }

    private IEnumerator AppLogRoutine(AppLogDTO dto)
    {
        StartCoroutine(RefreshTokenRoutine());

        yield return new WaitUntil(() => refreshingToken == false);

        string uri = authHost + logApp;

        print(uri);

        // Positional arguments: the DTO body, an identity call, with the bearer token.
        var request = APIRequest(uri, "POST", dto, true, true);

        yield return request.SendWebRequest();

        if (UnauthorizedError(request))
            yield break;

        print(request.downloadHandler.text);

        if (request.result == UnityWebRequest.Result.Success)
        {
            print(request.downloadHandler.text);

            try
            {
                // The service answers with a bare boolean; bool.Parse accepts "true" or "false" in
                // any case and throws on anything else, which the catch below logs.
                if (bool.Parse(request.downloadHandler.text))
                {
                    Debug.Log($"Log sent successfully!");
                }
                else
                {
                    Debug.Log($"Couldn't send app log. Response = false");
                }
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
            }

        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            Debug.Log($"Couldn't send app log. " +
                $"Error code {request.responseCode}. \n" +
                $" Body: {request.downloadHandler.text}");
        }
    }

    /// <summary>
    /// Plain GET without APIRequest, so no auth or platform headers are sent.
    /// </summary>
    private IEnumerator AppThumbnailRoutine(string url)
    {
        OnLoading?.Invoke(true);

        UnityWebRequest request = UnityWebRequest.Get(url);

        yield return request.SendWebRequest();

        // Loading is switched off before the result is checked, so it ends on both success and
        // failure.
        OnLoading?.Invoke(false);

        if (request.result == UnityWebRequest.Result.Success)
        {
            OnThumbnailDownloaded?.Invoke(request.downloadHandler.data);
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnThumbnailDownloaded?.Invoke(null);
        }
    }

    private IEnumerator AppPictureRoutine(string url)
    {
        OnLoading?.Invoke(true);

        UnityWebRequest request = UnityWebRequest.Get(url);

        yield return request.SendWebRequest();

        OnLoading?.Invoke(false);

        if (request.result == UnityWebRequest.Result.Success)
        {
            OnPictureDownloaded?.Invoke(request.downloadHandler.data);
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnRequestError?.Invoke(request.responseCode);
        }
    }

    private IEnumerator AppInstallerDownloadRoutine()
    {
        downloadPanel.SetActive(true);
        downloadText.text = downloadLabel + ' ' + SessionManager.instance.CurrentAppDto.name;

        print($"will download from url: {_appDtoBeingDownloaded.installer.url}");

        UnityWebRequest request = UnityWebRequest.Get(_appDtoBeingDownloaded.installer.url);
        // The file name comes from server data, so the combined path is checked before anything is
        // written.
        string filePathToDownload = Path.Combine(DeviceFileManager.instance.AppsFolderPath, _appDtoBeingDownloaded.installer.name + '.' + _appDtoBeingDownloaded.installer.extension);

        // Rejects names that would escape the apps folder, for example "../x", before any file is
        // created or tracked.
        if (!IsInsideFolder(DeviceFileManager.instance.AppsFolderPath, filePathToDownload))
        {
            downloadPanel.SetActive(false);
            _appDtoBeingDownloaded = null;
            OnAppDownloadError?.Invoke();
            yield break;
        }

        // Tracked before sending, so a cancel in the middle of the download still deletes the
        // partial file.
        downloadedFilePaths.Add(filePathToDownload);

        print("file path: " + filePathToDownload);

        // Streams the response straight to disk instead of holding it in memory.
        request.downloadHandler = new DownloadHandlerFile(filePathToDownload);

        downloadRequests.Add(request);

        // Must run before SendWebRequest so filesDownloadCount and the progress bar are reset
        // before the watcher reads them.
        ManageAppDownloadProgress(request);

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            // No extra binaries means the main file alone completes the install.
            if (_appDtoBeingDownloaded.installer.installers.Count == 0)
            {
                print("this installer has no binaries");
                _appDtoBeingDownloaded = null;

                OnAppInstallerDownloaded?.Invoke();
            }
            else
            {
                print("will download binaries");
                DownloadAppInstallerBinaries(_appDtoBeingDownloaded.installer.installers);
            }
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            downloadPanel.SetActive(false);
            _appDtoBeingDownloaded = null;
            OnAppDownloadError?.Invoke();
        }
    }

    private IEnumerator DownloadAppInstallerBinaryRoutine(AppBinaryDTO appBinary)
    {
        print("will download binary: " + appBinary.name + '.' + appBinary.extension);
        UnityWebRequest request = UnityWebRequest.Get(appBinary.url);

        print("binary url: " + appBinary.url);

        // The extension "bin" is left off the name: name "data" with extension "bin" gives "data",
        // while extension "dll" gives "data.dll".
        string filePathToDownload = Path.Combine(DeviceFileManager.instance.AppsFolderPath, appBinary.name + (appBinary.extension != "bin" ? '.' + appBinary.extension : ""));

        if (!IsInsideFolder(DeviceFileManager.instance.AppsFolderPath, filePathToDownload))
        {
            downloadPanel.SetActive(false);
            _appDtoBeingDownloaded = null;
            OnAppDownloadError?.Invoke();
            yield break;
        }

        downloadedFilePaths.Add(filePathToDownload);

        print("binary path: " + filePathToDownload);

        request.downloadHandler = new DownloadHandlerFile(filePathToDownload);

        downloadRequests.Add(request);

        // Each binary gets its own watcher, which adds this file's share to the shared
        // appDownloadProgress.
        StartCoroutine(CheckAppDownloadProgress(request));

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            print(appBinary.name + " downloaded");

            // Advances the queue only after this file is fully on disk, so binaries always
            // download one at a time.
            AppInstallerBinariesQueue();
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            downloadPanel.SetActive(false);
            _appDtoBeingDownloaded = null;
            // A failed binary stops the chain; the remaining binaries in _appBinaries are not
            // started.
            OnAppDownloadError?.Invoke();
        }
    }

    private IEnumerator DownloadCCDataRoutine()
    {
        AppDTO currentAppDto = SessionManager.instance.CurrentAppDto;

        UnityWebRequest request = UnityWebRequest.Get(currentAppDto.installDataUrl);

        print($"ccdata url: {currentAppDto.installDataUrl}");

        string currentAppExecName = DeviceFileManager.instance.GetCurrentAppExecutableName();

        // Creates the fixed nested folder tree inside the apps folder if needed, since
        // DownloadHandlerFile writes into an existing directory.
        string directory = Path.Combine(DeviceFileManager.instance.AppsFolderPath, "ClinicalCase", "ClinicalCase_Data", "StreamingAssets", "CCData");

        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The variable now holds the full target file path, the zip inside that folder.
        directory = Path.Combine(directory, "ccdata.zip");

        // Not tracked in downloadedFilePaths, so CancelAppDownload does not delete this file.
        request.downloadHandler = new DownloadHandlerFile(directory);

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            OnCCDataDownloaded?.Invoke();
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnRequestError?.Invoke(request.responseCode);
        }
    }

    IEnumerator CheckAppDownloadProgress(UnityWebRequest request)
    {
        // Holds the progress seen on the previous frame, starting at 0.
        float downloadGap = 0;
        while (!request.isDone)
        {
            print($"downloading from url: {request.url}");
            print($"download progress: {request.downloadProgress}");

            float progress = request.downloadProgress;

            // Per-frame delta: with progress 0.30 after 0.10, the gap is 0.20; with 3 files, about
            // 0.067 is added to the total.
            downloadGap = progress - downloadGap;

            appDownloadProgress += (downloadGap / filesDownloadCount);

            downloadProgressSlider.value = appDownloadProgress;

            // The slider value times 100 with format "00.00", for example 0.4567 shows as
            // "45.67%".
            downloadProgressText.text = (downloadProgressSlider.value * 100).ToString("00.00") + '%';

            // Saves this frame's progress so the next frame adds only the new part.
            downloadGap = progress;

            yield return null;
        }

        // Counted when the request is done, whether it succeeded or failed.
        downloadedFiles++;

        // The panel hides only after every file's watcher has finished, which is why
        // filesDownloadCount must already be set when these watchers run.
        if (downloadedFiles == filesDownloadCount)
        {
            downloadPanel.SetActive(false);
        }
    }

    IEnumerator LauncherVersionRoutine(bool isActive = true)
    {
        UnityWebRequest request = UnityWebRequest.Get(launcherVersionUrl);

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            // The body is the version text and is passed on as-is; nothing is raised when the
            // request fails.
            OnGotLauncherVersion(request.downloadHandler.text, isActive);
        }
    }

    IEnumerator LauncherSetupDownload()
    {
        UnityWebRequest request = UnityWebRequest.Get(launcherDownloadUrl);
        launcherDownloadRequest = request;

        // The setup file is saved into the apps folder under a fixed name, replacing any earlier
        // download.
        string filePathToDownload = Path.Combine(DeviceFileManager.instance.AppsFolderPath, "launchersetup.exe");

        request.downloadHandler = new DownloadHandlerFile(filePathToDownload);

        // Stops any watcher left from an earlier download so two watchers never drive the same
        // slider.
        if (launcherProgressRoutine != null)
        {
            StopCoroutine(launcherProgressRoutine);
            launcherProgressRoutine = null;
        }

        launcherProgressRoutine = StartCoroutine(CheckLauncherDownloadProgress(request));

        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            OnGotNewLauncherInstallation?.Invoke();
        }
        else if (request.result != UnityWebRequest.Result.InProgress)
        {
            OnLauncherUpdateError?.Invoke(request.responseCode);
        }
    }

    IEnumerator CheckLauncherDownloadProgress(UnityWebRequest request)
    {
        // The panel is shown here, so it appears only once a launcher download has started.
        launcherDownloadPanel.SetActive(true);

        launcherDownloadProgressSlider.value = 0;
        launcherDownloadProgressText.text = 0.ToString();

        while (!request.isDone)
        {
            // A single file, so the raw request progress goes straight to the slider without
            // scaling.
            launcherDownloadProgressSlider.value = request.downloadProgress;
            launcherDownloadProgressText.text = (request.downloadProgress * 100).ToString("00.00") + '%';
            yield return null;
        }
    }

    private UnityWebRequest APIRequest(
        string url,
        string method,
        object body = null,
        bool isIdentity = false,
        bool identityWithToken = false,
        Dictionary<string, string> newHeaders = null)
    {
        // The request starts with no upload handler and only a "platform" header; later steps add
        // auth, extra headers, a body and a buffered download handler.
        UnityWebRequest request = new UnityWebRequest(url, method);
        request.SetRequestHeader("platform", 4.ToString());

        // Host API calls always carry the bearer id token, whatever identityWithToken says.
        if (!isIdentity)
        {
            request.url = url;
            request.SetRequestHeader("Authorization", "Bearer " + tokenDTO.idToken);
        }
        else
        {
            // Identity calls send authHost as the referer and add the bearer token only when
            // asked.
            request.SetRequestHeader("referer", authHost);

            if (identityWithToken)
            {
                request.SetRequestHeader("Authorization", "Bearer " + tokenDTO.idToken);
            }
        }

        // Extra headers are set after the auth headers, so one named Authorization would replace
        // the bearer value.
        if (newHeaders != null)
        {
            foreach (var newHeader in newHeaders)
            {
                request.SetRequestHeader(newHeader.Key, newHeader.Value);
            }
        }

        // String bodies are taken as JSON that is already serialized and sent unchanged; a blank
        // string gives an upload handler with no data.
        if (body is string stringBody)
        {
            request.SetRequestHeader("Content-Type", "application/json");

            request.uploadHandler = new UploadHandlerRaw(string.IsNullOrWhiteSpace(stringBody) ? null : Encoding.UTF8.GetBytes(stringBody));
        }
        else if (body != null)
        {
            request.SetRequestHeader("Content-Type", "application/json");

            // Other objects go through Unity's JsonUtility, which writes only the fields it can
            // serialize.
            string data = JsonUtility.ToJson(body);

            request.uploadHandler = new UploadHandlerRaw(string.IsNullOrWhiteSpace(data) ? null : Encoding.UTF8.GetBytes(data));
        }
        // Always buffered, so callers can read downloadHandler.text; download routines that write
        // to disk replace this handler.
        request.downloadHandler = new DownloadHandlerBuffer();

        return request;
    }

    private static bool IsInsideFolder(string folder, string path)
    {
        // The trailing separator stops sibling folders from matching: with folder "C:\Apps", the
        // path "C:\Apps2\x" fails because it does not start with "C:\Apps\".
        string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves "." and ".." segments, so "Apps\..\x" is compared as its real
        // location.
        string fullPath = Path.GetFullPath(path);
        // The comparison ignores case, so paths that differ only by letter case still count as
        // inside.
        return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the caller must stop because the session was reset; forceError skips the
    /// status check and always resets.
    /// </summary>
    private bool UnauthorizedError(UnityWebRequest request, bool forceError = false)
    {
        if (!forceError)
        {
            if (request.responseCode == 401)
            {
                // Moves the UI back to the login screen in three steps (internal page, view,
                // external page) and then clears the session, so nothing keeps using the old
                // tokens.
                UIManager.instance.GoToInternalContent((int)InternalPages.LOADING);
                UIManager.instance.GoToView((int)Views.LOGIN);
                UIManager.instance.GoToExternalContent((int)ExternalPages.LOGIN);

                SessionManager.instance.ResetSession();
                OnLoading?.Invoke(false);

                return true;
            }
            return false;
        }

        UIManager.instance.GoToInternalContent((int)InternalPages.LOADING);
        UIManager.instance.GoToView((int)Views.LOGIN);
        UIManager.instance.GoToExternalContent((int)ExternalPages.LOGIN);

        SessionManager.instance.ResetSession();
        OnLoading?.Invoke(false);

        return true;
    }
}
