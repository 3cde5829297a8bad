/*
 * Runs one direct file transfer, either sending a caller-supplied stream or receiving into a
 * hidden temporary file in the received-files folder. Offers, answers, relayed connection messages
 * and close notices go through the signaling service, while the data itself moves through a hidden
 * WebView2 page that exchanges JSON messages with this window. Hub messages that arrive before the
 * page reports ready are queued, then flushed in order. Each chunk read, chunk write and final
 * save is requested by the page and handled one at a time. End and OnClosed both tear down the
 * stream and temporary file, and a one-second timer ends the transfer once the moving deadline
 * passes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.Web.WebView2.Core;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace Synenor.Desktop.Calling;

internal sealed partial class DirectFileWindow : Window
{
    /// <summary>
    /// 700 × 1024 × 1024 = 734,003,200 bytes.
    /// </summary>
    internal const long MaximumLength = 700L * 1024 * 1024;
    /// <summary>
    /// 48 KiB = 49,152 bytes per chunk. A full chunk encodes to exactly 65,536 Base64 characters,
    /// which is the limit WriteChunkAsync accepts.
    /// </summary>
    private const int ChunkSize = 48 * 1024;
    /// <summary>
    /// Virtual host mapped onto the app's Assets/CallWebRtc folder. Web messages are accepted only
    /// when their source equals Page.
    /// </summary>
    private const string Origin = "https://synenor-file-transfer.example/";
    private const string Page = Origin + "file-transfer.html";
    private readonly CallSignalingService _hub = App.CallSignalingService;
    private readonly WebView2 _web = new() { Width = 1, Height = 1, IsTabStop = false };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _accept = new() { Content = "Accept file" };
    private readonly Button _close = new() { Content = "Decline file" };
    /// <summary>
    /// Holds remote connection messages until the page posts "ready". More than 256 waiting
    /// messages ends the transfer.
    /// </summary>
    private readonly Queue<object> _signals = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting WhenClosed does not run inline inside
    /// OnClosed.
    /// </summary>
    private readonly TaskCompletionSource _whenClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DirectFileOffer _offer;
    private readonly DispatcherTimer _timeout = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly bool _sending;
    private readonly byte[] _buffer = new byte[ChunkSize];
    private Stream? _stream;
    private string? _temporary;
    private long _processed;
    /// <summary>
    /// Starting at -10 lets the first 0% report through, since 0 is not below -10 + 10.
    /// </summary>
    private int _lastProgress = -10;
    /// <summary>
    /// Two minutes to get an answer. InitializeMediaAsync sets it to 45 seconds and each progress
    /// report to 60 seconds.
    /// </summary>
    private DateTimeOffset _deadline = DateTimeOffset.UtcNow.AddMinutes(2);
    private bool _approved;
    private bool _ready;
    private bool _started;
    private bool _ended;
    private bool _closed;
    /// <summary>
    /// Makes read, write and save exclusive. A page request arriving while one runs throws and ends
    /// the transfer.
    /// </summary>
    private bool _ioInProgress;

    public DirectFileWindow(DirectFileOffer offer, Stream? source)
    {
        _offer = offer;
        _stream = source;
        // A null source means this window receives the file. A non-null stream is owned from here
        // on and disposed by CleanUpFile.
        _sending = source is not null;
        Title = _sending ? "Send file — Synenor" : "Incoming file — Synenor";
        var text = new TextBlock
        {
            Text = _sending
                ? $"{offer.FileName} ({offer.Length:N0} bytes)"
                : $"{offer.SenderName} wants to send {offer.FileName} ({offer.Length:N0} bytes).",
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        AutomationProperties.SetAccessibilityView(_web, AccessibilityView.Raw);
        AutomationProperties.SetName(_accept, $"Accept {offer.FileName}, {offer.Length:N0} bytes, from {offer.SenderName}");
        _accept.Visibility = _sending ? Visibility.Collapsed : Visibility.Visible;
        _close.Content = _sending ? "Cancel transfer" : "Decline file";
        Content = new StackPanel { Padding = new Thickness(24), Spacing = 12, Children = { text, _status, _accept, _close, _web } };
        ((FrameworkElement)Content).Loaded += (_, _) => (_sending ? _close : _accept).Focus(FocusState.Programmatic);
        _accept.Click += async (_, _) => await AcceptAsync();
        _close.Click += (_, _) => Close();
        Closed += OnClosed;
        // The timer only checks the deadline; the code moves the deadline forward, not the timer.
        _timeout.Tick += (_, _) => { if (DateTimeOffset.UtcNow >= _deadline) End("The transfer timed out.", notify: true); };
        _hub.FileOfferAnswered += OnAnswered;
        _hub.FileSignal += OnSignal;
        _hub.FileClosed += OnRemoteClosed;
        _hub.ConnectionChanged += OnConnectionChanged;
        _timeout.Start();
        Announce(_sending ? "Waiting for the recipient to accept." : "Accept to save this file in Synenor Received Files.");
    }

    public Task WhenClosed => _whenClosed.Task;

    /// <summary>
    /// Called on the sending side to register the offer with the hub.
    /// </summary>
    public async Task OfferAsync()
    {
        try
        {
            await _hub.OfferFileAsync(_offer.Id, _offer.RecipientId, _offer.FileName, _offer.Length);
            // If the window ended or closed while the offer was in flight, release it now.
            // OnClosed skips release once ended, and End without notify never releases.
            if (_closed || _ended)
                await ReleaseOfferAsync();
        }
        catch (Exception error) { End(error.Message, notify: false); }
    }

    private async Task AcceptAsync()
    {
        // Ignores repeat clicks and clicks after the transfer ended.
        if (_approved || _ended) return;
        _accept.IsEnabled = false;
        _close.Content = "Cancel transfer";
        try
        {
            var directory = MainWindow.GetReceivedFilesDirectory();
            // Random hidden name, and CreateNew fails rather than overwrite. The file is created
            // before acceptance is sent, so a failure here makes ReleaseOfferAsync decline instead
            // of accept.
            _temporary = Path.Combine(directory.FullName, $".synenor-{Guid.NewGuid():N}.partial");
            _stream = new FileStream(_temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                ChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            await _hub.RespondToFileAsync(_offer.Id, true);
            _approved = true;
            // The window may have ended or closed during the await. Same release reasoning as in
            // OfferAsync.
            if (_closed || _ended) { await ReleaseOfferAsync(); return; }
            await InitializeMediaAsync();
        }
        catch (Exception error) { End(error.Message, notify: true); }
    }

    private async Task InitializeMediaAsync()
    {
        Announce("Connecting directly to the other device.");
        _deadline = DateTimeOffset.UtcNow.AddSeconds(45);
        await _web.EnsureCoreWebView2Async();
        if (_closed || _ended) return;
        var core = _web.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping("synenor-file-transfer.example",
            Path.Combine(AppContext.BaseDirectory, "Assets", "CallWebRtc"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        // Only the transfer page may load, and every permission request the page makes is denied.
        core.NavigationStarting += (_, args) => args.Cancel = args.Uri != Page;
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        core.WebMessageReceived += OnWebMessage;
        core.Navigate(Page);
    }

    /// <summary>
    /// Sender side only. Work is queued onto the window's dispatcher, so all state is touched on
    /// the UI thread.
    /// </summary>
    private void OnAnswered(object? sender, (Guid TransferId, bool Accepted) response)
    {
        if (!_sending || response.TransferId != _offer.Id) return;
        DispatcherQueue.TryEnqueue(async () =>
        {
            // The _approved check drops duplicate answers.
            if (_closed || _ended || _approved) return;
            if (!response.Accepted) { End("The recipient declined the file.", notify: false); return; }
            _approved = true;
            try { await InitializeMediaAsync(); }
            catch (Exception error) { End(error.Message, notify: true); }
        });
    }

    private void OnSignal(object? sender, (Guid TransferId, string Kind, string Payload) signal)
    {
        if (signal.TransferId != _offer.Id) return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_closed || _ended) return;
            object message = new { action = "remote", kind = signal.Kind, payload = signal.Payload };
            if (_ready) Post(message);
            else if (_signals.Count < 256) _signals.Enqueue(message);
            else End("Too many connection messages.", notify: true);
        });
    }

    private void OnRemoteClosed(object? sender, Guid transferId)
    {
        if (transferId == _offer.Id)
            DispatcherQueue.TryEnqueue(() => End("The other person ended the transfer.", notify: false));
    }

    /// <summary>
    /// Losing signaling ends the transfer only before the page reports "connected". After that,
    /// data flows directly and needs no hub.
    /// </summary>
    private void OnConnectionChanged(object? sender, EventArgs args)
    {
        if (!_hub.IsConnected)
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!_started)
                    End("Synenor lost its signaling connection.", notify: false);
            });
    }

    /// <summary>
    /// Because this is async void, every failure is caught below and turned into End.
    /// </summary>
    private async void OnWebMessage(CoreWebView2 _, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (_closed || _ended || args.Source != Page) return;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            switch (root.GetProperty("action").GetString())
            {
                case "connected":
                    _started = true;
                    ReportProgress();
                    break;
                case "ready":
                    // A repeated "ready" is ignored. Otherwise the page gets "start" first, then
                    // the queued hub messages in arrival order.
                    if (_ready) break;
                    _ready = true;
                    Post(new { action = "start", sending = _sending });
                    while (_signals.TryDequeue(out var signal)) Post(signal);
                    break;
                // Outgoing connection messages from the page are relayed to the other side through
                // the hub.
                case "signal":
                    await _hub.SignalFileAsync(_offer.Id, root.GetProperty("kind").GetString()!,
                        root.GetProperty("payload").GetString()!);
                    break;
                // The when-guards ignore any action that doesn't fit this side's role.
                case "read" when _sending:
                    await ReadChunkAsync();
                    break;
                case "write" when !_sending:
                    await WriteChunkAsync(root.GetProperty("data").GetString()!);
                    break;
                case "save" when !_sending:
                    await SaveAsync();
                    break;
                case "complete" when _sending:
                    // The sender accepts completion only after it has read exactly the offered
                    // length.
                    if (_processed != _offer.Length) throw new InvalidDataException("The file transfer ended early.");
                    End("The recipient saved the file.", notify: true);
                    break;
                case "error":
                    End(root.GetProperty("message").GetString() ?? "The direct transfer failed.", notify: true);
                    break;
            }
        }
        catch (OperationCanceledException) when (_ended || _closed) { }
        catch (Exception error) { End(error.Message, notify: true); }
    }

    /// <summary>
    /// Serves one page request. Example for a 100,000-byte offer: reads return 49,152, 49,152,
    /// 1,696 and then 0, which posts "end". A read past the length, or 0 before it, throws.
    /// </summary>
    private async Task ReadChunkAsync()
    {
        if (_ioInProgress || _stream is null) throw new InvalidDataException("Invalid transfer sequence.");
        _ioInProgress = true;
        try
        {
            int count = await _stream.ReadAsync(_buffer, _lifetime.Token);
            // Once ended, nothing is posted and _processed is left unchanged.
            if (_closed || _ended) return;
            if (_processed + count > _offer.Length || (count == 0 && _processed != _offer.Length))
                throw new InvalidDataException("The selected file changed during transfer.");
            _processed += count;
            ReportProgress();
            if (count == 0) Post(new { action = "end" });
            else Post(new { action = "chunk", data = Convert.ToBase64String(_buffer, 0, count) });
        }
        finally { _ioInProgress = false; }
    }

    private async Task WriteChunkAsync(string base64)
    {
        // The Base64 length is checked before decoding, so nothing larger than one
        // 65,536-character chunk is decoded.
        if (_ioInProgress || _stream is null || base64.Length > ((ChunkSize + 2) / 3) * 4)
            throw new InvalidDataException("Invalid file chunk.");
        byte[] bytes = Convert.FromBase64String(base64);
        // Empty chunks and chunks beyond the offered size are rejected before writing.
        if (bytes.Length == 0 || _processed + bytes.Length > _offer.Length)
            throw new InvalidDataException("The received data exceeds the offered file size.");
        _ioInProgress = true;
        try
        {
            await _stream.WriteAsync(bytes, _lifetime.Token);
            if (_closed || _ended) return;
            _processed += bytes.Length;
            ReportProgress();
            Post(new { action = "written" });
        }
        finally { _ioInProgress = false; }
    }

    private async Task SaveAsync()
    {
        // Save is allowed only after exactly the offered number of bytes has been written.
        if (_ioInProgress || _stream is null || _temporary is null || _processed != _offer.Length)
            throw new InvalidDataException("The file ended before the declared size was received.");
        _ioInProgress = true;
        try
        {
            await _stream.FlushAsync(_lifetime.Token);
            if (_closed || _ended) return;
            // The stream is closed so the temporary file can be renamed.
            _stream.Dispose();
            _stream = null;
            // Replaces invalid and control characters with '_' and trims spaces and dots. Example:
            // "..report:v1.txt. " becomes "report_v1.txt".
            string safe = string.Concat(_offer.FileName
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || char.IsControl(ch) ? '_' : ch))
                .Trim([' ', '.']);
            if (safe.Length == 0) safe = "Received file";
            // Truncation can cut into the extension.
            if (safe.Length > 120) safe = safe[..120];
            string stem = Path.GetFileNameWithoutExtension(safe);
            string extension = Path.GetExtension(safe);
            // Reserved device names get an underscore prefix, compared after trailing spaces are
            // trimmed: "nul.txt" becomes "_nul.txt".
            if (Regex.IsMatch(stem.TrimEnd(' '), "^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", RegexOptions.IgnoreCase))
                stem = "_" + stem;
            string folder = Path.GetDirectoryName(_temporary)!;
            // Tries "name.ext", then "name (1).ext", "name (2).ext", and so on. Only a collision
            // with an existing file or folder moves on to the next index. Other errors reach
            // OnWebMessage, whose End deletes the temporary file.
            for (int index = 0; ; index++)
            {
                string leaf = index == 0 ? stem + extension : $"{stem} ({index}){extension}";
                string candidate = Path.Combine(folder, leaf);
                try
                {
                    File.Move(_temporary, candidate);
                    // Clearing the path keeps CleanUpFile from deleting the saved file.
                    _temporary = null;
                    Post(new { action = "saved" });
                    End($"Saved {leaf} in Synenor Received Files.", notify: false);
                    return;
                }
                catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) { }
            }
        }
        finally { _ioInProgress = false; }
    }

    /// <summary>
    /// Does nothing before the WebView2 core exists.
    /// </summary>
    private void Post(object message)
        => _web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));

    /// <summary>
    /// Each call extends the deadline by 60 seconds but announces only every 10 points or at 100.
    /// Example for 1,000,000 bytes with 10% last announced: 147,456 bytes gives 14% and is skipped,
    /// while 245,760 bytes gives 24% and is announced.
    /// </summary>
    private void ReportProgress()
    {
        _deadline = DateTimeOffset.UtcNow.AddSeconds(60);
        // A zero-length offer reports 100%.
        int percent = _offer.Length == 0 ? 100 : (int)(_processed * 100 / _offer.Length);
        if (percent < _lastProgress + 10 && percent != 100) return;
        // Stops 100% from being announced twice.
        if (percent == _lastProgress) return;
        _lastProgress = percent;
        Announce($"Transferring directly. {percent}%.");
    }

    /// <summary>
    /// Raising LiveRegionChanged makes screen readers read the new status. Announcements stop once
    /// the window is closed.
    /// </summary>
    private void Announce(string message)
    {
        if (_closed) return;
        _status.Text = message;
        var peer = FrameworkElementAutomationPeer.FromElement(_status) ??
                   FrameworkElementAutomationPeer.CreatePeerForElement(_status);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Runs once; later calls, or calls after close, return at once. With notify set, the page is
    /// told to cancel and the offer is released on the hub; without it, both are skipped.
    /// </summary>
    private void End(string message, bool notify)
    {
        if (_closed || _ended) return;
        _ended = true;
        _timeout.Stop();
        CleanUpFile();
        _accept.Visibility = Visibility.Collapsed;
        _close.Content = "Close";
        _close.Focus(FocusState.Programmatic);
        Announce(message);
        if (notify) {
            Post(new { action = "cancel" });
            _ = ReleaseOfferAsync();
        }
    }

    /// <summary>
    /// Approved or sent offers are finished; an unanswered incoming offer is declined. This is
    /// skipped while disconnected, and any failure is ignored.
    /// </summary>
    private async Task ReleaseOfferAsync()
    {
        try
        {
            if (!_hub.IsConnected)
                return;
            if (_approved || _sending)
                await _hub.FinishFileAsync(_offer.Id);
            else
                await _hub.RespondToFileAsync(_offer.Id, accept: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels pending I/O, disposes the stream (including a sender's source stream) and deletes
    /// any temporary file. Errors during delete are ignored.
    /// </summary>
    private void CleanUpFile()
    {
        _lifetime.Cancel();
        _stream?.Dispose();
        _stream = null;
        string? temporary = _temporary;
        if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                _temporary = null;
            }
    }

    /// <summary>
    /// _closed is set first so queued handlers and awaiting I/O stop. The hub events are
    /// unsubscribed so no handler touches the window after close. The offer is released only if End
    /// had not already run.
    /// </summary>
    private async void OnClosed(object sender, WindowEventArgs args)
    {
        _closed = true;
        _timeout.Stop();
        _hub.FileOfferAnswered -= OnAnswered;
        _hub.FileSignal -= OnSignal;
        _hub.FileClosed -= OnRemoteClosed;
        _hub.ConnectionChanged -= OnConnectionChanged;
        CleanUpFile();
        _whenClosed.TrySetResult();
        if (!_ended)
            await ReleaseOfferAsync();
    }
}
