/*
 * Checks the contact row's spoken text, online flag and change notifications.
 */
using Synenor.Desktop.Models;

namespace Synenor.Desktop.Tests;

public sealed class ModelTests
{
    [Fact]
    public void AContactRowSpeaksItsStatusAndUnreadCountAndTellsTheBadge()
    {
        var contact = new Contact { Name = "Ben" };
        var changed = new List<string?>();
        contact.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        Assert.Equal(("Ben, Offline", false), (contact.AccessibleText, contact.IsOnline));
        contact.Status = "Online";
        contact.UnreadCount = 1;
        Assert.Equal("Ben, Online, 1 unread message", contact.AccessibleText);
        // The repeated assignment raises nothing, so AccessibleText is announced three times: for
        // the status change, the count of 1 and the count of 3.
        contact.UnreadCount = 3;
        contact.UnreadCount = 3;

        Assert.Equal("Ben, Online, 3 unread messages", contact.AccessibleText);
        Assert.Equal(3, changed.Count(name => name == nameof(Contact.AccessibleText)));
        Assert.Contains(nameof(Contact.HasUnreadMessages), changed);
        // ToString includes the count even at zero, while AccessibleText at zero left it out.
        Assert.Equal("Ben, Online, 0 unread messages", new Contact { Name = "Ben", Status = "Online" }.ToString());
    }
}
