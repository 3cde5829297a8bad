/*
 * Tests group chats through the client's REST API: creating, listing, opening and reading groups,
 * membership and ownership rules, attachments and their size limit, and group call signalling.
 * Responses are read back into small local records shaped like the server's JSON. ReadAsync fails
 * the test on any non-success status before it deserialises. Each test signs in fresh accounts on
 * its own stub host. Most skip the live connection because they use only HTTP, while the call test
 * connects so that hub events can arrive.
 */
using System.Net;
using System.Net.Http.Json;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Services;

namespace Synenor.Desktop.Tests;

public sealed class GroupChatTests
{
    /// <summary>
    /// Only the fields the asserts need are declared; System.Text.Json ignores any other properties
    /// in the body.
    /// </summary>
    private sealed record Message(Guid Id, string Sender, string? Text, string? AttachmentFileName, long? AttachmentSize, bool HasAttachment);

    private sealed record Member(Guid UserProfileId, string Handle, string Role);

    private sealed record Detail(GroupSummary Group, List<Message> Messages, List<Member> Members, int UnreadCount);

    /// <summary>
    /// Awaits the send, throws HttpRequestException on a non-success status, then deserialises the
    /// body as T and disposes the response.
    /// </summary>
    private static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> sending)
    {
        using var response = await sending;
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    [Fact]
    public async Task AGroupIsCreatedListedOpenedAndReadWithUnreadState()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var ben = await host.SignInAsync("ben", connect: false);

        // The padded name comes back trimmed, and a member count of 2 shows that the creator is
        // counted along with the one listed member.
        using (var created = await ann.Api.PostAsync("api/groups/", new { name = " Climbing ", memberIds = new[] { ben.Id } }, true))
        {
            created.EnsureSuccessStatusCode();
        }

        var group = Assert.Single(await ann.Groups.ListAsync());
        Assert.Equal(("Climbing", true, 2), (group.Name, group.CanManage, group.MemberCount));
        var sent = await ReadAsync<Message>(ann.Api.SendGroupMessageAsync(group.Id, new SendGroupChatMessageRequest { Text = "Saturday, @ben?" }));
        Assert.Equal(("Ann Lee", "Saturday, @ben?"), (sent.Sender, sent.Text));

        var listed = Assert.Single(await ben.Groups.ListAsync());
        // The message names Ben with @ben, so his row shows an unread mention as well as a count
        // of 1. He cannot manage a group he did not create.
        Assert.Equal((false, 1, true), (listed.CanManage, listed.UnreadCount, listed.UnreadMention));
        var detail = await ReadAsync<Detail>(ben.Api.GetGroupAsync(group.Id));
        Assert.Equal(["Saturday, @ben?"], detail.Messages.Select(message => message.Text));
        Assert.Equal(["ann Owner", "ben Member"], detail.Members.Select(member => $"{member.Handle} {member.Role}").Order());

        // Marking the newest message read clears both the count and the mention flag. After that,
        // Ben's rename attempt as a plain member is refused with 403.
        await ben.Groups.MarkReadAsync(detail.Messages[^1].Id);
        Assert.Equal((0, false), ((await ben.Groups.ListAsync())[0].UnreadCount, (await ben.Groups.ListAsync())[0].UnreadMention));
        using var forbidden = await ben.Api.UpdateGroupAsync(group.Id, new UpdateGroupChatRequest { Name = "Mine" });
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
    }

    [Fact]
    public async Task TheOwnerAddsRenamesAndDeletesAndAMemberLeaves()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var ben = await host.SignInAsync("ben", connect: false);
        var cai = await host.SignInAsync("cai", connect: false);

        var group = await ReadAsync<GroupSummary>(ann.Api.CreateGroupAsync(new CreateGroupChatRequest { Name = "Book club" }));
        // Members can be added by handle or by email address. An unknown handle gives 404, and
        // with the owner the count reaches 3.
        var added = await ReadAsync<Member>(ann.Api.AddGroupMemberAsync(group.Id, new AddGroupMemberRequest { Recipient = "@cai" }));
        await ReadAsync<Member>(ann.Api.AddGroupMemberAsync(group.Id, new AddGroupMemberRequest { Recipient = "ben@synenor.test" }));
        using (var unknown = await ann.Api.AddGroupMemberAsync(group.Id, new AddGroupMemberRequest { Recipient = "@nobody-here" }))
        {
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        var renamed = await ReadAsync<GroupSummary>(ann.Api.UpdateGroupAsync(group.Id, new UpdateGroupChatRequest { Name = "Reading club" }));
        Assert.Equal((cai.Id, "Reading club", 3), (added.UserProfileId, renamed.Name, renamed.MemberCount));

        // The same delete route makes a member leave but makes the owner delete the group.
        // Afterwards other members no longer list it, and fetching it gives 404.
        using (var left = await cai.Api.DeleteGroupAsync(group.Id))
        {
            left.EnsureSuccessStatusCode();
        }

        Assert.Empty(await cai.Groups.ListAsync());
        Assert.Equal(2, (await ann.Groups.ListAsync())[0].MemberCount);
        using (var deleted = await ann.Api.DeleteGroupAsync(group.Id))
        {
            deleted.EnsureSuccessStatusCode();
        }

        Assert.Empty(await ben.Groups.ListAsync());
        using var gone = await ann.Api.GetGroupAsync(group.Id);
        Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
    }

    [Fact]
    public async Task AttachmentsAreSentUpToTenMegabytesAndSavedByMembersOnly()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann", connect: false);
        var ben = await host.SignInAsync("ben", connect: false);
        var cai = await host.SignInAsync("cai", connect: false);
        var group = await ReadAsync<GroupSummary>(ann.Api.PostAsync("api/groups/", new { name = "Files", memberIds = new[] { ben.Id } }, true));

        // A blank content type is accepted on upload, and the download later reports
        // application/octet-stream. The second upload is one byte over ten mebibytes and is
        // rejected with 413 without adding a message, as the single-message check shows.
        var sent = await ReadAsync<Message>(ann.Api.SendGroupAttachmentAsync(group.Id, "notes.txt", "", [1, 2, 3]));
        using var tooLarge = await ann.Api.SendGroupAttachmentAsync(group.Id, "big.bin", "application/octet-stream", new byte[10 * 1024 * 1024 + 1]);

        Assert.Equal(("notes.txt", 3L, true), (sent.AttachmentFileName, sent.AttachmentSize, sent.HasAttachment));
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, tooLarge.StatusCode);
        Assert.Single((await ReadAsync<Detail>(ann.Api.GetGroupAsync(group.Id))).Messages);

        var route = $"api/groups/{group.Id}/messages/{sent.Id}/attachment";
        using var saved = await ben.Api.GetAsync(route, true, CancellationToken.None);
        saved.EnsureSuccessStatusCode();
        Assert.Equal([1, 2, 3], await saved.Content.ReadAsByteArrayAsync());
        Assert.Equal("application/octet-stream", saved.Content.Headers.ContentType?.MediaType);
        // A non-member asking for the attachment gets 404 rather than 403.
        using var outsider = await cai.Api.GetAsync(route, true, CancellationToken.None);
        Assert.Equal(HttpStatusCode.NotFound, outsider.StatusCode);
    }

    [Fact]
    public async Task GroupCallMembersJoinRelaySignalsAndLeave()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        var group = await ReadAsync<GroupSummary>(ann.Api.PostAsync("api/groups/", new { name = "Call", memberIds = new[] { ben.Id } }, true));
        GroupCallSignal? signal = null;
        (Guid GroupId, Guid ProfileId)? left = null;
        ann.Signaling.GroupCallSignalReceived += (_, received) => signal = received;
        ann.Signaling.GroupCallPeerLeft += (_, peer) => left = peer;

        Assert.Null(await ann.Signaling.GetGroupCallAsync(group.Id, CancellationToken.None));
        // The first joiner finds no peers and sets the call type. Ben asks for voice yet receives
        // a Video call that lists Ann as the only peer.
        var first = await ann.Signaling.JoinGroupCallAsync(group.Id, CallType.Video);
        var second = await ben.Signaling.JoinGroupCallAsync(group.Id, CallType.Voice);
        await ben.Signaling.SendGroupCallSignalAsync(group.Id, ann.Id, "offer", "sdp");

        Assert.Empty(first.Peers);
        Assert.Equal((CallType.Video, "Ann Lee"), (second.Type, Assert.Single(second.Peers).DisplayName));
        Assert.Equal(2, (await ann.Signaling.GetGroupCallAsync(group.Id, CancellationToken.None)).Peers.Length);
        await Wait.UntilAsync(() => signal is not null);
        Assert.Equal((ben.Id, "offer", "sdp"), (signal!.Sender.ProfileId, signal.Kind, signal.Payload));

        // Leaving takes no group id, and Ann learns through GroupCallPeerLeft which group and
        // profile left.
        await ben.Signaling.LeaveGroupCallAsync();
        await Wait.UntilAsync(() => left is not null);
        Assert.Equal((group.Id, ben.Id), left!.Value);
    }
}
