/*
 * Code-behind for the menu bar, where each menu item's click raises one matching public event and
 * the host decides what the item does. The control keeps no state and passes no data: every event
 * has this control as sender and empty arguments, so a handler that needs a selected contact must
 * look it up itself. The click handlers are private and not referenced from this code, so the
 * markup is what connects them to items. The host enables or disables the call menu through
 * SetCallStartAvailable.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Synenor.Desktop.Controls;

public sealed partial class SynenorMenuBar : UserControl
{
    public event EventHandler? EditProfileRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? AddContactRequested;
    public event EventHandler? FindPeopleRequested;
    public event EventHandler? ContactRequestsRequested;
    public event EventHandler? BlockedContactsRequested;
    public event EventHandler? ExitRequested;
    public event EventHandler? SignOutRequested;

    /// <summary>
    /// Only raises the event; signing out is left to subscribers.
    /// </summary>
    private void SignOut_Click(object sender, RoutedEventArgs e) 
        => SignOutRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? SendMessageRequested;

    private void SendMessage_Click(object sender, RoutedEventArgs e) 
        => SendMessageRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? ViewHistoryRequested;

    private void ViewHistory_Click(object sender, RoutedEventArgs e) 
        => ViewHistoryRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? VoiceCallRequested;

    private void VoiceCall_Click(object sender, RoutedEventArgs e) 
        => VoiceCallRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? VideoCallRequested;

    private void VideoCall_Click(object sender, RoutedEventArgs e) 
        => VideoCallRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? ShowContactsRequested;

    private void ShowContacts_Click(object sender, RoutedEventArgs e) 
        => ShowContactsRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? SearchContactsRequested;

    private void SearchContacts_Click(object sender, RoutedEventArgs e) 
        => SearchContactsRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? AboutRequested;

    private void About_Click(object sender, RoutedEventArgs e) 
        => AboutRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? GroupChatsRequested;
    public event EventHandler? OpenReceivedFilesRequested;

    private void OpenReceivedFiles_Click(object sender, RoutedEventArgs e)
        => OpenReceivedFilesRequested?.Invoke(this, EventArgs.Empty);

    private void GroupChats_Click(object sender, RoutedEventArgs e) 
        => GroupChatsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// IsEnabled on CallMenu also applies to the items inside it, so one call turns the whole call
    /// menu on or off.
    /// </summary>
    public void SetCallStartAvailable(bool available) => CallMenu.IsEnabled = available;
    public SynenorMenuBar()
    {
        // Builds the elements from markup, including CallMenu used by SetCallStartAvailable.
        InitializeComponent();
    }

    private void EditProfile_Click(object sender, RoutedEventArgs e) 
        => EditProfileRequested?.Invoke(this, EventArgs.Empty);

    private void Settings_Click(object sender, RoutedEventArgs e) 
        => SettingsRequested?.Invoke(this, EventArgs.Empty);

    private void AddContact_Click(object sender, RoutedEventArgs e) 
        => AddContactRequested?.Invoke(this, EventArgs.Empty);

    private void FindPeople_Click(object sender, RoutedEventArgs e) 
        => FindPeopleRequested?.Invoke(this, EventArgs.Empty);

    private void ContactRequests_Click(object sender, RoutedEventArgs e) 
        => ContactRequestsRequested?.Invoke(this, EventArgs.Empty);

    private void BlockedContacts_Click(object sender, RoutedEventArgs e) 
        => BlockedContactsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// The control does not close anything itself; exiting depends on a subscriber.
    /// </summary>
    private void ExitSynenor_Click(object sender, RoutedEventArgs e) 
        => ExitRequested?.Invoke(this, EventArgs.Empty);
}
