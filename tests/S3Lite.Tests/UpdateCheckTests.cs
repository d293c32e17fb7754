/*
 * Tests update checking against a local HTTP server that answers every request with its current
 * Body and Status and counts the requests. Each test builds UpdateCheckService over a
 * PreferencesUpdateStateStore reset through Store, so state goes through the preferences file the
 * app uses. New service instances built on the same store show what survives a restart. MakeDue
 * backdates LastCheckUtc past CheckInterval so the next CheckAsync contacts the server instead of
 * returning Cooldown. Parallel runs are turned off because every store writes the same preferences
 * file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using S3Lite.Core.Services;
using S3Lite.Core.Update;

namespace S3Lite.Tests;

/// <summary>These tests rewrite preferences.json, so they run alone, after the parallel classes.</summary>
[CollectionDefinition(nameof(UpdateCheckTests), DisableParallelization = true)]
public class UpdateCheckCollection;

/// <summary>
/// Joins the collection defined above, so these tests never run at the same time as other
/// preferences writers.
/// </summary>
[Collection(nameof(UpdateCheckTests))]
public class UpdateCheckTests
{
    /// <summary>A version.json server on 127.0.0.1; Body and Status can change between requests.</summary>
    internal sealed class VersionServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public string Body { get; set; } = "{\"version\": \"1.3.2\"}";
        public int Status { get; set; } = 200;
        /// <summary>
        /// A public field so that Interlocked.Increment can update it from the serving task.
        /// </summary>
        public int Requests;

        public VersionServer()
        {
            // Finds a free loopback port by binding port 0, reading the port it was given, then
            // releasing it for HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in a slash. This one covers every path under the
            // root, including /version.json.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Url = $"http://127.0.0.1:{port}/version.json";
            // The serving loop runs in the background for the server's lifetime.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Dispose closes the listener, and the catch ends
                    // the loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    Interlocked.Increment(ref Requests);
                    // Body and Status are read per request, so a test can change the answer
                    // between checks.
                    var bytes = Encoding.UTF8.GetBytes(Body);
                    ctx.Response.StatusCode = Status;
                    ctx.Response.OutputStream.Write(bytes);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing also serves to make the server unreachable partway through a test.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false });
    private static readonly VersionTriple V131 = VersionTriple.Parse("1.3.1");
    private static readonly VersionTriple V132 = VersionTriple.Parse("1.3.2");
    private static readonly VersionTriple V133 = VersionTriple.Parse("1.3.3");

    /// <summary>The store the app uses, reset to the given state.</summary>
    private static PreferencesUpdateStateStore Store(UpdateCheckState? state = null)
    {
        // Saving the given state, or a default one, resets whatever earlier tests left in the
        // preferences.
        var store = new PreferencesUpdateStateStore(new AccountService());
        store.Save(state ?? new UpdateCheckState());
        return store;
    }

    private static void MakeDue(IUpdateStateStore store)
    {
        var state = store.Load();
        // One minute past the interval, so the check counts as due.
        state.LastCheckUtc = DateTime.UtcNow - UpdateCheckService.CheckInterval - TimeSpan.FromMinutes(1);
        store.Save(state);
    }

    [Fact]
    public async Task CheckFindsTheNewVersionAndWaitsTheIntervalAcrossRestarts()
    {
        using var server = new VersionServer();
        var store = Store();
        var service = new UpdateCheckService(store, Http, server.Url);
        // Before any check there is no known version, so the indicator is Unknown.
        Assert.Equal(UpdateIndicator.Unknown, service.ResolveIndicator(V131));

        var result = await service.CheckAsync(CancellationToken.None);
        Assert.Equal(CheckResultKind.Success, result.Kind);
        Assert.Equal("1.3.2", result.LatestVersion);
        Assert.Equal(UpdateIndicator.UpdateAvailable, service.ResolveIndicator(V131));
        Assert.Equal(UpdateIndicator.UpToDate, service.ResolveIndicator(V132));
        Assert.Equal(V132, service.GetPromptCandidate(V131));

        // A second check within the interval returns Cooldown. So does a new service reading the
        // same preferences, and Requests staying at 1 shows neither reached the server.
        Assert.Equal(CheckResultKind.Cooldown, (await service.CheckAsync(CancellationToken.None)).Kind);
        var restarted = new UpdateCheckService(new PreferencesUpdateStateStore(new AccountService()), Http, server.Url);
        Assert.Equal(CheckResultKind.Cooldown, (await restarted.CheckAsync(CancellationToken.None)).Kind);
        Assert.Equal("1.3.2", restarted.State.LatestKnownVersion);
        Assert.Equal(UpdateIndicator.UpdateAvailable, restarted.ResolveIndicator(V131));
        Assert.Equal(1, server.Requests);

        // Once the check is due and the body changes, a fresh service fetches 1.3.3, which is the
        // second request.
        MakeDue(store);
        server.Body = "{\"version\": \"1.3.3\"}";
        restarted = new UpdateCheckService(store, Http, server.Url);
        Assert.Equal("1.3.3", (await restarted.CheckAsync(CancellationToken.None)).LatestVersion);
        Assert.Equal(2, server.Requests);
    }

    [Fact]
    public void VersionsParseStrictlyAndOrderNumerically()
    {
        // Surrounding spaces are trimmed, and parts compare as numbers, so 1.10.0 is greater than
        // 1.9.9.
        Assert.True(VersionTriple.TryParse(" 1.10.0 ", out var v1100));
        Assert.Equal("1.10.0", v1100.ToDisplay());
        Assert.True(v1100 > VersionTriple.Parse("1.9.9"));
        Assert.True(VersionTriple.Parse("2.0.0").CompareTo(VersionTriple.Parse("1.99.99")) > 0);
        Assert.True(V132.CompareTo(VersionTriple.Parse("1.3.2")) == 0);
        // Rejected inputs: null, empty, too few or too many parts, a prefix, a negative part, a
        // non-digit and an empty part.
        foreach (var bad in new[] { null, "", "1.3", "1.3.2.1", "v1.3.2", "1.-3.2", "1.x.2", "1..2" })
            Assert.False(VersionTriple.TryParse(bad, out _), bad);
        Assert.Throws<FormatException>(() => VersionTriple.Parse("1.3"));
    }

    [Fact]
    public async Task BubbleShowsOncePerVersionAndNotForADismissedOne()
    {
        using var server = new VersionServer();
        // The state looks freshly checked, so the prompt can be decided with no request.
        var store = Store(new UpdateCheckState { LatestKnownVersion = "1.3.2", LastCheckUtc = DateTime.UtcNow });
        var service = new UpdateCheckService(store, Http, server.Url);
        Assert.Equal(V132, service.GetPromptCandidate(V131));
        Assert.Null(service.GetPromptCandidate(V132));

        // Marking 1.3.2 as prompted removes it as a candidate, and a new service on the same store
        // agrees, so the mark is saved.
        service.MarkPrompted(V132);
        Assert.Null(service.GetPromptCandidate(V131));
        Assert.Null(new UpdateCheckService(store, Http, server.Url).GetPromptCandidate(V131));

        // A newer version found later, 1.3.3, becomes a candidate again despite the earlier
        // prompt.
        MakeDue(store);
        server.Body = "{\"version\": \"1.3.3\"}";
        service = new UpdateCheckService(store, Http, server.Url);
        await service.CheckAsync(CancellationToken.None);
        Assert.Equal(V133, service.GetPromptCandidate(V131));

        service.Dismiss(V133);
        Assert.Null(service.GetPromptCandidate(V131));
        Assert.Null(new UpdateCheckService(store, Http, server.Url).GetPromptCandidate(V131));
        // Dismissing hides the bubble only; the indicator still shows the newer version.
        Assert.Equal(UpdateIndicator.UpdateAvailable, service.ResolveIndicator(V131));
    }

    [Fact]
    public void LocalUpgradeClearsPromptedAndDismissedVersionsItReached()
    {
        // Starting state: 1.3.3 already prompted and 1.3.2 dismissed.
        var store = Store(new UpdateCheckState { LatestKnownVersion = "1.3.3", PromptedVersion = "1.3.3", DismissedVersion = "1.3.2" });
        var service = new UpdateCheckService(store, Http, "http://127.0.0.1:9/version.json");

        // Installed 1.3.1 reaches neither version, so both marks stay.
        service.CleanupAfterLocalUpgrade(V131);
        Assert.Equal("1.3.3", store.Load().PromptedVersion);
        Assert.Equal("1.3.2", store.Load().DismissedVersion);

        // Reaching 1.3.2 clears only the dismissed mark; the 1.3.3 prompt stays.
        service.CleanupAfterLocalUpgrade(V132);
        Assert.Equal("1.3.3", store.Load().PromptedVersion);
        Assert.Null(store.Load().DismissedVersion);
        Assert.Null(service.GetPromptCandidate(V132));

        // Reaching 1.3.3 clears the prompt mark but keeps LatestKnownVersion.
        service.CleanupAfterLocalUpgrade(V133);
        Assert.Null(store.Load().PromptedVersion);
        Assert.Equal(UpdateIndicator.UpToDate, service.ResolveIndicator(V133));
        Assert.Equal("1.3.3", store.Load().LatestKnownVersion);
    }

    [Fact]
    public async Task FailedCheckChangesNothingAndTheFallbackIsTriedOnFailure()
    {
        using var primary = new VersionServer();
        using var fallback = new VersionServer { Body = "{\"version\": \"1.3.3\"}" };
        var due = DateTime.UtcNow - UpdateCheckService.CheckInterval - TimeSpan.FromMinutes(1);
        var store = Store(new UpdateCheckState { LatestKnownVersion = "1.3.2", LastCheckUtc = due });
        var service = new UpdateCheckService(store, Http, primary.Url);

        // Four bad answers: a server error, a body that is not JSON, a two-part version and a
        // missing field. Each one fails without changing the stored or in-memory state, and
        // LastCheckUtc stays unchanged.
        foreach (var (status, body) in new[] { (500, "{\"version\": \"9.9.9\"}"), (200, "not json"), (200, "{\"version\": \"1.4\"}"), (200, "{}") })
        {
            primary.Status = status;
            primary.Body = body;
            var result = await service.CheckAsync(CancellationToken.None);
            Assert.Equal(CheckResultKind.Failed, result.Kind);
            Assert.Null(result.LatestVersion);
            Assert.Equal("1.3.2", store.Load().LatestKnownVersion);
            Assert.Equal(due, store.Load().LastCheckUtc);
            Assert.Equal("1.3.2", service.State.LatestKnownVersion);
        }
        // With the primary server closed, the check fails on the connection itself and still
        // leaves LastCheckUtc alone.
        primary.Dispose();
        Assert.Equal(CheckResultKind.Failed, (await service.CheckAsync(CancellationToken.None)).Kind);
        Assert.Equal(due, store.Load().LastCheckUtc);

        // A failed check on a fresh store leaves the indicator at Unknown.
        var unknown = new UpdateCheckService(Store(), Http, primary.Url);
        await unknown.CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateIndicator.Unknown, unknown.ResolveIndicator(V131));

        // When the primary URL fails, the fallback is tried, and its single request supplies
        // 1.3.3.
        var withFallback = new UpdateCheckService(store, Http, primary.Url, fallback.Url);
        Assert.Equal("1.3.3", (await withFallback.CheckAsync(CancellationToken.None)).LatestVersion);
        Assert.Equal(1, fallback.Requests);
    }
}
