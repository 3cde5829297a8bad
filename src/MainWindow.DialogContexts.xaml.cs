/*
 * Holds the helper objects behind MainWindow's dialogs and search panel, plus a simple add-contact
 * dialog. The settings and profile handlers run on a ContentDialog button click and send a PUT
 * request built from their controls. They take a deferral so the dialog waits for the request, and
 * set args.Cancel to keep it open when saving fails. The people-search context holds the controls
 * and paging state it drives, and its busy flag keeps at most one search or contact request
 * running at once. Every control field and owner must be assigned before any handler is wired up.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Synenor.Desktop.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Microsoft.AspNetCore.SignalR.Client;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    private sealed partial class SettingsDialogContext
    {
        /// <summary>
        /// These controls are read only when SaveSettings runs; owner is used only to show error
        /// messages over the dialog.
        /// </summary>
        public TextBox country, languages, interests;
        public CheckBox usernameDiscovery, profileDiscovery;
        public ComboBox aboutVisibility, countryVisibility, languagesVisibility, interestsVisibility;
        public MainWindow owner;

        /// <summary>
        /// Builds the request body from the current control values and PUTs it. A non-success
        /// status or any exception cancels the close and shows a message, so the user stays in the
        /// dialog with their input intact.
        /// </summary>
        internal async void SaveSettings(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The dialog does not close until the deferral completes. Completing it in finally
            // means the dialog is released on every path, including after an exception.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                try
                {
                    // A null IsChecked becomes false, and a ComboBox with nothing selected sends
                    // null for its visibility field.
                    var requestBody = new
                    {
                        countryCode = country.Text,
                        languages = languages.Text,
                        interests = interests.Text,
                        isDiscoverableByUsername = usernameDiscovery.IsChecked.GetValueOrDefault(),
                        isDiscoverableByProfile = profileDiscovery.IsChecked.GetValueOrDefault(),
                        aboutVisibility = aboutVisibility.SelectedItem?.ToString(),
                        countryVisibility = countryVisibility.SelectedItem?.ToString(),
                        languagesVisibility = languagesVisibility.SelectedItem?.ToString(),
                        interestsVisibility = interestsVisibility.SelectedItem?.ToString()
                    };

                    using HttpResponseMessage response = await App.ApiService.PutAsync("api/account/profile-settings", requestBody);

                    if (!response.IsSuccessStatusCode)
                    {
                        // Cancelling keeps the dialog open so the country code or other fields can
                        // be corrected and saved again.
                        args.Cancel = true;
                        await owner.ShowMessageAsync("Settings", "Could not save settings. Check your country code and try again.");
                    }
                }
                catch (Exception exception)
                {
                    // This catch also covers a failure thrown by the message shown for a
                    // non-success status.
                    args.Cancel = true;
                    await owner.ShowMessageAsync("Settings error", exception.Message);
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed class ProfileDialogContext
    {
        public TextBox displayNameBox;
        public TextBox aboutBox;
        public TextBlock errorText;

        /// <summary>
        /// Validates the display name, PUTs the trimmed name and about text, and reports problems
        /// in errorText inside the dialog instead of in a separate message.
        /// </summary>
        internal async void SaveProfile(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // Both values are trimmed before sending, so "  Ann " is saved as "Ann".
                string displayName = displayNameBox.Text.Trim();
                string about = aboutBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    // An empty or whitespace-only name never reaches the server. The dialog stays
                    // open and focus returns to the name box, and finally still completes the
                    // deferral.
                    args.Cancel = true;
                    errorText.Text = "Display name cannot be empty.";
                    errorText.Visibility = Visibility.Visible;
                    displayNameBox.Focus(FocusState.Programmatic);
                    return;
                }

                // Hides an error left over from an earlier attempt before retrying.
                errorText.Visibility = Visibility.Collapsed;
                using HttpResponseMessage response = await App.ApiService.PutAsync("api/account/me", new
                {
                    displayName = displayName,
                    about = about
                });

                if (!response.IsSuccessStatusCode)
                {
                    args.Cancel = true;
                    errorText.Text = "Synenor could not save your profile. Please try again.";
                    errorText.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch (Exception exception)
            {
                // Network or serialization failures are shown inline with the exception text, and
                // the dialog stays open.
                args.Cancel = true;
                errorText.Text = "Could not save profile: " + exception.Message;
                errorText.Visibility = Visibility.Visible;
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    private sealed class PeopleSearchContext
    {
        /// <summary>
        /// Set while a search or a contact request is running; SearchAsync and
        /// SendRequestButton_Click return at once when it is true.
        /// </summary>
        public bool busy;
        public Button searchButton;
        public Button previousButton;
        public Button nextButton;
        public Button sendRequestButton;
        public ListView resultsList;
        public TextBlock detailsText;
        public TextBlock statusText;
        public PeopleSearchService searchService;
        public TextBox nameBox;
        public TextBox countryBox;
        public TextBox languageBox;
        public TextBox interestBox;
        /// <summary>
        /// The page the server last reported; the previous and next handlers step from this value.
        /// </summary>
        public int currentPage;
        public MainWindow owner;

        /// <summary>
        /// Disables every button and clears old results, queries with the four filter boxes, then
        /// shows the results and sets the paging buttons from the response.
        /// </summary>
        internal async Task SearchAsync(int page)
        {
            if (busy)
            {
                return;
            }

            busy = true;
            searchButton.IsEnabled = false;
            previousButton.IsEnabled = false;
            nextButton.IsEnabled = false;
            sendRequestButton.IsEnabled = false;
            resultsList.ItemsSource = null;
            detailsText.Text = "";
            statusText.Text = "Searching people...";
            try
            {
                PeopleSearchResponse response = await searchService.SearchAsync(nameBox.Text, countryBox.Text, languageBox.Text, interestBox.Text, page);

                // Takes the page number from the response rather than the requested one, so paging
                // follows whatever the server returned.
                currentPage = response.Page;

                resultsList.ItemsSource = response.Results;
                statusText.Text = response.Results.Count == 0
                    ? "No people found."
                    : $"Page {currentPage}, {response.Results.Count} people found.";

                previousButton.IsEnabled = currentPage > 1;
                // Next is enabled only for a full page. With PageSize 20 and exactly 20 results it
                // is enabled even if nothing follows, and the next search then shows "No people
                // found."
                nextButton.IsEnabled = response.Results.Count == response.PageSize;
            }
            catch (Exception exception)
            {
                // After a failure the paging and send buttons stay disabled; only the search
                // button is turned back on.
                statusText.Text = "Search failed: " + exception.Message;
            }
            finally
            {
                busy = false;
                // Only the search button is re-enabled here; the paging buttons were set inside
                // try, and the send button waits for a new selection.
                searchButton.IsEnabled = true;
            }
        }

        internal async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            await SearchAsync(1);
        }

        internal async void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                await SearchAsync(currentPage - 1);
            }
        }

        /// <summary>
        /// No upper-bound check here; the button is enabled only after a full page.
        /// </summary>
        internal async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            await SearchAsync(currentPage + 1);
        }

        internal void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PeopleSearchResult person = resultsList.SelectedItem as PeopleSearchResult;

            if (person == null)
            {
                detailsText.Text = "Select a person to view their profile.";
                sendRequestButton.IsEnabled = false;
                return;
            }

            // Fields the person has not shared arrive as null and are shown as "Not shared", or
            // "Not set" for the mood.
            detailsText.Text =
                $"Display name: {person.DisplayName}\n" +
                $"Username: {person.Username}\n" +
                $"About: {person.About ?? "Not shared"}\n" +
                $"Country: {person.CountryCode ?? "Not shared"}\n" +
                $"Languages: {person.Languages ?? "Not shared"}\n" +
                $"Interests: {person.Interests ?? "Not shared"}\n" +
                $"Mood: {person.MoodMessage ?? "Not set"}";

            // Existing contacts cannot be sent another request.
            sendRequestButton.IsEnabled = !person.IsContact;
        }

        internal async void SendRequestButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern both rejects a missing selection and gives a typed person.
            if (busy || resultsList.SelectedItem is not PeopleSearchResult person)
            {
                return;
            }

            busy = true;
            sendRequestButton.IsEnabled = false;
            statusText.Text = "Sending request to " + person.Username + "...";
            try
            {
                ContactActionResult result = await owner._contactService.SendRequestAsync(person.Username);
                statusText.Text = result.Succeeded
                    ? "Contact request sent to " + person.Username + "."
                    : result.ErrorMessage ?? "Could not send contact request.";
            }
            catch (Exception exception)
            {
                statusText.Text = "Could not send request: " + exception.Message;
            }
            finally
            {
                // busy is cleared but the send button stays disabled, so the same request cannot
                // be sent twice unless the selection changes.
                busy = false;
            }
        }

        internal async void SearchBox_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key == VirtualKey.Enter)
            {
                // Marking the key handled stops Enter from being routed further once it has
                // started a new search from page 1.
                args.Handled = true;
                await SearchAsync(1);
            }
        }
    }

    /// <summary>
    /// Asks for a username in a modal dialog and, after it closes, sends a contact request and
    /// reports the outcome in a second message.
    /// </summary>
    private async void ShowAddContactDialog()
    {
        TextBox usernameBox = new TextBox();
        usernameBox.Header = "Synenor username";
        usernameBox.PlaceholderText = "Username";
        AutomationProperties.SetName(usernameBox, "Synenor username");
        ContentDialog contentDialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Add Contact"
        };

        contentDialog.Content = usernameBox;
        contentDialog.PrimaryButtonText = "Send Request";
        contentDialog.CloseButtonText = "Cancel";
        contentDialog.DefaultButton = ContentDialogButton.Primary;

        // Cancel or Escape ends here without sending anything.
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        string username = usernameBox.Text.Trim();
        // Checked only after the dialog has closed, so an empty name shows a message and the user
        // must open the dialog again.
        if (string.IsNullOrWhiteSpace(username))
        {
            await ShowMessageAsync("Add Contact", "Enter a Synenor username.");
            return;
        }

        try
        {
            ContactActionResult result = await _contactService.SendRequestAsync(username);
            if (!result.Succeeded)
            {
                await ShowMessageAsync("Could not add contact", result.ErrorMessage ?? "Synenor could not send the request.");
                return;
            }

            await ShowMessageAsync("Contact request sent", "Your contact request to " + username + " was sent.");
        }
        catch
        {
            // The bare catch turns any exception, not only a network failure, into the same
            // could-not-reach-server message.
            await ShowMessageAsync("Could not add contact", "Synenor could not reach the server.");
        }
    }
}
