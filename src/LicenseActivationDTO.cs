/// <summary>
/// Carries a device's name, nickname and encoded MAC address as plain fields.
/// </summary>
public class LicenseActivationDTO
{
    public string deviceName;
    public string deviceNickName;
    public string encodedMacAddress;
}
