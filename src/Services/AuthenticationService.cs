using System.Net;
using System.Net.Http.Json;
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Services;

public sealed class AuthenticationService
{
    private readonly ApiService _apiService;
    private readonly SessionService _sessionService;

    public AuthenticationService(ApiService apiService, SessionService sessionService)
    {
        _apiService = apiService;
        _sessionService = sessionService;
    }

    /// <summary>
    /// The API's shared client. Requests sent through it carry no bearer header.
    /// </summary>
    public HttpClient HttpClient => _apiService.HttpClient;

    /// <summary>
    /// Bad input and network failures never escape as exceptions. Each path returns a SignInResult
    /// with a user-facing message.
    /// </summary>
    public async Task<SignInResult> SignInAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        // Trimming first means a whitespace-only email is rejected. The password is not trimmed,
        // so its spaces count.
        email = email.Trim();

        if (string.IsNullOrWhiteSpace(email))
        {
            return SignInResult.Failure("Enter your email address.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return SignInResult.Failure("Enter your password.");
        }

        try
        {
            // useCookies=false asks for the tokens in the response body, which TokenResponse
            // reads.
            using var response = await _apiService.PostAsync(
                "api/identity/login?useCookies=false",
                new LoginRequest
                {
                    Email = email,
                    Password = password
                },
                cancellationToken: cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // Only 401 gets the credential message. Every other failing status shares the
                // generic one.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return SignInResult.Failure("The email address or password is incorrect.");
                }

                return SignInResult.Failure("Synenor could not sign you in.");
            }

            var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);

            if (tokens is null ||
                string.IsNullOrWhiteSpace(tokens.AccessToken) ||
                string.IsNullOrWhiteSpace(tokens.RefreshToken))
            {
                return SignInResult.Failure("Synenor received an invalid sign-in response.");
            }

            // Tokens must be stored before GetCurrentUserAsync, because that call is authenticated
            // and would throw without a token.
            _sessionService.SetTokens(tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresIn);

            var user = await GetCurrentUserAsync(cancellationToken);

            if (user is null)
            {
                // Tokens are already stored at this point. Clearing them avoids leaving a session
                // with no user.
                _sessionService.Clear();
                return SignInResult.Failure("Synenor signed in but could not load your profile.");
            }

            _sessionService.SetCurrentUser(user);

            return SignInResult.Success(user);
        }
        catch (HttpRequestException)
        {
            _sessionService.Clear();
            return SignInResult.Failure("Synenor cannot reach the server. Check that the Synenor API is running.");
        }
        catch (TaskCanceledException)
        {
            _sessionService.Clear();
            return SignInResult.Failure("The Synenor server took too long to respond.");
        }
        catch
        {
            _sessionService.Clear();
            return SignInResult.Failure("An unexpected error occurred while signing in.");
        }
    }

    /// <summary>
    /// Returns the status code and raw body even on failure, e.g. "HTTP 200: {...}". Throws if no
    /// one is signed in.
    /// </summary>
    public async Task<string> TestUnreadCountsAsync()
    {
        using var response = await _apiService.GetAsync("api/messages/unread", authenticated: true);
        var body = await response.Content.ReadAsStringAsync();
        return $"HTTP {(int)response.StatusCode}: {body}";
    }

    public void SignOut()
    {
        _sessionService.Clear();
    }

    /// <summary>
    /// Returns null on a non-success status or a JSON null body, so the caller can clear the
    /// session.
    /// </summary>
    private async Task<AuthenticatedUser?> GetCurrentUserAsync(CancellationToken cancellationToken)
    {
        using var response = await _apiService.GetAsync(
            "api/account/me",
            authenticated: true,
            cancellationToken: cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<AuthenticatedUser>(cancellationToken);
    }

    private sealed class LoginRequest
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }

    private sealed class TokenResponse
    {
        public string TokenType { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public int ExpiresIn { get; set; }
    }
}

/// <summary>
/// User is set only on success and ErrorMessage only on failure.
/// </summary>
public sealed class SignInResult
{
    public bool Succeeded { get; private init; }
    public AuthenticatedUser? User { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static SignInResult Success(AuthenticatedUser user)
    {
        return new SignInResult
        {
            Succeeded = true,
            User = user
        };
    }

    public static SignInResult Failure(string errorMessage)
    {
        return new SignInResult
        {
            Succeeded = false,
            ErrorMessage = errorMessage
        };
    }
}
