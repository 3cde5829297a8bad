using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Synenor.Desktop.Calling;
using Synenor.Desktop.Services;
using Synenor.Stubs;

// Each test gets a fresh stand-in server, and the app's environment variable points at it, so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Synenor.Desktop.Tests;

/// <summary>
/// A fresh in-memory stand-in server on a free loopback port, with SYNENOR_API_URL pointing at it.
/// </summary>
public sealed class StubHost : IAsyncDisposable
{
    private readonly WebApplication _server;
    private readonly List<Account> _accounts = new();

    private StubHost(WebApplication server)
    {
        _server = server;
    }

    public static async Task<StubHost> StartAsync()
    {
        var server = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        Environment.SetEnvironmentVariable("SYNENOR_API_URL", server.Urls.First() + "/");
        return new StubHost(server);
    }

    /// <summary>
    /// Builds the services in the order App builds them and signs in.
    /// </summary>
    public async Task<Account> SignInAsync(string name, bool connect = true)
    {
        var account = new Account();
        var result = await account.Authentication.SignInAsync($"{name}@synenor.test", $"{name}-password");
        Assert.True(result.Succeeded, result.ErrorMessage);
        _accounts.Add(account);
        if (connect)
        {
            await account.Presence.StartAsync();
            await account.Signaling.StartAsync();
            // The server takes a connection in only after its handshake; its first reply shows
            // that it has, so a call placed next finds this account available.
            await account.Signaling.GetActiveCallsAsync();
        }

        return account;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var account in _accounts)
        {
            await account.Presence.DisposeAsync();
            await account.Signaling.DisposeAsync();
        }

        await _server.StopAsync();
        await _server.DisposeAsync();
    }
}

/// <summary>
/// One signed-in copy of the app's services.
/// </summary>
public sealed class Account
{
    public Account()
    {
        Session = new SessionService();
        Api = new ApiService(Session);
        Authentication = new AuthenticationService(Api, Session);
        Contacts = new ContactService(Api);
        Presence = new PresenceService(Session);
        Messaging = new MessagingService(Api);
        Signaling = new CallSignalingService(Session);
        Calls = new CallCoordinator(Signaling);
        People = new PeopleSearchService(Api);
        Groups = new GroupChatService<GroupSummary>(Api);
    }

    public SessionService Session { get; }
    public ApiService Api { get; }
    public AuthenticationService Authentication { get; }
    public ContactService Contacts { get; }
    public PresenceService Presence { get; }
    public MessagingService Messaging { get; }
    public CallSignalingService Signaling { get; }
    public CallCoordinator Calls { get; }
    public PeopleSearchService People { get; }
    public GroupChatService<GroupSummary> Groups { get; }
    public Guid Id => Session.CurrentUser!.Id;
}

/// <summary>
/// The fields of a listed group that the tests read.
/// </summary>
public sealed record GroupSummary(Guid Id, string Name, bool CanManage, int MemberCount, int UnreadCount, bool UnreadMention);

public static class Wait
{
    /// <summary>
    /// Hub events arrive on other threads; this polls until the condition holds, for up to ten
    /// seconds.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        for (var tries = 0; tries < 200 && !condition(); tries++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }
}

/// <summary>
/// One thread that runs posted work in order, as the app's UI thread does. A test that awaits
/// Context goes on there, so the services it builds and calls run where App builds and calls them.
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();
    private readonly Thread _thread;

    private UiThread()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (work, state) in _queue.GetConsumingEnumerable()) work(state);
        }) { IsBackground = true };
        _thread.Start();
    }

    public static UiThread Context { get; } = new();

    public int Id => _thread.ManagedThreadId;

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    public Awaiter GetAwaiter() => new(this);

    public readonly struct Awaiter(UiThread ui) : INotifyCompletion
    {
        public bool IsCompleted => Current == ui;

        public void OnCompleted(Action continuation) => ui.Post(_ => continuation(), null);

        public void GetResult() { }
    }
}
