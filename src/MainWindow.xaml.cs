/*
 * Connects the main window's controls to the app-wide services for direct voice and video calls,
 * call media in an embedded WebView2 page, direct file transfers, group chats shown as
 * ContentDialogs, menu shortcuts and sign-out. Call state comes from App.CallCoordinator's Changed
 * event. UpdateCallPanel turns it into panel state and tones, and SyncCallMedia turns it into
 * start and stop messages for the media page. Messages from the page come back through
 * HandleCallMediaMessage and go out as signaling. Until the page posts "ready", outgoing page
 * messages wait in _pendingMediaMessages, and service events are enqueued on DispatcherQueue
 * before they touch controls.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Models;
using Synenor.Desktop.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.System;
using Windows.UI.Core;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Messages from the media page are accepted only when their source is exactly this origin
    /// followed by "index.html", compared ordinally.
    /// </summary>
    private const string CallMediaOrigin = "https://synenor-audio.example/";
    /// <summary>
    /// Upper bound for a group attachment, 10 × 1024 × 1024 = 10,485,760 bytes, enforced by
    /// ReadGroupAttachmentAsync.
    /// </summary>
    private const long MaxGroupAttachmentBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Serialized JSON messages held while the page is not ready; they are posted in FIFO order on
    /// "ready", or cleared by SyncCallMedia if the call ends first.
    /// </summary>
    private readonly Queue<string> _pendingMediaMessages = new();
    /// <summary>
    /// Open transfer windows keyed by offer id, so a repeated offer for the same id opens no second
    /// window; each entry is removed when its window closes.
    /// </summary>
    private readonly Dictionary<Guid, DirectFileWindow> _fileWindows = new();
    /// <summary>
    /// Becomes true when the page posts "ready"; until then PostMedia queues instead of posting.
    /// </summary>
    private bool _mediaReady;
    /// <summary>
    /// Id of the call the media page was told to start, or null when no media session runs; page
    /// messages and remote signals for any other id are dropped.
    /// </summary>
    private Guid? _mediaCallId;
    /// <summary>
    /// Keeps a second file pick from starting while one pick or outgoing transfer is still running.
    /// </summary>
    private bool _choosingFile;
    /// <summary>
    /// At most one group call window is tracked; OpenGroupCallAsync reactivates it instead of
    /// opening another and clears this when it closes.
    /// </summary>
    private GroupCallWindow? _groupCallWindow;
    /// <summary>
    /// True while sign-out runs; it blocks a second sign-out and the menu actions that need a
    /// selected contact.
    /// </summary>
    private bool _signingOut;
    private readonly AuthenticationService _authenticationService;
    private readonly ContactService _contactService;
    private bool _initialActivationHandled;
    private bool _windowActive;
    private bool _updateCheckStarted;
    /// <summary>
    /// Last call id and state seen by UpdateCallPanel, so the answered tone plays once per move
    /// into Connected and not on every Changed event.
    /// </summary>
    private Guid? _lastToneCallId;
    private CallState? _lastToneState;
    /// <summary>
    /// Call id whose ended tone already played, so repeated Ended events for one call sound once.
    /// </summary>
    private Guid? _lastEndedToneCallId;

    public MainWindow()
    {
        InitializeComponent();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Synenor.ico"));
        // Media setup runs before the handlers below, which post to the WebView through PostMedia.
        InitializeCallMedia();
        RegisterNavigationShortcuts();
        _authenticationService = App.AuthenticationService;
        _contactService = App.ContactService;
        Activated += MainWindow_Activated;
        AppWindow.Closing += MainWindow_Closing;
        ApplicationMenu.ExitRequested += ApplicationMenu_ExitRequested;
        ContactSidebar.FindPeopleRequested += (_, _) => FindPeopleAsync();
        // The sidebar and the conversation panel raise the same call requests, and both start a
        // call through CallCoordinator with the contact's profile id.
        ContactSidebar.VoiceCallRequested += async (_, contact) =>
            await App.CallCoordinator.StartAsync(contact.UserProfileId, CallType.Voice);
        ContactSidebar.VideoCallRequested += async (_, contact) =>
            await App.CallCoordinator.StartAsync(contact.UserProfileId, CallType.Video);
        ConversationPanel.VoiceCallRequested += async (_, contact) =>
            await App.CallCoordinator.StartAsync(contact.UserProfileId, CallType.Voice);
        ConversationPanel.VideoCallRequested += async (_, contact) =>
            await App.CallCoordinator.StartAsync(contact.UserProfileId, CallType.Video);
        CallPanel.AnswerRequested += async (_, _) => await App.CallCoordinator.AnswerAsync();
        CallPanel.DeclineRequested += async (_, _) => await App.CallCoordinator.DeclineAsync();
        CallPanel.CancelRequested += async (_, _) => await App.CallCoordinator.CancelAsync();
        CallPanel.HangUpRequested += async (_, _) => await App.CallCoordinator.EndAsync();
        // A mute toggle reaches the media page first, then plays the matching confirmation tone.
        CallPanel.MuteChanged += (_, muted) =>
        {
            SetMediaMuted(muted);
            if (muted)
            {
                App.CallTones.PlayMuted();
            }
            else
            {
                App.CallTones.PlayUnmuted();
            }
        };
        CallPanel.CameraChanged += (_, enabled) => SetMediaCamera(enabled);
        HookCallMedia();
        ApplicationMenu.GroupChatsRequested += ShowGroupChats;
        ApplicationMenu.OpenReceivedFilesRequested += OpenReceivedFiles;
        HookDirectFiles();
        HookMenuShortcuts();
        // Signaling and coordinator events are not assumed to arrive on the UI thread, so each
        // handler is enqueued on DispatcherQueue before it touches controls or tones.
        App.CallSignalingService.Ended += (_, ended) =>
            DispatcherQueue.TryEnqueue(() => PlayCallEndedSound(ended.CallId, ended.Reason));
        App.CallCoordinator.Changed += (_, _) => DispatcherQueue.TryEnqueue(UpdateCallPanel);
        App.CallCoordinator.Error += (_, error) =>
            DispatcherQueue.TryEnqueue(() => ShowCallError(error));
    }

    /// <summary>
    /// async void event handler; every failure inside it, including a missing JSON property, is
    /// caught below and shown as a call error.
    /// </summary>
    private async void HandleCallMediaMessage(
        object sender,
        CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any document other than the media page are ignored.
        if (!string.Equals(e.Source, CallMediaOrigin + "index.html", StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            var action = root.GetProperty("action").GetString();
            // "ready" flushes queued messages in order, so a queued "start" reaches the page
            // before a later queued "mute" for the same call.
            if (action == "ready")
            {
                _mediaReady = true;
                while (_pendingMediaMessages.TryDequeue(out var pending))
                {
                    CallMediaWebView.CoreWebView2.PostWebMessageAsJson(pending);
                }

                return;
            }

            // Every other action needs a "callId" that parses as a Guid, matches _mediaCallId, and
            // names the coordinator's current call while it is Connected; late messages from a
            // stopped session are dropped silently.
            if (!root.TryGetProperty("callId", out var callIdProperty) ||
                !callIdProperty.TryGetGuid(out var callId) ||
                _mediaCallId != callId ||
                App.CallCoordinator.Current is not { State: CallState.Connected } current ||
                current.CallId != callId)
            {
                return;
            }

            if (action == "signal")
            {
                // Forwards the page's signal to the remote side, sending empty strings for a null
                // kind or payload.
                await App.CallSignalingService.SendWebRtcSignalAsync(
                    callId,
                    root.GetProperty("kind").GetString() ?? string.Empty,
                    root.GetProperty("payload").GetString() ?? string.Empty);
            }
            else if (action == "cameraState")
            {
                CallPanel.UpdateCameraState(
                    root.GetProperty("available").GetBoolean(),
                    root.GetProperty("enabled").GetBoolean(),
                    root.GetProperty("busy").GetBoolean());
            }
            else if (action == "status")
            {
                CallPanel.AnnounceStatus(root.GetProperty("message").GetString() ?? "");
            }
            else if (action == "error")
            {
                ShowCallError(root.GetProperty("message").GetString() ?? "Call media error.");
            }
        }
        catch (Exception ex)
        {
            // JSON parse errors, KeyNotFoundException from GetProperty and send failures all end
            // here as a call error dialog.
            ShowCallError(ex.Message);
        }
    }

    private void HookCallMedia()
    {
        App.CallCoordinator.Changed += (_, _) =>
            DispatcherQueue.TryEnqueue(SyncCallMedia);
        // A remote WebRTC signal is handed to the media page only if it belongs to the active
        // media call.
        App.CallSignalingService.WebRtcSignalReceived += (_, signal) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                // Syncing first lets a signal that arrives just after the call turns Connected
                // start the media session, so the id check below can pass instead of dropping it.
                SyncCallMedia();
                if (_mediaCallId != signal.CallId)
                {
                    return;
                }

                PostMedia(new
                {
                    action = "remoteSignal",
                    callId = signal.CallId,
                    kind = signal.Kind,
                    payload = signal.Payload
                });
            });
    }

    /// <summary>
    /// Serializes with the property names exactly as written in the anonymous objects.
    /// </summary>
    private void PostMedia(object data)
    {
        var json = JsonSerializer.Serialize(data);
        // Posts directly only when the page is ready and CoreWebView2 exists; otherwise the
        // message waits in the queue for "ready".
        if (_mediaReady && CallMediaWebView.CoreWebView2 is not null)
        {
            CallMediaWebView.CoreWebView2.PostWebMessageAsJson(json);
        }
        else
        {
            _pendingMediaMessages.Enqueue(json);
        }
    }

    private void SetMediaMuted(bool muted)
    {
        if (_mediaCallId is Guid callId)
        {
            PostMedia(new { action = "mute", callId, muted });
        }
    }

    private void SetMediaCamera(bool enabled)
    {
        if (_mediaCallId is Guid callId)
        {
            PostMedia(new { action = "camera", callId, enabled });
        }
    }

    /// <summary>
    /// Brings the media page in line with the coordinator: stops a session that no longer matches,
    /// sets the WebView's visibility, then starts a session for a newly connected call.
    /// </summary>
    private void SyncCallMedia()
    {
        var current = App.CallCoordinator.Current;
        var connected = current?.State == CallState.Connected;
        // A session is stopped when the call is no longer Connected or the current call has a
        // different id.
        if (_mediaCallId is not null &&
            (!connected || _mediaCallId != current?.CallId))
        {
            // If the page never became ready, nothing has been delivered, so the queued messages,
            // including the "start", are dropped instead of posting "stop".
            if (_mediaReady)
            {
                PostMedia(new { action = "stop", callId = _mediaCallId });
            }
            else
            {
                _pendingMediaMessages.Clear();
            }

            _mediaCallId = null;
        }

        // The WebView is shown only for a connected video call; a voice call still uses the page
        // while it stays collapsed.
        CallMediaWebView.Visibility = connected && current?.Type == CallType.Video
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Repeated Changed events for the same connected call return here, so "start" is posted
        // once per call id.
        if (current is not { State: CallState.Connected } || _mediaCallId == current.CallId)
        {
            return;
        }

        _mediaCallId = current.CallId;
        PostMedia(new
        {
            action = "start",
            callId = current.CallId,
            initiator = !IsLocalCaller(current),
            video = current.Type == CallType.Video
        });
    }

    private readonly UpdateService _updateService = new();

    private void HookDirectFiles()
    {
        ConversationPanel.SendFileRequested += (_, recipient) => PickAndSendFileAsync(recipient);
        ContactSidebar.SendFileRequested += (_, recipient) => PickAndSendFileAsync(recipient);
        App.CallSignalingService.FileOffered += OnFileOffered;
        // On close, the window unsubscribes from the app-wide signaling service and closes every
        // transfer window; the list copy is needed because each Close removes its entry from
        // _fileWindows during the loop.
        Closed += (_, _) =>
        {
            App.CallSignalingService.FileOffered -= OnFileOffered;
            foreach (var window in new List<DirectFileWindow>(_fileWindows.Values)) window.Close();
        };
    }

    private void OnFileOffered(object? sender, DirectFileOffer offer)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // An offer whose id already has a window, or one that arrives while signed out, is
            // ignored.
            if (_fileWindows.ContainsKey(offer.Id) || !App.SessionService.IsAuthenticated) return;
            ShowFileWindow(offer, null);
        });
    }

    /// <summary>
    /// Dictionary.Add throws for an id that is already present, so callers check _fileWindows
    /// before calling.
    /// </summary>
    private DirectFileWindow ShowFileWindow(DirectFileOffer offer, Stream? source)
    {
        var window = new DirectFileWindow(offer, source);
        _fileWindows.Add(offer.Id, window);
        window.Closed += (_, _) => _fileWindows.Remove(offer.Id);
        window.Activate();
        return window;
    }

    /// <summary>
    /// async void handler; it returns at once while a pick is running or when
    /// CallCoordinator.CanStartCall is false.
    /// </summary>
    private async void SendDirectFile(object? sender, Guid recipient)
    {
        if (_choosingFile || App.CallCoordinator.CanStartCall is false) return;
        _choosingFile = true;
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop
            };
            picker.FileTypeFilter.Add("*");
            // A WinUI desktop picker must be bound to the window handle before it can be shown.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            // The offer is registered with the signaling service before the file stream opens; the
            // size comes from the file's basic properties as a ulong cast to long.
            var session = await App.CallSignalingService.StartFileAsync(
                recipient,
                file.Name,
                file.ContentType,
                (long)(await file.GetBasicPropertiesAsync()).Size,
                CancellationToken.None);
            var stream = await file.OpenStreamForReadAsync();
            var window = ShowFileWindow(session.Offer, stream);
            // _choosingFile stays set until the transfer window closes, so this path runs one
            // outgoing transfer at a time.
            await window.WhenClosed;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("File unavailable", exception.Message);
        }
        finally
        {
            _choosingFile = false;
        }
    }

    /// <summary>
    /// Opens one group call window and waits until it closes; it throws while a direct call exists.
    /// </summary>
    private async Task OpenGroupCallAsync(GroupChat group, CallType type)
    {
        if (_groupCallWindow is not null)
        {
            _groupCallWindow.Activate();
            return;
        }

        if (App.CallCoordinator.Current is not null)
        {
            throw new InvalidOperationException("End your direct call before joining a group call.");
        }

        var window = new GroupCallWindow(group.Id, group.Name, type);
        // Set before activation, so a second click during InitializeAsync reactivates this window.
        _groupCallWindow = window;
        try
        {
            window.Activate();
            try
            {
                await window.InitializeAsync();
            }
            catch
            {
                // When initialization fails, the window is closed unless it already closed, and
                // the error is rethrown to the button handler that shows it.
                if (!window.WhenClosed.IsCompleted)
                {
                    window.Close();
                }

                throw;
            }

            await window.WhenClosed;
        }
        finally
        {
            // Cleared after a normal close or a failure, so the next request opens a new window.
            _groupCallWindow = null;
        }
    }

    /// <summary>
    /// Shows the group list dialog and hands off to the create or open dialogs. Its handlers close
    /// the list first and wait for Closed, because only one ContentDialog can be open.
    /// </summary>
    private async void ShowGroupChats(object? sender, EventArgs args)
    {
        try
        {
            var panel = new Synenor.Desktop.Controls.GroupChatsPanel();

            var dialog = NewGroupDialog("Group chats", panel);
            var closed = false;
            var whenClosed = new TaskCompletionSource();
            // Asynchronous callbacks check this flag so they never update the panel after the
            // dialog has gone. Hide only starts closing, so the next dialog waits for Closed.
            dialog.Closed += (_, _) => { closed = true; whenClosed.TrySetResult(); };
            panel.NewGroupRequested += async (_, _) =>
            {
                try
                {
                    // Only one ContentDialog may be open at a time, so the list closes first.
                    dialog.Hide();
                    await whenClosed.Task;
                    // A cancelled or failed creation form gives null, and nothing more happens.
                    if (await CreateGroupAsync() is not { } created) return;
                    if (!closed)
                    {
                        panel.SetGroups(await App.GroupChatService.ListAsync());
                        panel.FocusGroup(created.Id);
                    }

                    // The list has closed, so the new group opens on its own.
                    await OpenGroupChatAsync(created);
                }
                catch (Exception exception)
                {
                    await ShowMessageAsync("Group unavailable", exception.Message);
                }
            };

            // Loads the groups and passes the number SetGroups reports as shown to onSuccess;
            // after an await it touches the panel only while the dialog is still open.
            async Task RefreshAsync(Action<int>? onSuccess = null)
            {
                try
                {
                    var groups = await App.GroupChatService.ListAsync();
                    if (closed) return;
                    var shown = panel.SetGroups(groups);
                    onSuccess?.Invoke(shown);
                }
                catch (Exception exception)
                {
                    // A load failure becomes a status message in the panel, not an error dialog.
                    if (!closed) panel.SetStatus("Unable to load groups", exception.Message);
                }
            }

            panel.RefreshRequested += async (_, _) => await RefreshAsync();
            panel.SearchRequested += async (_, _) =>
            {
                await RefreshAsync(shown =>
                {
                    // An empty result keeps the panel's own "no group chat matches" status.
                    if (shown > 0) panel.SetStatus("Search complete", $"{shown} matching groups loaded.");
                });
            };
            // Opening a group hides the list and waits until it has closed before the group dialog
            // is shown.
            panel.OpenRequested += async (_, group) =>
            {
                dialog.Hide();
                try
                {
                    await whenClosed.Task;
                    await OpenGroupChatAsync(group);
                }
                catch (Exception exception)
                {
                    // A failed rename or delete throws out of the group dialog.
                    await ShowMessageAsync("Group chats", exception.Message);
                }
            };
            // The first load runs before the dialog is shown; if it fails, the panel's status
            // shows the error and the dialog still opens.
            await RefreshAsync();
            if (!closed)
            {
                panel.FocusSearch();
                await dialog.ShowAsync();
            }
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Group chats", exception.Message);
        }
    }

    /// <summary>
    /// A ContentDialog in WinUI needs the XamlRoot of a loaded element; RootGrid supplies it.
    /// </summary>
    private ContentDialog NewGroupDialog(string title, UIElement content) => new()
    {
        XamlRoot = RootGrid.XamlRoot,
        Title = title,
        Content = content,
        CloseButtonText = "Close"
    };

    /// <summary>
    /// Shows a Create/Cancel form and posts the new group, returning null when cancelled; a failed
    /// request throws from ReadGroupResponseAsync.
    /// </summary>
    private async Task<GroupChat?> CreateGroupChatAsync()
    {
        var name = new TextBox { Header = "Group name" };
        var description = new TextBox { Header = "Description", AcceptsReturn = true, Height = 96 };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(name);
        panel.Children.Add(description);
        var dialog = NewGroupDialog("New group chat", panel);
        dialog.CloseButtonText = null;
        dialog.PrimaryButtonText = "Create";
        dialog.SecondaryButtonText = "Cancel";
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            // Cancelling the dialog gives no group, so callers never receive a half-made group.
            return null;
        }

        // A blank or whitespace-only description is sent as null; the name is sent as typed.
        var request = new CreateGroupChatRequest
        {
            Name = name.Text,
            Description = string.IsNullOrWhiteSpace(description.Text) ? null : description.Text
        };
        using var response = await App.ApiClient.CreateGroupAsync(request);
        return await ReadGroupResponseAsync<GroupChat>(response);
    }

    /// <summary>
    /// Builds one group's dialog with messages, members, attachments, invitations and group calls,
    /// polling the server every three seconds while it is open. After it closes, it applies Rename,
    /// or Delete/Leave, from the dialog result.
    /// </summary>
    private async Task OpenGroupChatAsync(GroupChat group)
    {
        var messages = new ObservableCollection<GroupChatMessage>();
        var members = new ObservableCollection<GroupChatMember>();
        var messageText = new TextBox { Header = "Message", AcceptsReturn = true, Height = 112 };
        var memberCount = new TextBlock { Opacity = .72 };
        var error = new TextBlock { Foreground = new SolidColorBrush(Colors.IndianRed), TextWrapping = TextWrapping.Wrap };
        // The lists are bound to the observable collections, so each refresh redraws them without
        // reassigning ItemsSource.
        var messageList = new ListView { ItemsSource = messages, SelectionMode = ListViewSelectionMode.Single, MaxHeight = 260 };
        AutomationProperties.SetName(messageList, $"Messages in {group.Name}");
        var memberList = new ListView { ItemsSource = members, SelectionMode = ListViewSelectionMode.None, MaxHeight = 240 };
        AutomationProperties.SetName(messageText, $"Message {group.Name}");
        AutomationProperties.SetName(memberList, $"Members of {group.Name}");
        var panel = new StackPanel { Spacing = 12, MinWidth = 520 };
        panel.Children.Add(error);
        panel.Children.Add(memberCount);
        panel.Children.Add(new TextBlock { Text = "Messages", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(messageList);
        var download = new Button
        {
            Content = "Save attachment",
            IsEnabled = false
        };
        AutomationProperties.SetName(download, "Save selected attachment");
        // Save attachment is enabled only while the selected message has an attachment.
        messageList.SelectionChanged += (_, _) => download.IsEnabled =
            messageList.SelectedItem is GroupChatMessage { HasAttachment: true };
        download.Click += async (_, _) =>
        {
            error.Text = "";
            if (messageList.SelectedItem is not GroupChatMessage { HasAttachment: true } message) return;
            try
            {
                var picker = new Windows.Storage.Pickers.FileSavePicker
                {
                    SuggestedFileName = Path.GetFileNameWithoutExtension(message.AttachmentFileName)
                };
                WinRT.Interop.InitializeWithWindow.Initialize(
                    picker,
                    WinRT.Interop.WindowNative.GetWindowHandle(this));
                // Example: "report.pdf" gives ".pdf"; "notes" gives "" and "notes." gives ".", and
                // both of those fall back to ".bin" because the length must exceed 1.
                var extension = Path.GetExtension(message.AttachmentFileName) ?? "";
                picker.FileTypeChoices.Add("Attachment", new List<string>
                {
                    extension.Length > 1 ? extension : ".bin"
                });
                if (await picker.PickSaveFileAsync() is not { } saved) return;
                using var response = await App.ApiService.GetAsync(
                    $"api/groups/{group.Id}/messages/{message.Id}/attachment", true, CancellationToken.None);
                response.EnsureSuccessStatusCode();
                // The whole attachment is read into memory before it is written to the chosen
                // file.
                var bytes = await response.Content.ReadAsByteArrayAsync();
                await Windows.Storage.FileIO.WriteBytesAsync(saved, bytes);
            }
            catch (Exception exception)
            {
                error.Text = exception.Message;
            }
        };
        panel.Children.Add(download);
        panel.Children.Add(new TextBlock { Text = "Members", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(memberList);
        panel.Children.Add(messageText);
        // Only a group the server marks CanManage gets the invite field and button.
        if (group.CanManage)
        {
            var invitation = new TextBox { Header = "Invite @handle or email" };
            var invite = new Button { Content = "Invite" };
            AutomationProperties.SetName(invite, $"Invite a member to {group.Name}");
            invite.Click += async (_, _) =>
            {
                error.Text = "";
                try
                {
                    var request = new AddGroupMemberRequest { Recipient = invitation.Text };
                    using var response = await App.ApiClient.AddGroupMemberAsync(group.Id, request);
                    var member = await ReadGroupResponseAsync<GroupChatMember>(response);
                    // The new member is added locally at once, and the next poll replaces the list
                    // with the server's copy.
                    members.Add(member);
                    invitation.Text = "";
                    memberCount.Text = $"{members.Count} members";
                }
                catch (Exception exception)
                {
                    error.Text = exception.Message;
                }
            };
            panel.Children.Add(invitation);
            panel.Children.Add(invite);
        }

        var send = new Button { Content = "Send" };
        AutomationProperties.SetName(send, $"Send message to {group.Name}");
        var attach = new Button { Content = "Attach" };
        AutomationProperties.SetName(attach, $"Attach file to {group.Name}");
        var audio = new Button { Content = "Start group audio" };
        var video = new Button { Content = "Start group video" };
        AutomationProperties.SetName(audio, $"Start group audio call for {group.Name}");
        AutomationProperties.SetName(video, $"Start group video call for {group.Name}");
        panel.Children.Add(send);
        panel.Children.Add(attach);
        panel.Children.Add(audio);
        panel.Children.Add(video);
        send.Click += async (_, _) =>
        {
            error.Text = "";
            try
            {
                var request = new SendGroupChatMessageRequest { Text = messageText.Text };
                using var response = await App.ApiClient.SendGroupMessageAsync(group.Id, request);
                // The sent message is appended from the server's reply, and the next poll replaces
                // the list.
                messages.Add(await ReadGroupResponseAsync<GroupChatMessage>(response));
                messageText.Text = "";
            }
            catch (Exception exception)
            {
                error.Text = exception.Message;
            }
        };
        attach.Click += async (_, _) =>
        {
            error.Text = "";
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker
                {
                    SuggestedStartLocation =
                        Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
                };
                picker.FileTypeFilter.Add("*");
                WinRT.Interop.InitializeWithWindow.Initialize(
                    picker,
                    WinRT.Interop.WindowNative.GetWindowHandle(this));
                var file = await picker.PickSingleFileAsync();
                if (file is null) return;
                // The file is read whole and size-checked before upload; an empty file or one over
                // 10 MB throws, and the message shows in the error text.
                var attachment = await ReadGroupAttachmentAsync(file, CancellationToken.None);
                using var response = await App.ApiClient.SendGroupAttachmentAsync(
                    group.Id,
                    file.Name,
                    file.ContentType,
                    attachment);
                messages.Add(await ReadGroupResponseAsync<GroupChatMessage>(response));
            }
            catch (Exception exception)
            {
                error.Text = exception.Message;
            }
        };
        audio.Click += async (_, _) =>
        {
            error.Text = "";
            try
            {
                // Group call errors, including an active direct call, show inline in this dialog's
                // error text.
                await OpenGroupCallAsync(group, CallType.Voice);
            }
            catch (Exception exception)
            {
                error.Text = exception.Message;
            }
        };
        video.Click += async (_, _) =>
        {
            error.Text = "";
            try
            {
                await OpenGroupCallAsync(group, CallType.Video);
            }
            catch (Exception exception)
            {
                error.Text = exception.Message;
            }
        };
        // Replaces both collections with the server's current detail and updates the member count.
        async Task RefreshGroupDetailsAsync()
        {
            using var response = await App.ApiClient.GetGroupAsync(group.Id);
            var detail = await ReadGroupResponseAsync<GroupChatDetail>(response);
            // The selection is put back on the same message, so a poll keeps the attachment chosen.
            var selected = messageList.SelectedItem;
            messages.Clear();
            foreach (var item in detail.Messages) messages.Add(item);
            messageList.SelectedItem = selected;
            members.Clear();
            foreach (var item in detail.Members) members.Add(item);
            memberCount.Text = $"{members.Count} members";
        }

        var dialog = NewGroupDialog(group.Name, panel);
        // The first refresh runs when the panel loads; if it throws, the outer catch shows the
        // error and no polling starts.
        panel.Loaded += async (_, _) =>
        {
            try
            {
                await RefreshGroupDetailsAsync();
                while (dialog.IsLoaded)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3));
                    // The dialog can close during the three-second wait, so the check is repeated
                    // before another request.
                    if (!dialog.IsLoaded) break;
                    try
                    {
                        await RefreshGroupDetailsAsync();
                        if (messages.Count > 0)
                        {
                            // After each successful poll, the newest message is marked read.
                            await App.GroupChatService.MarkReadAsync(messages[^1].Id, CancellationToken.None);
                        }
                    }
                    // A failed poll is shown, and the next one still runs.
                    catch (Exception exception) when (dialog.IsLoaded) { error.Text = exception.Message; }
                }
            }
            catch (Exception exception)
            {
                if (dialog.IsLoaded) error.Text = exception.Message;
            }
        };
        // Only managers get Rename; the secondary button deletes the group for a manager and
        // leaves it for a member.
        dialog.PrimaryButtonText = group.CanManage ? "Rename" : null;
        dialog.SecondaryButtonText = group.CanManage ? "Delete group" : "Leave group";
        var result = await dialog.ShowAsync();
        // The rename form opens only after the group dialog has closed, since one ContentDialog is
        // open at a time.
        if (result == ContentDialogResult.Primary)
        {
            var name = new TextBox { Header = "New group name", Text = group.Name };
            var description = new TextBox { Header = "Description", Text = group.Description ?? "", AcceptsReturn = true, Height = 96 };
            var editPanel = new StackPanel { Spacing = 12 };
            editPanel.Children.Add(name);
            editPanel.Children.Add(description);
            var editDialog = NewGroupDialog("Rename group", editPanel);
            editDialog.CloseButtonText = null;
            editDialog.PrimaryButtonText = "Save";
            editDialog.SecondaryButtonText = "Cancel";
            if (await editDialog.ShowAsync() == ContentDialogResult.Primary)
            {
                var request = new UpdateGroupChatRequest
                {
                    Name = name.Text,
                    Description = string.IsNullOrWhiteSpace(description.Text) ? null : description.Text
                };
                using var response = await App.ApiClient.UpdateGroupAsync(group.Id, request);
                // The updated group is read only to throw on failure; nothing here shows it.
                await ReadGroupResponseAsync<GroupChat>(response);
            }
        }

        // A manager deletes the group and a member leaves it; a failure throws to the caller.
        if (result == ContentDialogResult.Secondary)
        {
            // The same delete call serves both delete and leave; the error message wording is what
            // differs.
            using var response = await App.ApiClient.DeleteGroupAsync(group.Id);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Synenor could not {(group.CanManage ? "delete" : "leave")} the group.");
            }
        }
    }

    /// <summary>
    /// Reads a picked file into one byte array of its exact length.
    /// </summary>
    private static async Task<byte[]> ReadGroupAttachmentAsync(
        Windows.Storage.StorageFile file,
        CancellationToken cancellation)
    {
        using var stream = await file.OpenStreamForReadAsync();
        // Example: 0 bytes and 10,485,761 bytes are rejected, while 10,485,760 bytes passes.
        if (stream.Length is < 1 or > MaxGroupAttachmentBytes)
        {
            throw new InvalidOperationException("Choose a file between 1 byte and 10 MB.");
        }

        // The int cast cannot overflow here because the length was just capped at 10 MB.
        var bytes = new byte[(int)stream.Length];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends before the reported
        // length.
        await stream.ReadExactlyAsync(bytes, cancellation);
        return bytes;
    }

    /// <summary>
    /// Throws for a non-success status, with its number in the message, for example 403; a JSON
    /// body of null also throws instead of returning null.
    /// </summary>
    private static async Task<T> ReadGroupResponseAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellation = default)
        where T : class
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Synenor could not complete the group request ({(int)response.StatusCode}).");
        }

        return await response.Content.ReadFromJsonAsync<T>(cancellation)
            ?? throw new InvalidOperationException("Synenor received an empty group response.");
    }

    /// <summary>
    /// Connects menu commands to the same sidebar, conversation, call and dialog actions the panels
    /// use.
    /// </summary>
    private void HookMenuShortcuts()
    {
        ApplicationMenu.SignOutRequested += async (_, _) => await SignOutFromMenuAsync();
        ApplicationMenu.ShowContactsRequested += (_, _) => ContactSidebar.FocusContactList();
        ApplicationMenu.SearchContactsRequested += (_, _) => ContactSidebar.FocusSearch();
        // Message and history commands only move focus, while the call commands start a call with
        // the selected contact's id.
        ApplicationMenu.SendMessageRequested += async (_, _) => await WithSelectedContactAsync(_ =>
        {
            ConversationPanel.FocusMessageInput();
            return Task.CompletedTask;
        });
        ApplicationMenu.ViewHistoryRequested += async (_, _) => await WithSelectedContactAsync(_ =>
        {
            ConversationPanel.FocusHistory();
            return Task.CompletedTask;
        });
        ApplicationMenu.VoiceCallRequested += async (_, _) => await WithSelectedContactAsync(contact =>
            App.CallCoordinator.StartAsync(contact, CallType.Voice));
        ApplicationMenu.VideoCallRequested += async (_, _) => await WithSelectedContactAsync(contact =>
            App.CallCoordinator.StartAsync(contact, CallType.Video));
        ApplicationMenu.AboutRequested += async (_, _) =>
            await ShowMessageAsync("About Synenor", "Synenor for Windows");
        ApplicationMenu.EditProfileRequested += (_, _) => EditProfileAsync();
        ApplicationMenu.SettingsRequested += (_, _) => ShowProfileAndPrivacyAsync();
        ApplicationMenu.AddContactRequested += (_, _) => ShowAddContactDialog();
        ApplicationMenu.FindPeopleRequested += (_, _) => FindPeopleAsync();
        // Contact requests and blocked contacts reuse the click handlers, passing the menu as
        // sender and a new RoutedEventArgs.
        ApplicationMenu.ContactRequestsRequested += (sender, _) => OnContactRequestsClick(sender!, new RoutedEventArgs());
        ApplicationMenu.BlockedContactsRequested += (sender, _) => OnBlockedContactsClick(sender!, new RoutedEventArgs());
    }

    private async Task WithSelectedContactAsync(Func<Guid, Task> action)
    {
        // Runs the action only with a selected contact and no sign-out in progress; otherwise it
        // shows the "Select a contact" prompt.
        if (App.ConversationCoordinator.SelectedContactId is Guid contactId && !_signingOut)
        {
            await action(contactId);
        }
        else
        {
            await ShowMessageAsync("Select a contact", "Choose a contact from the list first.");
        }
    }

    /// <summary>
    /// Tears down calls, windows and services, then always returns the window to the sign-in view.
    /// </summary>
    private async Task SignOutFromMenuAsync()
    {
        if (_signingOut)
        {
            return;
        }

        _signingOut = true;
        // Input to the main view is blocked while teardown awaits, so no command starts halfway
        // through sign-out.
        MainAppView.IsHitTestVisible = false;
        try
        {
            // Any direct call is ended in the way its state allows: a connected call ends, an own
            // ringing call is cancelled, and an incoming one is declined.
            if (App.CallCoordinator.Current is { } call)
            {
                if (call.State == CallState.Connected)
                {
                    await App.CallCoordinator.EndAsync();
                }
                else if (IsLocalCaller(call))
                {
                    await App.CallCoordinator.CancelAsync();
                }
                else
                {
                    await App.CallCoordinator.DeclineAsync();
                }
            }

            _groupCallWindow?.Close();
            // A list copy is closed because each window's Closed handler removes it from
            // _fileWindows.
            foreach (var window in new List<DirectFileWindow>(_fileWindows.Values)) window.Close();

            // Presence and signaling stop at the same time, and the method waits for both to
            // finish.
            await Task.WhenAll(
                App.PresenceService.StopAsync(),
                App.CallSignalingService.StopAsync());
        }
        catch
        {
        }
        finally
        {
            // Session, call state, contact and conversation data, and the password field are
            // cleared before the sign-in view is shown and the email box gets focus.
            _authenticationService.SignOut();
            App.CallCoordinator.Reset();
            ContactSidebar.ClearSearch();
            ContactSidebar.ViewModel.Clear();
            ConversationPanel.ViewModel.Clear();
            PasswordBox.Password = string.Empty;
            SignInInfoBar.IsOpen = false;
            MainAppView.Visibility = Visibility.Collapsed;
            MainAppView.IsHitTestVisible = true;
            SignInView.Visibility = Visibility.Visible;
            UpdateConversationVisibility();
            EmailTextBox.Focus(FocusState.Programmatic);
            _signingOut = false;
        }
    }

    /// <summary>
    /// Returns the "Synenor Received Files" folder under Documents; CreateDirectory creates it if
    /// needed and returns it if it already exists.
    /// </summary>
    internal static DirectoryInfo GetReceivedFilesDirectory()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            throw new DirectoryNotFoundException(
                "Windows could not locate your Documents folder.");
        }

        return Directory.CreateDirectory(Path.Combine(documents, "Synenor Received Files"));
    }

    private async void OpenReceivedFiles(object? sender, EventArgs args)
    {
        try
        {
            var directory = GetReceivedFilesDirectory();
            // LaunchFolderPathAsync returning false is turned into an exception, so it shows in
            // the same dialog as other failures.
            if (!await Launcher.LaunchFolderPathAsync(directory.FullName))
            {
                throw new InvalidOperationException("Windows could not open the Synenor received files folder.");
            }
        }
        catch (Exception exception)
        {
            await ShowMessageAsync("Received Files", exception.Message);
        }
    }

    /// <summary>
    /// Group summary read from server JSON by ReadFromJsonAsync; CanManage decides which management
    /// controls the group dialog shows.
    /// </summary>
    internal sealed record GroupChat(
        Guid Id,
        string Name,
        string? Description,
        DateTimeOffset CreatedAt,
        bool CanManage,
        int MemberCount,
        int UnreadCount,
        bool UnreadMention)
    {
        /// <summary>
        /// Builds a group from id and name alone, with null description, default time, no
        /// management rights and zero counts.
        /// </summary>
        internal GroupChat(Guid id, string name) : this(id, name, null, default, false, 0, 0, false) { }
    }

    private sealed record GroupChatMessage(
        Guid Id,
        string Sender,
        string? Text,
        string? AttachmentFileName,
        long? AttachmentSize,
        string? ContentType,
        bool HasAttachment,
        DateTimeOffset CreatedAt)
    {
        /// <summary>
        /// The message list has no item template here, so this string is what each row shows; for
        /// example "Sender: report.pdf (2048 bytes)" for an attachment, or "Sender: text"
        /// otherwise.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(AttachmentFileName)
            ? $"{Sender}: {Text}"
            : $"{Sender}: {AttachmentFileName} ({AttachmentSize} bytes)";
    }

    private sealed record GroupChatMember(
        Guid UserProfileId,
        string Handle,
        string DisplayName,
        string Role,
        DateTimeOffset JoinedAt)
    {
        public override string ToString() => $"@{Handle} · {Role}";
    }

    /// <summary>
    /// Reply of GetGroupAsync; RefreshGroupDetailsAsync uses only Messages and Members.
    /// </summary>
    private sealed record GroupChatDetail(
        GroupChat Group,
        IReadOnlyList<GroupChatMessage> Messages,
        IReadOnlyList<GroupChatMember> Members,
        int UnreadCount,
        string? LastReadMessageId,
        DateTimeOffset? LastReadAt);

    /// <summary>
    /// Plays the ended or declined tone once per call id, and only when no call is current or the
    /// ended call is the current one; an Ended event for some other call is ignored.
    /// </summary>
    private void PlayCallEndedSound(Guid callId, string reason)
    {
        if (_lastEndedToneCallId != callId &&
            (App.CallCoordinator.Current is not { } current || current.CallId == callId))
        {
            _lastEndedToneCallId = callId;
            App.CallTones.Stop();
            // The reason is compared case-insensitively, so "declined" also plays the declined
            // tone.
            if (string.Equals(reason, "Declined", StringComparison.OrdinalIgnoreCase))
            {
                App.CallTones.PlayDeclined();
            }
            else
            {
                App.CallTones.PlayEnded();
            }
        }
    }

    /// <summary>
    /// async void, so call sites can fire the dialog from synchronous handlers without awaiting it.
    /// </summary>
    private async void ShowCallError(string error)
    {
        await ShowMessageAsync("Call unavailable", error);
    }

    /// <summary>
    /// Renders the coordinator's current call on the panel and picks the tone for its state.
    /// </summary>
    private void UpdateCallPanel()
    {
        var call = App.CallCoordinator.Current;
        var callsAvailable = App.CallCoordinator.CanStartCall;
        // The conversation panel and the menu both enable or disable call starts from
        // CanStartCall.
        ConversationPanel.SetCallStartAvailable(callsAvailable);
        ApplicationMenu.SetCallStartAvailable(callsAvailable);
        var localCaller = call is not null && IsLocalCaller(call);
        CallPanel.Display(call, localCaller);
        // Ringing tones play only while a call is Ringing: outgoing for the local caller, incoming
        // otherwise; any other state stops them.
        if (call is null || call.State != CallState.Ringing)
        {
            App.CallTones.Stop();
        }
        else if (localCaller)
        {
            App.CallTones.PlayOutgoing();
        }
        else
        {
            App.CallTones.PlayIncoming();
            // A ringing call brings back a window hidden to the background.
            App.LifecycleService.ShowMainWindow();
        }

        // Example: Ringing then Connected for one call plays the answered tone once, and a later
        // Connected update for that same call does not.
        if (call?.State == CallState.Connected &&
            (_lastToneCallId != call.CallId || _lastToneState != CallState.Connected))
        {
            App.CallTones.PlayAnswered();
        }

        // The last id and state stay as they were when no call is current.
        if (call is not null)
        {
            _lastToneCallId = call.CallId;
            _lastToneState = call.State;
        }
    }

    /// <summary>
    /// False when nobody is signed in, so a call with no current user counts as incoming.
    /// </summary>
    private static bool IsLocalCaller(CallSnapshot call) =>
        App.SessionService.CurrentUser?.Id == call.CallerProfileId;
}
