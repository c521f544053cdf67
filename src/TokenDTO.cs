/*
 * Holds token strings, plus an expiry timestamp kept as text and parsed on demand.
 */
using System;
using UnityEngine;

[Serializable]
public class TokenDTO
{

    public string idToken;
    public string refreshToken;
    public string expiresAt;
    
    public DateTime ExpiresAt()
    {
        // An offset in the text is converted to UTC, and null or malformed text throws.
        return DateTimeOffset.Parse(expiresAt).UtcDateTime;
    }
}
