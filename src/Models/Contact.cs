/*
 * Holds one contact as a list item whose status and unread count can change while bound. Both
 * setters do nothing when the value is unchanged. Otherwise they notify their own property plus
 * the ones derived from it, so bindings to IsOnline, HasUnreadMessages and AccessibleText refresh
 * too.
 */
using System.ComponentModel;

namespace Synenor.Desktop.Models;

public sealed class Contact : INotifyPropertyChanged
{
    public Guid UserProfileId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    private string _status = "Offline";
    private int _unreadCount;

    public string Status
    {
        get => _status;
        set
        {
            if (_status == value)
            {
                return;
            }

            _status = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOnline)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessibleText)));
        }
    }

    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            if (_unreadCount == value)
            {
                return;
            }

            _unreadCount = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadCount)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasUnreadMessages)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AccessibleText)));
        }
    }

    /// <summary>
    /// This is an exact, case-sensitive match, so any other status text, such as "online", counts
    /// as offline.
    /// </summary>
    public bool IsOnline => Status == "Online";
    public bool HasUnreadMessages => UnreadCount > 0;

    /// <summary>
    /// A negative count falls to the last arm and reads as "-1 unread messages".
    /// </summary>
    public string AccessibleText => UnreadCount switch
    {
        0 => $"{Name}, {Status}",
        1 => $"{Name}, {Status}, 1 unread message",
        _ => $"{Name}, {Status}, {UnreadCount} unread messages"
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Unlike AccessibleText, this always includes the count: with UnreadCount 0 and status Offline
    /// it gives "{Name}, Offline, 0 unread messages".
    /// </summary>
    public override string ToString()
    {
        var plural = UnreadCount == 1 ? "message" : "messages";
        return $"{Name}, {Status}, {UnreadCount} unread {plural}";
    }
}
