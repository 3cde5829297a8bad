/*
 * Two click handlers on the main window open modal dialogs for managing blocked contacts and
 * incoming contact requests through the contact service. Each handler loads a list and shows a
 * message instead of a dialog when the list is empty. Otherwise it shows the list in a
 * ContentDialog and acts on the single selected item according to which button closed the dialog.
 * Outcomes are reported through ShowMessageAsync, and any exception raised inside a handler is
 * caught and reported with a generic message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Synenor.Desktop.Services;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Being async void, this event handler has no caller to observe exceptions, so the whole body
    /// is wrapped in a try/catch.
    /// </summary>
    private async void OnBlockedContactsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var blockedContacts = await _contactService.GetBlockedUsersAsync();

            // An empty list gets a plain message rather than an empty dialog.
            if (blockedContacts.Count == 0)
            {
                await ShowMessageAsync("Blocked Contacts", "You have no blocked contacts.");
                return;
            }

            var blockedList = new ListView
            {
                ItemsSource = blockedContacts,
                SelectionMode = ListViewSelectionMode.Single
            };

            AutomationProperties.SetName(blockedList, "Blocked contacts");

            // In WinUI 3 desktop apps a ContentDialog needs its XamlRoot set from an element
            // already in the window before ShowAsync can display it.
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Blocked Contacts",
                Content = blockedList,
                PrimaryButtonText = "Unblock",
                CloseButtonText = "Close"
            };

            var result = await dialog.ShowAsync();

            if (result != ContentDialogResult.Primary)
                return;

            // Pressing Unblock with nothing selected ends here after the dialog has already
            // closed, so the user must reopen it to try again.
            if (blockedList.SelectedItem is not BlockedContact selectedContact)
            {
                await ShowMessageAsync("Blocked Contacts", "Select a blocked contact first.");
                return;
            }

            var unblockResult = await _contactService.UnblockUserAsync(
                selectedContact.UserProfileId);

            // When the service gives no ErrorMessage, the ?? operator supplies a generic text.
            if (!unblockResult.Succeeded)
            {
                await ShowMessageAsync(
                    "Could not unblock contact",
                    unblockResult.ErrorMessage ?? "Synenor could not unblock this contact.");
                return;
            }

            await ShowMessageAsync(
                "Contact unblocked",
                $"{selectedContact.DisplayName} was unblocked.");
        }
        catch
        {
            // This catch also covers failures thrown by the unblock call and the dialogs, not only
            // by loading, and all of them show this loading message.
            await ShowMessageAsync(
                "Blocked Contacts",
                "Synenor could not load your blocked contacts.");
        }
    }

    private async void OnContactRequestsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var requests = await _contactService.GetIncomingRequestsAsync();

            if (requests.Count == 0)
            {
                await ShowMessageAsync("Contact Requests", "You have no incoming contact requests.");
                return;
            }

            var requestList = new ListView
            {
                ItemsSource = requests,
                SelectionMode = ListViewSelectionMode.Single
            };

            AutomationProperties.SetName(requestList, "Incoming contact requests");

            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Contact Requests",
                Content = requestList,
                PrimaryButtonText = "Accept",
                SecondaryButtonText = "Decline",
                CloseButtonText = "Close"
            };

            var result = await dialog.ShowAsync();

            // Selection is checked before the button. If there is no selection, Close (None)
            // returns silently, while Accept or Decline shows a prompt. If an item is selected and
            // Close was pressed, neither branch below runs and nothing happens.
            if (requestList.SelectedItem is not ContactRequest selectedRequest)
            {
                if (result != ContentDialogResult.None)
                    await ShowMessageAsync("Contact Requests", "Select a contact request first.");

                return;
            }

            if (result == ContentDialogResult.Primary)
            {
                var acceptResult = await _contactService.AcceptRequestAsync(selectedRequest.RequestId);

                if (!acceptResult.Succeeded)
                {
                    await ShowMessageAsync(
                        "Could not accept request",
                        acceptResult.ErrorMessage ?? "Synenor could not accept the request.");
                    return;
                }

                // The sidebar is reloaded only after an accepted request, so the new contact
                // appears there. The decline path does not reload it.
                await ContactSidebar.ViewModel.LoadAsync();

                await ShowMessageAsync(
                    "Contact added",
                    $"{selectedRequest.DisplayName} is now a contact.");
            }
            else if (result == ContentDialogResult.Secondary)
            {
                var declineResult = await _contactService.DeclineRequestAsync(selectedRequest.RequestId);

                if (!declineResult.Succeeded)
                {
                    await ShowMessageAsync(
                        "Could not decline request",
                        declineResult.ErrorMessage ?? "Synenor could not decline the request.");
                    return;
                }

                await ShowMessageAsync(
                    "Request declined",
                    $"The request from {selectedRequest.DisplayName} was declined.");
            }
        }
        catch
        {
            // Exceptions from accepting or declining also land here and show this loading message.
            await ShowMessageAsync(
                "Contact Requests",
                "Synenor could not load your contact requests.");
        }
    }
}
