/*
 * Groups a user id, the previous id token and a refresh token together.
 */
using UnityEngine;

public class RefreshTokenDTO
{
    public string userId;
    public string oldIdToken;
    public string refreshToken;
}
