using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Infrastructure;
using Synenor.Desktop.Services;
using Windows.Management.Deployment;
using Windows.Storage;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// async void: every exception is caught inside, since one escaping here could not be awaited
    /// by any caller.
    /// </summary>
    private async void InitializeCallMedia()
    {
        try
        {
            // CoreWebView2 stays null until this await completes, so nothing below may run
            // earlier.
            await CallMediaWebView.EnsureCoreWebView2Async();
            CoreWebView2 core = CallMediaWebView.CoreWebView2;
            // The page is served from the bundled folder under an https host name. DenyCors
            // refuses cross-origin reads of these files. The mapping must exist before the
            // Navigate call below.
            core.SetVirtualHostNameToFolderMapping("synenor-audio.example", Path.Combine(AppContext.BaseDirectory, "Assets", "CallWebRtc"), CoreWebView2HostResourceAccessKind.DenyCors);
            core.PermissionRequested += (_, e) =>
            {
                CallSnapshot? call = App.CallCoordinator.Current;
                // && binds tighter than ||, so the camera clause needs a video call while the
                // microphone is allowed on any call type. Access needs the call-media origin and a
                // connected call, and a null call leaves State unequal to Connected, so everything
                // else is denied.
                e.State = e.Uri.StartsWith(CallMediaOrigin, StringComparison.OrdinalIgnoreCase) && call?.State == CallState.Connected &&
                          (e.PermissionKind == CoreWebView2PermissionKind.Microphone || e.PermissionKind == CoreWebView2PermissionKind.Camera && call.Type == CallType.Video)
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            // Subscribed before navigating so messages the page posts as soon as it loads reach
            // the handler.
            core.WebMessageReceived += HandleCallMediaMessage;
            core.Navigate("https://synenor-audio.example/index.html");
        }
        catch (Exception exception)
        {
            ShowCallError($"Could not initialize call media: {exception.Message}");
        }
    }

    private async Task InstallUpdateAsync(UpdateInfo update)
    {
        try
        {
            var packageManager = new PackageManager();
            var package = new Uri(update.InstallerUrl);
            // Registered before the install because ForceTargetAppShutdown closes this app
            // mid-install, and the registration lets Windows start it again afterwards.
            SynenorRestartHelper.RegisterApplicationRestart(null, 0);
            await packageManager.AddPackageByAppInstallerFileAsync(package, AddPackageByAppInstallerOptions.ForceTargetAppShutdown, null);
        }
        catch (Exception exception) { await ShowMessageAsync("Update failed", $"Windows could not install the Synenor update.\n\n{exception.Message}"); }
    }

    private async Task OpenGroupChatAsync(GroupChat group)
    {
        var route = $"api/groups/{group.Id}";
        using var cancellationSource = new CancellationTokenSource();
        var cancellation = cancellationSource.Token;
        var messages = new ObservableCollection<GroupChatMessage>();
        var knownMessages = new HashSet<Guid>();
        var history = new ListView { ItemsSource = messages, DisplayMemberPath = "Line", Height = 220 };
        AutomationProperties.SetName(history, "Group conversation history");
        var draft = new TextBox { Header = "Message", MaxLength = 4000 };
        var older = new Button { Content = "Load older messages" };
        var attach = new Button { Content = "Attach file" };
        var download = new Button { Content = "Save selected attachment", IsEnabled = false };
        var send = new Button { Content = "Send" };
        var status = new InfoBar { IsClosable = true };
        var pendingFile = new TextBlock { TextWrapping = TextWrapping.Wrap };
        StorageFile? file = null;
        var sending = false;
        var loading = false;
        var picking = false;
        var voice = new Button { Content = "Start or join voice call" };
        var video = new Button { Content = "Start or join video call" };
        var join = new Button { Visibility = Visibility.Collapsed };
        var activeCallType = CallType.Voice;
        var controls = new StackPanel { Spacing = 6, Children = { voice, video, join } };
        var content = new StackPanel { Spacing = 8, Children = { controls, older, history, download, draft, attach, pendingFile, send, status } };
        var dialog = NewGroupDialog(group.Name, new ScrollViewer { Content = content, MaxHeight = 560 });
        dialog.SecondaryButtonText = "Leave group";
        var refresh = DispatcherQueue.CreateTimer();
        refresh.Interval = TimeSpan.FromSeconds(3);
        var refreshing = false;
        refresh.Tick += async (_, _) =>
        {
            // A tick is skipped while a refresh, a manual page load or a send is in progress. The
            // catch also absorbs the cancellation seen after the dialog closes, so the timer never
            // faults.
            if (!refreshing && !loading && !sending) { refreshing = true; try { await LoadGroupMessagesAsync(); } catch { } finally { refreshing = false; } }
        };
        dialog.Opened += async (_, _) =>
        {
            await LoadGroupMessagesAsync();
            refresh.Start();
        };
        dialog.Closing += (_, args) =>
        {
            // Leaving is refused while a send or file pick is running, and the dialog stays open.
            // Every other close stops polling.
            if (args.Result == ContentDialogResult.Secondary && (sending || picking))
            {
                args.Cancel = true;
                status.Title = "Leaving group";
                status.Message = "Finish this action before leaving the group.";
                status.Severity = InfoBarSeverity.Informational;
                return;
            }

            refresh.Stop();
        };
        voice.Click += (_, _) => QueueGroupCall(CallType.Voice);
        video.Click += (_, _) => QueueGroupCall(CallType.Video);
        join.Click += async (_, _) =>
        {
            send.IsEnabled = draft.IsEnabled = attach.IsEnabled = false;
            var label = $"{activeCallType.ToString().ToLowerInvariant()} call";
            status.Title = "Joining call";
            status.Message = $"Rejoining the {label}.";
            status.Severity = InfoBarSeverity.Informational;
            try
            {
                // Fallback room name is "group_" plus the lowercase hex SHA-256 of the group id's
                // UTF-8 string, 6 + 64 = 70 characters. Every client derives the same name for the
                // same group.
                var fallbackRoom = $"group_{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(group.Id.ToString()))).ToLowerInvariant()}";
                var joined = await App.CallCoordinator.StartAsync(group.RoomName ?? fallbackRoom, label, activeCallType, group.Id);
                if (!joined)
                {
                    status.Title = "Joining call";
                    status.Message = $"Waiting for other participants to rejoin the {label}.";
                    status.Severity = InfoBarSeverity.Informational;
                }
            }
            catch (Exception exception)
            {
                status.Title = "Could not join call";
                status.Message = exception.Message;
                status.Severity = InfoBarSeverity.Error;
            }
            finally { send.IsEnabled = draft.IsEnabled = attach.IsEnabled = true; }
        };
        older.Click += async (_, _) => await LoadGroupMessagesAsync(true);
        history.SelectionChanged += (_, _) =>
        {
            var selected = history.SelectedItem as GroupChatMessage;
            download.Content = selected is null ? "Save selected attachment" : $"Save {AttachmentLabel(selected)}";
            // Saving is offered only when the attachment URL normalizes to a web address.
            download.IsEnabled = NormalizeWebUrl(selected?.Attachment?.Url) is not null;
        };
        attach.Click += async (_, _) =>
        {
            // A second click while a pick is running discards any file already held. Its temp copy
            // is deleted without awaiting.
            if (picking)
            {
                var pendingPicker = file;
                if (pendingPicker is not null)
                {
                    file = null;
                    pendingFile.Text = "";
                    _ = pendingPicker.DeleteAsync(StorageDeleteOption.PermanentDelete).AsTask();
                    status.Title = "Attachment cancelled";
                    status.Message = "The selected attachment is still preparing. It will be removed when preparation finishes.";
                    status.Severity = InfoBarSeverity.Informational;
                    return;
                }
                status.Title = "Attachment pending";
                status.Message = "Choose an attachment first, or cancel the attachment picker before sending.";
                status.Severity = InfoBarSeverity.Warning;
                return;
            }
            picking = true;
            try
            {
                var picker = await SecureFilePickerService.PrepareAsync();
                if (picker is null) return;
                using var readStream = await picker.File.OpenAsync(FileAccessMode.Read);
                using var memory = new MemoryStream();
                // The whole file is read into memory to measure it, and closing the dialog cancels
                // the copy. The size limit is checked only after the full read.
                await readStream.AsStreamForRead().CopyToAsync(memory, cancellation);
                if (memory.Length > ChatFileRules.MaximumSizeBytes) { await SecureFilePickerService.DisposeAsync(picker); status.Title = "Attachment too large"; status.Message = "Choose a regular file smaller than 100 MiB."; status.Severity = InfoBarSeverity.Warning; return; }
                // The copy goes to the app temp folder, with a generated name if one collides. The
                // picker is disposed only after that copy.
                var saved = await picker.File.CopyAsync(ApplicationData.Current.TemporaryFolder, picker.File.Name, NameCollisionOption.GenerateUniqueName);
                await SecureFilePickerService.DisposeAsync(picker);
                if (draft.Text.Trim().Length == 0) { status.Title = "Message required"; status.Message = "Type an optional message, then attach the file again."; status.Severity = InfoBarSeverity.Warning; await saved.DeleteAsync(StorageDeleteOption.PermanentDelete); return; }
                file = saved;
                pendingFile.Text = $"{saved.Name} ({FormatAttachmentSize(memory.Length)}) will attach when sent.";
                status.Title = "Attachment ready";
                status.Message = $"{saved.Name} will be sent with the next message.";
                status.Severity = InfoBarSeverity.Informational;
            }
            catch (Exception exception) { status.Title = "Could not attach file"; status.Message = exception.Message; status.Severity = InfoBarSeverity.Error; }
            finally { picking = false; }
        };
        send.Click += async (_, _) =>
        {
            // Guards against double clicks and blank drafts. The text is trimmed before it is
            // posted.
            if (sending || string.IsNullOrWhiteSpace(draft.Text)) return;
            sending = true;
            send.IsEnabled = false;
            try
            {
                // A text-only message goes to the JSON endpoint. When an attachment is pending,
                // the attachments endpoint gets the request under the part name "request" together
                // with the file.
                var reply = file is null
                    ? await App.ApiService.PostAsJsonAsync<GroupChatMessage>($"{route}/messages", new SendGroupMessageRequest(draft.Text.Trim()), true, cancellation)
                    : await App.ApiService.PostDataAsync<GroupChatMessage>($"{route}/messages/attachments", "request", new SendGroupMessageRequest(draft.Text.Trim()), file, cancellation);
                status.Title = "Message sent";
                status.Message = file is null ? "Your message is in the group conversation." : "Your message and attachment are in the group conversation.";
                status.Severity = InfoBarSeverity.Success;
                // Draft and attachment are cleared only after a successful post. On failure both
                // are kept, so the user can send again.
                draft.Text = ""; file = null; pendingFile.Text = "";
                await LoadGroupMessagesAsync();
            }
            catch (Exception exception)
            {
                status.Title = file is null ? "Could not send message" : "Could not send message";
                status.Message = $"{exception.Message} The conversation will check again.";
                status.Severity = InfoBarSeverity.Error;
            }
            finally
            {
                sending = false;
                send.IsEnabled = true;
            }
        };
        download.Click += async (_, _) =>
        {
            if (history.SelectedItem is not GroupChatMessage { Attachment: not null } message) return;
            download.IsEnabled = false;
            try
            {
                var url = NormalizeWebUrl(message.Attachment.Url);
                // The first-download route is always set. The normalized URL is passed only when
                // there is one.
                var specification = url is null ? new FileDownloadSpecification(message.Attachment.AttachmentId, $"{route}/attachments/{message.Attachment.AttachmentId}/first-download", message.Attachment.FileName) : new FileDownloadSpecification(message.Attachment.AttachmentId, $"{route}/attachments/{message.Attachment.AttachmentId}/first-download", message.Attachment.FileName, url);
                await ReceivedFileTransfers!.DownloadAsync(specification, cancellation);
                status.Title = "Attachment saved";
                status.Message = "The file was saved to Received Files.";
                status.Severity = InfoBarSeverity.Success;
            }
            catch (Exception exception) { status.Title = "Could not save attachment"; status.Message = exception.Message; status.Severity = InfoBarSeverity.Error; }
            finally { download.IsEnabled = true; }
        };

        // The finally stops polling and cancels the shared token even if ShowAsync throws. Pending
        // loads, file copies, sends and downloads then end instead of touching a closed dialog.
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        finally
        {
            refresh.Stop();
            cancellationSource.Cancel();
        }
        if (result != ContentDialogResult.Secondary) return;
        var confirmation = NewGroupDialog("Leave group?", new TextBlock { Text = group.Name });
        confirmation.PrimaryButtonText = "Leave group";
        if (await confirmation.ShowAsync() != ContentDialogResult.Primary) return;
        // The open call window for this group is closed, and its closing awaited, before the
        // membership is removed.
        if (_groupCallWindow is { } groupCallWindow && groupCallWindow.GroupId == group.Id)
        {
            groupCallWindow.Close();
            await groupCallWindow.WhenClosed;
        }
        // The dialog token is already cancelled at this point, so the delete runs without one.
        using var response = await App.ApiService.DeleteAsync($"{route}/membership", true, CancellationToken.None);
        // A non-success status throws to the caller instead of being shown in the closed dialog.
        response.EnsureSuccessStatusCode();

        async Task LoadGroupMessagesAsync(bool loadOlder = false)
        {
            // Only one page load runs at a time. Later callers return at once rather than
            // queueing.
            if (loading) return;
            loading = true;
            try
            {
                older.IsEnabled = false;
                Guid? oldest = messages.Count == 0 ? null : messages[0].Id;
                // Pages hold 50 messages. The before cursor, in hyphenated D format, is sent only
                // for an older-page request on a non-empty list. Otherwise the newest page is
                // fetched.
                var page = await App.ApiService.GetRequiredAsync<GroupMessagePage>(loadOlder && oldest is not null ? $"{route}/messages?pageSize=50&before={oldest:D}" : $"{route}/messages?pageSize=50", true, cancellation);
                call.State = page.ActiveCall?.State ?? CallState.Ended;
                call.Type = page.ActiveCall?.Type ?? CallType.Voice;
                if (page.ActiveCall?.CallId != call.CurrentCallId) { call.CurrentCallId = page.ActiveCall?.CallId; call.ParticipantName = page.ActiveCall is null ? "" : group.Name; call.StartedAt = page.ActiveCall?.StartedAt; call.Status = page.ActiveCall?.Status; }
                activeCallType = page.ActiveCall?.Type ?? CallType.Voice;
                voice.IsEnabled = activeCallType == CallType.Voice;
                video.IsEnabled = activeCallType == CallType.Video;
                voice.Content = page.ActiveCall is null ? "Start voice call" : "Switch to voice call";
                video.Content = page.ActiveCall is null ? "Start video call" : "Switch to video call";
                join.Content = $"Join {activeCallType.ToString().ToLowerInvariant()} call";
                join.Visibility = page.ActiveCall is null ? Visibility.Collapsed : Visibility.Visible;
                var switchable = page.ActiveCall is null || call.RoomName == page.ActiveCall.RoomName;
                voice.IsEnabled = activeCallType == CallType.Voice || switchable;
                video.IsEnabled = activeCallType == CallType.Video || switchable;
                older.IsEnabled = page.HasMore;
                // A non-older load replaces the list. Both the visible messages and the id set are
                // cleared, so a refresh rebuilds from the newest page.
                if (!loadOlder) { foreach (var replyToRemove in page.Messages.Select(item => item.Reply?.ReplyId).Where(item => item is not null).ToHashSet()) replyAttachments.Remove(replyToRemove!.Value); messages.Clear(); knownMessages.Clear(); }
                // Each item is inserted at index 0, which reverses the page's order. Ids already
                // in knownMessages are skipped, so overlapping pages add no duplicates.
                foreach (var item in page.Messages)
                    if (knownMessages.Add(item.Id)) messages.Insert(0, item);
            }
            catch (Exception exception) when (exception is not TaskCanceledException)
            {
                status.Title = "Could not load messages";
                status.Message = exception.Message;
                status.Severity = InfoBarSeverity.Error;
            }
            finally
            {
                older.IsEnabled = true;
                loading = false;
            }
        }
    }

    private async void OpenReceivedFilesFolderAsync(object? sender, RoutedEventArgs? eventArgs)
    {
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(GetReceivedFilesDirectory().FullName);
            // A false result is turned into an exception so it reaches the same message box as
            // other failures.
            if (!await Windows.System.Launcher.LaunchFolderAsync(folder)) throw new InvalidOperationException("Windows could not open the received files folder.");
        }
        catch (Exception exception) { await ShowMessageAsync("Received files folder", exception.Message); }
    }
}
