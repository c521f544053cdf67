/*
 * Carries ClassName and Message, parsed by JsonUtility from a license-validation error reply.
 */
using System;

[Serializable]
public class ValidateLicenseResponse
{
    public string ClassName;
    public string Message;
}
