/*
 * Hosts the call's WebRTC page in a WebView2 loaded from a local asset folder, and grants it media
 * permissions only while a call is connected. Also installs app updates through the Windows
 * package manager and opens the received-files folder in the shell. Each method catches its own
 * exceptions and shows them to the user, since two are async void and would otherwise crash the
 * app.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Services;
using Windows.Management.Deployment;
using Windows.Storage;

namespace Synenor.Desktop;

public sealed partial class MainWindow : Window
{
    private async void InitializeCallMedia()
    {
        try
        {
            await CallMediaWebView.EnsureCoreWebView2Async();
            CoreWebView2 core = CallMediaWebView.CoreWebView2;
            // Serves Assets/CallWebRtc under an https virtual host so the page loads from disk,
            // while DenyCors keeps other origins from fetching these files.
            core.SetVirtualHostNameToFolderMapping("synenor-audio.example", Path.Combine(AppContext.BaseDirectory, "Assets", "CallWebRtc"), CoreWebView2HostResourceAccessKind.DenyCors);
            core.PermissionRequested += (_, e) =>
            {
                CallSnapshot? call = App.CallCoordinator.Current;
                // && binds tighter than ||, so the camera needs a video call. Example: a connected
                // audio call gets microphone allowed, camera denied. A request from any other
                // origin, or with no connected call, is denied.
                e.State = e.Uri.StartsWith(CallMediaOrigin, StringComparison.OrdinalIgnoreCase) && call?.State == CallState.Connected &&
                          (e.PermissionKind == CoreWebView2PermissionKind.Microphone || e.PermissionKind == CoreWebView2PermissionKind.Camera && call.Type == CallType.Video)
                    ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            };
            core.WebMessageReceived += HandleCallMediaMessage;
            // Navigation comes after both handlers are attached, so the page's first requests and
            // messages are not missed.
            core.Navigate("https://synenor-audio.example/index.html");
        }
        catch (Exception exception)
        {
            ShowCallError($"Could not initialize call media: {exception.Message}");
        }
    }

    private async Task InstallUpdateAsync(UpdateInfo update)
    {
        try
        {
            var packageManager = new PackageManager();
            var package = new Uri(update.InstallerUrl);
            // Runs before the install, since ForceTargetAppShutdown lets Windows close this
            // running app.
            SynenorRestartHelper.RegisterApplicationRestart(null, 0);
            await packageManager.AddPackageByAppInstallerFileAsync(package, AddPackageByAppInstallerOptions.ForceTargetAppShutdown, null);
        }
        catch (Exception exception) { await ShowMessageAsync("Update failed", $"Windows could not install the Synenor update.\n\n{exception.Message}"); }
    }

    private async void OpenReceivedFilesFolderAsync(object? sender, RoutedEventArgs? eventArgs)
    {
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(GetReceivedFilesDirectory().FullName);
            // LaunchFolderAsync reports failure as false rather than throwing, so the exception
            // routes it to the same message as other errors.
            if (!await Windows.System.Launcher.LaunchFolderAsync(folder)) throw new InvalidOperationException("Windows could not open the received files folder.");
        }
        catch (Exception exception) { await ShowMessageAsync("Received files folder", exception.Message); }
    }
}
