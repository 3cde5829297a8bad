using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using Synenor.Desktop.Models;
using Synenor.Desktop.Services;

namespace Synenor.Desktop.ViewModels;

/// <summary>
/// The sidebar's contact list. Must be built on the UI thread: presence and contact changes arrive
/// from the hub's callbacks and are applied on that thread's queue.
/// </summary>
public sealed class ContactsViewModel
{
    private readonly ContactService _contactService;
    private readonly PresenceService _presenceService;
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private readonly HashSet<Guid> _online = new();
    private string _filter = string.Empty;

    public ContactsViewModel(ContactService contactService, PresenceService presenceService)
    {
        _contactService = contactService;
        _presenceService = presenceService;
        _presenceService.SnapshotReceived += (_, args) => _dispatcher.TryEnqueue(() =>
        {
            _online.Clear();
            _online.UnionWith(args.OnlineUserProfileIds);
            ApplyPresence();
        });
        _presenceService.PresenceChanged += (_, args) => _dispatcher.TryEnqueue(() =>
        {
            if (args.IsOnline) _online.Add(args.UserProfileId);
            else _online.Remove(args.UserProfileId);
            ApplyPresence();
        });
        // A failed reload keeps the list as it was; the next change or sign-in loads it again.
        _presenceService.ContactsChanged += (_, _) => _dispatcher.TryEnqueue(async () =>
        {
            try { await LoadAsync(); } catch { }
        });
        App.ConversationCoordinator.UnreadChanged += (_, _) => ApplyUnreadCounts();
    }

    public ObservableCollection<Contact> Contacts { get; } = new();

    /// <summary>
    /// The contacts that match the current search text, in the order of Contacts.
    /// </summary>
    public ObservableCollection<Contact> VisibleContacts { get; } = new();

    /// <summary>
    /// Loads the contacts and the unread counts, and hands both to the conversation coordinator.
    /// Presence is asked for again, since new contacts may already be online.
    /// </summary>
    public async Task LoadAsync()
    {
        var contacts = await _contactService.GetContactsAsync();
        var unread = await App.MessagingService.GetUnreadCountsAsync();
        Contacts.Clear();
        foreach (var contact in contacts)
        {
            Contacts.Add(contact);
        }

        App.ConversationCoordinator.RegisterContacts(Contacts);
        ApplyPresence();
        App.ConversationCoordinator.SetUnreadCounts(unread);
        FilterContacts(_filter);
        await _presenceService.RefreshSnapshotAsync();
    }

    /// <summary>
    /// Matches the name or username, ignoring case. Blank text shows every contact.
    /// </summary>
    public void FilterContacts(string? text)
    {
        _filter = text?.Trim() ?? string.Empty;
        VisibleContacts.Clear();
        foreach (var contact in Contacts.Where(contact =>
                     contact.Name.Contains(_filter, StringComparison.CurrentCultureIgnoreCase) ||
                     contact.Username.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)))
        {
            VisibleContacts.Add(contact);
        }
    }

    /// <summary>
    /// Opens the conversation with a person, reloading the list first when they are not in it yet.
    /// </summary>
    public async Task OpenPersonalConversationAsync(Guid userProfileId)
    {
        if (Contacts.All(contact => contact.UserProfileId != userProfileId))
        {
            await LoadAsync();
        }

        if (Contacts.FirstOrDefault(contact => contact.UserProfileId == userProfileId) is { } person)
        {
            App.ConversationCoordinator.Open(person);
        }
    }

    /// <summary>
    /// Forgets the signed-out account's contacts, presence and conversations.
    /// </summary>
    public void Clear()
    {
        _online.Clear();
        _filter = string.Empty;
        Contacts.Clear();
        VisibleContacts.Clear();
        App.ConversationCoordinator.Reset();
    }

    private void ApplyPresence()
    {
        foreach (var contact in Contacts)
        {
            contact.Status = _online.Contains(contact.UserProfileId) ? "Online" : "Offline";
        }
    }

    private void ApplyUnreadCounts()
    {
        foreach (var contact in Contacts)
        {
            contact.UnreadCount = App.ConversationCoordinator.GetUnreadCount(contact.UserProfileId);
        }
    }
}
