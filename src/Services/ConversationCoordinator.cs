using Microsoft.UI.Dispatching;
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Services;

/// <summary>
/// Must be built on the UI thread. Presence messages are marshalled onto that thread's queue, so
/// its state is only touched there.
/// </summary>
public sealed class ConversationCoordinator
{
    private readonly PresenceService _presenceService;
    private readonly NotificationSoundService _sounds;
    private readonly DispatcherQueue _dispatcher;
    private readonly Dictionary<Guid, Contact> _contacts = new();
    private readonly Dictionary<Guid, int> _unread = new();
    private readonly List<Guid> _opened = new();
    private Guid? _selectedId;
    private bool _selectedByUser;
    public event EventHandler<Contact>? ConversationSelected;
    public event EventHandler? UnreadChanged;
    public event EventHandler<DirectMessageDto>? MessageArrived;

    public ConversationCoordinator(PresenceService presenceService, NotificationSoundService sounds)
    {
        _presenceService = presenceService;
        _sounds = sounds;
        // GetForCurrentThread returns null off a UI thread, and OnMessageReceived would then fail.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        _presenceService.MessageReceived += OnMessageReceived;
    }

    public Guid? SelectedContactId => _selectedId;
    public bool IsSelectedConversationOpenedByUser => _selectedId.HasValue && _selectedByUser;
    public int GetUnreadCount(Guid contactId) =>
        _unread.TryGetValue(contactId, out var count) ? count : 0;

    /// <summary>
    /// Replaces all counts. Zero or negative entries are dropped, so absent keys read as 0.
    /// </summary>
    public void SetUnreadCounts(IReadOnlyDictionary<Guid, int> counts)
    {
        _unread.Clear();
        foreach (var pair in counts)
        {
            if (pair.Value > 0)
            {
                _unread[pair.Key] = pair.Value;
            }
        }

        UnreadChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Replaces only the lookup. Opened ids and the selection stay, and cycling skips ids with no
    /// contact.
    /// </summary>
    public void RegisterContacts(IEnumerable<Contact> contacts)
    {
        _contacts.Clear();
        foreach (var contact in contacts)
        {
            _contacts[contact.UserProfileId] = contact;
        }
    }

    public void Open(Contact contact)
    {
        Select(contact, openedByUser: true);
    }

    public void NextConversation()
    {
        Cycle(1);
    }

    public void PreviousConversation()
    {
        Cycle(-1);
    }

    private void Cycle(int direction)
    {
        // Needs at least two opened conversations and a current selection.
        if (_opened.Count < 2 || _selectedId is null)
        {
            return;
        }

        var index = _opened.IndexOf(_selectedId.Value);
        if (index < 0)
        {
            return;
        }

        // Adding Count before the modulo makes -1 wrap. With index 0 and Count 3, (0 - 1 + 3) % 3
        // = 2.
        var nextIndex = (index + direction + _opened.Count) % _opened.Count;
        var next = _opened[nextIndex];
        if (_contacts.TryGetValue(next, out var contact))
        {
            Select(contact, openedByUser: true);
        }
    }

    private void Select(Contact contact, bool openedByUser)
    {
        var id = contact.UserProfileId;
        _contacts[id] = contact;
        // _opened keeps first-open order with each id once, and cycling follows that order.
        if (!_opened.Contains(id))
        {
            _opened.Add(id);
        }

        _selectedId = id;
        _selectedByUser = openedByUser;
        ConversationSelected?.Invoke(this, contact);
    }

    private void OnMessageReceived(object? sender, DirectMessageReceivedEventArgs args)
    {
        _dispatcher.TryEnqueue(() => Receive(args.Message));
    }

    private void Receive(DirectMessageDto message)
    {
        var sender = message.SenderUserProfileId;
        // The first message from a known contact selects that conversation when none is selected,
        // marked as not opened by the user.
        if (_selectedId is null && _contacts.TryGetValue(sender, out var contact))
        {
            Select(contact, openedByUser: false);
        }

        var activeConversation = _selectedId == sender;
        // The count rises for the selected conversation too. Here only SetUnreadCounts and Reset
        // lower it.
        _unread[sender] = GetUnreadCount(sender) + 1;
        UnreadChanged?.Invoke(this, EventArgs.Empty);
        MessageArrived?.Invoke(this, message);
        _sounds.PlayIncoming(activeConversation);
    }

    /// <summary>
    /// Clears all state and raises UnreadChanged. The presence subscription stays.
    /// </summary>
    public void Reset()
    {
        _contacts.Clear();
        _unread.Clear();
        _opened.Clear();
        _selectedId = null;
        _selectedByUser = false;
        UnreadChanged?.Invoke(this, EventArgs.Empty);
    }
}
