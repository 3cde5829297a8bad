/*
 * Keeps one SignalR connection to the presence hub and turns its server messages into .NET events
 * for the rest of the app. A semaphore serializes StartAsync and StopAsync, so only one of them
 * builds, replaces or tears down the connection at a time. The access token is read from
 * SessionService each time the client asks for it, so later connects use tokens replaced through
 * SetTokens. Events are raised from the connection's own callbacks rather than from the caller's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Services;

public sealed class PresenceService : IAsyncDisposable
{
    private readonly SessionService _sessionService;
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private HubConnection? _connection;

    public PresenceService(SessionService sessionService)
    {
        _sessionService = sessionService;
    }

    public event EventHandler<PresenceSnapshotEventArgs>? SnapshotReceived;
    public event EventHandler<PresenceChangedEventArgs>? PresenceChanged;
    public event EventHandler? ContactsChanged;
    public event EventHandler<DirectMessageReceivedEventArgs>? MessageReceived;
    public event EventHandler? Reconnecting;
    public event EventHandler? Reconnected;
    public event EventHandler? Disconnected;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>
    /// Does nothing when already connected. A connection in any other state, such as Reconnecting
    /// or Disconnected, is disposed and replaced by a fresh one. Without an access token this
    /// throws and leaves _connection null.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_connection is not null)
            {
                if (_connection.State == HubConnectionState.Connected)
                {
                    return;
                }

                await _connection.DisposeAsync();
                _connection = null;
            }

            if (string.IsNullOrWhiteSpace(_sessionService.AccessToken))
            {
                throw new InvalidOperationException("Synenor must be signed in before presence can start.");
            }

            _connection = BuildConnection();
            await _connection.StartAsync(cancellationToken);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Returns at once when nothing was started. Otherwise it stops and disposes the connection,
    /// which also raises Disconnected through the Closed handler.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_connection is null)
            {
                return;
            }

            await _connection.StopAsync(cancellationToken);
            await _connection.DisposeAsync();
            _connection = null;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task RefreshSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // The field is read once without taking the lock, so the state check and the invoke use
        // the same connection even if StartAsync or StopAsync replaces the field meanwhile.
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            return;
        }

        await connection.InvokeAsync("RefreshPresence", cancellationToken);
    }

    private HubConnection BuildConnection()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(Environment.GetEnvironmentVariable("SYNENOR_API_URL") ?? "https://api.messenger.example/"), "/hubs/presence"), options =>
            {
                options.AccessTokenProvider = () => Task.FromResult(_sessionService.AccessToken);
            })
            .WithAutomaticReconnect()
            .Build();

        connection.On<IReadOnlyList<Guid>>("PresenceSnapshot", onlineUserProfileIds =>
        {
            SnapshotReceived?.Invoke(this, new PresenceSnapshotEventArgs(onlineUserProfileIds));
        });

        connection.On<Guid, bool>("PresenceChanged", (userProfileId, isOnline) =>
        {
            PresenceChanged?.Invoke(this, new PresenceChangedEventArgs(userProfileId, isOnline));
        });

        connection.On("ContactsChanged", () =>
        {
            ContactsChanged?.Invoke(this, EventArgs.Empty);
        });

        connection.On<DirectMessageDto>("MessageReceived", message =>
        {
            MessageReceived?.Invoke(this, new DirectMessageReceivedEventArgs(message));
        });

        connection.Reconnecting += _ =>
        {
            Reconnecting?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };

        connection.Reconnected += _ =>
        {
            Reconnected?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };

        // Closed fires both after StopAsync and when automatic reconnection gives up, so
        // Disconnected does not by itself mean an error.
        connection.Closed += _ =>
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        };

        return connection;
    }

    /// <summary>
    /// The semaphore is disposed after stopping, so calling StartAsync or StopAsync afterwards
    /// throws ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _connectionLock.Dispose();
    }
}

public sealed class PresenceSnapshotEventArgs : EventArgs
{
    public PresenceSnapshotEventArgs(IReadOnlyList<Guid> onlineUserProfileIds)
    {
        OnlineUserProfileIds = onlineUserProfileIds;
    }

    public IReadOnlyList<Guid> OnlineUserProfileIds { get; }
}

public sealed class PresenceChangedEventArgs : EventArgs
{
    public PresenceChangedEventArgs(Guid userProfileId, bool isOnline)
    {
        UserProfileId = userProfileId;
        IsOnline = isOnline;
    }

    public Guid UserProfileId { get; }
    public bool IsOnline { get; }
}

public sealed class DirectMessageReceivedEventArgs : EventArgs
{
    public DirectMessageReceivedEventArgs(DirectMessageDto message)
    {
        Message = message;
    }

    public DirectMessageDto Message { get; }
}
