using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using OpenTrack.Store;
using OpenTrack.Stubs;

namespace OpenTrack.Tests;

/// <summary>The stand-in server started in-process on a free port, its clock held at noon in the member's zone.</summary>
sealed class StubHost : IAsyncDisposable
{
    readonly WebApplication _app;

    StubHost(WebApplication app)
    {
        _app = app;
        Data = app.Services.GetRequiredService<StubData>();
        // This is read after StartAsync, when the address list holds the port actually bound in
        // place of the requested 0.
        Url = app.Urls.First();
        // 15:00 UTC on today's UTC date is 12:00 at an offset of −3 h.
        var noon = new DateTimeOffset(DateTime.UtcNow.Date.AddHours(15), TimeSpan.Zero);
        // The clock returns a fixed instant, so time moves only through Advance.
        Data.Clock = () => noon;
    }

    public StubData Data { get; }
    public string Url { get; }
    public HttpClient Http { get; } = new();

    public static async Task<StubHost> StartAsync(string? downloads = null)
    {
        // Port 0 lets the operating system choose a free port. A null downloads argument passes an
        // empty Downloads setting.
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", $"--Downloads={downloads}"]);
        await app.StartAsync();
        return new StubHost(app);
    }

    public void Advance(TimeSpan by)
    {
        // The new instant is computed once and captured, so every later call returns that same
        // value.
        var now = Data.Clock() + by;
        Data.Clock = () => now;
    }

    public TrackerStore Store(ICredentialStore? credentials = null, HttpClient? http = null) =>
        new(Settings.InMemory(), credentials ?? new MemoryCredentialStore(), http: http ?? Http, clock: () => Data.Clock());

    public async Task<TrackerStore> SignedInAsync(HttpClient? http = null)
    {
        var store = Store(http: http);
        await store.SignInAsync(Url, Data.PersonalKey);
        return store;
    }

    /// <summary>Plays the browser: opens the connect page <paramref name="store"/> hands out and returns its redirect to the app.</summary>
    public async Task<Uri> SignInThroughBrowserAsync(TrackerStore store)
    {
        // The store hands its connect URL to opened.SetResult. The browser client does not follow
        // redirects, so the stub's Location header, which is the app callback, can be read.
        var opened = new TaskCompletionSource<Uri>();
        var signIn = store.SignInWithBrowserAsync(Url, opened.SetResult);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var callback = (await browser.GetAsync(await opened.Task)).Headers.Location!;
        // Handing the callback back is what lets the pending sign-in finish, and awaiting it
        // afterwards surfaces any failure.
        Assert.True(store.HandleCallback(callback.OriginalString));
        await signIn;
        return callback;
    }

    /// <summary>Waits for work the view models start without handing back a task.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Checks every 20 ms and fails the test after about 5 s.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 5000, "timed out");
            await Task.Delay(20);
        }
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }
}
