/*
 * Exercises direct file transfer through the signaling client: the recipient gets an offer, the
 * answer and signalling payloads are relayed back, and finishing closes the transfer. Each handler
 * stores the last event it saw, and the asserts run only after Wait.UntilAsync has seen every
 * expected value.
 */
using Microsoft.AspNetCore.SignalR;
using Synenor.Desktop.Calling;

namespace Synenor.Desktop.Tests;

public sealed class FileTransferTests
{
    [Fact]
    public async Task AnOfferedFileIsAnsweredSignalledAndClosed()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        DirectFileOffer? offered = null;
        (Guid Id, bool Accepted)? answered = null;
        (Guid Id, string Kind, string Payload)? signal = null;
        Guid? closed = null;
        ben.Signaling.FileOffered += (_, offer) => offered = offer;
        ann.Signaling.FileOfferAnswered += (_, answer) => answered = answer;
        ann.Signaling.FileSignal += (_, received) => signal = received;
        ben.Signaling.FileClosed += (_, id) => closed = id;

        // StartFileAsync returns a session whose Offer must equal the one Ben receives, including
        // the sender's display name and the 2048-byte length.
        var session = await ann.Signaling.StartFileAsync(ben.Id, "photo.jpg", "image/jpeg", 2048, CancellationToken.None);
        await Wait.UntilAsync(() => offered is not null);
        Assert.Equal(session.Offer, offered);
        Assert.Equal((ann.Id, "Ann Lee", "photo.jpg", 2048L), (offered!.SenderId, offered.SenderName, offered.FileName, offered.Length));

        await ben.Signaling.RespondToFileAsync(offered.Id, true);
        await ben.Signaling.SignalFileAsync(offered.Id, "answer", "sdp");
        await ann.Signaling.FinishFileAsync(offered.Id);

        await Wait.UntilAsync(() => answered is not null && signal is not null && closed is not null);
        Assert.Equal((offered.Id, true), answered!.Value);
        Assert.Equal((offered.Id, "answer", "sdp"), signal!.Value);
        Assert.Equal(offered.Id, closed);
        // A second FinishFileAsync on the same id throws a HubException, so a transfer cannot be
        // closed twice.
        await Assert.ThrowsAsync<HubException>(() => ann.Signaling.FinishFileAsync(offered.Id));
    }

    [Fact]
    public async Task FilesAreOfferedOnlyToContactsAndADeclineIsPassedOn()
    {
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        var cai = await host.SignInAsync("cai");
        (Guid Id, bool Accepted)? answered = null;
        ann.Signaling.FileOfferAnswered += (_, answer) => answered = answer;

        // The refusal for a non-contact surfaces as a HubException whose message contains the
        // server's reason, checked further down.
        var refused = await Assert.ThrowsAsync<HubException>(() => ann.Signaling.OfferFileAsync(Guid.NewGuid(), cai.Id, "a.txt", 1));
        var id = Guid.NewGuid();
        await ann.Signaling.OfferFileAsync(id, ben.Id, "a.txt", 1);
        await ben.Signaling.RespondToFileAsync(id, false);

        Assert.Contains("You can only send files to your contacts.", refused.Message);
        await Wait.UntilAsync(() => answered is not null);
        Assert.Equal((id, false), answered!.Value);
        // Once Ben has declined, the transfer id no longer accepts signals from Ann.
        await Assert.ThrowsAsync<HubException>(() => ann.Signaling.SignalFileAsync(id, "offer", "sdp"));
    }
}
