/*
 * Handles the main window's user input: keyboard shortcuts, sign-in, application-menu commands and
 * contact-sidebar actions. Sign-in disables the form and authenticates. It then loads contacts and
 * starts presence and call signalling before it swaps the sign-in view for the main view. Most
 * menu commands build a ContentDialog in code, size it from RootGrid's XamlRoot and call the
 * server through the authentication service's HttpClient, with failures reported by
 * ShowMessageAsync. Activation, sign-in and closing all end in UpdateConversationVisibility or
 * SetWindowViewingConversation, so the conversation panel is told whether the window is showing
 * it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Synenor.Desktop.Controls;
using Synenor.Desktop.Models;
using Synenor.Desktop.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.System;
using Windows.Graphics;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Registers Ctrl+Shift+L for the contact list, Ctrl+F for search and Ctrl+Shift+M for the
    /// message box, plus three Alt call shortcuts through AddCallShortcut. All of them attach to
    /// Content, so this must run after the window's Content is set; otherwise no shortcut is
    /// registered.
    /// </summary>
    private void RegisterNavigationShortcuts()
    {
        var focusContacts = new KeyboardAccelerator { Key = VirtualKey.L, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift };
        focusContacts.Invoked += (sender, args) =>
        {
            // Marking the event handled stops the same key combination from also reaching the
            // focused control's own handlers.
            args.Handled = true;
            ContactSidebar.FocusContactList();
        };

        var focusSearch = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        focusSearch.Invoked += (sender, args) =>
        {
            args.Handled = true;
            ContactSidebar.FocusSearch();
        };

        var focusMessage = new KeyboardAccelerator { Key = VirtualKey.M, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift };
        focusMessage.Invoked += (sender, args) =>
        {
            args.Handled = true;
            ConversationPanel.FocusMessageInput();
        };

        // The task is discarded, so an exception from answering or declining is not observed here.
        // CanAnswer keeps Alt+A and Alt+D from acting on a call that is not an incoming ring.
        AddCallShortcut(VirtualKey.A, () => { if (CanAnswer()) _ = App.CallCoordinator.AnswerAsync(); });
        AddCallShortcut(VirtualKey.D, () => { if (CanAnswer()) _ = App.CallCoordinator.DeclineAsync(); });
        // Alt+H hangs up only a connected call; a call still ringing is left to Alt+D, and a
        // missing call gives null, which fails the comparison.
        AddCallShortcut(VirtualKey.H, () => { if (App.CallCoordinator.Current?.State == Calling.CallState.Connected) _ = App.CallCoordinator.EndAsync(); });

        if (Content is UIElement rootContent)
        {
            rootContent.KeyboardAccelerators.Add(focusContacts);
            rootContent.KeyboardAccelerators.Add(focusSearch);
            rootContent.KeyboardAccelerators.Add(focusMessage);
        }
    }

    /// <summary>
    /// True only for a ringing call that the local user did not place. For example, an incoming
    /// ring gives true, while the user's own outgoing call, which is also Ringing, gives false.
    /// </summary>
    private bool CanAnswer()
    {
        var call = App.CallCoordinator.Current;
        return call is not null && call.State == Calling.CallState.Ringing && !IsLocalCaller(call);
    }


    /// <summary>
    /// The Menu modifier is the Alt key. If Content is not a UIElement, the shortcut is dropped
    /// without any error.
    /// </summary>
    private void AddCallShortcut(VirtualKey key, Action action)
    {
        if (Content is not UIElement rootContent) return;
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Menu };
        accelerator.Invoked += (_, args) =>
        {
            // While the sign-in view is showing, the key is left unhandled, so it passes on to
            // whatever control has focus.
            if (MainAppView.Visibility != Visibility.Visible) return;
            args.Handled = true;
            action();
        };
        rootContent.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Any activation state other than Deactivated, whether pointer or code activation, counts as
    /// active. The email box takes focus only on the first activation, so later refocusing of the
    /// window does not move the caret out of a field the user is in.
    /// </summary>
    private void MainWindow_Activated(object sender, WindowActivatedEventArgs args)
    {
        _windowActive = args.WindowActivationState != WindowActivationState.Deactivated;
        if (!_initialActivationHandled)
        {
            _initialActivationHandled = true;
            EmailTextBox.Focus(FocusState.Programmatic);
        }
        UpdateConversationVisibility();
    }

    private void UpdateConversationVisibility()
    {
        // All three must hold. For example, a focused window still on the sign-in view gives
        // false, and so does a hidden window whose main view is set to visible.
        var isViewing =
            _windowActive &&
            AppWindow.IsVisible &&
            MainAppView.Visibility == Visibility.Visible;

        ConversationPanel.SetWindowViewingConversation(isViewing);
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        await SignInAsync();
    }

    /// <summary>
    /// Only Enter starts sign-in; other keys return unhandled so the password box still receives
    /// them.
    /// </summary>
    private async void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        e.Handled = true;
        await SignInAsync();
    }

    /// <summary>
    /// The steps run in a fixed order: authenticate, load contacts, start presence, start call
    /// signalling, then show the main view. The main view appears only if every step succeeds. A
    /// failed result keeps the typed password, and the finally block re-enables the form on every
    /// path, including the early return.
    /// </summary>
    private async Task SignInAsync()
    {
        SetSigningInState(isSigningIn: true);
        SignInInfoBar.IsOpen = false;

        try
        {
            var result = await _authenticationService.SignInAsync(
                EmailTextBox.Text,
                PasswordBox.Password);

            if (!result.Succeeded)
            {
                // A failed result that carries no message falls back to the generic text.
                ShowSignInError(result.ErrorMessage ?? "Synenor could not sign you in.");
                return;
            }

            await ContactSidebar.ViewModel.LoadAsync();
            await App.PresenceService.StartAsync();
            await App.CallSignalingService.StartAsync();
            PasswordBox.Password = string.Empty;
            SignInView.Visibility = Visibility.Collapsed;
            MainAppView.Visibility = Visibility.Visible;
            UpdateConversationVisibility();
            // The flag limits the update check to one run for the window's lifetime, even across
            // repeated sign-ins. The task is not awaited, so sign-in does not wait on it.
            if (!_updateCheckStarted)
            {
                _updateCheckStarted = true;
                _ = CheckForUpdatesAsync();
            }
        }
        catch (Exception exception)
        {
            // An exception can come after authentication succeeded, for example while the contacts
            // load. Signing out leaves no signed-in session behind the sign-in view, which stays
            // visible.
            _authenticationService.SignOut();
            ShowSignInError($"Synenor startup error: {exception.Message}");
        }
        finally
        {
            SetSigningInState(isSigningIn: false);
        }
    }

    /// <summary>
    /// Builds the privacy settings dialog from the current values on App.SelectedUser: four
    /// audience choices and two receipt check boxes inside a scrolling panel.
    /// </summary>
    private async void ApplicationMenu_SettingsRequested(
        object? sender,
        EventArgs e)
{
    var body = new StackPanel { Spacing = 10 };

    var options = new[]
    {
        "Everyone",
        "Contacts",
        "Nobody"
    };

    // A stored value outside the three options, such as null or any other text, shows "Contacts"
    // as selected. Contains does an ordinal match, so "contacts" in lower case also falls back.
    ComboBox makeCombo(string label, string current)
    {
        var combo = new ComboBox
        {
            Header = label,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        foreach (var option in options)
        {
            combo.Items.Add(option);
        }

        combo.SelectedItem =
            options.Contains(current)
                ? current
                : "Contacts";

        return combo;
    }

    var presence =
        makeCombo(
            "Who can see when I'm online or away",
            App.SelectedUser.PresenceVisibilityAudience);

    var followingMe =
        makeCombo(
            "Who can follow my location",
            App.SelectedUser.FollowingMeAudience);

    var findMe =
        makeCombo(
            "Who can use Find Me with me",
            App.SelectedUser.FindMeAudience);

    var requests =
        makeCombo(
            "Who can send me contact requests",
            App.SelectedUser.ContactRequestAudience);

    var deliveryReceipts = new CheckBox
    {
        Content = "Show when I've delivered a message",
        IsChecked = App.SelectedUser.ShowDeliveryReceipts
    };

    var readReceipts = new CheckBox
    {
        Content = "Show when I've read a message",
        IsChecked = App.SelectedUser.ShowReadReceipts
    };

    body.Children.Add(presence);
    body.Children.Add(followingMe);
    body.Children.Add(findMe);
    body.Children.Add(requests);
    body.Children.Add(deliveryReceipts);
    body.Children.Add(readReceipts);

    var dialog = new ContentDialog
    {
        XamlRoot = RootGrid.XamlRoot,
        Title = "Settings",
        PrimaryButtonText = "Save",
        CloseButtonText = "Cancel",
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body
        }
    };

    void updateDialogSize()
    {
        // The width is clamped between 320 and 460. A 1000-wide root gives min(460, 920) = 460; a
        // 350-wide root gives max(320, 270) = 320. The height is capped at 560, so an 800-tall
        // root gives a minimum height of 560 - 120 = 440.
        var width =
            Math.Min(
                460,
                Math.Max(
                    320,
                    RootGrid.XamlRoot.Size.Width - 80));

        var height =
            Math.Min(
                RootGrid.XamlRoot.Size.Height - 72,
                560);

        dialog.MinWidth = width;
        dialog.MinHeight = height - 120;
    }

    // ShowAsync throws when another ContentDialog is already open on the XamlRoot, and any such
    // failure is swallowed so the menu command simply does nothing.
    try
    {
        updateDialogSize();
        await dialog.ShowAsync();
    }
    catch
    {
        // ignore
    }
}

    /// <summary>
    /// Edits the name and notes. Only Save leads to the PUT, and App.SelectedUser changes only
    /// after a success status, so a cancelled, failed or unreachable save leaves the local user as
    /// it was, with no message shown. SetCurrentUser then hands the updated user to the session
    /// service.
    /// </summary>
    private async void ApplicationMenu_EditProfileRequested(
        object? sender,
        EventArgs e)
{
    var body = new StackPanel { Spacing = 12 };

    var firstName = new TextBox
    {
        Header = "First Name",
        Text = App.SelectedUser.FirstName ?? string.Empty
    };

    var lastName = new TextBox
    {
        Header = "Last Name",
        Text = App.SelectedUser.LastName ?? string.Empty
    };

    var bio = new TextBox
    {
        Header = "Notes",
        AcceptsReturn = true,
        Height = 96,
        TextWrapping = TextWrapping.Wrap,
        Text = App.SelectedUser.Bio ?? string.Empty
    };

    body.Children.Add(firstName);
    body.Children.Add(lastName);
    body.Children.Add(bio);

    var dialog = new ContentDialog
    {
        XamlRoot = RootGrid.XamlRoot,
        Title = "Edit Profile",
        PrimaryButtonText = "Save",
        CloseButtonText = "Cancel",
        Content = body
    };

    ContentDialogResult result;

    try
    {
        result = await dialog.ShowAsync();
    }
    catch
    {
        return;
    }

    if (result != ContentDialogResult.Primary)
    {
        return;
    }

    HttpResponseMessage response;

    try
    {
        response = await App.AuthenticationService.HttpClient.PutAsJsonAsync(
            "api/profile",
            new
            {
                firstName = firstName.Text,
                lastName = lastName.Text,
                bio = bio.Text
            });
    }
    catch
    {
        return;
    }

    if (!response.IsSuccessStatusCode)
    {
        return;
    }

    App.SelectedUser.FirstName = firstName.Text;
    App.SelectedUser.LastName = lastName.Text;
    App.SelectedUser.Bio = bio.Text;
    App.SessionService.SetCurrentUser(App.SelectedUser);
}

    private async void ApplicationMenu_AddContactRequested(
        object? sender,
        EventArgs e)
    {
        // Sends a contact request for the typed address. Cancel ends the command quietly, but a
        // server rejection and an exception show different messages.
        var email = new TextBox
        {
            Header = "Email address",
            PlaceholderText = "colleague@example.com"
        };

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Add Contact",
            PrimaryButtonText = "Send Request",
            CloseButtonText = "Cancel",
            Content = email
        };

        ContentDialogResult result;
        try { result = await dialog.ShowAsync(); } catch { return; }
        if (result != ContentDialogResult.Primary) return;

        try
        {
            // The address is trimmed before sending. Only a success status reloads the sidebar.
            var response = await App.AuthenticationService.HttpClient.PostAsJsonAsync("contact-requests", new { email = email.Text.Trim() });
            if (response.IsSuccessStatusCode) await ContactSidebar.ViewModel.LoadAsync();
            else await ShowMessageAsync("Add Contact", "Synenor could not send the request.");
        }
        catch { await ShowMessageAsync("Add Contact", "Synenor could not reach the server."); }
    }

    /// <summary>
    /// Chat Center lists the user's existing groups (single select) and people matching a search
    /// (multi select). Picking a group opens it straight away. With Start Chat, one selected person
    /// opens a personal conversation, and two or more create a new group chat, which is then
    /// opened.
    /// </summary>
    private async void ApplicationMenu_FindPeopleRequested(
        object? sender,
        EventArgs e)
    {
        var body = new StackPanel { Spacing = 14 };
        var search = new TextBox { Header = "Search people and groups", PlaceholderText = "Name or email" };
        var existingGroups = new ListBox { SelectionMode = SelectionMode.Single };
        var people = new ListBox { SelectionMode = SelectionMode.Multiple };
        var existingGroupTitle = new TextBlock { Text = "My Existing Groups", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };

        body.Children.Add(search);
        body.Children.Add(existingGroupTitle);
        body.Children.Add(existingGroups);
        body.Children.Add(new TextBlock { Text = "Matching People", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        body.Children.Add(people);

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Chat Center",
            PrimaryButtonText = "Start Chat",
            CloseButtonText = "Cancel",
            Content = body
        };
        // Hide only starts closing; a group dialog opens once Closed has fired.
        var whenClosed = new TaskCompletionSource();
        dialog.Closed += (_, _) => whenClosed.TrySetResult();

        void updateDialogSize()
        {
            // For example, a 1200 by 900 root gives a width of min(760, 1160) = 760 and a height
            // of min(852, 640) = 640. The people list then gets max(180, 280) = 280 and the dialog
            // a minimum height of 560. A 600-wide root gives max(420, 560) = 560.
            var dialogWidth = Math.Min(760, Math.Max(420, RootGrid.XamlRoot.Size.Width - 40));
            var dialogHeight = Math.Min(RootGrid.XamlRoot.Size.Height - 48, 640);

            existingGroups.Height = 160;
            people.Height = Math.Max(180, dialogHeight - 360);
            dialog.MinWidth = dialogWidth;
            dialog.MinHeight = dialogHeight - 80;
        }

        // Searches need at least two non-space characters; shorter text clears the results. The
        // untrimmed text is escaped into the query string. Parse or network errors are swallowed,
        // so the previous results stay.
        search.TextChanged += async (_, _) =>
        {
            if (search.Text.Trim().Length < 2) { people.ItemsSource = null; return; }
            var query = search.Text;
            try
            {
                var response = await App.AuthenticationService.HttpClient.GetAsync("api/contacts/search?q=" + Uri.EscapeDataString(query));
                // A reply for text that has since changed is dropped, so it cannot overwrite a newer one.
                if (response.IsSuccessStatusCode && query == search.Text) people.ItemsSource = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("people").EnumerateArray().Select(p => new { Name = p.GetProperty("firstName").GetString() + " " + p.GetProperty("lastName").GetString(), Email = p.GetProperty("email").GetString(), Id = p.GetProperty("id").GetString() }).ToList();
            }
            catch { }
        };

        // The groups load before the dialog opens. A network exception ends the whole command with
        // a message, while a non-success status shows the dialog with an empty group list.
        HttpResponseMessage loadExistingGroupsResponse;
        try
        {
            loadExistingGroupsResponse =
                await App.AuthenticationService.HttpClient.GetAsync(
                    "api/group-chats");
        }
        catch
        {
            await ShowMessageAsync("Chat Center", "Synenor could not reach the server.");
            return;
        }

        // Disposes the response when the method returns, after the dialog has closed.
        using var existingGroupsResponse = loadExistingGroupsResponse;

        if (loadExistingGroupsResponse.IsSuccessStatusCode)
        {
            using var groupDocument =
                JsonDocument.Parse(
                    await loadExistingGroupsResponse.Content.ReadAsStringAsync());

            existingGroups.ItemsSource =
                groupDocument.RootElement.EnumerateArray()
                    .Select(item =>
                        new GroupChat(
                            item.GetProperty("id").GetGuid(),
                            item.GetProperty("name").GetString() ?? string.Empty))
                    .ToList();

            // A selection that is not a GroupChat, such as the null set below, returns without
            // closing anything. Otherwise Chat Center is hidden and awaited until closed before
            // the group is opened, and an error while opening is shown in its own dialog.
            async Task OpenExistingGroup()
            {
                if (existingGroups.SelectedItem is not GroupChat group)
                {
                    return;
                }

                dialog.Hide();
                await whenClosed.Task;

                try { await OpenGroupChatAsync(group); }
                catch (Exception ex) { await ShowMessageAsync("Group chats", ex.Message); }
            }

            // Clearing the selection afterwards lets the same group be picked again. That reset
            // raises SelectionChanged once more, and that pass finds no GroupChat and does
            // nothing.
            existingGroups.SelectionChanged += async (_, e) =>
            {
                await OpenExistingGroup();

                existingGroups.SelectedItem = null;
            };

            // Enter on the group list opens the selected group as well, and marking it handled
            // keeps the key from reaching the dialog.
            existingGroups.KeyDown += async (_, e) =>
            {
                if (e.Key != VirtualKey.Enter)
                {
                    return;
                }

                e.Handled = true;

                await OpenExistingGroup();
            };
        }
        try
        {
            updateDialogSize();
            // Cancel, or Start Chat with nobody selected, ends here. When a group was opened from
            // the list, Hide makes ShowAsync return None, so that path also ends here.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary || people.SelectedItems.Count == 0) return;
            // The items are the anonymous objects built by the search handler and read through
            // dynamic, so the Id property name must match there. A malformed id makes Guid.Parse
            // throw, and the catch below reports it.
            var ids = people.SelectedItems.Cast<dynamic>().Select(i => Guid.Parse((string)i.Id)).ToArray();
            if (ids.Length == 1) await ContactSidebar.ViewModel.OpenPersonalConversationAsync(ids[0]);
            else
            {
                // The group is named from the user's names; for example, first name "A" and last
                // name "B" give "A B's Group". The selected people's ids are sent as the members.
                var response = await App.AuthenticationService.HttpClient.PostAsJsonAsync("api/group-chats", new { name = $"{App.SelectedUser.FirstName} {App.SelectedUser.LastName}'s Group", memberIds = ids });
                if (response.IsSuccessStatusCode)
                {
                    // The reply's "group" object is deserialized with web defaults, which match
                    // camelCase names without regard to case.
                    await OpenGroupChatAsync(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("group").Deserialize<GroupChat>(JsonSerializerOptions.Web)!);
                }
            }
        }
        catch (Exception ex) { await ShowMessageAsync("Chat Center", ex.Message); }
    }

    /// <summary>
    /// Loads pending contact requests and shows one row per request, with the requester's name and
    /// email and Deny and Accept buttons. An empty list shows a caught-up note instead. Any
    /// exception, whether from the network, a missing JSON property or the dialog, ends in the
    /// "could not reach the server" message.
    /// </summary>
    private async void ApplicationMenu_ContactRequestsRequested(
        object? sender,
        EventArgs e)
    {
        try
        {
            var response = await App.AuthenticationService.HttpClient.GetAsync("contact-requests");
            if (!response.IsSuccessStatusCode)
            {
                await ShowMessageAsync("Contact Requests", "Synenor could not load your requests.");
                return;
            }

            var requests = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("requests");
            var panel = new StackPanel { Spacing = 12 };
            if (requests.GetArrayLength() == 0)
            {
                panel.Children.Add(new TextBlock { Text = "You're all caught up.", Opacity = .75 });
            }
            else
                foreach (var request in requests.EnumerateArray())
                {
                    // A star column takes the text and an auto column holds the buttons, which
                    // keeps the buttons at the row's right edge.
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var text = new StackPanel { Spacing = 2 };
                    text.Children.Add(new TextBlock { Text = request.GetProperty("requesterName").GetString(), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
                    text.Children.Add(new TextBlock { Text = request.GetProperty("requesterEmail").GetString(), Opacity = .75 });
                    row.Children.Add(text);
                    var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    var accept = new Button { Content = "Accept" };
                    var deny = new Button { Content = "Deny" };
                    // A handled request's row goes; a failed one stays, so it can be tried again.
                    accept.Click += async (_, _) => { try { using var answer = await App.AuthenticationService.HttpClient.PostAsync($"contact-requests/{request.GetProperty("id").GetString()}/accept", null); if (!answer.IsSuccessStatusCode) return; panel.Children.Remove(row); await ContactSidebar.ViewModel.LoadAsync(); } catch { } };
                    deny.Click += async (_, _) => { try { using var answer = await App.AuthenticationService.HttpClient.PostAsync($"contact-requests/{request.GetProperty("id").GetString()}/reject", null); if (!answer.IsSuccessStatusCode) return; panel.Children.Remove(row); await ContactSidebar.ViewModel.LoadAsync(); } catch { } };
                    // Deny is added first so that Accept sits at the far right.
                    buttons.Children.Add(deny);
                    buttons.Children.Add(accept);
                    Grid.SetColumn(buttons, 1);
                    row.Children.Add(buttons);
                    panel.Children.Add(row);
                }

            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Contact Requests",
                CloseButtonText = "Close",
                Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel }
            };
            // For example, a 900 by 700 root gives a width of min(560, 860) = 560 and a height of
            // min(652, 560) = 560.
            dialog.MinWidth = Math.Min(560, Math.Max(380, RootGrid.XamlRoot.Size.Width - 40));
            dialog.MinHeight = Math.Min(RootGrid.XamlRoot.Size.Height - 48, 560);
            await dialog.ShowAsync();
        }
        catch
        {
            await ShowMessageAsync("Contact Requests", "Synenor could not reach the server.");
        }
    }

    /// <summary>
    /// Lists the users the current user has blocked, each with an Unblock button. An empty list
    /// shows a note instead, and a load or dialog failure shows one message.
    /// </summary>
    private async void ApplicationMenu_BlockedContactsRequested(
        object? sender,
        EventArgs e)
    {
        try
        {
            var blocked = await _contactService.GetBlockedUsersAsync();
            var panel = new StackPanel { Spacing = 12 };
            if (!blocked.Any()) panel.Children.Add(new TextBlock { Text = "You have not blocked anyone.", Opacity = .75 });
            else foreach (var person in blocked)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = new StackPanel { Spacing = 2 };
                text.Children.Add(new TextBlock { Text = person.DisplayName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = person.Username, Opacity = .75, TextWrapping = TextWrapping.Wrap });
                row.Children.Add(text);
                var unblock = new Button { Content = "Unblock", VerticalAlignment = VerticalAlignment.Center };
                // A successful unblock reloads the contact sidebar. A failed result or an
                // exception does nothing visible.
                unblock.Click += async (_, _) =>
                {
                    try
                    {
                        var result = await _contactService.UnblockUserAsync(person.UserProfileId);
                        if (result.Succeeded) await ContactSidebar.ViewModel.LoadAsync();
                    }
                    catch { }
                };
                Grid.SetColumn(unblock, 1);
                row.Children.Add(unblock);
                panel.Children.Add(row);
            }
            var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "Blocked Users", CloseButtonText = "Close", Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel } };
            dialog.MinWidth = Math.Min(560, Math.Max(380, RootGrid.XamlRoot.Size.Width - 40));
            dialog.MinHeight = Math.Min(RootGrid.XamlRoot.Size.Height - 48, 560);
            await dialog.ShowAsync();
        }
        catch { await ShowMessageAsync("Blocked Users", "Synenor could not load blocked users."); }
    }

    /// <summary>
    /// The user must confirm first; any result other than Primary, including the None returned when
    /// the dialog cannot open, cancels. The server's error text is shown when it has one, otherwise
    /// a generic one. Success reloads the sidebar before the confirmation message.
    /// </summary>
    private async void ContactSidebar_RemoveContactRequested(object? sender, Contact contact)
    {
        if (await ShowConfirmationAsync("Remove Contact", $"Remove {contact.Name} from your contacts?", "Remove") != ContentDialogResult.Primary) return;
        try
        {
            ContactActionResult result = await _contactService.RemoveContactAsync(contact.UserProfileId);
            if (!result.Succeeded) { await ShowMessageAsync("Could not remove contact", result.ErrorMessage ?? "Synenor could not remove this contact."); return; }
            await ContactSidebar.ViewModel.LoadAsync();
            await ShowMessageAsync("Contact removed", $"{contact.Name} was removed from your contacts.");
        }
        catch { await ShowMessageAsync("Could not remove contact", "Synenor could not reach the server."); }
    }

    /// <summary>
    /// Follows the same confirm, call, reload, then message order as removing a contact, but blocks
    /// the user through the contact service.
    /// </summary>
    private async void ContactSidebar_BlockContactRequested(object? sender, Contact contact)
    {
        if (await ShowConfirmationAsync("Block Contact", $"Block {contact.Name}? They will be removed from your contacts and will not be able to send you a contact request while blocked.", "Block") != ContentDialogResult.Primary) return;
        try
        {
            ContactActionResult result = await _contactService.BlockUserAsync(contact.UserProfileId);
            if (!result.Succeeded) { await ShowMessageAsync("Could not block contact", result.ErrorMessage ?? "Synenor could not block this contact."); return; }
            await ContactSidebar.ViewModel.LoadAsync();
            await ShowMessageAsync("Contact blocked", $"{contact.Name} was blocked.");
        }
        catch { await ShowMessageAsync("Could not block contact", "Synenor could not reach the server."); }
    }

    /// <summary>
    /// If the dialog cannot be shown, None is returned, so callers treat it like Cancel.
    /// </summary>
    private async Task<ContentDialogResult> ShowConfirmationAsync(string title, string message, string actionText)
    {
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, PrimaryButtonText = actionText, CloseButtonText = "Cancel", Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap } };
        try
        {
            dialog.MinWidth = Math.Min(560, Math.Max(380, RootGrid.XamlRoot.Size.Width - 40));
            dialog.MinHeight = Math.Min(RootGrid.XamlRoot.Size.Height - 48, 500);
            return await dialog.ShowAsync();
        }
        catch { return ContentDialogResult.None; }
    }

    /// <summary>
    /// Nothing is shown when there is no update or its installer URL is blank. A missing version
    /// reads as "latest", and Update Now hands the update to InstallUpdateAsync. Every exception is
    /// swallowed, so a failed check or install never interrupts the user.
    /// </summary>
    private async Task CheckForUpdatesOnStartupAsync()
    {
        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            if (update is null || string.IsNullOrWhiteSpace(update.InstallerUrl)) return;
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Synenor Update Available",
                PrimaryButtonText = "Update Now",
                CloseButtonText = "Remind Me Later",
                DefaultButton = ContentDialogButton.Primary,
                Content = $"Version {update.Version ?? "latest"} is ready to install.{Environment.NewLine}{Environment.NewLine}{update.ReleaseNotes}"
            };
            dialog.MinWidth = Math.Min(560, Math.Max(380, RootGrid.XamlRoot.Size.Width - 40));
            dialog.MinHeight = Math.Min(RootGrid.XamlRoot.Size.Height - 48, 500);
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) await InstallUpdateAsync(update);
        }
        catch { }
    }

    /// <summary>
    /// Never throws. If the dialog cannot open, for example because another one is showing, the
    /// message is dropped.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = title,
                CloseButtonText = "OK",
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
            };

            dialog.MinWidth = Math.Min(560, Math.Max(380, RootGrid.XamlRoot.Size.Width - 40));
            dialog.MinHeight = Math.Min(RootGrid.XamlRoot.Size.Height - 48, 500);

            await dialog.ShowAsync();
        }
        catch { }
    }

    /// <summary>
    /// Disabling the button and both fields while a request runs stops Enter or a click from
    /// starting a second sign-in before the first one ends. The progress ring is collapsed when
    /// idle, so it takes up no space.
    /// </summary>
    private void SetSigningInState(bool isSigningIn)
    {
        SignInButton.IsEnabled = !isSigningIn;
        EmailTextBox.IsEnabled = !isSigningIn;
        PasswordBox.IsEnabled = !isSigningIn;
        SignInProgressRing.IsActive = isSigningIn;
        SignInProgressRing.Visibility = isSigningIn
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Focus goes back to the password box so the user can retype it and press Enter to retry.
    /// </summary>
    private void ShowSignInError(string message)
    {
        SignInInfoBar.Message = message;
        SignInInfoBar.IsOpen = true;
        PasswordBox.Focus(FocusState.Programmatic);
    }


    private void ContactSidebar_ContactSelected(
        object? sender,
        Contact contact)
    {
        ConversationPanel.SelectContact(contact);
    }



    /// <summary>
    /// Unless the lifecycle service reports that the app is exiting, the close is cancelled and the
    /// window is only hidden. The panel is told first that it is no longer being viewed.
    /// </summary>
    private void MainWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (App.LifecycleService.IsExiting)
        {
            return;
        }

        args.Cancel = true;
        ConversationPanel.SetWindowViewingConversation(false);
        App.LifecycleService.HideMainWindow();
    }

    /// <summary>
    /// Exiting goes through the lifecycle service. Closing only lets the window close once that
    /// service's IsExiting is true.
    /// </summary>
    private async void ApplicationMenu_ExitRequested(
        object? sender,
        EventArgs e)
    {
        await App.LifecycleService.ExitAsync();
    }
}
