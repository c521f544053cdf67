/// <summary>
/// The AES-256 key (32 characters) that the launcher shares with the apps it opens.
/// </summary>
public static class SecurityInfo
{
    public const string encryptKey = "k7Qm2Vx9Lr4Tz8Wc1Hn6Jp3Bd5Fs0GyE";
}
