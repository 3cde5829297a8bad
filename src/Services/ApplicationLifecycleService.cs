namespace Synenor.Desktop.Services;

public sealed class ApplicationLifecycleService
{
    private MainWindow? _mainWindow;
    private bool _isExiting;

    public bool IsExiting => _isExiting;

    public void SetMainWindow(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
    }

    public void HideMainWindow()
    {
        _mainWindow?.AppWindow.Hide();
    }

    public void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.AppWindow.Show();
        _mainWindow.Activate();
    }

    /// <summary>
    /// The _isExiting guard makes repeated calls return at once.
    /// </summary>
    public async Task ExitAsync()
    {
        if (_isExiting)
        {
            return;
        }

        _isExiting = true;

        // A failure while stopping presence is swallowed so the window still closes.
        try { await App.PresenceService.StopAsync(); } catch { }

        _mainWindow?.Close();
    }
}
