using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives LicenseAccount's licence check, stored state and session polling against the stand-in
/// licence server from stubs/. Each test gets its own LocalApplicationData (XDG_DATA_HOME under Mono).
/// </summary>
public sealed class LicenseAccountTests : IDisposable
{
    /// <summary>
    /// Static, so every test in the class shares one stub listener that lives until the process
    /// ends.
    /// </summary>
    static readonly string StubUrl = StartStub();
    const string SignIn = "Sign in and activate a subscription.";
    const string Expired = "Your session expired. Sign in again with your email and password.";
    readonly string data = Path.Combine(Path.GetTempPath(), "settings-tests-" + Guid.NewGuid().ToString("N"));
    // Stands for a session watcher that already runs, so TryAccess starts no watcher process.
    readonly Mutex watcher;

    public LicenseAccountTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("ZENBETRA_LICENSE_URL", StubUrl);
        // The name comes from LicenseAccount's own MutexName, so this mutex matches the one the
        // watcher uses.
        watcher = new Mutex(false, (string)Private("MutexName", "SessionWatch"));
    }

    public void Dispose()
    {
        watcher.Dispose();
        Directory.Delete(data, true);
    }

    static string StartStub()
    {
        int port = FreePort();
        LicenseServer.Start(port);
        return "http://127.0.0.1:" + port;
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Binding port 0 lets the system pick a free port. Stopping the listener releases it, so
        // the port can be handed to the stub, or left empty to act as an unreachable server.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static object Private(string name, params object[] args)
    {
        return typeof(LicenseAccount).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    static Dictionary<string, object> State()
    {
        return (Dictionary<string, object>)Private("ReadState");
    }

    /// <summary>Stores a signed-in session through LicenseAccount's own state code.</summary>
    static void SignedIn(string endpoint)
    {
        Private("SaveState", new Dictionary<string, object>
        {
            {"email", "user@example.com"}, {"token", "token-1"}, {"device", Private("Device")},
            {"endpoint", endpoint}, {"language", "en"}
        });
    }

    static string Access(bool english)
    {
        string message;
        // The stub never grants a licence, so every call through here must be refused; only the
        // message differs.
        Assert.False(LicenseAccount.TryAccess(english, out message));
        return message;
    }

    [Fact]
    public void SaveWithoutSessionAsksToSignInAndContactsNoServer()
    {
        // A bare TCP listener stands in as the configured server. Pending() staying false proves
        // that, with no stored session, TryAccess opened no connection.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        Environment.SetEnvironmentVariable("ZENBETRA_LICENSE_URL", "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port);
        Assert.Equal(SignIn, Access(true));
        Assert.Equal("Войдите в аккаунт и активируйте подписку.", Access(false));
        Assert.False(server.Pending());
        server.Stop();
    }

    [Fact]
    public void ExpiredSessionIsClearedAndKeepsItsNotice()
    {
        SignedIn(StubUrl);
        Assert.Equal(Expired, Access(true));
        var state = State();
        Assert.False(state.ContainsKey("token"));
        Assert.Equal("user@example.com", state["email"]);
        Assert.Equal(StubUrl, state["endpoint"]);
        Assert.Equal("session_expired", state["signout_notice"]);
        Assert.Equal("Срок входа истёк. Войдите снова по почте и паролю.", Access(false));
    }

    [Fact]
    public void SessionOfAnotherServerIsNeverSent()
    {
        // The stored endpoint differs from ZENBETRA_LICENSE_URL, so the token must not be sent.
        // The poll reports "none" and the token stays stored.
        SignedIn("http://127.0.0.1:" + FreePort());
        Assert.Equal(SignIn, Access(true));
        Assert.Equal("none", Private("PollSession"));
        Assert.Equal("token-1", State()["token"]);
    }

    [Fact]
    public void UnreachableServerRefusesButKeepsSession()
    {
        // Nothing listens on the freed port, so the poll yields "unavailable" and the stored token
        // is kept.
        string url = "http://127.0.0.1:" + FreePort();
        Environment.SetEnvironmentVariable("ZENBETRA_LICENSE_URL", url);
        SignedIn(url);
        Assert.Equal(SignIn, Access(true));
        Assert.Equal("unavailable", Private("PollSession"));
        Assert.Equal("token-1", State()["token"]);
    }

    [Fact]
    public void PlainHttpRemoteAddressIsRefused()
    {
        SignedIn(StubUrl);
        // A plain-HTTP address that is not loopback makes TryAccess throw, with "HTTPS" in the
        // message.
        Environment.SetEnvironmentVariable("ZENBETRA_LICENSE_URL", "http://license.example");
        var error = Assert.Throws<InvalidOperationException>(() => Access(true));
        Assert.Contains("HTTPS", error.Message);
    }

    [Fact]
    public async Task SessionWatchEndsWithoutSessionAndClearsRefusedOne()
    {
        // Disposing the mutex lets RunSessionWatch run in-process. With no stored session it must
        // return 0 within five seconds. A later poll against the stub gets 401, which clears the
        // token, so the next poll finds none.
        watcher.Dispose();
        var run = Task.Run(() => LicenseAccount.RunSessionWatch());
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
        Assert.Equal(0, await run);
        SignedIn(StubUrl);
        Assert.Equal("session_expired", Private("PollSession"));
        Assert.False(State().ContainsKey("token"));
        Assert.Equal("none", Private("PollSession"));
    }

    [Fact]
    public async Task StopSessionWatchEndsRunningWatcher()
    {
        watcher.Dispose();
        string url = "http://127.0.0.1:" + FreePort();
        Environment.SetEnvironmentVariable("ZENBETRA_LICENSE_URL", url);
        SignedIn(url);
        var run = Task.Run(() => LicenseAccount.RunSessionWatch());
        // The server is unreachable, so after a second the watcher is still polling.
        // StopSessionWatch must end it with exit code 0.
        await Task.Delay(1000);
        Assert.False(run.IsCompleted);
        LicenseAccount.StopSessionWatch();
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
        Assert.Equal(0, await run);
    }
}
