/*
 * Signs in clients against a stub host and checks the contact list, live presence, direct
 * messages, unread counts and read receipts end to end. Each test owns its host, so no state
 * carries between tests. Client events are stored in locals and awaited with Wait.UntilAsync
 * before asserting.
 */
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Tests;

public sealed class ConversationTests
{
    [Fact]
    public async Task ContactListCarriesPresenceAndUnreadCounts()
    {
        await using var host = await StubHost.StartAsync();
        var ben = await host.SignInAsync("ben");
        // Ann signs in without connecting, so her presence handlers are attached before StartAsync
        // and the initial snapshot cannot be missed.
        var ann = await host.SignInAsync("ann", connect: false);
        IReadOnlyList<Guid>? snapshot = null;
        var changes = new List<(Guid, bool)>();
        ann.Presence.SnapshotReceived += (_, args) => snapshot = args.OnlineUserProfileIds;
        // The lock guards the list because presence events can be raised on another thread while
        // the wait loops read it.
        ann.Presence.PresenceChanged += (_, args) => { lock (changes) changes.Add((args.UserProfileId, args.IsOnline)); };

        var contacts = await ann.Contacts.GetContactsAsync();
        await ann.Presence.StartAsync();

        var contact = Assert.Single(contacts);
        // The row says Offline even though Ben is connected, because it was fetched before
        // presence started and live state arrives only through the snapshot and change events.
        Assert.Equal((ben.Id, "ben", "Ben Ode", "Offline"), (contact.UserProfileId, contact.Username, contact.Name, contact.Status));
        await Wait.UntilAsync(() => snapshot is not null);
        Assert.Equal([ben.Id], snapshot);

        await ben.Presence.StopAsync();
        await Wait.UntilAsync(() => { lock (changes) return changes.Contains((ben.Id, false)); });
        await ben.Presence.StartAsync();
        await Wait.UntilAsync(() => { lock (changes) return changes.Contains((ben.Id, true)); });

        // Counts are keyed by sender: Ben's two messages give Ann a count of 2 under his id, while
        // Ben, who sent them, has no entry.
        await ben.Messaging.SendAsync(ann.Id, "one");
        await ben.Messaging.SendAsync(ann.Id, "two");
        var unread = await ann.Messaging.GetUnreadCountsAsync();
        Assert.Equal(2, unread[ben.Id]);
        Assert.Empty(await ben.Messaging.GetUnreadCountsAsync());
    }

    [Fact]
    public async Task MessagesAreSentReceivedListedInOrderAndMarkedRead()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        DirectMessageDto? received = null;
        ben.Presence.MessageReceived += (_, args) => received = args.Message;

        var first = await ann.Messaging.SendAsync(ben.Id, "Hello Ben");
        var second = await ann.Messaging.SendAsync(ben.Id, "Are you there?");
        await Wait.UntilAsync(() => received?.Id == second.Id);

        Assert.Equal((ann.Id, ben.Id, "Are you there?"), (received!.SenderUserProfileId, received.RecipientUserProfileId, received.Content));
        Assert.NotNull(second.DeliveredAt);
        var history = await ben.Messaging.GetHistoryAsync(ann.Id);
        Assert.Equal(["Hello Ben", "Are you there?"], history.Select(message => message.Content));
        Assert.Equal(2, (await ben.Messaging.GetUnreadCountsAsync())[ann.Id]);

        // Marking the first message read drops the count from 2 to 1, so read state is tracked per
        // message.
        await ben.Messaging.MarkReadAsync(ann.Id, first.Id);
        Assert.Equal(1, (await ben.Messaging.GetUnreadCountsAsync())[ann.Id]);
        await ben.Messaging.MarkReadAsync(ann.Id, second.Id);
        Assert.Empty(await ben.Messaging.GetUnreadCountsAsync());
        Assert.All(await ann.Messaging.GetHistoryAsync(ben.Id), message => Assert.NotNull(message.ReadAt));
    }

    [Fact]
    public async Task SendingFailuresCarryTheServersReason()
    {
        await using var host = await StubHost.StartAsync();
        // Only HTTP calls are made here, so no client connects. The server's reason must reach the
        // exception message unchanged, and an unknown message id yields a message naming the 404
        // status.
        var ann = await host.SignInAsync("ann", connect: false);
        var ben = await host.SignInAsync("ben", connect: false);
        var cai = await host.SignInAsync("cai", connect: false);

        var stranger = await Assert.ThrowsAsync<InvalidOperationException>(() => ann.Messaging.SendAsync(cai.Id, "Hi"));
        Assert.Equal("You can only message your contacts.", stranger.Message);
        var blank = await Assert.ThrowsAsync<InvalidOperationException>(() => ann.Messaging.SendAsync(ben.Id, "  "));
        Assert.Equal("Message cannot be empty.", blank.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => ann.Messaging.MarkReadAsync(cai.Id, Guid.NewGuid()));
        Assert.Equal("Synenor could not mark the message as read. Server returned 404.", unknown.Message);
    }
}
