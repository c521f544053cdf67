/*
 * Holds a user's id, email, names, numeric role, and institution name and id.
 */
using UnityEngine;

public class UserDTO
{
    public string id;
    public string email;
    public string firstName;
    public string lastName;
    public int role;
    public string institutionName;
    public string institutionId;
}
