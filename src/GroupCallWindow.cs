/*
 * Hosts a group call's media in an embedded WebView2 page, served from a local asset folder under
 * a virtual host name, and relays JSON messages between that page and the shared call signaling
 * service. The page sends "ready" to start the join, "signal" messages that are forwarded to a
 * recipient, and "leave" to close the window. Remote signals and peer departures from the service
 * are moved onto the window's dispatcher and held in a queue until the "start" message has been
 * posted. Closing unsubscribes from the service, waits for any join in progress, leaves the call
 * if still connected, and then completes WhenClosed.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Synenor.Desktop.Calling;

namespace Synenor.Desktop;

internal sealed class GroupCallWindow : Window
{
    private const string Origin = "https://synenor-group-call.example/";
    private const string Page = Origin + "group.html";
    /// <summary>
    /// Web defaults write camelCase names, so the anonymous message objects reach the page as
    /// action, video, peers and so on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly Guid _groupId;
    private readonly CallType _requestedType;
    private readonly CallSignalingService _signaling = App.CallSignalingService;
    private readonly WebView2 _media = new();
    /// <summary>
    /// Remote messages received before "start"; they are flushed in arrival order right after it,
    /// so the page gets its peer list before any remote signal.
    /// </summary>
    private readonly Queue<object> _pending = new();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set on the first "ready" only; later "ready" messages are ignored, and OnClosed awaits this
    /// task so a join still in flight is left once it finishes.
    /// </summary>
    private Task<GroupCallSnapshot>? _joining;
    private bool _started;
    private bool _closing;
    /// <summary>
    /// Type granted by the join, null until then; while null every permission request is denied.
    /// </summary>
    private CallType? _type;

    public GroupCallWindow(Guid groupId, string name, CallType type)
    {
        _groupId = groupId;
        _requestedType = type;
        Title = name + " — Group call";
        Content = _media;
        Closed += OnClosed;
        _signaling.GroupCallSignalReceived += OnSignal;
        _signaling.GroupCallPeerLeft += OnPeerLeft;
        _signaling.ConnectionChanged += OnConnectionChanged;
    }

    public Guid GroupId => _groupId;
    public Task WhenClosed => _closed.Task;

    public async Task InitializeAsync()
    {
        await _media.EnsureCoreWebView2Async();
        // Rechecked after the await because the window can close while WebView2 is still
        // initializing.
        if (_closing) return;
        var core = _media.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping(
            "synenor-group-call.example",
            Path.Combine(AppContext.BaseDirectory, "Assets", "CallWebRtc"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        // Cancels every navigation except to the call page itself.
        core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Page;
        core.PermissionRequested += (_, args) =>
        {
            // Microphone is allowed for any joined call, camera only for video, anything else
            // denied; for example, a camera request during an audio call gets Deny.
            var allow = !_closing && _type is { } type && args.Uri.StartsWith(Origin, StringComparison.Ordinal)
                && args.PermissionKind switch {
                    CoreWebView2PermissionKind.Microphone => true,
                    CoreWebView2PermissionKind.Camera => type == CallType.Video,
                    _ => false
                };
            args.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        };
        core.WebMessageReceived += OnMediaMessage;
        core.Navigate(Page);
    }

    private async void OnMediaMessage(CoreWebView2 _, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // The exact Source match drops messages from any document other than the call page.
        if (_closing || args.Source != Page) return;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            switch (root.GetProperty("action").GetString())
            {
                case "ready":
                    if (_joining is not null) return;
                    _joining = _signaling.JoinGroupCallAsync(_groupId, _requestedType);
                    var joined = await _joining;
                    // The window may have closed during the join, in which case nothing is posted.
                    if (_closing) return;
                    _type = joined.Type;
                    Post(new { action = "start", video = joined.Type == CallType.Video, peers = joined.Peers });
                    // Set only after "start" is posted, so Dispatch keeps queueing until then.
                    _started = true;
                    while (_pending.TryDequeue(out var pending)) Post(pending);
                    break;
                case "leave":
                    Close();
                    break;
                // A "signal" arriving before "start" matches no case and is dropped.
                case "signal" when _started:
                    await _signaling.SendGroupCallSignalAsync(_groupId,
                        root.GetProperty("recipient").GetGuid(),
                        root.GetProperty("kind").GetString() ?? "",
                        root.GetProperty("payload").GetString() ?? "");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Parse errors, missing properties or failed service calls are shown to the page as a
            // status message.
            if (!_closing) Post(new { action = "status", message = ex.Message });
        }
    }

    private void OnSignal(object? sender, GroupCallSignal signal)
    {
        if (signal.GroupId != _groupId) return;
        // Enqueued on the dispatcher so _started, _pending and WebView2 are used on the window's
        // UI thread.
        _ = DispatcherQueue.TryEnqueue(() => Dispatch(new {
            action = "remoteSignal",
            peer = signal.Sender,
            kind = signal.Kind,
            payload = signal.Payload
        }));
    }

    private void OnPeerLeft(object? sender, (Guid GroupId, Guid UserId) peer)
    {
        if (peer.GroupId != _groupId) return;
        _ = DispatcherQueue.TryEnqueue(() => Dispatch(new { action = "peerLeft", profileId = peer.UserId }));
    }

    private void OnConnectionChanged(object? sender, EventArgs args)
    {
        // Only loss of the connection is reported; regaining it posts nothing.
        if (_signaling.IsConnected) return;
        _ = DispatcherQueue.TryEnqueue(() => {
            if (_closing) return;
            Post(new { action = "disconnect", message = "Call connection lost. Close this window to rejoin." });
        });
    }

    private void Dispatch(object message)
    {
        if (_closing) return;
        if (_started) Post(message);
        else _pending.Enqueue(message);
    }

    /// <summary>
    /// Before CoreWebView2 exists, the message is silently dropped.
    /// </summary>
    private void Post(object? message) =>
        _media.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message, JsonOptions));

    private async void OnClosed(object sender, WindowEventArgs args)
    {
        // Set first so queued dispatcher work and pending message handlers return early.
        _closing = true;
        _signaling.GroupCallSignalReceived -= OnSignal;
        _signaling.GroupCallPeerLeft -= OnPeerLeft;
        _signaling.ConnectionChanged -= OnConnectionChanged;
        try
        {
            if (_joining is not null)
            {
                await _joining;
                // Errors from the join or leave are swallowed so WhenClosed still completes.
                if (_signaling.IsConnected) await _signaling.LeaveGroupCallAsync();
            }
        }
        catch { }
        finally
        {
            _closed.TrySetResult();
        }
    }
}
