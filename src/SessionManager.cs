/*
 * Single scene-wide store for the current language, user, license and app; each setter for user,
 * license and app replaces the value and then raises its static event, so listeners can subscribe
 * without holding the instance.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class SessionManager : MonoBehaviour
{
    public static SessionManager instance;

    private string currentLanguage;
    public string CurrentLanguage => currentLanguage;

    private UserDTO _currentUserDto;
    public UserDTO CurrentUserDto => _currentUserDto;

    [SerializeField]
    private LicenseDTO _currentLicenseDto;
    public LicenseDTO CurrentLicenseDto => _currentLicenseDto;

    private AppDTO _currentAppDto;
    public AppDTO CurrentAppDto => _currentAppDto;

    public delegate void SessionEvents();
    public static event SessionEvents OnSetUser;
    public static event SessionEvents OnSetLicense;
    public static event SessionEvents OnSetApp;

    private void Awake()
    {
        // A second copy destroys its own GameObject, so the first instance stays in place.
        if(instance != null)
        {
            Destroy(gameObject);
            return;
        }
        
        instance = this;
    }
    public void SetCurrentLanguage(string code)
    {
        currentLanguage = code;
    }
    public void SetCurrentUser(UserDTO userDto)
    {
        _currentUserDto = userDto;
        // Raised on every call, including when the same or a null DTO is passed.
        OnSetUser?.Invoke();
    }
    public void SetCurrentLicense(LicenseDTO licenseDto)
    {
        _currentLicenseDto = licenseDto;
        OnSetLicense?.Invoke();
    }
    public void SetCurrentApp(AppDTO appDto)
    {
        _currentAppDto = appDto;
        OnSetApp?.Invoke();
    }
    public void ResetSession()
    {
        // Leaves the license and language untouched; ClearLicense clears the license separately,
        // and neither raises an event.
        _currentUserDto = null;
        _currentAppDto = null;
    }
    public void ClearLicense()
    {
        _currentLicenseDto = null;
    }
}
