/*
 * Keeps the device's identity and local files for the launcher. On first run it builds an id from
 * a new GUID, the first active non-loopback MAC address and the disk serials read through
 * PowerShell, then caches all three in PlayerPrefs. Start also loads any saved license JSON and
 * creates the Apps folder, plus a Token folder holding an empty token.txt. OpenAppByCommandLine
 * passes the current tokens, user id, token file path and language to a launched app.
 * OnApplicationFocus later reads that token file back, decrypts it into APIManager and deletes it.
 * When APIManager reports a downloaded installer, it is run elevated from the Apps folder, and
 * OnAppInstalled fires once it exits or fails to start.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
using Newtonsoft.Json;
using Debug = UnityEngine.Debug;

public class DeviceFileManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later copy destroys its own GameObject, so other
    /// classes reach this one through it.
    /// </summary>
    public static DeviceFileManager instance;

    [SerializeField] private AppWindow windowController;

    private string macAddress, uuid, hddSerial;
    
    [SerializeField] private LicenseDTO _savedLicenseDto;

    private string appsFolderPath;
    /// <summary>
    /// Holds the Token folder path only briefly during Start, then the full path of token.txt
    /// inside it; it stays null until Start runs.
    /// </summary>
    public string tokenPath;

    public string MacAddress => macAddress;
    public string Uuid => uuid;
    public string HddSerial => hddSerial;
    public LicenseDTO SavedLicenseDto { get => _savedLicenseDto; set => _savedLicenseDto = value; }
    public string AppsFolderPath => appsFolderPath;
    public string TokenPath => tokenPath;

    public delegate void AppEvents();

    /// <summary>
    /// Raised when an installer process exits, and also when it cannot be started, so listeners are
    /// signalled after a start failure as well.
    /// </summary>
    public static event AppEvents OnAppInstalled;
    public static event AppEvents OnAppOpen;
    
    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }
    
    /// <summary>
    /// A launched app can leave an encrypted token in token.txt; on regaining focus it is
    /// decrypted, passed to APIManager.ChangeToken and deleted, so each token is applied once. The
    /// empty file created in Start is skipped by the whitespace check.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            // tokenPath is null before Start runs, so focus events that come earlier are ignored.
            if (!string.IsNullOrWhiteSpace(tokenPath))
            {
                if (File.Exists(tokenPath))
                {
                    string encryptedTokenJson = File.ReadAllText(tokenPath);

                    if (!string.IsNullOrWhiteSpace(encryptedTokenJson))
                    {
                        string tokenJson = Crypto.DecryptString(SecurityInfo.encryptKey, encryptedTokenJson);
                        TokenDTO tokenDto = JsonConvert.DeserializeObject<TokenDTO>(tokenJson);

                        APIManager.instance.ChangeToken(tokenDto);
                        File.Delete(tokenPath);
                    }
                }
            }
        }
    }

    private void Start()
    {
        windowController.OnNoBorderBtnClick();
        
        // All three ids are rebuilt together if any key is missing, so losing one key also
        // replaces the GUID.
        if (!PlayerPrefs.HasKey("mac_address") || !PlayerPrefs.HasKey("hdd_serial") || !PlayerPrefs.HasKey("uuid"))
        {
            uuid = System.Guid.NewGuid().ToString(); 
            
            // Takes the first interface that is up and not loopback; FirstOrDefault yields null
            // when no interface qualifies.
            macAddress = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
            
            hddSerial = DeviceFileManager.ExecuteProcessTerminal("Get-CimInstance -ClassName Win32_DiskDrive | Select-Object -ExpandProperty SerialNumber");
            // ExecuteProcessTerminal joins output lines with ", ", so two disks reported as AB12
            // and CD34 arrive as "AB12, CD34" and become "AB12,CD34" once spaces are removed; the
            // literal header word and new lines are stripped as well.
            hddSerial = hddSerial.Replace("SerialNumber", string.Empty).Replace(Environment.NewLine, string.Empty).Replace(" ", string.Empty);
            
            PlayerPrefs.SetString("mac_address", macAddress);
            PlayerPrefs.SetString("hdd_serial", hddSerial);
            PlayerPrefs.SetString("uuid", uuid);
        }
        else
        {
            macAddress = PlayerPrefs.GetString("mac_address");
            uuid = PlayerPrefs.GetString("uuid");
            hddSerial = PlayerPrefs.GetString("hdd_serial");
        }
        
        // This JSON is written by LicenseManager.SaveLicense.
        if (PlayerPrefs.HasKey("license"))
        {
            string licenseJson = PlayerPrefs.GetString("license");
            _savedLicenseDto = JsonUtility.FromJson<LicenseDTO>(licenseJson);
        }

        appsFolderPath = Path.Combine(Application.dataPath, "Apps");
        tokenPath = Path.Combine(Application.dataPath, "Token");

        if (!Directory.Exists(appsFolderPath))
        {
            Directory.CreateDirectory(appsFolderPath);
        }

        if (!Directory.Exists(tokenPath))
        {
            Directory.CreateDirectory(tokenPath);
        }
        
        // The folder has to exist before the file inside it can be created; from here on tokenPath
        // points to token.txt rather than to the folder.
        tokenPath = Path.Combine(tokenPath, "token.txt");

        if (!File.Exists(tokenPath))
        {
            // File.Create returns an open stream, which is disposed at once so the file is not
            // held open for later reads and deletes.
            File.Create(tokenPath).Dispose();
        }

        // Flushes the device ids written above to disk.
        PlayerPrefs.Save();
    }
    
    /// <summary>
    /// The installer handler is subscribed only while this component is enabled, so a disabled
    /// manager runs no installers.
    /// </summary>
    private void OnEnable()
    {
        APIManager.OnAppInstallerDownloaded += APIManagerOnAppInstallerDownloaded;
    }

    private void OnDisable()
    {
        APIManager.OnAppInstallerDownloaded -= APIManagerOnAppInstallerDownloaded;
    }

    /// <summary>
    /// Clears downloaded installers, then starts the app at filePath with session arguments; any
    /// exception from Process.Start is only logged.
    /// </summary>
    public void OpenAppByCommandLine(string filePath, bool hasArguments)
    {
        ClearAppsFolder();

        string language;

        // Locale codes map to the word passed after -lang: en-US gives english and es-ES gives
        // spanish. Every other code, including other English regions, gives portugues.
        switch (LocalizationSettings.SelectedLocale.Identifier.Code)
        {
            case "en-US":
                language = "english";
                break;
            case "es-ES":
                language = "spanish";
                break;
            default:
                language = "portugues";
                break;
        }

        // Token values are concatenated unquoted, while the token path is percent-escaped so that,
        // for example, C:\My Apps becomes a single argument, C%3A%5CMy%20Apps.
        string arguments = "-idToken " + APIManager.instance.Token.idToken 
                           + " -refreshToken " + APIManager.instance.Token.refreshToken 
                           + " -expiresAt " + APIManager.instance.Token.expiresAt 
                           + " -userId " + SessionManager.instance.CurrentUserDto.id
                           + " -tokenPath " + Uri.EscapeDataString(tokenPath)
                           + " -lang " + language;

        try
        {
            if (hasArguments)
            {
                // Process.Start can return null when no new process is created, hence the
                // null-conditional dispose; disposing frees only the handle and does not stop the
                // app.
                Process.Start(filePath, "--args " + arguments)?.Dispose();
            }
            else
            {
                Process.Start(filePath)?.Dispose();
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }
    
    /// <summary>
    /// Runs one PowerShell command in a hidden window and returns its trimmed, non-empty output
    /// lines joined by ", ". Error text or an exception is logged and returned as a string starting
    /// with "ERRO: ", so exceptions are not passed on to callers.
    /// </summary>
    public static string ExecuteProcessTerminal(string command)
    {
        // The command is wrapped in double quotes inside -Command, so it must not contain double
        // quotes of its own.
        ProcessStartInfo psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-Command \"{command}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using (Process proc = Process.Start(psi))
            {
                string output = proc.StandardOutput.ReadToEnd();
                string error = proc.StandardError.ReadToEnd();
                proc.WaitForExit();

                // Standard error wins over standard output: even when output was produced, any
                // error text replaces the result.
                if (!string.IsNullOrEmpty(error))
                {
                    Debug.LogError("Erro do PowerShell: " + error);
                    return "ERRO: " + error;
                }

                List<string> trimmedLines = output
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                
                return string.Join(", ", trimmedLines);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Falha ao executar o processo do PowerShell: " + ex.Message);
            return "ERRO: " + ex.Message;
        }
    }
    
    /// <summary>
    /// Builds the installer path from the current app's installer name and extension, and runs it
    /// only if the path resolves inside the Apps folder.
    /// </summary>
    private void APIManagerOnAppInstallerDownloaded()
    {
        AppDTO currentAppDto = SessionManager.instance.CurrentAppDto;
        
        // GetFullPath resolves segments such as ".."; the root gets exactly one trailing
        // separator, so a sibling folder like Apps2 cannot pass the prefix check. For example, the
        // name ..\x resolves beside Apps and is rejected.
        string appsRoot = Path.GetFullPath(appsFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string appFilePath = Path.GetFullPath(Path.Combine(appsRoot, currentAppDto.installer.name + "." + currentAppDto.installer.extension));

        if (!appFilePath.StartsWith(appsRoot, StringComparison.OrdinalIgnoreCase))
        {
            Debug.LogError("Installer path outside apps folder: " + appFilePath);
            return;
        }

        print("app installer path: " + appFilePath);

        Process proc = new Process();
        proc.StartInfo.FileName = appFilePath;
        proc.StartInfo.UseShellExecute = true;
        // With UseShellExecute, the runas verb asks Windows to start the installer elevated.
        proc.StartInfo.Verb = "runas";
        try
        {
            proc.Start();
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
            // A start failure still raises OnAppInstalled so listeners can move on; the early
            // return skips the wait coroutine.
            OnAppInstalled();
            return;
        }

        StartCoroutine(WaitForFinishedInstall(proc));
    }

    /// <summary>
    /// Polls once per frame until the installer exits, then frees the process handle and raises
    /// OnAppInstalled. The coroutine stops if its GameObject is deactivated or destroyed first.
    /// </summary>
    public IEnumerator WaitForFinishedInstall(Process _proc)
    {
        while (!_proc.HasExited)
        {
            yield return null;
        }
        
        _proc.Dispose();
        OnAppInstalled();
    }

    /// <summary>
    /// Deletes only the files directly in the Apps folder; subfolders and their contents are kept,
    /// and a missing folder is a no-op.
    /// </summary>
    public void ClearAppsFolder()
    {
        if (Directory.Exists(appsFolderPath))
        {
            string[] filePaths = Directory.GetFiles(appsFolderPath);

            if (filePaths.Length > 0)
            {
                foreach (string filePath in filePaths)
                {
                    print("deleting file: " + filePath);
                    if (File.Exists(filePath)) 
                    {
                        File.Delete(filePath); 
                    }
                    print("file deleted");
                }
            }
        }
    }
    
    /// <summary>
    /// Builds the registration payload from the current license activation id and the encrypted MAC
    /// of every non-loopback interface, whether up or down. Start, by contrast, picks a single
    /// active MAC. SessionManager's current license must be set before this is called.
    /// </summary>
    public MachineRegistryDTO GetMachineRegistry()
    {
        MachineRegistryDTO machineRegistryDto = new MachineRegistryDTO();
        machineRegistryDto.licenseActivationId = SessionManager.instance.CurrentLicenseDto.licenseActivationId;

        foreach (var mac in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                     .Select(nic => nic.GetPhysicalAddress().ToString()).ToList())
        {
            print(mac);
            machineRegistryDto.macAddresses.Add(Crypto.EncryptString(SecurityInfo.encryptKey, mac));
        }

        return machineRegistryDto;
    }
    
    /// <summary>
    /// FormD splits each accented letter into a base letter plus a combining mark, and the marks
    /// are dropped: "Ótimo" becomes "Otimo", while letters with no decomposition, such as ø, stay
    /// as they are.
    /// </summary>
    public static string RemoveAccents(string input)
    {
        string normalizedString = input.Normalize(NormalizationForm.FormD);
        
        return new string(normalizedString
            .ToCharArray()
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            .ToArray());
    }
    
    /// <summary>
    /// Derives the executable name from the current app. For appType 2 it keeps only the first
    /// word, lower-cased, then title-cased by the current culture and stripped of accents, so
    /// "Ótimo Jogo" gives "Otimo"; other types use the title unchanged. A subtitle containing
    /// retorno, follow or seguimiento in any case appends Retorno, giving "OtimoRetorno".
    /// </summary>
    public string GetCurrentAppExecutableName()
    {
        AppDTO currentApp = SessionManager.instance.CurrentAppDto;
        string executableName = currentApp.title;

        if (currentApp.appType == 2)
        {
            if (currentApp.title.Contains(" "))
            {
                executableName = currentApp.title.Remove(currentApp.title.IndexOf(' ')).ToLower();
            }
            else
            {
                executableName = currentApp.title.ToLower();
            }
            
            executableName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(executableName);
            executableName = DeviceFileManager.RemoveAccents(executableName);
        }

        if (currentApp.subtitle.ToLower().Contains("retorno") || currentApp.subtitle.ToLower().Contains("follow") ||
            currentApp.subtitle.ToLower().Contains("seguimiento"))
        {
            executableName += "Retorno";
        }

        return executableName;
    }
}
