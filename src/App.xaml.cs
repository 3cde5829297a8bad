/*
 * Builds the app's shared services when the application object is created and publishes them as
 * static properties, so the rest of the program reaches each one through App. The constructor
 * creates the services in dependency order, passing earlier instances into later constructors. At
 * launch, it creates the main window, hands it to the lifecycle service and shows it.
 */
using System.CodeDom.Compiler;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Synenor.Desktop.Services;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Models;

// To learn more about WinUI 3, see https://docs.microsoft.com/windows/apps/winui/winui3/.
namespace Synenor.Desktop;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Keeps the main window referenced by the application object after OnLaunched returns.
    /// </summary>
    private Window _window;

    /// <summary>
    /// Each static property is set only in the constructor. The private setters stop other code
    /// from swapping a service out.
    /// </summary>
    public static SessionService SessionService { get; private set; }
    public static ApiService ApiService { get; private set; }
    public static AuthenticationService AuthenticationService { get; private set; }
    public static ContactService ContactService { get; private set; }
    public static PresenceService PresenceService { get; private set; }
    public static MessagingService MessagingService { get; private set; }
    public static NotificationSoundService NotificationSounds { get; private set; }
    public static ConversationCoordinator ConversationCoordinator { get; private set; }
    public static ApplicationLifecycleService LifecycleService { get; private set; }
    public static CallSignalingService CallSignalingService { get; private set; }
    public static CallCoordinator CallCoordinator { get; private set; }
    public static CallToneService CallTones { get; private set; }
    internal static GroupChatService<MainWindow.GroupChat> GroupChatService { get; private set; }
    /// <summary>
    /// Returns the same instance as ApiService under a second name.
    /// </summary>
    public static ApiService ApiClient => ApiService;
    /// <summary>
    /// The ! only silences the nullable warning. If SessionService has no current user, callers get
    /// null rather than an exception, so read this only once a user is set.
    /// </summary>
    public static AuthenticatedUser SelectedUser => SessionService.CurrentUser!;

    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        this.InitializeComponent();
        // SessionService must come first, because ApiService, PresenceService and
        // CallSignalingService all take it in their constructors.
        SessionService = new SessionService();
        // ApiService is built next, because the authentication, contact, messaging and group chat
        // services below all receive this single instance.
        ApiService = new ApiService(SessionService);
        AuthenticationService = new AuthenticationService(ApiService, SessionService);
        ContactService = new ContactService(ApiService);
        PresenceService = new PresenceService(SessionService);
        MessagingService = new MessagingService(ApiService);
        NotificationSounds = new NotificationSoundService();
        // Depends on the presence and sound services created just above.
        ConversationCoordinator = new ConversationCoordinator(PresenceService, NotificationSounds);
        LifecycleService = new ApplicationLifecycleService();
        CallSignalingService = new CallSignalingService(SessionService);
        // Receives the signaling instance from the line above, so both share one signaling
        // channel.
        CallCoordinator = new CallCoordinator(CallSignalingService);
        CallTones = new CallToneService();
        GroupChatService = new GroupChatService<MainWindow.GroupChat>(ApiService);
    }

    /// <summary>
    /// Invoked when the application is launched.
    /// </summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        var window = new MainWindow();
        _window = window;
        // The window is registered with the lifecycle service before Activate shows it.
        LifecycleService.SetMainWindow(window);
        window.Activate();
    }
}
