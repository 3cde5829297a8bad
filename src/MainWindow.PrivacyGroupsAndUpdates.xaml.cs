/*
 * Three dialog flows of the main window. The first loads the profile from api/account/me, fills a
 * dialog with text boxes, two discovery checkboxes and four visibility combo boxes, and sends
 * every field back in one PUT when Save is pressed. The second lets the user name a group and pick
 * contacts, and enables Create only while the name is non-blank and the number of picked contacts
 * is valid. The third asks the update service for an update, offers it, and refuses to install
 * while a call is active.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Models;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any failure while loading, parsing or showing the dialog is reported through the catch at
    /// the end instead of escaping the async void method.
    /// </summary>
    private async void ShowProfileAndPrivacyAsync()
    {
        // ReadString and ReadBoolean read this element, which stays readable only while the
        // document below is undisposed, so they are called only inside the try block, as the Save
        // handler is while the dialog is open.
        JsonElement profile = default;
        try
        {
            using var response = await App.ApiService.GetAsync("api/account/me", true);
            // A non-success status ends the flow before any dialog is built.
            if (!response.IsSuccessStatusCode) { await ShowMessageAsync("Settings", "Could not load your profile settings."); return; }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            profile = document.RootElement;
            var country = new TextBox { Header = "Country code (two letters, e.g. GB)", Text = ReadString("countryCode"), MaxLength = 2 };
            var languages = new TextBox { Header = "Languages (comma-separated, e.g. en, fr)", Text = ReadString("languages"), MaxLength = 500 };
            var interests = new TextBox { Header = "Interests (comma-separated)", Text = ReadString("interests"), MaxLength = 1000 };
            // The fallbacks apply when the server omits these flags: username discovery defaults
            // to on and profile discovery to off.
            var usernameDiscovery = new CheckBox { Content = "Allow people to find me by username", IsChecked = ReadBoolean("isDiscoverableByUsername", true) };
            var profileDiscovery = new CheckBox { Content = "Allow people to find me by profile details and interests", IsChecked = ReadBoolean("isDiscoverableByProfile", false) };
            // Each visibility defaults to "Contacts" when the field is missing or null.
            var aboutVisibility = CreateVisibility("Who can see About Me", ReadString("aboutVisibility", "Contacts"));
            var countryVisibility = CreateVisibility("Who can see Country", ReadString("countryVisibility", "Contacts"));
            var languagesVisibility = CreateVisibility("Who can see Languages", ReadString("languagesVisibility", "Contacts"));
            var interestsVisibility = CreateVisibility("Who can see Interests", ReadString("interestsVisibility", "Contacts"));
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(country); panel.Children.Add(languages); panel.Children.Add(interests); panel.Children.Add(usernameDiscovery); panel.Children.Add(profileDiscovery);
            panel.Children.Add(aboutVisibility); panel.Children.Add(countryVisibility); panel.Children.Add(languagesVisibility); panel.Children.Add(interestsVisibility);
            var scroller = new ScrollViewer { Content = panel, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var dialog = new ContentDialog { Title = "Profile and privacy settings", Content = scroller, PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary, XamlRoot = RootGrid.XamlRoot };
            dialog.PrimaryButtonClick += async (_, args) =>
            {
                // Any non-letter skips the save and keeps the dialog open, spaces included, since
                // trimming happens later; an empty field passes and sends an empty code.
                if (country.Text.Any(c => !char.IsLetter(c))) { args.Cancel = true; return; }
                // profilePhotoVisibility has no control in this dialog, so the loaded value is
                // sent back unchanged, or "Everyone" if it was absent. This keeps the PUT
                // complete.
                var request = new { countryCode = country.Text.Trim(), languages = languages.Text.Trim(), interests = interests.Text.Trim(), isDiscoverableByUsername = usernameDiscovery.IsChecked == true, isDiscoverableByProfile = profileDiscovery.IsChecked == true, aboutVisibility = Mode(aboutVisibility), countryVisibility = Mode(countryVisibility), languagesVisibility = Mode(languagesVisibility), interestsVisibility = Mode(interestsVisibility), profilePhotoVisibility = ReadString("profilePhotoVisibility", "Everyone") };
                try
                {
                    using var save = await App.ApiService.PutAsync("api/account/me/profile-privacy", request, true);
                    // A non-success status only shows a message; nothing is retried.
                    if (!save.IsSuccessStatusCode) await ShowMessageAsync("Settings", "Profile and privacy could not be saved.");
                }
                catch (Exception ex) { await ShowMessageAsync("Settings error", ex.Message); }
            };
            // The outer try stays open until the dialog closes, which keeps the parsed document
            // alive for the Save handler.
            await dialog.ShowAsync();
        }
        catch (Exception ex) { await ShowMessageAsync("Settings error", ex.Message); }
        // Only these three values can be picked, and they are sent to the server exactly as
        // written.
        static ComboBox CreateVisibility(string header, string selected) => new() { Header = header, ItemsSource = new[] { "Private", "Contacts", "Everyone" }, SelectedItem = selected, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A missing property or a non-boolean kind gives the fallback. For example,
        // "isDiscoverableByUsername": null yields true.
        bool ReadBoolean(string name, bool fallback) => profile.TryGetProperty(name, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False) ? value.GetBoolean() : fallback;
        // A JSON null gives the fallback. A number or object makes GetString throw, and during
        // load the outer catch reports that.
        string ReadString(string name, string fallback = "") => profile.TryGetProperty(name, out var value) ? value.GetString() ?? fallback : fallback;
        // An empty selection is sent as "Contacts".
        string Mode(ComboBox box) => box.SelectedItem as string ?? "Contacts";
    }

    /// <summary>
    /// Returns null when there are too few contacts or the dialog is cancelled. Otherwise it
    /// returns whatever ReadGroupResponseAsync makes of the server reply.
    /// </summary>
    private async Task<GroupChat?> CreateGroupAsync()
    {
        var contacts = await _contactService.GetContactsAsync();
        // With fewer than two contacts the two-member minimum can never be met, so no dialog is
        // shown.
        if (contacts.Count < 2) { await ShowMessageAsync("New group", "Add at least two contacts before creating a group."); return null; }
        var name = new TextBox { Header = "Group name", MaxLength = 100 };
        var members = new ListView { ItemsSource = contacts, DisplayMemberPath = nameof(Contact.Name), SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 250 };
        AutomationProperties.SetName(members, "Choose 2 to 31 contacts");
        var dialog = NewGroupDialog("New group", new StackPanel { Spacing = 8, Children = { name, new TextBlock { Text = "Choose 2 to 31 contacts" }, members } });
        dialog.PrimaryButtonText = "Create";
        // Create starts disabled because the name is empty and nothing is selected. The two
        // handlers below re-evaluate the same rule on every change.
        dialog.IsPrimaryButtonEnabled = false;
        // For example, a name of "Team" with 1 contact disables Create, 2 to 31 contacts enable
        // it, and 32 disable it again.
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(name.Text) && members.SelectedItems.Count is >= 2 and <= 31;
        members.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(name.Text) && members.SelectedItems.Count is >= 2 and <= 31;
        if (await dialog.ShowAsync() is not ContentDialogResult.Primary) return null;
        // The members are sent as their UserProfileId values, and the name is trimmed so
        // surrounding spaces are not stored.
        using var response = await App.ApiService.PostAsync("api/groups/", new { name = name.Text.Trim(), memberIds = members.SelectedItems.Cast<Contact>().Select(contact => contact.UserProfileId).ToArray() }, true);
        return await ReadGroupResponseAsync<GroupChat>(response);
    }

    /// <summary>
    /// Failures anywhere in the check, the prompt or the install are swallowed, so a failed check
    /// never interrupts the user.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            // A null result means there is nothing to offer, so no dialog appears.
            if (update is null) return;
            // DefaultButton is Close, so pressing Enter chooses "Later" rather than starting an
            // install.
            var result = await new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Synenor update available",
                Content = $"Synenor {update.Version} is available.\n\n{update.ReleaseNotes}\n\nWould you like to install the update now?",
                PrimaryButtonText = "Update now",
                CloseButtonText = "Later",
                DefaultButton = ContentDialogButton.Close
            }.ShowAsync();
            if (result is not ContentDialogResult.Primary) return;
            // An active call blocks the install. The user must run the check again after the call
            // ends, because nothing is queued.
            if (App.CallCoordinator.Current is not null)
            {
                await ShowMessageAsync("Update postponed", "Please finish your current call before updating Synenor.");
                return;
            }
            await InstallUpdateAsync(update);
        }
        catch (Exception)
        {
        }
    }
}
