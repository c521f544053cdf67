/*
 * Manages the device license and the machine nickname for both launcher views. After login,
 * CheckLicenseLocally either sends a stored license to APIManager for validation or, with none,
 * routes privileged roles to external content 1 and logs other users out with an error. Entering a
 * nickname activates a license; a successful reply saves both to PlayerPrefs and sets the license
 * on SessionManager, whose OnSetLicense event triggers machine-name registration and then the
 * internal view. In the internal view the class edits the stored nickname and frees the license,
 * reacting to APIManager's success and failure events. The licenseValidationError flag carries a
 * failed validation into the next check or activation reply.
 */
using System;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LicenseManager : MonoBehaviour
{
    public static LicenseManager Instance;
    
    [SerializeField] private ExternalLauncherBehaviour externalLauncher;
    [SerializeField] private TMP_InputField nicknameInput;
    [SerializeField] private TMP_Text nicknameErrorMessage;
    /// <summary>
    /// Local copy, kept in step with DeviceFileManager.SavedLicenseDto by SaveLicense and
    /// DeleteLicense.
    /// </summary>
    private LicenseDTO _savedLicenseDto;
    [SerializeField] private Button registerNicknameButton;
    
    private GameObject loginErrorMessage;
    private TMP_Text loginErrorText;
    private InputFieldExtra nicknameInputFieldExtra;

    /// <summary>
    /// The nickname typed at activation time; it is written to device_nickname only once activation
    /// succeeds.
    /// </summary>
    private string tempNickname;
    
    /// <summary>
    /// Set when a validation reply is false or an error; cleared after its message is shown, and on
    /// every enable.
    /// </summary>
    private bool licenseValidationError;
    
    /// <summary>
    /// Outcome of a validation reply: the exact text true or false, with anything else counted as
    /// Error.
    /// </summary>
    public enum ValidateType
    {
        True,
        False,
        Error,
    }
    
    #region INTERNAL LAUNCHER

     
    [SerializeField] private InternalLauncherBehaviour internalLauncher;
    [SerializeField] private TMP_InputField nicknameUpdateField;
    [SerializeField] private TMP_Text nicknameUpdateErrorMessage;
    [SerializeField] private GameObject saveNicknameBtn;
    [SerializeField] private GameObject cancelNicknameBtn;
    [SerializeField] private GameObject editNicknameBtn;
    
    private InputFieldExtra nicknameUpdateInputExtra;

    /// <summary>
    /// The nickname shown in the edit field; loaded from device_nickname on reset and replaced by
    /// the typed value before an update request.
    /// </summary>
    private string tempUpdatedNickname;
    
    [SerializeField] private Button freeLicenseButton;
    [SerializeField] private GameObject freeLicensePopup;
    [SerializeField] private GameObject freeLicenseErrorPopup;
    
    
    #endregion

    #region Unity Methods

    /// <summary>
    /// Sets up the singleton. Button and input listeners are attached once here, while API
    /// subscriptions follow OnEnable and OnDisable.
    /// </summary>
    private void Awake()
    {
        if (Instance != null)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
        }
        
        registerNicknameButton.onClick.AddListener(RegisterMachineNickname);
        nicknameInput.onValueChanged.AddListener(CheckNicknameField);
    }
    
    /// <summary>
    /// The login error label comes from the external launcher, so externalLauncher and its
    /// loginErrorMessage must be set before this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        loginErrorMessage = externalLauncher.loginErrorMessage;
        loginErrorText = loginErrorMessage.GetComponent<TMP_Text>();
        nicknameInputFieldExtra = nicknameInput.GetComponent<InputFieldExtra>();
        
        APIManager.OnRegisteredMachineNames += APIManager_OnRegisteredMachineNames;
        APIManager.OnLicenseActivated += APIManager_OnLicenseActivated;
        APIManager.OnLicenseValidated += APIManager_OnLicenseValidated;
        SessionManager.OnSetLicense += SessionManager_OnSetLicense;

        licenseValidationError = false;
        
        APIManager.OnLicenseFreed += APIManager_OnLicenseFreed;
        APIManager.OnFreeLicenseError += APIManager_OnFreeLicenseError;
        APIManager.OnNicknameUpdated += APIManager_OnNicknameUpdated;
        APIManager.OnNicknameUpdateFailed += APIManager_OnNicknameUpdateFailed;

        freeLicenseButton.onClick.AddListener(() =>
        {
            freeLicensePopup.SetActive(true);
        });

        freeLicensePopup.SetActive(false);
        freeLicenseErrorPopup.SetActive(false);
        
        nicknameUpdateInputExtra = nicknameUpdateField.GetComponent<InputFieldExtra>();
        nicknameUpdateInputExtra.SetField();
        
        // The edit field starts locked and filled with the stored nickname.
        ResetUpdateNicknameField();
    }

    private void OnDisable()
    {
        APIManager.OnRegisteredMachineNames -= APIManager_OnRegisteredMachineNames;
        APIManager.OnLicenseActivated -= APIManager_OnLicenseActivated;
        APIManager.OnLicenseValidated -= APIManager_OnLicenseValidated;
        SessionManager.OnSetLicense -= SessionManager_OnSetLicense;
        
        APIManager.OnLicenseFreed -= APIManager_OnLicenseFreed;
        APIManager.OnFreeLicenseError -= APIManager_OnFreeLicenseError;
        APIManager.OnNicknameUpdated -= APIManager_OnNicknameUpdated;
        APIManager.OnNicknameUpdateFailed -= APIManager_OnNicknameUpdateFailed;
    }

    #endregion

    #region EXTERNAL LAUNCHER

    /// <summary>
    /// Clears earlier errors and remembers the nickname so the activation reply can store it; the
    /// result arrives in APIManager_OnLicenseActivated.
    /// </summary>
    public void RegisterMachineNickname()
    {
        string nickname = nicknameInput.text;
        nicknameInputFieldExtra.ResetContour();
        nicknameErrorMessage.text = string.Empty;
        tempNickname = nickname;
        APIManager.instance.ActivateLicense(nickname);
    }
    
    /// <summary>
    /// Runs on every edit and enables the register button only for non-blank text of at least two
    /// characters. "A" and "   " are refused and "AB" passes; length counts spaces, so " A" also
    /// passes.
    /// </summary>
    public void CheckNicknameField(string nickname)
    {
        registerNicknameButton.interactable = false;
        
        if (!string.IsNullOrWhiteSpace(nickname))
        {
            if (nickname.Length < 2)
            {
                nicknameInputFieldExtra.SetErrorContour();
                nicknameErrorMessage.text = UIManager.GetLocalizedString("nickname_min_error");
            }
            else
            {
                nicknameInputFieldExtra.SetOkColor();
                nicknameErrorMessage.text = string.Empty;
                registerNicknameButton.interactable = true;
            }
        }
        else
        {
            nicknameInputFieldExtra.SetErrorContour();
            nicknameErrorMessage.text = UIManager.GetLocalizedString("nickname_empty_error");
        }
    }

    public void ResetNicknameFields()
    {
        registerNicknameButton.interactable = false;
        nicknameInput.text = String.Empty;
        nicknameErrorMessage.text = String.Empty;
        nicknameInputFieldExtra.ResetContour();
    }
    
    /// <summary>
    /// Decides what happens after login from the stored license and the validation flag. Without a
    /// license, profissional, administrador and representanteComercial users go to external content
    /// 1, while anyone else sees the validation or no-license message and the session is reset.
    /// With a license, a pending validation error is shown and the session reset; otherwise the
    /// license goes to the server and the answer arrives in APIManager_OnLicenseValidated.
    /// </summary>
    public void CheckLicenseLocally()
    {
        if (DeviceFileManager.instance.SavedLicenseDto == null)
        {
            UIManager.instance.Loading(false);
            int profileType = SessionManager.instance.CurrentUserDto.role;
            
            if (profileType == (int)UserRole.profissional || profileType == (int)UserRole.administrador || profileType == (int)UserRole.representanteComercial)
            {
                UIManager.instance.GoToExternalContent(1);
            } else if (licenseValidationError)
            {
                loginErrorText.text = UIManager.GetLocalizedString("LICENSE_VALIDATION_ERROR");
                loginErrorMessage.SetActive(true);
                SessionManager.instance.ResetSession();
                licenseValidationError = false;
            }
            else
            {
                loginErrorText.text = UIManager.GetLocalizedString("ERROR_NO_LOCAL_LICENSE");
                loginErrorMessage.SetActive(true);
                SessionManager.instance.ResetSession();
                licenseValidationError = false;
            }
        }
        else
        {
            if (licenseValidationError)
            {
                UIManager.instance.Loading(false);
                loginErrorText.text = UIManager.GetLocalizedString("LICENSE_VALIDATION_ERROR");
                loginErrorMessage.SetActive(true);
                SessionManager.instance.ResetSession();
                licenseValidationError = false;
            }
            else
            {
                APIManager.instance.ValidateLicense();
            }
        }
    }

    #endregion

    #region INTERNAL LAUNCHER

    /// <summary>
    /// Unlocks the nickname field and swaps the edit button for the save and cancel buttons.
    /// </summary>
    public void EditNicknameField()
    {
        editNicknameBtn.SetActive(false);
        saveNicknameBtn.SetActive(true);
        cancelNicknameBtn.SetActive(true);
        nicknameUpdateField.interactable = true;
        nicknameUpdateField.Select();
    }

    /// <summary>
    /// Returns the internal nickname field to view mode with the stored nickname. The edit button
    /// is shown only to the three privileged roles, and is left as it is when no user is set.
    /// </summary>
    public void ResetUpdateNicknameField()
    {
        UserDTO userDto = SessionManager.instance.CurrentUserDto;

        if (userDto != null)
        {
            editNicknameBtn.SetActive(userDto.role == (int)UserRole.representanteComercial ||
                                      userDto.role == (int)UserRole.administrador ||
                                      userDto.role == (int)UserRole.profissional);
        }

        saveNicknameBtn.SetActive(false);
        cancelNicknameBtn.SetActive(false);
        nicknameUpdateField.interactable = false;
        nicknameUpdateInputExtra.ResetContour();
        tempUpdatedNickname = PlayerPrefs.GetString("device_nickname");
        nicknameUpdateField.text = tempUpdatedNickname;
    }

    /// <summary>
    /// Validates like CheckNicknameField, but on save. The typed text is kept in
    /// tempUpdatedNickname and stored only when APIManager_OnNicknameUpdated fires.
    /// </summary>
    public void ChangeDeviceNickname()
    {
        string nickname = nicknameUpdateField.text;

        if (!string.IsNullOrWhiteSpace(nickname))
        {
            if (nickname.Length < 2)
            {
                nicknameUpdateInputExtra.SetErrorContour();
                nicknameUpdateErrorMessage.text = UIManager.GetLocalizedString("nickname_min_error");
            }
            else
            {
                nicknameUpdateInputExtra.ResetContour();
                nicknameUpdateErrorMessage.text = string.Empty;
                tempUpdatedNickname = nickname;
                APIManager.instance.UpdateDeviceNickname(nicknameUpdateField.text);
            }
        }
        else
        {
            nicknameUpdateInputExtra.SetErrorContour();
            nicknameUpdateErrorMessage.text = UIManager.GetLocalizedString("nickname_empty_error");
        }
    }

    public void FreeLicense()
    {
        APIManager.instance.FreeLicense();
    }

    #endregion
    
    /// <summary>
    /// Keeps the license in three places: this class, DeviceFileManager.SavedLicenseDto, and the
    /// license key in PlayerPrefs, which DeviceFileManager reads on the next Start.
    /// </summary>
    public void SaveLicense(LicenseDTO licenseDto)
    {
        string licenseJson = JsonUtility.ToJson(licenseDto);
        _savedLicenseDto = licenseDto;
        DeviceFileManager.instance.SavedLicenseDto = licenseDto;

        PlayerPrefs.SetString("license", licenseJson);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Clears the same three places, so a later CheckLicenseLocally takes its no-license branch.
    /// </summary>
    public void DeleteLicense()
    {
        _savedLicenseDto = null;
        DeviceFileManager.instance.SavedLicenseDto = null;
        PlayerPrefs.DeleteKey("license");
        PlayerPrefs.Save();
    }
    
    #region API EVENTS
    
    /// <summary>
    /// A reply with a machineIdentity counts as success: the nickname and license are stored and
    /// set on the session. Any other reply shows an error. A pending validation error takes
    /// priority; next, ERROR_FIELD_VALIDATION returns to the nickname view; otherwise the limit or
    /// same-name message is shown on the splash and the session is reset.
    /// </summary>
    private void APIManager_OnLicenseActivated(string json)
    {
        try
        {
            // A reply of null deserializes to null, so the next line throws and the catch block
            // handles it like a parse failure.
            LicenseDTO licenseDto = JsonConvert.DeserializeObject<LicenseDTO>(json);

            if (!string.IsNullOrWhiteSpace(licenseDto.machineIdentity))
            {
                // Stored before the session license is set, so device_nickname is already present
                // when ResetUpdateNicknameField reads it.
                PlayerPrefs.SetString("device_nickname", tempNickname);
                PlayerPrefs.Save();
                LicenseManager.Instance.SaveLicense(licenseDto);
                
                SessionManager.instance.SetCurrentLicense(licenseDto);
            }
            else
            {
                if (licenseValidationError)
                {
                    loginErrorText.text = UIManager.GetLocalizedString("LICENSE_VALIDATION_ERROR");
                    licenseValidationError = false;
                    UIManager.instance.GoToExternalContent((int)ExternalLauncherViews.Splash);
                    SessionManager.instance.ResetSession();
                }
                else if (json.Contains("ERROR_FIELD_VALIDATION"))
                {
                    nicknameErrorMessage.text = UIManager.GetLocalizedString("ERROR_FIELD_VALIDATION");
                    UIManager.instance.GoToExternalContent((int)ExternalLauncherViews.Nickname);
                }
                else
                {
                    loginErrorText.text = json.Contains("ERROR_LIMIT_LICENSE")
                        ? UIManager.GetLocalizedString("ERROR_LIMIT_LICENSE")
                        : UIManager.GetLocalizedString("ERROR_SAME_MACHINE_NAME_LICENSE");

                    UIManager.instance.GoToExternalContent((int)ExternalLauncherViews.Splash);
                    SessionManager.instance.ResetSession();
                }

                UIManager.instance.Loading(false);
                loginErrorMessage.SetActive(true);
            }
        }
        catch
        {
            // Same choice of message as the branch above, applied to replies that are not license
            // JSON.
            if (licenseValidationError)
            {
                loginErrorText.text = UIManager.GetLocalizedString("LICENSE_VALIDATION_ERROR");
                licenseValidationError = false;
                UIManager.instance.GoToExternalContent((int)ExternalLauncherViews.Splash);
                SessionManager.instance.ResetSession();
            }
            else if (json.Contains("ERROR_FIELD_VALIDATION"))
            {
                nicknameErrorMessage.text = UIManager.GetLocalizedString("ERROR_FIELD_VALIDATION");
                UIManager.instance.GoToExternalContent((int)ExternalLauncherViews.Nickname);
            }
            else
            {
                loginErrorText.text = json.Contains("ERROR_LIMIT_LICENSE")
                    ? UIManager.GetLocalizedString("ERROR_LIMIT_LICENSE")
                    : UIManager.GetLocalizedString("ERROR_SAME_MACHINE_NAME_LICENSE");

                UIManager.instance.GoToExternalContent((int)ExternalLauncherViews.Splash);
                SessionManager.instance.ResetSession();
            }

            UIManager.instance.Loading(false);
            loginErrorMessage.SetActive(true);
        }
    }
    
    /// <summary>
    /// The text true reloads the stored license and sets it on the session. The text false, or any
    /// other reply, deletes the local license, sets licenseValidationError and reruns
    /// CheckLicenseLocally, which now takes the no-license branch. There, other roles see
    /// LICENSE_VALIDATION_ERROR and are logged out, while privileged roles go to external content 1
    /// with the flag still set for the activation reply.
    /// </summary>
    private void APIManager_OnLicenseValidated(string json)
    {
        ValidateType validateType = json == "true" ? ValidateType.True :
            json == "false" ? ValidateType.False : ValidateType.Error;
        
        switch (validateType)
        {
            case ValidateType.True:
                    // The license is read again from PlayerPrefs with Json.NET rather than taken
                    // from the in-memory copy.
                    string licenseString = PlayerPrefs.GetString("license");
                    LicenseDTO currentLicense = JsonConvert.DeserializeObject<LicenseDTO>(licenseString);

                    Debug.Log("will set current license");
                    SessionManager.instance.SetCurrentLicense(currentLicense);
                    break;

            case ValidateType.False:
                    DeleteLicense();
                    SessionManager.instance.ClearLicense();
                    licenseValidationError = true;
                    CheckLicenseLocally();
                    break;
            
            case ValidateType.Error:
                    licenseValidationError = true;
                    ValidateLicenseResponse response = JsonUtility.FromJson<ValidateLicenseResponse>(json);
                    DeleteLicense();
                    SessionManager.instance.ClearLicense();
                    CheckLicenseLocally();
                    break;
        }
    }
    
    /// <summary>
    /// Each time a license is set on the session, machine names are sent to the server; completion
    /// arrives in APIManager_OnRegisteredMachineNames.
    /// </summary>
    private void SessionManager_OnSetLicense()
    {
        APIManager.instance.RegisterMachineNames();
    }
    
    /// <summary>
    /// Finishes login into the internal view. The free-license button appears only for
    /// representanteComercial and profissional users with a stored license, so administrador is
    /// excluded.
    /// </summary>
    private void APIManager_OnRegisteredMachineNames()
    {
        UserDTO user = SessionManager.instance.CurrentUserDto;

        freeLicenseButton.gameObject.SetActive((user.role == (int)UserRole.representanteComercial || user.role == (int)UserRole.profissional) && PlayerPrefs.HasKey("license")); 
        
        ResetUpdateNicknameField();
        UIManager.instance.GoToView(UIManager.ViewType.Internal);
    }

    /// <summary>
    /// Frees the license locally once the server confirms: it hides the popup, removes the license
    /// environment variable, and clears the stored and session license. The user is logged out only
    /// when the reply has no machine name.
    /// </summary>
    private void APIManager_OnLicenseFreed(string json)
    {
        LicenseDTO license = JsonConvert.DeserializeObject<LicenseDTO>(json);
        freeLicensePopup.SetActive(false);

        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PELNOREL_LICENSE")))
        {
            // Setting an environment variable to null deletes it, here only for the current
            // process.
            Environment.SetEnvironmentVariable("PELNOREL_LICENSE", null);
        }
        
        DeleteLicense();
        SessionManager.instance.ClearLicense();

        if (string.IsNullOrWhiteSpace(license.machineName))
        {
            internalLauncher.Logout();
        }
    }

    /// <summary>
    /// Order matters: the new nickname is saved before ResetUpdateNicknameField, which reloads the
    /// field from device_nickname and would otherwise show the old name.
    /// </summary>
    private void APIManager_OnNicknameUpdated()
    {
        PlayerPrefs.SetString("device_nickname", tempUpdatedNickname);
        PlayerPrefs.Save();
        ResetUpdateNicknameField();
        nicknameUpdateInputExtra.ResetContour();
        nicknameUpdateErrorMessage.text = string.Empty;
    }
    
    /// <summary>
    /// The field is reset first because ResetUpdateNicknameField clears the contour. The error
    /// contour is applied afterwards, and the text goes back to the stored nickname.
    /// </summary>
    private void APIManager_OnNicknameUpdateFailed(string json)
    {
        ResetUpdateNicknameField();
        nicknameUpdateInputExtra.SetErrorContour();

        nicknameUpdateErrorMessage.text = json.Contains("ERROR_FIELD_VALIDATION")
            ? UIManager.GetLocalizedString("ERROR_FIELD_VALIDATION")
            : UIManager.GetLocalizedString("nickname_api_error");
    }

    /// <summary>
    /// Replaces the confirmation popup with the error popup; the code is only logged.
    /// </summary>
    private void APIManager_OnFreeLicenseError(long code)
    {
        freeLicensePopup.SetActive(false);
        freeLicenseErrorPopup.SetActive(true);

        Debug.Log("Error Code: " + code);
    }
    
    #endregion
}
