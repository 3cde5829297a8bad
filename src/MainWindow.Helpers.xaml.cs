/*
 * Holds helpers for the main window: call media permissions, reading profile JSON and creating
 * group chats. Media permission requests from the call media origin are granted only while a call
 * is connected, and camera access only on video calls. Group creation loads contacts, shows a
 * dialog whose Create button depends on the name and member count, posts the selection and adds
 * the returned group to an in-memory list. Any exception during creation is shown in a message
 * dialog.
 */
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
    /// Groups created during this window's lifetime; the shown code only ever appends to it.
    /// </summary>
    private readonly List<GroupChat> _groupChats = new();

    private static void OnCallPermissionRequested(CoreWebView2 sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var call = App.CallCoordinator.Current;
        // && binds tighter than ||, so a microphone request passes for any connected call, but a
        // camera request needs a video call; a connected audio call asking for the camera is
        // denied.
        var allowed = e.Uri.StartsWith(CallMediaOrigin, StringComparison.OrdinalIgnoreCase)
            && call?.State == CallState.Connected
            && (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                || e.PermissionKind == CoreWebView2PermissionKind.Camera && call.Type == CallType.Video);
        // Every request that fails the check is explicitly set to Deny.
        e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
    }

    private static void EnablePrimaryForGroupSelection(ContentDialog dialog, ListView list)
    {
        // A null selection or any item that is not a GroupChat disables the primary button.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is GroupChat;
    }

    private static string ReadProfileString(JsonElement profile, string name, string fallback = "")
    {
        // A missing or JSON null property yields the fallback; any other non-string kind makes
        // GetString throw.
        if (!profile.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return fallback;
        }
        return value.GetString() ?? fallback;
    }

    private static bool ReadProfileBoolean(JsonElement profile, string name, bool fallback)
    {
        // Non-boolean values, such as the string "true" or the number 1, give the fallback instead
        // of throwing.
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
                // Requires a non-blank name and 2 to 31 members: 1 or 32 selections disable
                // Create, 2 and 31 enable it.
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
            // Only the UserProfileId of each selected Contact is sent, with the group name
            // trimmed.
            List<Guid> selectedIds = [.. memberList.SelectedItems.OfType<Contact>().Select(contact => contact.UserProfileId)];
            using var create = await App.ApiService.PostAsync("conversations",
                new { name = name.Text.Trim(), contactIds = selectedIds }, true, CancellationToken.None);
            var group = await ReadGroupResponseAsync<GroupChat>(create, CancellationToken.None);
            // The group is added only after the response has been read; if it fails, the catch
            // runs and nothing is added.
            _groupChats.Add(group);
        }
        catch (Exception ex) { await ShowMessageAsync("Create group", ex.Message); }
    }
}
