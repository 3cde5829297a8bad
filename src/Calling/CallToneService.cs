/*
 * Plays call sounds on two media players: a looping ring for incoming or outgoing calls and a
 * one-shot player for answered, declined, ended and mute cues. The public Play methods start the
 * async loaders without awaiting them. Each loader opens a file from the Assets folder beside the
 * app and plays it. Generation counters let a load that finishes after a newer request or a Stop
 * discard itself, so a stale sound never starts late.
 */
using Windows.Media.Playback;
using Windows.Storage;

namespace Synenor.Desktop.Calling;

public sealed class CallToneService : IDisposable
{
    private readonly MediaPlayer _ring = new();
    private readonly MediaPlayer _action = new();
    private string? _currentTone;
    /// <summary>
    /// Incremented by Stop; a ring load that captured an older value drops its result.
    /// </summary>
    private int _ringGeneration;
    private int _actionGeneration;

    public CallToneService()
    {
        _ring.CommandManager.IsEnabled = false;
        _ring.IsLoopingEnabled = true;
        _ring.Volume = 0.45;
        _ring.MediaFailed += (_, _) => { };
        _action.CommandManager.IsEnabled = false;
        _action.Volume = 0.5;
    }

    public void PlayOutgoing() => _ = PlayRingAsync("Synenor_Outgoing_Call.wav");

    public void PlayIncoming() => _ = PlayRingAsync("Synenor_Incoming_Call.wav");

    public void PlayAnswered() => _ = PlayActionAsync("Synenor_Call_Answered.wav");

    public void PlayDeclined() => _ = PlayActionAsync("Synenor_Call_Declined.wav");

    public void PlayEnded() => _ = PlayActionAsync("Synenor_Call_Ended.wav");

    public void PlayMuted() => _ = PlayActionAsync("Synenor_Muted.wav");

    public void PlayUnmuted() => _ = PlayActionAsync("Synenor_Unmuted.wav");

    private static async Task<StorageFile> OpenSoundAsync(string file) =>
        await StorageFile.GetFileFromPathAsync(Path.Combine(AppContext.BaseDirectory, "Assets", file));

    private async Task PlayRingAsync(string file)
    {
        // Asking for the tone already ringing leaves it playing instead of restarting the loop.
        if (_currentTone == file)
        {
            return;
        }

        Stop();
        // Captured after Stop's increment, so any Stop or new ring during the file open makes the
        // values differ.
        var generation = _ringGeneration;
        _currentTone = file;
        try
        {
            var sound = await OpenSoundAsync(file);
            if (generation != _ringGeneration)
            {
                return;
            }

            _ring.Source = Windows.Media.Core.MediaSource.CreateFromStorageFile(sound);
            _ring.Play();
        }
        catch (Exception)
        {
            // Clears the tone only when no newer request has replaced it, so the same tone can be
            // retried.
            if (generation == _ringGeneration)
            {
                _currentTone = null;
            }
            // A missing tone must not interrupt the call workflow.
        }
    }

    private async Task PlayActionAsync(string file)
    {
        // Each call claims a new number; if two cues overlap, only the one requested last plays.
        var generation = ++_actionGeneration;
        try
        {
            var sound = await OpenSoundAsync(file);
            if (generation != _actionGeneration)
            {
                return;
            }

            _action.Pause();
            _action.Source = Windows.Media.Core.MediaSource.CreateFromStorageFile(sound);
            _action.Play();
        }
        catch (Exception)
        {
            // Missing files or playback failures must not interrupt call controls.
        }
    }

    public void Stop()
    {
        _ringGeneration++;
        _ring.Pause();
        _ring.Source = null;
        _currentTone = null;
    }

    public void Dispose()
    {
        Stop();
        // Makes any action load still in flight return before touching the disposed player.
        _actionGeneration++;
        _action.Dispose();
        _ring.Dispose();
    }
}
