// Part of the in-memory stand-in for the Synenor messaging server, used for local runs and tests.
using Microsoft.AspNetCore.SignalR;

namespace Synenor.Stubs;

/// <summary>
/// Tracks who is online and tells contacts when that changes. The REST routes also send
/// ContactsChanged and MessageReceived through this hub.
/// </summary>
public sealed class PresenceHub(Store store) : Hub
{
    private Guid Me => Guid.Parse(Context.UserIdentifier!);

    public override async Task OnConnectedAsync()
    {
        var me = Me;
        bool first;
        Guid[] online;
        lock (store.Gate)
        {
            if (!store.PresenceConnections.TryGetValue(me, out var connections))
            {
                connections = [];
                store.PresenceConnections[me] = connections;
            }

            connections.Add(Context.ConnectionId);
            first = connections.Count == 1;
            online = OnlineContacts(me);
        }

        await Clients.Caller.SendAsync("PresenceSnapshot", online);
        if (first)
        {
            await Clients.Users(online.Select(id => id.ToString()).ToList()).SendAsync("PresenceChanged", me, true);
        }

        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var me = Me;
        Guid[]? online = null;
        lock (store.Gate)
        {
            if (store.PresenceConnections.TryGetValue(me, out var connections) &&
                connections.Remove(Context.ConnectionId) && connections.Count == 0)
            {
                store.PresenceConnections.Remove(me);
                online = OnlineContacts(me);
            }
        }

        if (online is not null)
        {
            await Clients.Users(online.Select(id => id.ToString()).ToList()).SendAsync("PresenceChanged", me, false);
        }

        await base.OnDisconnectedAsync(exception);
    }

    public async Task RefreshPresence()
    {
        Guid[] online;
        lock (store.Gate)
        {
            online = OnlineContacts(Me);
        }

        await Clients.Caller.SendAsync("PresenceSnapshot", online);
    }

    private Guid[] OnlineContacts(Guid me) => store.ContactIdsOf(me).Where(store.IsOnline).ToArray();
}
