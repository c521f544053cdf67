/*
 * Carries the app identity fields sent with an app-launch log entry.
 */
using UnityEngine;

public class AppLogDTO : MonoBehaviour
{
    public string id;
    public int        ProductIdentifier;
    public string     Name;
}
