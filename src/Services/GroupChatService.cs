using System.Net.Http.Json;

namespace Synenor.Desktop.Services;

/// <summary>
/// Lists the signed-in account's group chats and marks group messages read. TGroup is the group
/// record the caller reads, filled from the server's JSON under the web defaults.
/// </summary>
public sealed class GroupChatService<TGroup>
{
    private readonly ApiService _apiService;

    public GroupChatService(ApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// Non-success statuses throw through EnsureSuccessStatusCode. A JSON null body gives an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<TGroup>> ListAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.GetAsync("api/groups", authenticated: true, cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<TGroup>>(cancellationToken) ?? [];
    }

    /// <summary>
    /// Marks the group's messages up to and including this one as read.
    /// </summary>
    public async Task MarkReadAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        using var response = await _apiService.PostAsync(
            $"api/groups/messages/{messageId}/read",
            new { },
            authenticated: true,
            cancellationToken: cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}

public sealed class CreateGroupChatRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public sealed class UpdateGroupChatRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

/// <summary>
/// Recipient is an @handle, a handle or an email address.
/// </summary>
public sealed class AddGroupMemberRequest
{
    public string Recipient { get; set; } = string.Empty;
}

public sealed class SendGroupChatMessageRequest
{
    public string Text { get; set; } = string.Empty;
}
