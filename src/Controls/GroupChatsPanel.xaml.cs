using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Synenor.Desktop.Controls;

/// <summary>
/// The list of group chats. It only shows what its owner hands it and raises requests; the owner
/// loads, creates and opens the groups.
/// </summary>
public sealed partial class GroupChatsPanel : UserControl
{
    private IReadOnlyList<MainWindow.GroupChat> _groups = [];

    public GroupChatsPanel()
    {
        InitializeComponent();
    }

    public event EventHandler? NewGroupRequested;
    public event EventHandler? RefreshRequested;
    public event EventHandler? SearchRequested;
    internal event EventHandler<MainWindow.GroupChat>? OpenRequested;

    /// <summary>
    /// Shows the groups whose name contains the search text, ignoring case, with their unread
    /// state, and returns how many it shows.
    /// </summary>
    internal int SetGroups(IReadOnlyList<MainWindow.GroupChat> groups)
    {
        _groups = groups;
        var search = SearchTextBox.Text.Trim();
        GroupList.ItemsSource = groups
            .Where(group => group.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .Select(group => new GroupItem(group))
            .ToList();
        if (GroupList.Items.Count == 0)
        {
            SetStatus("No group chats", search.Length == 0 ? "You are not in any group chat yet." : "No group chat matches your search.");
        }

        return GroupList.Items.Count;
    }

    public void FocusGroup(Guid groupId)
    {
        GroupList.SelectedItem = GroupList.Items.OfType<GroupItem>().FirstOrDefault(item => item.Group.Id == groupId);
        GroupList.Focus(FocusState.Programmatic);
    }

    public void SetStatus(string title, string message)
    {
        StatusInfoBar.Title = title;
        StatusInfoBar.Message = message;
        StatusInfoBar.IsOpen = true;
    }

    public void FocusSearch()
    {
        SearchTextBox.Focus(FocusState.Programmatic);
    }

    private void Search_Click(object sender, RoutedEventArgs e) => SearchRequested?.Invoke(this, EventArgs.Empty);

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshRequested?.Invoke(this, EventArgs.Empty);

    private void NewGroup_Click(object sender, RoutedEventArgs e) => NewGroupRequested?.Invoke(this, EventArgs.Empty);

    private void SearchTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        SearchRequested?.Invoke(this, EventArgs.Empty);
    }

    private void GroupList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is GroupItem item) OpenRequested?.Invoke(this, item.Group);
    }

    private void GroupList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter || GroupList.SelectedItem is not GroupItem item) return;
        e.Handled = true;
        OpenRequested?.Invoke(this, item.Group);
    }

    /// <summary>
    /// The list has no item template, so this text is what it shows and reads out.
    /// </summary>
    private sealed record GroupItem(MainWindow.GroupChat Group)
    {
        public override string ToString() =>
            $"{Group.Name}, {Group.MemberCount} members" +
            (Group.UnreadCount == 0 ? "" : $", {Group.UnreadCount} unread") +
            (Group.UnreadMention ? ", you were mentioned" : "");
    }
}
