/*
 * Provides two dialogs for the main window: one to edit the signed-in user's profile and one to
 * search for people and send them contact requests. EditProfileAsync loads the current profile
 * from the API and shows it in editable fields. The Save handler sends the changes and keeps the
 * dialog open if saving fails. FindPeopleAsync wires its buttons, the Enter key and list selection
 * to closures that share a current page number and a busy flag, and calls PeopleSearchService and
 * the contacts endpoint. Both methods are async void, so they catch and show their own failures.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Synenor.Desktop.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;

namespace Synenor.Desktop
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Nothing can await this method, so every failure must be reported here as a message
        /// dialog.
        /// </summary>
        private async void EditProfileAsync()
        {
            try
            {
                using var meResponse = await App.ApiService.GetAsync("api/account/me", true);
                // A failed load stops before the dialog is built, so the user never edits an empty
                // form.
                if (!meResponse.IsSuccessStatusCode)
                {
                    await ShowMessageAsync("Edit Profile", "Synenor could not load your profile.");
                    return;
                }

                // A null body throws here. GetProperty also throws if a field is missing. Both
                // land in the outer catch and show the "could not load" message.
                using var meJson = await meResponse.Content.ReadFromJsonAsync<JsonDocument>() ?? throw new InvalidOperationException("The server returned an empty profile.");
                var root = meJson.RootElement;
                var displayName = root.GetProperty("displayName").GetString() ?? string.Empty;
                var about = root.GetProperty("about").GetString() ?? string.Empty;
                // Username is only shown as a label and is never sent back.
                var username = root.GetProperty("username").GetString() ?? string.Empty;

                var usernameLabel = new TextBlock
                {
                    Text = "Username: " + username + " (cannot be changed)",
                    TextWrapping = TextWrapping.Wrap
                };

                // MaxLength only limits what can be typed here. The server response decides
                // whether the value is accepted.
                var displayNameBox = new TextBox
                {
                    Header = "Display name",
                    Text = displayName,
                    MaxLength = 80
                };
                AutomationProperties.SetName(displayNameBox, "Display name");

                var aboutBox = new TextBox
                {
                    Header = "About Me",
                    Text = about,
                    MaxLength = 500,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    Height = 110
                };
                AutomationProperties.SetName(aboutBox, "About Me");

                var errorText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Visibility = Visibility.Collapsed
                };
                // Assertive live setting makes screen readers announce a save error at once. The
                // block stays collapsed until a save fails.
                AutomationProperties.SetLiveSetting(errorText, AutomationLiveSetting.Assertive);

                var panel = new StackPanel { Spacing = 12 };
                panel.Children.Add(usernameLabel);
                panel.Children.Add(displayNameBox);
                panel.Children.Add(aboutBox);
                panel.Children.Add(errorText);

                // WinUI desktop dialogs need an explicit XamlRoot to know which window to appear
                // over.
                var dialog = new ContentDialog
                {
                    XamlRoot = RootGrid.XamlRoot,
                    Title = "Edit Profile",
                    Content = panel,
                    PrimaryButtonText = "Save",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary
                };

                // Runs when Save is pressed. Setting args.Cancel keeps the dialog open so the user
                // can correct the fields and try again.
                dialog.PrimaryButtonClick += async (_, args) =>
                {
                    // The deferral makes the dialog wait for this async handler before it decides
                    // whether to close.
                    var deferral = args.GetDeferral();
                    try
                    {
                        // Values are trimmed and null becomes empty. For example, "  Sam " is sent
                        // as "Sam".
                        var requestContent = new
                        {
                            displayName = displayNameBox.Text?.Trim() ?? string.Empty,
                            about = aboutBox.Text?.Trim() ?? string.Empty
                        };

                        using var response = await App.ApiService.PutAsync("api/account/profile", requestContent, true);
                        if (!response.IsSuccessStatusCode)
                        {
                            string message;
                            try
                            {
                                // Shows the server's "error" string when the body is JSON with
                                // that property. A body that is not JSON throws, and the catch
                                // below falls back to the generic text.
                                using var errorJson = await response.Content.ReadFromJsonAsync<JsonDocument>();
                                message = errorJson?.RootElement.TryGetProperty("error", out var errorElement) == true
                                    ? errorElement.GetString() ?? "Synenor could not save your profile."
                                    : "Synenor could not save your profile.";
                            }
                            catch
                            {
                                message = "Synenor could not save your profile.";
                            }

                            errorText.Text = message;
                            errorText.Visibility = Visibility.Visible;
                            args.Cancel = true;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers exceptions from the request itself, such as a network failure,
                        // and keeps the dialog open.
                        errorText.Text = "Synenor could not save: " + ex.Message;
                        errorText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }
                    finally
                    {
                        // Completing the deferral in finally means the dialog never hangs,
                        // whichever path returns.
                        deferral.Complete();
                    }
                };

                var dialogResult = await dialog.ShowAsync();
                // Primary is returned only when the save handler did not cancel, meaning the PUT
                // succeeded. Cancel returns None and leaves the session untouched.
                if (dialogResult == ContentDialogResult.Primary)
                {
                    // The signed-in user shown in the app takes the saved name.
                    App.SessionService.CurrentUser!.DisplayName = displayNameBox.Text.Trim();
                    // Trims the values the same way they were sent, so the local copy matches what
                    // the server received.
                    App.SessionService.CurrentUser.About = aboutBox.Text.Trim();
                    await ShowMessageAsync("Profile updated", "Your display name and About Me were saved.");
                }
            }
            catch (Exception ex)
            {
                // Also catches failures from showing the dialog or updating the session after a
                // save.
                await ShowMessageAsync("Edit Profile", "Synenor could not load your profile: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a search dialog whose controls share local state through closures. The state
        /// lives only as long as this call.
        /// </summary>
        private async void FindPeopleAsync()
        {
            var searchService = new PeopleSearchService(App.ApiService);

            var nameBox = new TextBox { Header = "Username or display name", PlaceholderText = "Search people", MaxLength = 100 };
            // Two characters matches the two-letter country code shown in the header.
            var countryBox = new TextBox { Header = "Country code (optional, e.g. GB)", MaxLength = 2 };
            var languageBox = new TextBox { Header = "Language code (optional, e.g. en)", MaxLength = 50 };
            var interestBox = new TextBox { Header = "Interest (optional, e.g. music)", MaxLength = 100 };

            var resultsList = new ListView { SelectionMode = ListViewSelectionMode.Single, Height = 220 };
            AutomationProperties.SetName(resultsList, "People search results");
            var statusText = new TextBlock { Text = "Enter a name or search filter.", TextWrapping = TextWrapping.Wrap };
            // Polite announces status changes without interrupting what a screen reader is saying.
            AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);

            var detailsText = new TextBlock { Text = "Select a person to view their profile.", TextWrapping = TextWrapping.Wrap };

            var searchButton = new Button { Content = "Search" };
            // Paging is disabled until a successful search sets it from the result.
            var nextButton = new Button { Content = "Next page", IsEnabled = false };
            var previousButton = new Button { Content = "Previous page", IsEnabled = false };
            var sendRequestButton = new Button { Content = "Send contact request", IsEnabled = false };

            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(nameBox);
            panel.Children.Add(countryBox);
            panel.Children.Add(languageBox);
            panel.Children.Add(interestBox);
            panel.Children.Add(searchButton);
            panel.Children.Add(statusText);
            panel.Children.Add(resultsList);
            panel.Children.Add(detailsText);
            panel.Children.Add(previousButton);
            panel.Children.Add(nextButton);
            panel.Children.Add(sendRequestButton);

            var scroll = new ScrollViewer
            {
                Content = panel,
                MaxHeight = 550,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Find People",
                Content = scroll,
                CloseButtonText = "Close"
            };

            // Pages are 1-based. currentPage changes only after a load succeeds, so a failed load
            // leaves Previous and Next relative to the last good page.
            var currentPage = 1;
            // Shared guard for paging, selection and sending. An action started while another is
            // running is dropped, not queued.
            var busy = false;

            // Loads one page using the current filter text, then refreshes the list, status and
            // button states.
            async Task loadPage(int page)
            {
                if (busy)
                {
                    return;
                }

                busy = true;
                try
                {
                    var result = await searchService.SearchAsync(
                        nameBox.Text,
                        countryBox.Text,
                        languageBox.Text,
                        interestBox.Text,
                        page);

                    currentPage = page;
                    // Replacing ItemsSource clears the selection and raises SelectionChanged. Busy
                    // is still true, so that handler only disables the send button.
                    resultsList.ItemsSource = result.Results;
                    statusText.Text = result.TotalCount == 0
                        ? "No public people found."
                        : "Showing " + result.Results.Count + " of " + result.TotalCount + " people.";
                    detailsText.Text = "Select a person to view their profile.";
                    previousButton.IsEnabled = page > 1;
                    // With a page size of 20 and TotalCount 45, page 2 gives 40 < 45 and enables
                    // Next. Page 3 gives 60 < 45 and disables it.
                    nextButton.IsEnabled = page * PeopleSearchService.PageSize < result.TotalCount;
                    sendRequestButton.IsEnabled = false;
                }
                catch (Exception ex)
                {
                    // On failure the previous results and buttons stay as they were, and only the
                    // status shows the error.
                    statusText.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                }
            }

            searchButton.Click += async (_, _) => await loadPage(1);
            // Previous is enabled only when page > 1, so this never requests page 0.
            previousButton.Click += async (_, _) => await loadPage(currentPage - 1);
            nextButton.Click += async (_, _) => await loadPage(currentPage + 1);

            resultsList.SelectionChanged += async (_, _) =>
            {
                // Selection made while another request is busy is not loaded later. The user must
                // select the person again.
                if (busy || resultsList.SelectedIndex < 0 || resultsList.SelectedIndex >= resultsList.Items.Count)
                {
                    sendRequestButton.IsEnabled = false;
                    return;
                }

                // Ignores any item that is not a search result.
                if (resultsList.Items[resultsList.SelectedIndex] is not PeopleSearchResult selected)
                {
                    return;
                }

                busy = true;
                try
                {
                    var person = await searchService.GetPersonAsync(selected.Username);
                    // Writes the fetched name back onto the list item and falls back to the
                    // username when the name is blank.
                    selected.DisplayName = string.IsNullOrWhiteSpace(person.DisplayName) ? selected.Username : person.DisplayName;
                    detailsText.Text = "Username: " + person.Username + Environment.NewLine + "Country: " + person.CountryCode + Environment.NewLine + "Language: " + person.Languages + Environment.NewLine + "About: " + person.About;
                    sendRequestButton.IsEnabled = true;
                }
                catch (Exception ex)
                {
                    detailsText.Text = ex.Message;
                    sendRequestButton.IsEnabled = false;
                }
                finally
                {
                    busy = false;
                }
            };

            sendRequestButton.Click += async (_, _) =>
            {
                // Checks the selection again because it may have changed since the button was
                // enabled.
                if (resultsList.SelectedIndex < 0 || resultsList.SelectedItem is not PeopleSearchResult selected || busy)
                {
                    return;
                }

                busy = true;
                try
                {
                    using var response = await App.ApiService.PostAsync("api/contacts/requests", new { username = selected.Username }, true);
                    if (!response.IsSuccessStatusCode)
                    {
                        statusText.Text = "Synenor could not send the contact request.";
                        // Returning inside try still runs finally, so busy is cleared. The send
                        // button stays enabled for a retry.
                        return;
                    }

                    statusText.Text = "Contact request sent.";
                    // Marks the person as a contact only in the local result object.
                    selected.IsContact = true;
                    sendRequestButton.IsEnabled = false;
                    // Clearing the selection raises SelectionChanged while busy is still true.
                    // That handler then only disables the button and fetches nothing.
                    resultsList.SelectedIndex = -1;
                }
                catch (Exception ex)
                {
                    statusText.Text = ex.Message;
                }
                finally
                {
                    busy = false;
                }
            };

            // Enter in the name box starts a new search from page 1. The other filter boxes have
            // no key handler.
            nameBox.KeyDown += async (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter)
                {
                    await loadPage(1);
                }
            };

            // Completes when the user closes the dialog. Requests that are still running may then
            // finish and update controls that are no longer shown.
            await dialog.ShowAsync();
        }
    }
}
