using System.Net.Http.Json;
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Services;

/// <summary>
/// The list reads throw HttpRequestException on a non-success status through
/// EnsureSuccessStatusCode. The action methods report failure through ContactActionResult instead.
/// </summary>
public sealed class ContactService
{
    private readonly ApiService _apiService;

    public ContactService(ApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task<IReadOnlyList<Contact>> GetContactsAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.GetAsync(
            "api/contacts",
            authenticated: true,
            cancellationToken: cancellationToken);

        response.EnsureSuccessStatusCode();

        var contacts = await response.Content.ReadFromJsonAsync<List<ContactResponse>>(cancellationToken);

        // DisplayName maps to Name. Every contact starts as "Offline" because this response
        // carries no presence. A JSON null body gives an empty list.
        return contacts?
            .Select(contact => new Contact
            {
                UserProfileId = contact.UserProfileId,
                Username = contact.Username,
                Name = contact.DisplayName,
                Status = "Offline"
            })
            .ToList() ?? [];
    }

    public async Task<IReadOnlyList<ContactRequest>> GetIncomingRequestsAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.GetAsync(
            "api/contacts/requests/incoming",
            authenticated: true,
            cancellationToken: cancellationToken);

        response.EnsureSuccessStatusCode();

        // Items deserialize straight into ContactRequest, so its property names must match the
        // server's JSON. ReadFromJsonAsync matches them case-insensitively.
        return await response.Content.ReadFromJsonAsync<List<ContactRequest>>(cancellationToken)
               ?? [];
    }

    public async Task<ContactActionResult> SendRequestAsync(
        string username,
        CancellationToken cancellationToken = default)
    {
        // The anonymous object serializes as {"username": ...}, taking its name from the
        // parameter. Renaming the parameter changes the request body.
        using var response = await _apiService.PostAsync(
            "api/contacts/requests",
            new { username },
            authenticated: true,
            cancellationToken: cancellationToken);

        return await ReadActionResultAsync(response, cancellationToken);
    }

    public async Task<ContactActionResult> AcceptRequestAsync(
        Guid requestId,
        CancellationToken cancellationToken = default)
    {
        // PostAsync always attaches JSON content, so this sends "{}" as the body.
        using var response = await _apiService.PostAsync(
            $"api/contacts/requests/{requestId}/accept",
            new { },
            authenticated: true,
            cancellationToken: cancellationToken);

        return await ReadActionResultAsync(response, cancellationToken);
    }

    public async Task<ContactActionResult> DeclineRequestAsync(
        Guid requestId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.DeleteAsync(
            $"api/contacts/requests/{requestId}",
            authenticated: true,
            cancellationToken: cancellationToken);

        return await ReadActionResultAsync(response, cancellationToken);
    }

    public async Task<ContactActionResult> RemoveContactAsync(
        Guid userProfileId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.DeleteAsync(
            $"api/contacts/{userProfileId}",
            authenticated: true,
            cancellationToken: cancellationToken);

        return await ReadActionResultAsync(response, cancellationToken);
    }

    /// <summary>
    /// A failed response is read as JSON with an "errors" string array, and only its first entry is
    /// shown. A missing or empty array, or a body that is not JSON, falls back to the generic
    /// message.
    /// </summary>
    private static async Task<ContactActionResult> ReadActionResultAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return ContactActionResult.Success();
        }

        ErrorResponse? error = null;
        try { error = await response.Content.ReadFromJsonAsync<ErrorResponse>(cancellationToken); }
        catch (System.Text.Json.JsonException) { }
        var message = error?.Errors is { Count: > 0 }
            ? error.Errors[0]
            : "Synenor could not complete that action.";

        return ContactActionResult.Failure(message);
    }

    /// <summary>
    /// Only the fields the client needs. Other JSON properties are ignored.
    /// </summary>
    private sealed class ContactResponse
    {
        public Guid UserProfileId { get; init; }

        public string Username { get; init; } = string.Empty;

        public string DisplayName { get; init; } = string.Empty;
    }

    private sealed class ErrorResponse
    {
        /// <summary>
        /// Defaults to empty, so a body without "errors" yields the generic message.
        /// </summary>
        public List<string> Errors { get; init; } = [];
    }
    /// <summary>
    /// Blocking POSTs an empty body to the user's path. Unblocking DELETEs the same path.
    /// </summary>
    public async Task<ContactActionResult> BlockUserAsync(
    Guid userProfileId,
    CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.PostAsync(
            $"api/contacts/blocked/{userProfileId}",
            new { },
            authenticated: true,
            cancellationToken: cancellationToken);

        return await ReadActionResultAsync(response, cancellationToken);
    }

    public async Task<ContactActionResult> UnblockUserAsync(
        Guid userProfileId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.DeleteAsync(
            $"api/contacts/blocked/{userProfileId}",
            authenticated: true,
            cancellationToken: cancellationToken);

        return await ReadActionResultAsync(response, cancellationToken);
    }

    public async Task<IReadOnlyList<BlockedContact>> GetBlockedUsersAsync(
        CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.GetAsync(
            "api/contacts/blocked",
            authenticated: true,
            cancellationToken: cancellationToken);

        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<List<BlockedContact>>(cancellationToken)
               ?? [];
    }
}

public sealed class ContactActionResult
{
    public bool Succeeded { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static ContactActionResult Success() => new()
    {
        Succeeded = true
    };

    public static ContactActionResult Failure(string errorMessage) => new()
    {
        Succeeded = false,
        ErrorMessage = errorMessage
    };
}
