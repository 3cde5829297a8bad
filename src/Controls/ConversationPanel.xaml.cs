/*
 * Shows one conversation at a time, sends messages from it, and voices events to screen readers.
 * The shared coordinator decides which contact is selected. Its ConversationSelected event loads
 * that contact into the view model, scrolls to the newest message and, when allowed, acknowledges
 * the visible conversation. Sends start from the Send button or the Enter key, and the view model
 * reports incoming messages and errors back through events. Each of these outcomes is spoken
 * through Announce, and the call, file and keyboard-shortcut actions all work on the coordinator's
 * selected contact id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Synenor.Desktop.Models;
using Synenor.Desktop.Services;
using Synenor.Desktop.ViewModels;
using Windows.System;

namespace Synenor.Desktop.Controls;

public sealed partial class ConversationPanel : UserControl
{
    /// <summary>
    /// Comes from the app-wide coordinator, so a selection made anywhere else also reaches this
    /// panel through ConversationSelected.
    /// </summary>
    private readonly ConversationCoordinator _coordinator;
    /// <summary>
    /// Set only by SetWindowViewingConversation. Acknowledgement goes ahead only while this is true
    /// and the active conversation panel is visible.
    /// </summary>
    private bool _windowViewingConversation;

    public ConversationViewModel ViewModel { get; }

    public ConversationPanel()
    {
        InitializeComponent();
        ViewModel = new();
        DataContext = ViewModel;
        _coordinator = App.ConversationCoordinator;
        // Switches between the empty-state panel and the active panel. Property changes other than
        // HasSelectedConversation are ignored.
        ViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ConversationViewModel.HasSelectedConversation))
                return;
            var visible = ViewModel.HasSelectedConversation;
            NoConversationPanel.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            ActiveConversationPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        };
        ViewModel.IncomingMessageReceived += ViewModel_IncomingMessageReceived;
        ViewModel.MessagingError += ViewModel_MessagingError;
        _coordinator.ConversationSelected += Coordinator_ConversationSelected;
        RegisterConversationShortcuts();
    }

    public event EventHandler<Contact>? VoiceCallRequested;
    public event EventHandler<Contact>? VideoCallRequested;
    public event EventHandler<Guid>? SendFileRequested;

    private void SendFileButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no contact is selected.
        if (_coordinator.SelectedContactId is { } contactId)
            SendFileRequested?.Invoke(this, contactId);
    }

    private void VoiceCallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_coordinator.SelectedContactId is { } contactId)
            VoiceCallRequested?.Invoke(this, new Contact { UserProfileId = contactId });
    }

    private void VideoCallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_coordinator.SelectedContactId is { } contactId)
            VideoCallRequested?.Invoke(this, new Contact { UserProfileId = contactId });
    }

    public void SetWindowViewingConversation(bool viewing)
    {
        _windowViewingConversation = viewing;
        // Acknowledges only when viewing starts, and the task is not awaited. Passing false just
        // blocks later acknowledgements.
        if (viewing)
            _ = AcknowledgeVisibleConversationAsync();
    }

    private async Task AcknowledgeVisibleConversationAsync()
    {
        // Both checks are needed: the window must be viewing and a conversation must actually be
        // shown.
        if (!_windowViewingConversation || ActiveConversationPanel.Visibility != Visibility.Visible)
            return;
        await ViewModel.AcknowledgeVisibleConversationAsync();
    }

    public void SetCallStartAvailable(bool available)
    {
        var visibility = available ? Visibility.Visible : Visibility.Collapsed;
        VoiceCallButton.Visibility = visibility;
        VideoCallButton.Visibility = visibility;
    }

    public void FocusHistory()
    {
        ConversationHistory.Focus(FocusState.Programmatic);
    }

    public void FocusMessageInput()
    {
        if (ViewModel.HasSelectedConversation)
            MessageTextBox.Focus(FocusState.Programmatic);
    }

    private void RegisterConversationShortcuts()
    {
        // Ctrl+Tab moves to the next conversation and Ctrl+Shift+Tab to the previous one. Marking
        // them handled stops Tab from also moving focus.
        var next = new KeyboardAccelerator { Key = VirtualKey.Tab, Modifiers = VirtualKeyModifiers.Control };
        next.Invoked += (_, args) =>
        {
            args.Handled = true;
            _coordinator.NextConversation();
        };
        var previous = new KeyboardAccelerator { Key = VirtualKey.Tab, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift };
        previous.Invoked += (_, args) =>
        {
            args.Handled = true;
            _coordinator.PreviousConversation();
        };
        KeyboardAccelerators.Add(next);
        KeyboardAccelerators.Add(previous);
    }

    public void SelectContact(Contact contact)
    {
        _coordinator.Open(contact);
        MessageTextBox.Focus(FocusState.Programmatic);
    }

    private async void Coordinator_ConversationSelected(object? sender, Contact contact)
    {
        Announce($"Conversation with {contact.Name}");
        await ViewModel.SelectContactAsync(contact, false);
        // The user may have switched conversations during the load. If the selection no longer
        // matches, scrolling and acknowledgement are skipped. For example, select A, then B before
        // A finishes loading: A's continuation sees B selected and returns.
        if (_coordinator.SelectedContactId != contact.UserProfileId)
            return;
        ScrollToLatest();
        await AcknowledgeVisibleConversationAsync();
    }

    private void ConversationHistory_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Recycled containers and unexpected items are skipped. Each container that gets a message
        // is named with that message's HistoryAccessibleText, so screen readers hear the full
        // text.
        if (args.InRecycleQueue || args.ItemContainer is not ListViewItem container || args.Item is not Message message)
            return;

        AutomationProperties.SetName(container, message.HistoryAccessibleText);
    }

    private void ScrollToLatest()
    {
        var messages = ViewModel.Messages;
        // An empty or null list is skipped. ^1 is the newest, last message.
        if (messages is { Count: > 0 })
            ConversationHistory.ScrollIntoView(messages[^1]);
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        await SendCurrentMessageAsync();
    }

    private async void MessageTextBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter)
            return;

        // Shift+Enter is left unhandled and reaches the text box. Plain Enter is handled and
        // sends.
        var shiftState = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
        if (shiftState.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
            return;

        e.Handled = true;
        await SendCurrentMessageAsync();
    }

    private async Task SendCurrentMessageAsync()
    {
        var sent = await ViewModel.SendMessageAsync();
        // A null result means nothing was sent, so there is no scroll and no announcement.
        if (sent is null)
            return;
        // Scrolls only if the message's conversation is still the selected one, since the
        // selection may have changed while awaiting. The announcement happens either way.
        if (ViewModel.SelectedConversation?.Id == sent.ConversationId)
            ConversationHistory.ScrollIntoView(sent);
        Announce(sent.AccessibleText);
    }

    private async void ViewModel_IncomingMessageReceived(object? sender, Message message)
    {
        // Each incoming message the view model raises is scrolled to and announced before the
        // gated acknowledgement.
        ConversationHistory.ScrollIntoView(message);
        Announce($"New message from {message.SenderName}: {message.Text}");
        await AcknowledgeVisibleConversationAsync();
    }

    private void ViewModel_MessagingError(object? sender, string error)
    {
        Announce(error);
    }

    /// <summary>
    /// Each handler passes its fixed position, 1 to 10, to ReadRecentMessage.
    /// </summary>
    private void RecentMessage1_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(1, args);
    private void RecentMessage2_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(2, args);
    private void RecentMessage3_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(3, args);
    private void RecentMessage4_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(4, args);
    private void RecentMessage5_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(5, args);
    private void RecentMessage6_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(6, args);
    private void RecentMessage7_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(7, args);
    private void RecentMessage8_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(8, args);
    private void RecentMessage9_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(9, args);
    private void RecentMessage10_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) => ReadRecentMessage(10, args);

    private void ReadRecentMessage(int position, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Acts only when focus is inside ConversationRoot. Otherwise Handled stays false and the
        // key goes on to other handlers.
        if (FocusManager.GetFocusedElement(XamlRoot) is not DependencyObject focused || !IsInsideConversationPanel(focused))
            return;

        args.Handled = true;
        var message = ViewModel.GetRecentMessage(position);
        // Positions with no message are still announced. For example, position 3 when there is no
        // third message says "There is no message 3."
        Announce(message is null ? $"There is no message {position}." : message.AccessibleText);
    }

    private bool IsInsideConversationPanel(DependencyObject element)
    {
        DependencyObject? current = element;
        // Walks up the visual tree from the focused element. It returns false once it passes the
        // root without finding ConversationRoot.
        while (current is not null)
        {
            if (current == ConversationRoot)
                return true;
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    private void Announce(string text)
    {
        // Clearing the text first makes sure the same text announced twice still counts as a
        // change.
        AccessibilityAnnouncer.Text = string.Empty;
        AccessibilityAnnouncer.Text = text;
        // Reuses the existing automation peer or creates one, then raises LiveRegionChanged so
        // screen readers read the new text.
        var automationPeer = FrameworkElementAutomationPeer.FromElement(AccessibilityAnnouncer) ??
            FrameworkElementAutomationPeer.CreatePeerForElement(AccessibilityAnnouncer);
        automationPeer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
