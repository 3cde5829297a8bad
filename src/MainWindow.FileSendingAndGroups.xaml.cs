/*
 * Lets the user pick a local file and offer it to a recipient through a file window, browse,
 * create and open group chats from a repeating dialog, and confirm actions with a reusable dialog.
 * The _choosingFile flag blocks overlapping file picks, and failures in either flow are shown to
 * the user with ShowMessageAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Storage.Pickers;
using System.Net.Http;
using Windows.UI;
using System.IO;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Synenor.Desktop.Calling;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    private async void PickAndSendFileAsync(Guid recipient)
    {
        // Ignores repeat requests while a pick is in progress; the finally block clears the flag
        // on every exit path.
        if (_choosingFile) return;
        _choosingFile = true;
        Stream? stream = null;
        try
        {
            // Checked before the picker opens so the user is not asked to choose a file that
            // cannot be sent.
            if (!App.CallSignalingService.IsConnected) throw new InvalidOperationException("Synenor is disconnected. Reconnect before sending a file.");
            var picker = new FileOpenPicker();
            // A desktop WinUI picker must be tied to the window handle before it can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add("*");
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null; the flag is still reset in finally.
            if (file == null) return;
            stream = await file.OpenStreamForReadAsync();
            if (stream.Length > DirectFileWindow.MaximumLength) throw new InvalidOperationException("Select a file no larger than 700 MB.");
            // The offer gets a fresh id, and the recipient, name and length are filled from the
            // picked file.
            var offer = new DirectFileOffer(Guid.NewGuid(), Guid.Empty, "", recipient, file.Name, stream.Length);
            var window = ShowFileWindow(offer, stream);
            // The window now owns the stream, so clearing the local stops finally from disposing
            // it.
            stream = null;
            await window.OfferAsync();
        }
        catch (Exception ex) { await ShowMessageAsync("Send file", ex.Message); }
        finally
        {
            stream?.Dispose();
            _choosingFile = false;
        }
    }

    private async void OpenGroupsAsync()
    {
        try
        {
            // After a chat is opened or created, the list is fetched and shown again; any other
            // dialog result ends the loop.
            while (true)
            {
                using var response = await App.ApiService.GetAsync("api/groups/");
                var groups = await ReadGroupResponseAsync<List<GroupChat>>(response);
                var list = new ListView { ItemsSource = groups, DisplayMemberPath = nameof(GroupChat.Name), MaxHeight = 280 };
                AutomationProperties.SetName(list, "Group chats");
                var dialog = NewGroupDialog("Group chats", list);
                dialog.PrimaryButtonText = "Open";
                dialog.SecondaryButtonText = "New group";
                dialog.IsPrimaryButtonEnabled = false;
                // Open stays disabled until a group is selected.
                list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem is GroupChat;
                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Secondary)
                {
                    var created = await CreateGroupChatAsync();
                    // A null result means no group was created, so the list simply reappears.
                    if (created != null) await OpenGroupChatAsync(created);
                }
                else if (result == ContentDialogResult.Primary && list.SelectedItem is GroupChat selected)
                {
                    await OpenGroupChatAsync(selected);
                }
                else
                {
                    return;
                }
            }
        }
        catch (Exception ex) { await ShowMessageAsync("Group chats", ex.Message); }
    }

    private async Task<ContentDialogResult> ShowConfirmAsync(string title, string message, string actionText)
    {
        // The default button is Cancel, so pressing Enter does not confirm the action.
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, Content = message, PrimaryButtonText = actionText, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        return await dialog.ShowAsync();
    }
}
