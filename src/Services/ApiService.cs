using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Synenor.Desktop.Services;

/// <summary>
/// Every call builds its own request, so the bearer header is set per request and never on the
/// shared client's default headers.
/// </summary>
public sealed class ApiService
{
    private readonly HttpClient _httpClient;
    private readonly SessionService _sessionService;

    public ApiService(SessionService sessionService)
    {
        _sessionService = sessionService;

        // A five-minute PooledConnectionLifetime recycles pooled connections, so a long-running
        // client picks up DNS changes.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        _httpClient = new HttpClient(handler)
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("SYNENOR_API_URL") ?? "https://api.messaging.example/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// The shared client, for callers that build their own requests. It carries no bearer header.
    /// </summary>
    public HttpClient HttpClient => _httpClient;

    public async Task<HttpResponseMessage> PostAsync<T>(
        string requestUri,
        T body,
        bool authenticated = false,
        CancellationToken cancellationToken = default)
    {
        // The request is disposed when the method returns. The caller owns the response and must
        // dispose it.
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);

        request.Content = JsonContent.Create(body);
        AddAuthorizationHeader(request, authenticated);

        // Non-success statuses are returned as they are, and each caller decides how to handle
        // them.
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    public async Task<HttpResponseMessage> PutAsync<T>(
    string requestUri,
    T body,
    bool authenticated = false,
    CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, requestUri);

        request.Content = JsonContent.Create(body);
        AddAuthorizationHeader(request, authenticated);

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    public async Task<HttpResponseMessage> GetAsync(
        string requestUri,
        bool authenticated = false,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);

        AddAuthorizationHeader(request, authenticated);

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    public async Task<HttpResponseMessage> DeleteAsync(
        string requestUri,
        bool authenticated = false,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);

        AddAuthorizationHeader(request, authenticated);

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    public Task<HttpResponseMessage> CreateGroupAsync(CreateGroupChatRequest request) =>
        PostAsync("api/groups", request, authenticated: true);

    public Task<HttpResponseMessage> GetGroupAsync(Guid groupId) =>
        GetAsync($"api/groups/{groupId}", authenticated: true);

    public Task<HttpResponseMessage> UpdateGroupAsync(Guid groupId, UpdateGroupChatRequest request) =>
        PutAsync($"api/groups/{groupId}", request, authenticated: true);

    /// <summary>
    /// The owner deletes the group; any other member leaves it.
    /// </summary>
    public Task<HttpResponseMessage> DeleteGroupAsync(Guid groupId) =>
        DeleteAsync($"api/groups/{groupId}", authenticated: true);

    public Task<HttpResponseMessage> AddGroupMemberAsync(Guid groupId, AddGroupMemberRequest request) =>
        PostAsync($"api/groups/{groupId}/members", request, authenticated: true);

    public Task<HttpResponseMessage> SendGroupMessageAsync(Guid groupId, SendGroupChatMessageRequest request) =>
        PostAsync($"api/groups/{groupId}/messages", request, authenticated: true);

    /// <summary>
    /// Uploads the file as the multipart part "file". A blank content type is sent as
    /// application/octet-stream.
    /// </summary>
    public async Task<HttpResponseMessage> SendGroupAttachmentAsync(
        Guid groupId,
        string fileName,
        string contentType,
        byte[] content,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/groups/{groupId}/attachments");
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(
            string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        request.Content = new MultipartFormDataContent { { file, "file", fileName } };
        AddAuthorizationHeader(request, true);

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// The token is read at send time, so tokens stored later apply to later calls. With no token,
    /// an authenticated call throws before anything is sent.
    /// </summary>
    private void AddAuthorizationHeader(HttpRequestMessage request, bool authenticated)
    {
        if (!authenticated)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_sessionService.AccessToken))
        {
            throw new InvalidOperationException("No authenticated Synenor session is available.");
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _sessionService.AccessToken);
    }
}
