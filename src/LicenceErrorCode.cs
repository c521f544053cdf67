/// <summary>
/// Result of a licence check: no error, or an invalid model.
/// </summary>
public enum LicenceErrorCode
{
    ERROR_NONE,
    ERROR_INVALID_MODEL
}
