/*
 * Holds the single call the desktop client is currently showing and keeps it current from two
 * sources: signaling events and the results of the user's own call operations. Hub events are
 * posted to the captured context before they touch the current call. A counter of applied updates
 * lets a list of active calls, fetched when the connection changes, be thrown away if a live
 * update landed while it was on its way. User operations act on the current call's id and report
 * failures and exceptions through Error instead of throwing.
 */
namespace Synenor.Desktop.Calling;

public sealed class CallCoordinator
{
    private readonly CallSignalingService _signaling;
    private CallSnapshot? _current;
    /// <summary>
    /// True only while StartAsync awaits the server, which makes CanStartCall false so a second
    /// start request is ignored.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// The context the coordinator was built on (the UI thread in the app). Hub events arrive on
    /// SignalR threads and are posted to it, so the current call changes, and Changed fires, there.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>
    /// Raised by each Apply and by each matching end event; ReconcileAsync reads it before and
    /// after its fetch, while Reset and ReconcileAsync leave it unchanged.
    /// </summary>
    private int _updates;

    public CallSnapshot? Current => _current;
    public bool CanStartCall => _current is null && !_starting;
    public event EventHandler? Changed;
    public event EventHandler<string>? Error;
    public CallCoordinator(CallSignalingService signaling)
    {
        _signaling = signaling;
        _signaling.Incoming += (_, call) => Post(() => Apply(call));
        _signaling.Outgoing += (_, call) => Post(() => Apply(call));
        _signaling.Answered += (_, call) => Post(() => Apply(call));
        // An end notice for any other call id is ignored, so only the shown call is cleared.
        _signaling.Ended += (_, ended) => Post(() => { if (_current?.CallId == ended.CallId) { _current = null; _updates++; Changed?.Invoke(this, EventArgs.Empty); } });
        _signaling.ConnectionChanged += (_, _) => Post(async () => await ReconcileAsync());
    }
    private void Post(Action action)
    {
        if (_context is null) action(); else _context.Post(_ => action(), null);
    }
    private void Apply(CallSnapshot call)
    {
        // A snapshot replaces the current call only when none is held or the ids match, so a
        // second incoming call while one is shown is dropped.
        if (_current is null || _current.CallId == call.CallId) { _current = call; _updates++; Changed?.Invoke(this, EventArgs.Empty); }
    }
    private async Task ReconcileAsync()
    {
        if (!_signaling.IsConnected) return;
        try
        {
            var updates = _updates;
            var calls = await _signaling.GetActiveCallsAsync();
            // A call taken or ended while the list was on its way is newer than the list, which
            // is then dropped.
            if (updates != _updates) return;
            // Keeps the same call if the server still lists it, otherwise takes the first listed
            // call, or null when the list is empty.
            _current = calls.FirstOrDefault(c => c.CallId == _current?.CallId) ?? calls.FirstOrDefault();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) { Error?.Invoke(this, error.Message); }
    }
    private async Task ExecuteAsync(Func<Task<CallOperationResult>> action)
    {
        try
        {
            var result = await action();
            if (!result.Succeeded) { Error?.Invoke(this, result.Error ?? "The call could not be completed."); return; }
            // A result whose call is already Ended is never installed as current.
            if (result.Call is not null && result.Call.State != CallState.Ended) Apply(result.Call);
        }
        catch (Exception error) { Error?.Invoke(this, error.Message); }
    }
    public async Task StartAsync(Guid callee, CallType type)
    {
        if (!CanStartCall) return;
        // Changed lets listeners re-read CanStartCall, which is now false; the finally clears the
        // flag and raises Changed again whatever the outcome.
        _starting = true; Changed?.Invoke(this, EventArgs.Empty);
        try { await ExecuteAsync(() => _signaling.StartCallAsync(callee, type)); } finally { _starting = false; Changed?.Invoke(this, EventArgs.Empty); }
    }
    /// <summary>
    /// With no current call these operations do nothing and return a completed task.
    /// </summary>
    public Task AnswerAsync() => _current is null ? Task.CompletedTask : ExecuteAsync(() => _signaling.AnswerAsync(_current.CallId));
    public Task DeclineAsync() => _current is null ? Task.CompletedTask : ExecuteAsync(() => _signaling.DeclineAsync(_current.CallId));
    public Task CancelAsync() => _current is null ? Task.CompletedTask : ExecuteAsync(() => _signaling.CancelAsync(_current.CallId));
    public Task EndAsync() => _current is null ? Task.CompletedTask : ExecuteAsync(() => _signaling.EndAsync(_current.CallId));
    /// <summary>
    /// Clears the call locally only, with no signaling request.
    /// </summary>
    public void Reset() { _current = null; Changed?.Invoke(this, EventArgs.Empty); }
}
