/*
 * Holds a license's ids and machine details, with every field starting as null.
 */
using UnityEngine;

public class LicenseDTO
{
    public string id = null;
    public string licenseActivationId = null;
    public string machineName = null;
    public string machineIdentity = null;
}
