using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Models;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Grants only to pages whose Uri begins with CallMediaOrigin (case ignored) while the current
    /// call is Connected; with no current call, or any other permission kind, the request is
    /// denied.
    /// </summary>
    private static void OnCallPermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var call = App.CallCoordinator.Current;
        var allowed = e.Uri.StartsWith(CallMediaOrigin, StringComparison.OrdinalIgnoreCase)
            && call?.State == CallState.Connected
            && (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                || e.PermissionKind == CoreWebView2PermissionKind.Camera && call.Type == CallType.Video);
        e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
    }

    private static void EnablePrimaryForGroupSelection(ContentDialog dialog, ListView list)
    {
        // Clearing the selection disables the primary button again.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is GroupChat;
    }

    /// <summary>
    /// A missing property or JSON null gives the fallback; any other non-string kind makes
    /// GetString throw.
    /// </summary>
    private static string ReadProfileString(JsonElement profile, string name, string fallback = "")
    {
        if (!profile.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return fallback;
        }
        return value.GetString() ?? fallback;
    }

    /// <summary>
    /// Any non-boolean kind, including the string "true", gives the fallback instead of throwing.
    /// </summary>
    private static bool ReadProfileBoolean(JsonElement profile, string name, bool fallback)
    {
        if (!profile.TryGetProperty(name, out var value)
            || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return fallback;
        }
        return value.GetBoolean();
    }

    private async void CreateGroupChatClick(object sender, RoutedEventArgs e)
    {
        try
        {
            using var response = await App.ApiService.GetAsync("users", true, CancellationToken.None);
            var contacts = await ReadGroupResponseAsync<List<Contact>>(response, CancellationToken.None);
            var name = new TextBox { PlaceholderText = "Group name" };
            AutomationProperties.SetName(name, "Group name");
            var memberList = new ListView
            {
                SelectionMode = ListViewSelectionMode.Multiple,
                ItemsSource = contacts
            };
            AutomationProperties.SetName(memberList, "Select chat members");
            var dialog = new ContentDialog
            {
                Title = "Create group",
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children = { name, memberList }
                },
                IsPrimaryButtonEnabled = false,
                PrimaryButtonText = "Create",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };
            void UpdateCreateButton()
            {
                var count = memberList.SelectedItems.Count;
                // Both a non-blank name and 2 to 31 selected contacts (inclusive) are required;
                // the text and selection handlers both recompute this, since either can change it.
                dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(name.Text) && count >= 2 && count <= 31;
            }
            name.TextChanged += (_, _) => UpdateCreateButton();
            memberList.SelectionChanged += (_, _) => UpdateCreateButton();
            AutomationProperties.SetName(dialog, "Create group chat");
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }
            // Only Contact items contribute ids; the creator is not added here.
            List<Guid> selectedIds = [.. memberList.SelectedItems.OfType<Contact>().Select(contact => contact.UserProfileId)];
            using var create = await App.ApiService.PostAsync("conversations",
                new { name = name.Text.Trim(), contactIds = selectedIds }, true, CancellationToken.None);
            var group = await ReadGroupResponseAsync<GroupChat>(create, CancellationToken.None);
            // The group is added locally only after the server returns it.
            _groupChats.Add(group);
        }
        catch (Exception ex) { await ShowErrorAsync(ex.Message); }
    }

    /// <summary>
    /// All state below belongs to this one dialog; the token is cancelled when it closes, so late
    /// responses stop touching its controls.
    /// </summary>
    private async void OpenGroupChatAsync(GroupChat group)
    {
        var cancellationSource = new CancellationTokenSource();
        var cancellation = cancellationSource.Token;
        var route = $"conversations/{group.Id}";
        var messages = new ObservableCollection<GroupChatMessage>();
        // Refresh, load-older and send can all return the same message, so ids already shown are
        // skipped.
        var knownMessages = new HashSet<Guid>();
        // Stays Voice until a refresh sees an active call; Join uses this type.
        var activeCallType = CallType.Voice;
        var sending = false;
        var picking = false;
        var loading = false;
        StorageFile? file = null;
        var status = new InfoBar { IsClosable = true };
        var history = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            ItemsSource = messages,
            Height = 360
        };
        var older = new Button { Content = "Load older" };
        AutomationProperties.SetName(older, "Load older messages");
        var voice = new Button { Content = "Voice call" };
        AutomationProperties.SetName(voice, "Start voice call");
        var video = new Button { Content = "Video call" };
        AutomationProperties.SetName(video, "Start video call");
        var join = new Button { Content = "Join call" };
        AutomationProperties.SetName(join, "Join active call");
        async Task StartCallAsync(CallType type)
        {
            try { await OpenGroupCallAsync(group, type); }
            catch (Exception exception) { ShowStatus(exception.Message); }
        }
        voice.Click += async (_, _) => await StartCallAsync(CallType.Voice);
        video.Click += async (_, _) => await StartCallAsync(CallType.Video);
        join.Click += async (_, _) => await StartCallAsync(activeCallType);
        void ShowStatus(string message, InfoBarSeverity severity = InfoBarSeverity.Error)
        {
            // After the dialog closes, status is left untouched.
            if (cancellation.IsCancellationRequested) return;
            status.Severity = severity; status.Message = message; status.IsOpen = true;
        }
        async Task RefreshCallAsync()
        {
            var signaling = App.CallSignalingService;
            // Without a signaling connection, the call buttons keep their last visibility.
            if (!signaling.IsConnected || cancellation.IsCancellationRequested) return;
            // Any failure other than cancellation on close falls back to showing the start
            // buttons.
            try
            {
                var call = await signaling.GetGroupCallAsync(group.Id, cancellation);
                if (cancellation.IsCancellationRequested) return;
                voice.Visibility = video.Visibility = call == null ? Visibility.Visible : Visibility.Collapsed;
                join.Visibility = call == null ? Visibility.Collapsed : Visibility.Visible;
                // With no call, only Voice and Video show; with one, only Join, e.g. "Join video
                // call (3)" for a video call with three peers.
                if (call != null) { activeCallType = call.Type; join.Content = $"Join {(call.Type == CallType.Video ? "video" : "voice")} call ({call.Peers.Length})"; }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch { voice.Visibility = video.Visibility = Visibility.Visible; join.Visibility = Visibility.Collapsed; }
        }
        async Task LoadMessagesAsync(bool loadOlder)
        {
            // One fetch at a time; refresh and load-older share this flag.
            if (loading || cancellation.IsCancellationRequested) return;
            loading = true; older.IsEnabled = false;
            try
            {
                // The offset is everything already shown, e.g. 50 loaded messages gives skip=50;
                // overlapping results are dropped by id.
                var skip = loadOlder ? messages.Count : 0;
                using var response = await App.ApiService.GetAsync(
                    $"{route}/messages?skip={skip}", true, cancellation);
                var page = await ReadGroupResponseAsync<List<GroupChatMessage>>(response, cancellation);
                if (cancellation.IsCancellationRequested) return;
                if (loadOlder)
                {
                    foreach (var message in page)
                    {
                        // Each older message goes to the top, so a newest-first page ends up
                        // oldest at the top.
                        if (knownMessages.Add(message.Id)) messages.Insert(0, message);
                    }
                    // Load older is re-enabled in finally, so the user can try again.
                    if (page.Count == 0) ShowStatus("There are no older messages.", InfoBarSeverity.Informational);
                    return;
                }
                var wasEmpty = messages.Count == 0;
                // Reversed so the oldest new message is placed first; the walk back keeps
                // CreatedAt ascending, and equal times keep arrival order because the compare is
                // strict.
                foreach (var message in page.AsEnumerable().Reverse())
                {
                    if (!knownMessages.Add(message.Id)) continue;
                    var index = messages.Count;
                    while (index > 0 && messages[index - 1].CreatedAt > message.CreatedAt) index--;
                    messages.Insert(index, message);
                }
                // Scrolls only on the first fill, so later refreshes don't jump while older
                // messages are being read.
                if (wasEmpty && messages.Count > 0) history.ScrollIntoView(messages[^1]);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) { ShowStatus(exception.Message); }
            finally { loading = false; older.IsEnabled = true; }
        }
        older.Click += async (_, _) => await LoadMessagesAsync(true);
        var attach = new Button { Content = "Attach file" };
        var pendingFile = new TextBlock
        {
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
        };
        AutomationProperties.SetName(pendingFile, "No file attached");
        AutomationProperties.SetName(attach, "Attach file");
        attach.Click += async (_, _) =>
        {
            if (sending || picking) return;
            // While a file is attached, the button removes it instead of picking.
            if (file != null)
            {
                file = null; pendingFile.Text = ""; attach.Content = "Attach file"; return;
            }
            picking = true; attach.IsEnabled = false;
            try
            {
                var picker = new FileOpenPicker();
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                picker.FileTypeFilter.Add("*");
                var selected = await picker.PickSingleFileAsync();
                if (selected == null || cancellation.IsCancellationRequested) return;
                var properties = await selected.GetBasicPropertiesAsync();
                // Empty files and files above MaxGroupAttachmentBytes are rejected.
                if (properties.Size > MaxGroupAttachmentBytes || properties.Size == 0)
                {
                    ShowStatus("Choose a file between 1 byte and 10 MB.");
                    return;
                }
                file = selected; pendingFile.Text = selected.Name; attach.Content = "Remove attachment";
            }
            catch (Exception exception) { ShowStatus(exception.Message); }
            finally { picking = false; attach.IsEnabled = !sending; }
        };
        var draft = new TextBox { PlaceholderText = "Message the group", AcceptsReturn = true };
        AutomationProperties.SetName(draft, "Group message");
        var send = new Button { Content = "Send" };
        AutomationProperties.SetName(send, "Send group message");
        send.Click += async (_, _) =>
        {
            // A whitespace-only draft can still be sent when a file is attached; the text goes
            // unchanged.
            if (sending || picking || (string.IsNullOrWhiteSpace(draft.Text) && file == null)) return;
            sending = true; attach.IsEnabled = draft.IsEnabled = send.IsEnabled = false;
            try
            {
                var attachment = file == null ? null : await ReadGroupAttachmentAsync(file, cancellation);
                using var response = await App.ApiService.PostAsync(
                    route + "/messages",
                    new { content = draft.Text, fileName = file?.Name, attachment }, true, cancellation);
                var added = await ReadGroupResponseAsync<GroupChatMessage>(response, cancellation);
                if (cancellation.IsCancellationRequested) return;
                // A refresh may have added this message already.
                if (knownMessages.Add(added.Id)) messages.Add(added);
                // The draft and attachment are cleared only on success, so a failed send can be
                // retried as is.
                history.ScrollIntoView(added); draft.Text = pendingFile.Text = ""; file = null;
                attach.Content = "Attach file";
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) { ShowStatus(exception.Message); }
            finally { sending = false; attach.IsEnabled = draft.IsEnabled = send.IsEnabled = true; }
        };
        var download = new Button
        {
            Content = "Save attachment",
            IsEnabled = false
        };
        AutomationProperties.SetName(download, "Save selected attachment");
        history.SelectionChanged += (_, _) => download.IsEnabled =
            history.SelectedItem is GroupChatMessage { FileName: not null };
        download.Click += async (_, _) =>
        {
            // Shares the picking flag with attach, so only one picker runs at a time and closing
            // stays blocked meanwhile.
            if (picking || history.SelectedItem is not GroupChatMessage message || message.FileName == null) return;
            picking = true; download.IsEnabled = false;
            try
            {
                var picker = new FileSavePicker
                {
                    SuggestedFileName = Path.GetFileNameWithoutExtension(message.FileName)
                };
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                // GetExtension gives "" or "." when there is none; both fall back to ".bin", e.g.
                // "report" saves as .bin and "a.pdf" as .pdf.
                var extension = Path.GetExtension(message.FileName);
                picker.FileTypeChoices.Add("Attachment", new List<string>
                {
                    extension.Length > 1 ? extension : ".bin"
                });
                if (await picker.PickSaveFileAsync() is not { } saved || cancellation.IsCancellationRequested) return;
                using var response = await App.ApiService.GetAsync(
                    $"{route}/messages/{message.Id}/attachment", true, cancellation);
                // An error status throws here, before anything is written.
                response.EnsureSuccessStatusCode();
                // The whole attachment is buffered in memory before writing.
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellation);
                await FileIO.WriteBytesAsync(saved, bytes);
                ShowStatus("Attachment saved.", InfoBarSeverity.Success);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) { ShowStatus(exception.Message); }
            finally
            {
                picking = false;
                // Re-checked because the selection may have changed during the pick.
                download.IsEnabled = history.SelectedItem is GroupChatMessage { FileName: not null };
            }
        };
        var refreshing = false;
        var refresh = DispatcherQueue.CreateTimer();
        refresh.Interval = TimeSpan.FromSeconds(5);
        async Task RefreshAsync()
        {
            // Skips a tick while the previous refresh is still running.
            if (refreshing) return;
            refreshing = true;
            // Both tasks catch their own errors, so one failing doesn't stop the other.
            try { await Task.WhenAll(LoadMessagesAsync(false), RefreshCallAsync()); } finally { refreshing = false; }
        }
        refresh.Tick += async (_, _) => await RefreshAsync();
        var composer = new Grid
        {
            Margin = new Thickness(0, 12, 0, 0),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children = { draft, send }
        };
        Grid.SetColumn(send, 1);
        var actions = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children = { voice, video, join, attach }
        };
        Grid.SetColumn(video, 1);
        Grid.SetColumn(join, 2);
        Grid.SetColumn(attach, 3);
        // older keeps the default row 0.
        Grid.SetRow(history, 1);
        Grid.SetRow(download, 2);
        Grid.SetRow(pendingFile, 3);
        Grid.SetRow(composer, 4);
        Grid.SetRow(actions, 5);
        Grid.SetRow(status, 6);
        var dialog = new ContentDialog
        {
            Title = group.Name,
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Width = 420,
                Children =
                {
                    older,
                    history,
                    download,
                    pendingFile,
                    composer,
                    actions,
                    status
                }
            },
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        // Refreshes at once instead of waiting for the first five-second tick.
        dialog.Opened += async (_, _) => { refresh.Start(); await RefreshAsync(); };
        // Closing is refused while a send or pick is in progress.
        dialog.Closing += (_, args) => args.Cancel = sending || picking;
        try
        {
            _ = await dialog.ShowAsync();
        }
        catch (Exception ex) { await ShowErrorAsync(ex.Message); }
        finally
        {
            // Stopped first so no new tick starts; cancelling then ends in-flight requests and
            // silences their UI updates.
            refresh.Stop();
            cancellationSource.Cancel();
        }
    }
}
