using System.Net.Http.Json;
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Services;

public sealed class MessagingService
{
    private readonly ApiService _apiService;

    public MessagingService(ApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task<IReadOnlyList<DirectMessageDto>> GetHistoryAsync(
        Guid contactUserProfileId,
        CancellationToken cancellationToken = default)
    {
        // Each call returns at most 50 messages.
        var path = $"api/messages/{contactUserProfileId}?take=50";
        using var response = await _apiService.GetAsync(
            path,
            authenticated: true,
            cancellationToken: cancellationToken);

        // The exception carries the numeric status, e.g. "Server returned 404."
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Synenor could not load the conversation. Server returned {(int)response.StatusCode}.");
        }

        return await response.Content.ReadFromJsonAsync<List<DirectMessageDto>>(cancellationToken)
               ?? [];
    }

    public async Task<DirectMessageDto> SendAsync(
        Guid contactUserProfileId,
        string content,
        CancellationToken cancellationToken = default)
    {
        var request = new SendDirectMessageRequest(content);

        using var response = await _apiService.PostAsync(
            $"api/messages/{contactUserProfileId}",
            request,
            authenticated: true,
            cancellationToken: cancellationToken);

        // A non-blank error body becomes the exception message verbatim. Otherwise the message
        // carries the status code.
        if (!response.IsSuccessStatusCode)
        {
            var details = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(details)
                    ? $"Synenor could not send the message. Server returned {(int)response.StatusCode}."
                    : details);
        }

        // A JSON null body throws, because the return type is non-nullable.
        return await response.Content.ReadFromJsonAsync<DirectMessageDto>(cancellationToken)
               ?? throw new InvalidOperationException("Synenor received an empty message response from the server.");
    }
    public async Task<IReadOnlyDictionary<Guid, int>> GetUnreadCountsAsync(
    CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.GetAsync(
            "api/messages/unread",
            authenticated: true,
            cancellationToken: cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Synenor could not load unread counts. Server returned {(int)response.StatusCode}.");
        }

        // Keys are contact ids parsed from JSON property names, e.g. {"<guid>": 3}. A JSON null
        // body gives an empty map.
        return await response.Content
            .ReadFromJsonAsync<Dictionary<Guid, int>>(cancellationToken)
               ?? new Dictionary<Guid, int>();
    }

    public async Task MarkReadAsync(
        Guid contactUserProfileId,
        Guid lastReadMessageId,
        CancellationToken cancellationToken = default)
    {
        // Sends "{}" as the body. Any non-success status throws with its code.
        using var response = await _apiService.PostAsync(
            $"api/messages/{contactUserProfileId}/read/{lastReadMessageId}",
            new { },
            authenticated: true,
            cancellationToken: cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Synenor could not mark the message as read. Server returned {(int)response.StatusCode}.");
        }
    }

    /// <summary>
    /// Serializes as {"content": ...} under the web JSON defaults.
    /// </summary>
    private sealed record SendDirectMessageRequest(string Content);
}
