/*
 * Shows the controls for one call and turns button clicks into events for the host to act on. The
 * host calls Display with each new snapshot of the call, and the panel picks which buttons to show
 * from the call state and whether this side placed the call. Mute is toggled inside the panel. The
 * camera label and enabled state come only from the host through UpdateCameraState. AnnounceStatus
 * writes a status line and raises a live-region event, and that line is cleared when the displayed
 * call changes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Synenor.Desktop.Calling;

namespace Synenor.Desktop.Controls;

public sealed partial class CallPanel : UserControl
{
    private bool _muted;
    private bool _cameraEnabled;
    /// <summary>
    /// Id of the call the panel last showed, or null. Display compares it to tell a new call from
    /// another snapshot of the same one.
    /// </summary>
    private Guid? _displayedCallId;

    public event EventHandler? AnswerRequested;
    public event EventHandler? DeclineRequested;
    public event EventHandler? CancelRequested;
    public event EventHandler? HangUpRequested;
    public event EventHandler<bool>? MuteChanged;
    public event EventHandler<bool>? CameraChanged;

    public CallPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A null call hides the panel. A change of call id, or a null call, resets mute to off,
    /// disables the camera button and clears the status line, while repeated snapshots of the same
    /// call keep those settings. For example, the callee of a ringing video call sees Answer and
    /// Decline with "Incoming video call". Once the call is Connected, both sides see Mute and Hang
    /// up, plus Camera for video.
    /// </summary>
    public void Display(CallSnapshot? call, bool isCaller)
    {
        Visibility = call is null ? Visibility.Collapsed : Visibility.Visible;
        if (call is null || _displayedCallId != call.CallId)
        {
            _displayedCallId = call?.CallId;
            ResetMediaControls();
            ClearMediaStatus();
        }
        if (call is null)
        {
            return;
        }

        var mediaKind = call.Type == CallType.Video ? "Video" : "Voice";
        CallStatusText.Text = call.State == CallState.Connected
            ? $"{mediaKind} call connected"
            : isCaller
                ? $"Outgoing {mediaKind.ToLowerInvariant()} call — ringing"
                : $"Incoming {mediaKind.ToLowerInvariant()} call";
        AnswerButton.Visibility = !isCaller && call.State == CallState.Ringing ? Visibility.Visible : Visibility.Collapsed;
        DeclineButton.Visibility = !isCaller && call.State == CallState.Ringing ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.Visibility = isCaller && call.State == CallState.Ringing ? Visibility.Visible : Visibility.Collapsed;
        MuteButton.Visibility = call.State == CallState.Connected ? Visibility.Visible : Visibility.Collapsed;
        CameraButton.Visibility = call.State == CallState.Connected && call.Type == CallType.Video ? Visibility.Visible : Visibility.Collapsed;
        HangUpButton.Visibility = call.State == CallState.Connected ? Visibility.Visible : Visibility.Collapsed;
    }

    public void AnnounceStatus(string message)
    {
        // A blank message is ignored and leaves any earlier status text in place.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        MediaStatusText.Text = message;
        MediaStatusText.Visibility = Visibility.Visible;
        var peer = FrameworkElementAutomationPeer.FromElement(MediaStatusText)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(MediaStatusText);
        // Raising LiveRegionChanged lets screen readers speak the new text. A peer is created when
        // the element has none yet.
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void ClearMediaStatus()
    {
        MediaStatusText.Text = string.Empty;
        MediaStatusText.Visibility = Visibility.Collapsed;
    }

    private void ResetMediaControls()
    {
        _muted = false;
        MuteButton.Content = "Mute microphone";
        AutomationProperties.SetName(MuteButton, "Mute microphone");
        UpdateCameraState(available: false, enabled: false, busy: false);
    }

    public void UpdateCameraState(bool available, bool enabled, bool busy)
    {
        _cameraEnabled = enabled;
        var label = enabled ? "Turn camera off" : "Turn camera on";
        CameraButton.Content = label;
        AutomationProperties.SetName(CameraButton, label);
        CameraButton.IsEnabled = available && !busy;
    }

    private void MuteButton_Click(object sender, RoutedEventArgs e)
    {
        _muted = !_muted;
        MuteButton.Content = _muted ? "Unmute microphone" : "Mute microphone";
        AutomationProperties.SetName(MuteButton, MuteButton.Content!.ToString());
        MuteChanged?.Invoke(this, _muted);
    }

    private void CameraButton_Click(object sender, RoutedEventArgs e)
    {
        // Asks for the opposite of the last state the host reported. _cameraEnabled is not flipped
        // here, so the label only changes when the host calls UpdateCameraState.
        CameraChanged?.Invoke(this, !_cameraEnabled);
    }

    private void AnswerButton_Click(object sender, RoutedEventArgs e) => AnswerRequested?.Invoke(this, EventArgs.Empty);
    private void DeclineButton_Click(object sender, RoutedEventArgs e) => DeclineRequested?.Invoke(this, EventArgs.Empty);
    private void CancelButton_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, EventArgs.Empty);
    private void HangUpButton_Click(object sender, RoutedEventArgs e) => HangUpRequested?.Invoke(this, EventArgs.Empty);
}
