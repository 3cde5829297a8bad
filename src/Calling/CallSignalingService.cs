/*
 * Keeps one SignalR connection to the calling hub and turns its server pushes into .NET events for
 * calls, group calls and direct file transfers. StartAsync and StopAsync are serialized by a
 * semaphore so only one of them builds or tears down the connection at a time. The operation
 * methods read the current connection into a local, check it is connected, then invoke or send a
 * hub method. A call made before StartAsync completes, or after StopAsync, throws, except
 * GetActiveCallsAsync, which returns an empty array.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Synenor.Desktop.Calling;

public sealed record DirectFileOffer(
    Guid Id,
    Guid SenderId,
    string SenderName,
    Guid RecipientId,
    string FileName,
    long Length);

public sealed record DirectFileSession(DirectFileOffer Offer);

public sealed class CallSignalingService : IAsyncDisposable
{
    private readonly Services.SessionService _session;
    /// <summary>
    /// Held across the whole of StartAsync and StopAsync so a start cannot interleave with a stop
    /// or with a second start.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HubConnection? _connection;

    public event EventHandler<CallSnapshot>? Incoming;
    public event EventHandler<CallSnapshot>? Outgoing;
    public event EventHandler<CallSnapshot>? Answered;
    public event EventHandler<CallEndedNotification>? Ended;
    public event EventHandler? ConnectionChanged;
    public event EventHandler<WebRtcSignal>? WebRtcSignalReceived;
    public event EventHandler<GroupCallSignal>? GroupCallSignalReceived;
    public event EventHandler<(Guid GroupId, Guid ProfileId)>? GroupCallPeerLeft;
    public event EventHandler<DirectFileOffer>? FileOffered;
    public event EventHandler<(Guid Id, bool Accepted)>? FileOfferAnswered;
    public event EventHandler<(Guid Id, string Kind, string Payload)>? FileSignal;
    public event EventHandler<Guid>? FileClosed;

    /// <summary>
    /// Subscribers to ConnectionChanged read this to learn the new state, since that event carries
    /// no arguments.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public CallSignalingService(Services.SessionService session)
    {
        _session = session;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A second call while already connected is a no-op, so callers can invoke StartAsync
            // repeatedly.
            if (IsConnected)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_session.AccessToken))
            {
                throw new InvalidOperationException("Sign in before starting calls.");
            }

            // A leftover connection exists when a previous start failed or automatic reconnection
            // gave up; it is disposed before a new one replaces it.
            if (_connection is not null)
            {
                await _connection.DisposeAsync();
            }

            // The base address comes from an environment variable when set; the hub path is
            // resolved against it.
            var baseUri = new Uri(Environment.GetEnvironmentVariable("SYNENOR_API_URL") ?? "https://api.calling.example/");
            var connection = new HubConnectionBuilder()
                .WithUrl(new Uri(baseUri, "/hubs/calls"), options =>
                {
                    // The token is read from the session on every request, so a token refreshed in
                    // the session is used on later reconnects.
                    options.AccessTokenProvider = () => Task.FromResult<string?>(_session.AccessToken);
                })
                .WithAutomaticReconnect()
                .Build();

            // Handlers are registered before StartAsync so no message that arrives right after the
            // handshake is missed.
            connection.On<CallSnapshot>("CallIncoming", call => Incoming?.Invoke(this, call));
            connection.On<CallSnapshot>("CallOutgoing", call => Outgoing?.Invoke(this, call));
            connection.On<CallSnapshot>("CallAnswered", call => Answered?.Invoke(this, call));
            connection.On<CallEndedNotification>("CallEnded", ended => Ended?.Invoke(this, ended));
            connection.On<WebRtcSignal>("WebRtcSignalReceived", signal => WebRtcSignalReceived?.Invoke(this, signal));
            connection.On<GroupCallSignal>("GroupCallSignal", signal => GroupCallSignalReceived?.Invoke(this, signal));
            connection.On<Guid, Guid>("GroupCallPeerLeft", (groupId, profileId) => GroupCallPeerLeft?.Invoke(this, (groupId, profileId)));
            connection.On<DirectFileOffer>("FileOffered", value => FileOffered?.Invoke(this, value));
            connection.On<Guid, bool>("FileOfferAnswered", (id, accepted) => FileOfferAnswered?.Invoke(this, (id, accepted)));
            connection.On<Guid, string, string>("FileSignal", (id, kind, payload) => FileSignal?.Invoke(this, (id, kind, payload)));
            connection.On<Guid>("FileClosed", id => FileClosed?.Invoke(this, id));
            // All three lifecycle transitions raise the same argument-less event; listeners tell
            // them apart through IsConnected.
            connection.Reconnecting += _ =>
            {
                ConnectionChanged?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            };
            connection.Reconnected += _ =>
            {
                ConnectionChanged?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            };
            connection.Closed += _ =>
            {
                ConnectionChanged?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            };

            // Assigned before starting, so if StartAsync throws, the failed connection stays in
            // the field and the next start disposes it.
            _connection = connection;
            await connection.StartAsync(ct);
            // Raised only after a successful start; a thrown start skips it.
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_connection is null)
            {
                return;
            }

            // The field is cleared before stopping so concurrent operations see no connection and
            // throw instead of using one being shut down.
            var old = _connection;
            _connection = null;
            await old.StopAsync(ct);
            await old.DisposeAsync();
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Shared by the one-to-one call operations; each expects a CallOperationResult from the hub.
    /// </summary>
    private Task<CallOperationResult> InvokeAsync(string method, params object[] args)
    {
        // Copied to a local so a concurrent StopAsync nulling the field cannot change the
        // connection between the state check and the call.
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected)
        {
            throw new InvalidOperationException("Call signaling is disconnected.");
        }

        return connection.InvokeCoreAsync<CallOperationResult>(method, args);
    }

    public Task<CallOperationResult> StartCallAsync(Guid callee, CallType type) =>
        InvokeAsync("StartCall", callee, type);

    public Task<CallOperationResult> AnswerAsync(Guid id) => InvokeAsync("AnswerCall", id);
    public Task<CallOperationResult> DeclineAsync(Guid id) => InvokeAsync("DeclineCall", id);
    public Task<CallOperationResult> CancelAsync(Guid id) => InvokeAsync("CancelCall", id);
    public Task<CallOperationResult> EndAsync(Guid id) => InvokeAsync("EndCall", id);

    public async Task<CallSnapshot[]> GetActiveCallsAsync()
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected)
        {
            // Unlike the other operations this returns nothing instead of throwing, and a null
            // reply from the hub also becomes an empty array.
            return [];
        }

        return await connection.InvokeAsync<CallSnapshot[]>("GetActiveCalls") ?? [];
    }

    public Task SendWebRtcSignalAsync(Guid callId, string kind, string payload)
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected)
        {
            throw new InvalidOperationException("Call signaling is disconnected.");
        }

        // SendCoreAsync does not wait for a hub result; the task completes once the message is
        // sent.
        return connection.SendCoreAsync("SendWebRtcSignal", [callId, kind, payload]);
    }

    public Task<GroupCallSnapshot> GetGroupCallAsync(Guid groupId, CancellationToken cancellationToken) =>
        GetConnectedHub().InvokeAsync<GroupCallSnapshot>("GetGroupCall", groupId, cancellationToken);

    public Task<GroupCallSnapshot> JoinGroupCallAsync(Guid groupId, CallType type) =>
        GetConnectedHub().InvokeAsync<GroupCallSnapshot>("JoinGroupCall", groupId, type);

    public Task LeaveGroupCallAsync() => GetConnectedHub().InvokeAsync("LeaveGroupCall");

    public Task SendGroupCallSignalAsync(Guid groupId, Guid recipient, string kind, string payload) =>
        GetConnectedHub().SendAsync("SendGroupCallSignal", groupId, recipient, kind, payload);

    public Task OfferFileAsync(Guid id, Guid recipient, string name, long size) =>
        GetConnectedHub().InvokeAsync("OfferFile", id, recipient, name, size);

    /// <summary>
    /// Offers a file under a new transfer id, as this account, and returns the offer for the
    /// transfer window.
    /// </summary>
    public async Task<DirectFileSession> StartFileAsync(Guid recipient, string name, string contentType, long size, CancellationToken ct)
    {
        var user = _session.CurrentUser;
        // The transfer id is generated locally. Without a signed-in user, the sender id is
        // Guid.Empty and the name is empty.
        var offer = new DirectFileOffer(Guid.NewGuid(), user?.Id ?? Guid.Empty, user?.DisplayName ?? "", recipient, name, size);
        // If the hub call throws, no session is returned, so the caller has no offer to track.
        await OfferFileAsync(offer.Id, recipient, name, size);
        return new DirectFileSession(offer);
    }

    public Task RespondToFileAsync(Guid id, bool accept) =>
        GetConnectedHub().InvokeAsync("RespondToFile", id, accept);

    public Task SignalFileAsync(Guid id, string kind, string payload) =>
        GetConnectedHub().InvokeAsync("SignalFile", id, kind, payload);

    public Task FinishFileAsync(Guid id) => GetConnectedHub().InvokeAsync("FinishFile", id);

    /// <summary>
    /// Same connected check as InvokeAsync, used by operations whose result type is not
    /// CallOperationResult.
    /// </summary>
    private HubConnection GetConnectedHub()
    {
        var connection = _connection;
        if (connection?.State != HubConnectionState.Connected)
        {
            throw new InvalidOperationException("Call signaling is disconnected.");
        }

        return connection;
    }
    public async ValueTask DisposeAsync()
    {
        // Stops first so the semaphore is still usable for StopAsync's wait before it is disposed.
        await StopAsync();
        _gate.Dispose();
    }
}
