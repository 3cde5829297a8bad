/*
 * Holds the signed-in user's tokens and profile in memory for other services to read. Only
 * SetTokens, SetCurrentUser and Clear change them.
 */
using System;
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Services;

public sealed class SessionService
{
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public DateTimeOffset? AccessTokenExpiresAt { get; private set; }
    public AuthenticatedUser? CurrentUser { get; private set; }

    /// <summary>
    /// Checks only that a token is present, not whether AccessTokenExpiresAt has passed.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(AccessToken);

    public void SetTokens(string accessToken, string refreshToken, int expiresInSeconds)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        // The expiry is absolute, taken from the local clock when this runs: 3600 seconds means
        // one hour after this call.
        AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
    }

    public void SetCurrentUser(AuthenticatedUser user)
    {
        CurrentUser = user;
    }

    public void Clear()
    {
        AccessToken = null;
        RefreshToken = null;
        AccessTokenExpiresAt = null;
        CurrentUser = null;
    }
}
