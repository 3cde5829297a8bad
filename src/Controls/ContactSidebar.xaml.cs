/*
 * A contact list with a search box, a context menu for each contact, and keyboard focus helpers.
 * It reports user actions to the hosting page through events and carries out none of them itself.
 * It builds its own ContactsViewModel from App services and uses it as the DataContext. The list's
 * selection follows App.ConversationCoordinator's selected contact id, and is re-applied whenever
 * a conversation is selected or the visible contacts change.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Synenor.Desktop.Models;
using Synenor.Desktop.ViewModels;
using Windows.System;

namespace Synenor.Desktop.Controls;

public sealed partial class ContactSidebar : UserControl
{
    public ContactsViewModel ViewModel { get; }

    public event EventHandler<Contact>? ContactSelected;

    public event EventHandler? FindPeopleRequested;

    public event EventHandler<Contact>? RemoveContactRequested;

    public event EventHandler<Contact>? BlockContactRequested;

    public event EventHandler<Contact>? VoiceCallRequested;

    public event EventHandler<Contact>? VideoCallRequested;

    public event EventHandler<Guid>? SendFileRequested;

    public ContactSidebar()
    {
        InitializeComponent();

        // This runs after InitializeComponent, so XAML bindings see the DataContext only once the
        // next line sets it.
        ViewModel = new ContactsViewModel(App.ContactService, App.PresenceService);

        DataContext = ViewModel;

        App.ConversationCoordinator.ConversationSelected += (_, _) => UpdateSelectedContact();

        // Filtering changes VisibleContacts, so the selection is re-applied and the open contact
        // is highlighted again when it reappears.
        ViewModel.VisibleContacts.CollectionChanged += (_, _) => UpdateSelectedContact();
    }

    private void FindPeople_Click(object sender, RoutedEventArgs e)
    {
        FindPeopleRequested?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateSelectedContact()
    {
        var selectedId = App.ConversationCoordinator.SelectedContactId;

        // FirstOrDefault returns null when no visible contact has the selected id, for example
        // when a search hides it, and that clears the list selection.
        ContactList.SelectedItem = ViewModel.VisibleContacts.FirstOrDefault(contact => contact.UserProfileId == selectedId);
    }

    public void FocusContactList()
    {
        ContactList.Focus(FocusState.Programmatic);
    }

    private void SearchContacts_TextChanged(object sender, TextChangedEventArgs e)
    {
        // ViewModel is assigned only after InitializeComponent, so the null-conditional covers a
        // TextChanged raised before that point.
        ViewModel?.FilterContacts(SearchContactsTextBox.Text);
    }

    public void ClearSearch()
    {
        // Setting Text raises TextChanged, so this also runs FilterContacts with an empty string.
        SearchContactsTextBox.Text = string.Empty;
    }

    public void FocusSearch()
    {
        SearchContactsTextBox.Focus(FocusState.Programmatic);
    }

    private void ContactList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is Contact c)
        {
            OpenContact(c);
        }
    }

    /// <summary>
    /// Containers are recycled, so each time one is bound to a contact it gets a new menu and
    /// automation name; containers waiting in the recycle queue are skipped.
    /// </summary>
    private void ContactList_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue ||
            args.ItemContainer is not ListViewItem container ||
            args.Item is not Contact contact)
        {
            return;
        }

        container.ContextFlyout = CreateContactMenu(contact);

        // A binding, rather than a one-time value, ties the screen-reader name to this contact's
        // AccessibleText.
        container.SetBinding(
            AutomationProperties.NameProperty,
            new Binding
            {
                Source = contact,
                Path = new PropertyPath(nameof(contact.AccessibleText))
            });
    }

    /// <summary>
    /// Every handler captures the contact the menu was built for.
    /// </summary>
    private MenuFlyout CreateContactMenu(Contact contact)
    {
        var menu = new MenuFlyout();

        // ---- Message ----
        var openConversation = new MenuFlyoutItem { Text = "Message" };
        openConversation.Click += (_, _) => OpenContact(contact);
        menu.Items.Add(openConversation);

        // ---- Call ----
        var voiceItem = new MenuFlyoutItem { Text = "Voice Call" };
        voiceItem.Click += (_, _) => VoiceCallRequested?.Invoke(this, contact);
        menu.Items.Add(voiceItem);

        var videoItem = new MenuFlyoutItem { Text = "Video Call" };
        videoItem.Click += (_, _) => VideoCallRequested?.Invoke(this, contact);
        menu.Items.Add(videoItem);

        // Call availability is read each time the menu opens, so it reflects the current
        // CanStartCall.
        menu.Opening += (_, _) =>
            voiceItem.IsEnabled = videoItem.IsEnabled = App.CallCoordinator.CanStartCall;

        // ---- Send file ----
        var sendFile = new MenuFlyoutItem { Text = "Send file" };
        // Only the contact's profile id is passed on, not the Contact itself.
        sendFile.Click += (_, _) => SendFileRequested?.Invoke(this, contact.UserProfileId);
        menu.Items.Add(sendFile);

        // ---- Destructive options ----
        menu.Items.Add(new MenuFlyoutSeparator());

        // Remove and Block sit in a submenu after the separator, one step away from the common
        // actions.
        var moreOptions = new MenuFlyoutSubItem { Text = "Actions" };

        var removeContact = new MenuFlyoutItem { Text = "Remove Contact" };
        removeContact.Click += (_, _) => RemoveContactRequested?.Invoke(this, contact);

        var blockContact = new MenuFlyoutItem { Text = "Block Contact" };
        blockContact.Click += (_, _) => BlockContactRequested?.Invoke(this, contact);

        moreOptions.Items.Add(removeContact);
        moreOptions.Items.Add(blockContact);

        menu.Items.Add(moreOptions);

        return menu;
    }

    /// <summary>
    /// Item clicks and the menu's Message entry both raise ContactSelected through this method.
    /// </summary>
    private void OpenContact(Contact contact)
    {
        ContactSelected?.Invoke(this, contact);
    }
}
