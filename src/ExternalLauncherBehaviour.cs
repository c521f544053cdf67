/*
 * Drives the login form. The login button is enabled only when the email passes validation and the
 * password is not blank. Submitted credentials go to the API, and the form then reacts to the
 * success and error events. On success, remembered credentials are stored or cleared according to
 * the toggle, and the deserialized user is handed to the session. The session's set-user event
 * then resets the field contours and starts a local license check. Email and password are held
 * between request and response because the success callback receives only JSON.
 */
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExternalLauncherBehaviour : MonoBehaviour
{
	[Header("Login")]
	public TMP_InputField emailField;
	public TMP_InputField passwordField;

	[SerializeField] private Toggle keepConnToggle;

	[SerializeField]
	private Button loginButton;
    
	public GameObject loginErrorMessage;

	private TMP_Text loginErrorText;

	private string tempEmail;
	private string tempPwd;
    
    void Awake()
    {
	    // Re-evaluating on every keystroke keeps the button state current and hides a stale error
	    // message.
	    emailField.onValueChanged.AddListener((c) => { SetLoginUI(); });
	    passwordField.onValueChanged.AddListener((c) =>
	    {
		    SetLoginUI();
	    });
	    loginErrorText = loginErrorMessage.GetComponent<TMP_Text>();
    }

    private void OnEnable()
    {
	    // Subscribing here and unsubscribing in OnDisable means a hidden form ignores API and
	    // session events.
	    APIManager.OnLoggedIn += APIManager_OnLoggedIn;
	    APIManager.OnRequestError += APIManager_OnRequestError;
	    SessionManager.OnSetUser += SessionManager_OnSetUser;
	    ResetExternalLauncherFields();
    }

    private void OnDisable()
    {
	    APIManager.OnLoggedIn -= APIManager_OnLoggedIn;
	    APIManager.OnRequestError -= APIManager_OnRequestError;
	    SessionManager.OnSetUser -= SessionManager_OnSetUser;
    }

    public void CheckLogin()
    {
	    loginErrorMessage.SetActive(false);
	    // Copied so the login callback persists exactly what was submitted, even if the fields
	    // change while the request is pending.
	    tempEmail = emailField.text;
	    tempPwd = passwordField.text;
	    APIManager.instance.CheckUserInfo(tempEmail,tempPwd);
    }

    public void ResetExternalLauncherFields()
    {
	    emailField.text = string.Empty;
	    passwordField.text = string.Empty;

	    LicenseManager.Instance.ResetNicknameFields();
	    // Both keys must exist; with only one, the fields stay empty and the toggle keeps its
	    // current state.
	    if (PlayerPrefs.HasKey("email") && PlayerPrefs.HasKey("pwd"))
	    {
		    emailField.text = PlayerPrefs.GetString("email");
		    // Decrypted with the same key that APIManager_OnLoggedIn uses to encrypt it.
		    passwordField.text = Crypto.DecryptString(SecurityInfo.encryptKey, PlayerPrefs.GetString("pwd"));
		    emailField.GetComponent<Animator>().SetBool("select",true);
		    passwordField.GetComponent<Animator>().SetBool("select",true);
		    keepConnToggle.isOn = true;
	    }
	    SetLoginUI();
    }

    private void SetLoginUI()
    {
	    loginButton.interactable = EmailValidator.ValidateEmail(emailField.text) && !string.IsNullOrWhiteSpace(passwordField.text);
	    loginErrorMessage.SetActive(false);
    }

    private void APIManager_OnLoggedIn(string json)
    {
	    if (keepConnToggle.isOn)
	    {
		    PlayerPrefs.SetString("email", tempEmail);
		    PlayerPrefs.SetString("pwd",Crypto.EncryptString(SecurityInfo.encryptKey, tempPwd));
		    PlayerPrefs.Save();
	    }
	    else
	    {
		    PlayerPrefs.DeleteKey("email");
		    PlayerPrefs.DeleteKey("pwd");
	    }
	    
	    // Cleared once used, so the submitted password is not kept in memory after login.
	    tempEmail = string.Empty;
	    tempPwd = string.Empty;

	    UserDTO userDto = JsonConvert.DeserializeObject<UserDTO>(json);
	    SessionManager.instance.SetCurrentUser(userDto);
    }

    private void SessionManager_OnSetUser()
    {
	    SetLoginUI();
	    passwordField.GetComponent<InputFieldExtra>().ResetContour();
	    emailField.GetComponent<InputFieldExtra>().ResetContour();
	    LicenseManager.Instance.CheckLicenseLocally();
    }
    
    /// <summary>
    /// Every error first returns to the login screen. Only 400, 401 and 500 clear the fields, mark
    /// both contours and show a message. 500 shows the server-error text and the other two show the
    /// invalid-login text. Any other code changes the view but shows nothing.
    /// </summary>
    private void APIManager_OnRequestError(long code)
    {
	    UIManager.instance.GoToView(UIManager.ViewType.External);
	    UIManager.instance.GoToExternalContent(UIManager.ExternalLauncherContent.Login);
	    switch (code)
	    {
		    case 400:
			    emailField.text = string.Empty;
			    passwordField.text = string.Empty;

			    passwordField.GetComponent<InputFieldExtra>().SetErrorContour();
			    emailField.GetComponent<InputFieldExtra>().SetErrorContour();
			    loginErrorText.text = UIManager.GetLocalizedString("INVALID_LOGIN");
			    loginErrorMessage.SetActive(true);
			    break;
		    case 401:
			    print("erro 401");
			    emailField.text = string.Empty;
			    passwordField.text = string.Empty;

			    passwordField.GetComponent<InputFieldExtra>().SetErrorContour();
			    emailField.GetComponent<InputFieldExtra>().SetErrorContour();
			    loginErrorText.text = UIManager.GetLocalizedString("INVALID_LOGIN");
			    loginErrorMessage.SetActive(true);
			    break;
		    case 500:
			    emailField.text = string.Empty;
			    passwordField.text = string.Empty;

			    passwordField.GetComponent<InputFieldExtra>().SetErrorContour();
			    emailField.GetComponent<InputFieldExtra>().SetErrorContour();
			    loginErrorText.text = UIManager.GetLocalizedString("ERROR_SERVER");
			    loginErrorMessage.SetActive(true);
			    break;
	    }
    }


}
