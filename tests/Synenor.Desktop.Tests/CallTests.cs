/*
 * Each test signs two or three clients into one StubHost and drives calls through each client's
 * Calls coordinator, watching its Signaling events. Whatever the other side learns arrives by hub
 * message, so those states are polled with Wait.UntilAsync rather than asserted at once. Every
 * test first awaits UiThread.Context, so the clients are built on that context, which the last
 * test depends on.
 */
using System.Collections.Concurrent;
using Synenor.Desktop.Calling;

namespace Synenor.Desktop.Tests;

public sealed class CallTests
{
    [Fact]
    public async Task AVideoCallIsAnsweredRelaysSignalsAndEndsWithItsReason()
    {
        await UiThread.Context;
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        // Both stay null until ben's Signaling raises the matching event, which is what the later
        // waits poll for.
        CallEndedNotification? ended = null;
        WebRtcSignal? signal = null;
        ben.Signaling.Ended += (_, notification) => ended = notification;
        ben.Signaling.WebRtcSignalReceived += (_, received) => signal = received;

        await ann.Calls.StartAsync(ben.Id, CallType.Video);

        // Checked straight after StartAsync with no wait, so the caller's own call is already
        // Ringing when StartAsync returns, and no second call can be started while one is current.
        Assert.Equal(CallState.Ringing, ann.Calls.Current?.State);
        Assert.False(ann.Calls.CanStartCall);
        await Wait.UntilAsync(() => ben.Calls.Current?.State == CallState.Ringing);
        Assert.Equal((ann.Id, CallType.Video), (ben.Calls.Current!.CallerProfileId, ben.Calls.Current.Type));

        await ben.Calls.AnswerAsync();
        await Wait.UntilAsync(() => ann.Calls.Current?.State == CallState.Connected);
        // The payload is passed through as an opaque JSON string; only the sender and kind are
        // checked on arrival.
        await ann.Signaling.SendWebRtcSignalAsync(ann.Calls.Current!.CallId, "offer", "{\"sdp\":\"v=0\"}");
        await Wait.UntilAsync(() => signal is not null);
        Assert.Equal((ann.Id, "offer"), (signal!.SenderProfileId, signal.Kind));

        await ann.Calls.EndAsync();
        // The callee sees the reason "Ended" when the caller hangs up, and afterwards the server
        // reports no active calls for ben.
        await Wait.UntilAsync(() => ended is not null && ben.Calls.Current is null);
        Assert.Equal("Ended", ended!.Reason);
        await Wait.UntilAsync(() => ann.Calls.Current is null);
        Assert.Empty(await ben.Signaling.GetActiveCallsAsync());
    }

    [Fact]
    public async Task DeclineAndCancelEndTheCallForBoth()
    {
        await UiThread.Context;
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        var reasons = new List<string>();
        // The lock guards the list because Ended may be raised off the test's thread; the caller
        // hears both the decline and the cancel.
        ann.Signaling.Ended += (_, notification) => { lock (reasons) reasons.Add(notification.Reason); };

        await ann.Calls.StartAsync(ben.Id, CallType.Voice);
        await Wait.UntilAsync(() => ben.Calls.Current is not null);
        await ben.Calls.DeclineAsync();
        await Wait.UntilAsync(() => ann.Calls.Current is null);

        await ann.Calls.StartAsync(ben.Id, CallType.Voice);
        // Cancelling without waiting for ben to ring must still clear the call on both sides.
        await ann.Calls.CancelAsync();
        await Wait.UntilAsync(() => ann.Calls.Current is null && ben.Calls.Current is null);
        lock (reasons) Assert.Equal(["Declined", "Cancelled"], reasons);
    }

    [Fact]
    public async Task RefusedOperationsAreRaisedAsErrorsAndLeaveTheCallAsItWas()
    {
        await UiThread.Context;
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        var cai = await host.SignInAsync("cai");
        var errors = new List<string>();
        ann.Calls.Error += (_, error) => errors.Add(error);

        // cai is not a contact of ann, so this start is refused with the first error and
        // CanStartCall stays true.
        await ann.Calls.StartAsync(cai.Id, CallType.Voice);
        Assert.True(ann.Calls.CanStartCall);
        await ann.Calls.StartAsync(ben.Id, CallType.Voice);
        await Wait.UntilAsync(() => ben.Calls.Current is not null);
        // ann placed the call, so her answer is refused and the call carries on ringing.
        await ann.Calls.AnswerAsync();
        // Stopping ben's signaling ends the call for ann; the next start then fails with the third
        // error.
        await ben.Signaling.StopAsync();
        await Wait.UntilAsync(() => ann.Calls.Current is null);
        await ann.Calls.StartAsync(ben.Id, CallType.Voice);

        Assert.Equal(["You can only call your contacts.", "Only the person being called can answer.", "Ben Ode is not available."], errors);
        // An unknown call id passed to Signaling directly throws rather than raising Error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ben.Signaling.AnswerAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task HubMessagesChangeTheCallOnTheThreadThatBuiltTheCoordinator()
    {
        await UiThread.Context;
        await using var host = await StubHost.StartAsync();
        var ann = await host.SignInAsync("ann");
        var ben = await host.SignInAsync("ben");
        var threads = new ConcurrentQueue<int>();
        // A concurrent queue because Changed could be raised from several threads before the
        // assertion reads it.
        ben.Calls.Changed += (_, _) => threads.Enqueue(Environment.CurrentManagedThreadId);

        await ann.Calls.StartAsync(ben.Id, CallType.Voice);
        await Wait.UntilAsync(() => ben.Calls.Current is not null);
        await ann.Calls.CancelAsync();
        await Wait.UntilAsync(() => ben.Calls.Current is null);

        // Every Changed, including those caused by hub messages, ran on the UI context's thread.
        Assert.Equal([UiThread.Context.Id], threads.Distinct());
    }
}
