using Windows.Media.Core;
using Windows.Media.Playback;

namespace Synenor.Desktop.Services;

/// <summary>
/// Each sound gets its own player, created once, so playing only rewinds.
/// </summary>
public sealed class NotificationSoundService
{
    private readonly MediaPlayer _activePlayer;
    private readonly MediaPlayer _backgroundPlayer;
    private DateTimeOffset _lastPlayed = DateTimeOffset.MinValue;

    public NotificationSoundService()
    {
        _activePlayer = CreatePlayer("Synenor_Active_Message.wav");
        _backgroundPlayer = CreatePlayer("Synenor_Background_Message.wav");
    }

    private static MediaPlayer CreatePlayer(string filename)
    {
        // Disabling CommandManager keeps these players out of the system media controls.
        return new MediaPlayer
        {
            CommandManager = { IsEnabled = false },
            Source = MediaSource.CreateFromUri(new Uri($"ms-appx:///Assets/{filename}")),
        };
    }

    public void PlayIncoming(bool activeConversation)
    {
        var now = DateTimeOffset.UtcNow;
        // Sounds within one second of the last are dropped across both players. Messages at 0.0 s
        // and 0.6 s play once.
        if (now - _lastPlayed < TimeSpan.FromSeconds(1))
        {
            return;
        }

        _lastPlayed = now;
        var player = activeConversation ? _activePlayer : _backgroundPlayer;
        try
        {
            // Pausing and rewinding makes a repeat restart from the beginning even while still
            // playing.
            player.Pause();
            player.PlaybackSession.Position = TimeSpan.Zero;
            player.Play();
        }
        catch
        {
            // A missing or unsupported file must not interrupt message delivery.
        }
    }
}
