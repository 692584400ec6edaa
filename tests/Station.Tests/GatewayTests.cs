/*
 * Drives the running gateway on port 8761 end to end, one test per behaviour: redirects, sign-in
 * by password or signed pairing link, the remember cookie, lock-out after failed attempts, relays
 * to the host on 7610 and the refusal of everything else. Start builds each test's processes in a
 * fixed order (settings, radio, host, optional connect, gateway) and disposes the station if any
 * step throws. The other helpers make clients that never follow redirects, so Location headers can
 * be asserted. They also build forms and requests with chosen Origin, Cookie and Authorization
 * headers, sign tokens with the key file's key, and poll until a condition holds.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Station.Tests;

/// <summary>One test per Gateway job, through the running Gateway on 127.0.0.1:8761.</summary>
public class GatewayTests
{
    /// <summary>
    /// Also the base address of every client, so requests and the default Origin header name the
    /// same site.
    /// </summary>
    internal const string Origin = "http://127.0.0.1:8761";

    /// <summary>Settings written, then the stand-in, the Host (connected to the stand-in) and the
    /// Gateway as asked.</summary>
    internal static async Task<Station> Start(bool host = false, bool radio = false, bool connect = true,
        params (string, string)[] hostEnvironment)
    {
        // The station is created outside the try so that a failure partway through still disposes
        // it before the exception is rethrown; the caller never receives it to dispose.
        var station = new Station();
        try
        {
            station.WriteRadioSettings();
            if (radio) station.StartRadio();
            // A radio is reached through the host, so asking for a radio also starts the host;
            // hostEnvironment is passed only to the host process.
            if (host || radio) station.StartHost(hostEnvironment);
            // Connecting through the host's own API before the gateway starts lets radio tests
            // begin already connected; connect: false leaves the connect step to the test.
            if (radio && connect)
            {
                using var http = new HttpClient();
                var answer = await http.PostAsync("http://127.0.0.1:7610/api/connect", null);
                Assert.Contains("\"connected\":true", await answer.Content.ReadAsStringAsync());
            }
            // The gateway is started last, so it comes up with its upstream processes already
            // running.
            station.StartGateway();
            return station;
        }
        catch
        {
            station.Dispose();
            throw;
        }
    }

    /// <summary>No redirects followed; cookies kept in the jar when one is given, else sent by hand.</summary>
    internal static HttpClient Client(CookieContainer? jar = null)
        => new(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = jar != null, CookieContainer = jar ?? new() })
        { BaseAddress = new Uri(Origin) };

    /// <summary>Password step, then the final sign-in; the jar then holds the session (and remember) cookie.</summary>
    internal static async Task<HttpClient> SignedIn(CookieContainer jar, bool remember = false)
    {
        // Both posts use the same jar, so the state set by the redirected /authenticate step is
        // sent along with the /login post that completes the sign-in.
        var http = Client(jar);
        Assert.Equal(HttpStatusCode.Redirect, (await http.PostAsync("/authenticate", Form(("password", "radio-pass")))).StatusCode);
        // An empty form signs in with a session cookie only; a remember field of yes also asks for
        // the long-lived remember cookie.
        var login = await http.PostAsync("/login", Form(remember ? [("remember", "yes")] : []));
        Assert.Equal("/radio-live", login.Headers.Location?.OriginalString);
        return http;
    }

    /// <summary>
    /// Turns (name, value) pairs into a urlencoded body; an empty array gives an empty form.
    /// </summary>
    internal static FormUrlEncodedContent Form(params (string, string)[] fields)
        => new(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));

    internal static Task<HttpResponseMessage> Post(HttpClient http, string path, string json = "{}",
        string? origin = Origin, string type = "application/json", string? cookie = null)
    {
        // The body is JSON by default and an Origin header is added unless origin is null; a
        // cookie string is sent by hand for clients that have no jar.
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(json, Encoding.UTF8, type) };
        if (origin != null) request.Headers.Add("Origin", origin);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return http.SendAsync(request);
    }

    internal static async Task<HttpResponseMessage> Get(HttpClient http, string path, string? cookie = null, string? bearer = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        // TryAddWithoutValidation adds the Authorization value exactly as given, without
        // header-format checks.
        if (bearer != null) request.Headers.TryAddWithoutValidation("Authorization", bearer);
        return await http.SendAsync(request);
    }

    /// <summary>"expiry.MAC" signed as the Gateway and the Startup sign: HMAC-SHA256 with the key
    /// file's key over prefix + expiry.</summary>
    internal static string Signed(Station station, string prefix, TimeSpan fromNow)
    {
        // The expiry is whole Unix seconds as decimal text; the MAC covers the prefix plus that
        // exact text, so a token signed with one prefix does not match a check made with another.
        var expiry = DateTimeOffset.UtcNow.Add(fromNow).ToUnixTimeSeconds().ToString();
        // The key file holds hex text; its decoded bytes, not the text itself, are the HMAC key.
        var key = Convert.FromHexString(File.ReadAllText(station.KeyFile).Trim());
        return expiry + "." + Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(prefix + expiry)));
    }

    /// <summary>
    /// A pairing link carries the signed token in the t query parameter; a negative span gives a
    /// link that has already expired.
    /// </summary>
    internal static string PairLink(Station station, TimeSpan fromNow) => "/pair?t=" + Signed(station, "MELDANIX-PAIR:", fromNow);

    /// <summary>
    /// The trimmed key text, sent as a bearer token to routes that accept it.
    /// </summary>
    internal static string Key(Station station) => File.ReadAllText(station.KeyFile).Trim();

    /// <summary>A WebSocket through the Gateway; its HttpStatusCode tells a refused upgrade.</summary>
    internal static async Task<ClientWebSocket> Socket(CookieContainer jar, string path, string? origin = Origin)
    {
        // Connection failures are swallowed so a refused upgrade still returns the socket;
        // CollectHttpResponseDetails makes its HttpStatusCode show the gateway's answer, while
        // State shows whether it opened.
        var socket = new ClientWebSocket();
        // No proxy, so the connection goes straight to the loopback gateway.
        socket.Options.Proxy = null;
        // Sharing the signed-in jar makes the upgrade request carry the session cookie.
        socket.Options.Cookies = jar;
        socket.Options.CollectHttpResponseDetails = true;
        if (origin != null) socket.Options.SetRequestHeader("Origin", origin);
        try { await socket.ConnectAsync(new Uri("ws://127.0.0.1:8761" + path), CancellationToken.None); }
        catch (WebSocketException) { }
        return socket;
    }

    internal static async Task Eventually(Func<Task<bool>> check)
    {
        // Polls every 100 ms; the check always runs at least once, and the test fails at the first
        // false check made after 10 s.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await check())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met within 10 s");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task RootRedirectsBySession()
    {
        // Root has no page of its own: without a session it redirects to /login, and with one to
        // /radio-live. The same client sees the change because SignedIn filled the jar it uses.
        using var station = await Start();
        var jar = new CookieContainer();
        var http = Client(jar);
        Assert.Equal("/login", (await http.GetAsync("/")).Headers.Location?.OriginalString);
        await SignedIn(jar);
        Assert.Equal("/radio-live", (await http.GetAsync("/")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task HealthIsAlwaysLocked()
    {
        // /health answers 403 with LOCKED for GET and for POST with a query, even with a session
        // cookie or the access key as a bearer token.
        using var station = await Start();
        var jar = new CookieContainer();
        var http = await SignedIn(jar);
        foreach (var answer in new[] { await http.GetAsync("/health"), await http.PostAsync("/health?x=1", null),
            await Get(Client(), "/health", bearer: "Bearer " + Key(station)) })
        {
            Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
            Assert.Equal("LOCKED", await answer.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task PasswordSignInWithRemember()
    {
        // Sign-in takes two steps: the login page first shows the password form; after a correct
        // password it shows the final form posting to /login, and only that post sets the cookies.
        using var station = await Start();
        var jar = new CookieContainer();
        var http = Client(jar);
        Assert.Contains("action=\"/authenticate\"", await http.GetStringAsync("/login"));
        var authenticate = await http.PostAsync("/authenticate", Form(("password", "radio-pass")));
        Assert.Equal("/login", authenticate.Headers.Location?.OriginalString);
        Assert.Contains("action=\"/login\"", await http.GetStringAsync("/login"));
        var login = await http.PostAsync("/login", Form(("remember", "yes")));
        Assert.Equal("/radio-live", login.Headers.Location?.OriginalString);
        var cookies = jar.GetCookies(new Uri(Origin));
        Assert.NotNull(cookies["meldanix_gateway_session"]);
        // The remember cookie must expire about a year out; the one-day window on either side
        // allows for clock and rounding differences.
        Assert.InRange(cookies["meldanix_gateway_remember"]!.Expires, DateTime.Now.AddDays(364), DateTime.Now.AddDays(366));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/session-status")).StatusCode);
    }

    [Fact]
    public async Task FiveFailuresLockSignInAndPairing()
    {
        // After five wrong passwords even the correct one gets 429, and a valid pairing link is
        // refused too, so the lock-out covers both ways of signing in.
        using var station = await Start();
        var http = Client(new CookieContainer());
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/authenticate", Form(("password", "wrong")))).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.PostAsync("/authenticate", Form(("password", "radio-pass")))).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.GetAsync(PairLink(station, TimeSpan.FromMinutes(15)))).StatusCode);
    }

    [Fact]
    public async Task PairingLinkSignsInOnce()
    {
        using var station = await Start();
        var jar = new CookieContainer();
        var http = Client(jar);
        // A valid link signs in at once and sets the remember cookie. A second use from a fresh
        // client is 401, and so is the lower-cased form of the same link.
        var link = PairLink(station, TimeSpan.FromMinutes(15));
        Assert.Equal("/radio-live", (await http.GetAsync(link)).Headers.Location?.OriginalString);
        Assert.NotNull(jar.GetCookies(new Uri(Origin))["meldanix_gateway_remember"]);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/session-status")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync(link)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync(link.ToLowerInvariant())).StatusCode);
    }

    [Fact]
    public async Task RememberCookieReMintsSessionAfterRestart()
    {
        // Built by hand rather than with Start so that the gateway process handle is kept for
        // stopping and restarting it.
        using var station = new Station();
        station.WriteRadioSettings();
        var gateway = station.StartGateway();
        var http = await SignedIn(new CookieContainer(), remember: true);
        var plainHttp = await SignedIn(new CookieContainer());
        // After the restart the plain session no longer works, as the first assert below shows.
        Station.Stop(gateway);
        station.StartGateway();
        Assert.Equal("/login", (await plainHttp.GetAsync("/radio-live")).Headers.Location?.OriginalString);
        // The client with a remember cookie is first redirected to /radio-live again, which gives
        // it a new session; the next request then goes on to the panel.
        Assert.Equal("/radio-live", (await http.GetAsync("/radio-live")).Headers.Location?.OriginalString);
        Assert.Equal("/radio-panel", (await http.GetAsync("/radio-live")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task SessionStatusTellsTheSession()
    {
        using var station = await Start();
        // Without a session both the 401 and the text are fixed; with a session only the start of
        // the text is checked.
        var signedOut = await Client().GetAsync("/session-status");
        Assert.Equal(HttpStatusCode.Unauthorized, signedOut.StatusCode);
        Assert.Equal("LOCAL BROWSER SESSION: NOT AUTHENTICATED.", await signedOut.Content.ReadAsStringAsync());
        var http = await SignedIn(new CookieContainer());
        Assert.StartsWith("BROWSER SESSION: PASS.", await http.GetStringAsync("/session-status"));
    }

    [Fact]
    public async Task LogoutDropsBothCookies()
    {
        using var station = await Start();
        var jar = new CookieContainer();
        var http = await SignedIn(jar, remember: true);
        // Logout answers 204, and the jar then holds no cookie at all for the origin, so the
        // response expired both the session cookie and the remember cookie.
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsync("/logout", null)).StatusCode);
        Assert.Empty(jar.GetCookies(new Uri(Origin)));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/session-status")).StatusCode);
    }

    [Fact]
    public async Task RadioLiveRedirectsBySession()
    {
        using var station = await Start();
        var jar = new CookieContainer();
        var http = Client(jar);
        // With a session, /radio-live forwards to /radio-panel. In the restart test, a first visit
        // carrying only a remember cookie redirects back to /radio-live instead.
        Assert.Equal("/login", (await http.GetAsync("/radio-live")).Headers.Location?.OriginalString);
        await SignedIn(jar);
        Assert.Equal("/radio-panel", (await http.GetAsync("/radio-live")).Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task RadioPanelAndImagesComeFromTheHost()
    {
        // A temporary web root is handed to the host through ASPNETCORE_WEBROOT. It holds a page
        // and two small image files whose bytes must come back unchanged through the gateway.
        var web = Directory.CreateTempSubdirectory("web-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(web, "index.html"), "<p>panel</p>");
            File.WriteAllBytes(Path.Combine(web, "ic7610-reference.png"), [0x89, 0x50, 0x4E, 0x47, 1]);
            File.WriteAllBytes(Path.Combine(web, "scope-text-bright.png"), [0x89, 0x50, 0x4E, 0x47, 2]);
            using var station = await Start(host: true, hostEnvironment: ("ASPNETCORE_WEBROOT", web));
            Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync("/radio-panel")).StatusCode);
            var http = await SignedIn(new CookieContainer());
            var panel = await http.GetAsync("/radio-panel");
            Assert.Equal("<p>panel</p>", await panel.Content.ReadAsStringAsync());
            // Only the same origin may frame the panel: the CSP carries frame-ancestors 'self' and
            // no X-Frame-Options header is present beside it.
            Assert.Contains("frame-ancestors 'self'", panel.Headers.GetValues("Content-Security-Policy").Single());
            Assert.False(panel.Headers.Contains("X-Frame-Options"));
            foreach (var image in new[] { "ic7610-reference.png", "scope-text-bright.png" })
            {
                var answer = await http.GetAsync("/" + image);
                Assert.Equal("image/png", answer.Content.Headers.ContentType?.MediaType);
                Assert.Equal(File.ReadAllBytes(Path.Combine(web, image)), await answer.Content.ReadAsByteArrayAsync());
            }
        }
        finally { Directory.Delete(web, true); }
    }

    [Fact]
    public async Task RadioPreviewShowsTheHostAsPlainText()
    {
        // The preview copies the host root's status code but not its markup. It is served as plain
        // text under a sandboxing CSP, starting with a fixed header line and naming the upstream
        // status.
        using var station = await Start(radio: true);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync("/radio-preview")).StatusCode);
        var http = await SignedIn(new CookieContainer());
        var preview = await http.GetAsync("/radio-preview");
        var hostRoot = await new HttpClient().GetAsync("http://127.0.0.1:7610/");
        Assert.Equal(hostRoot.StatusCode, preview.StatusCode);
        Assert.Equal("text/plain", preview.Content.Headers.ContentType?.MediaType);
        Assert.Equal("default-src 'none'; sandbox", preview.Headers.GetValues("Content-Security-Policy").Single());
        var text = await preview.Content.ReadAsStringAsync();
        Assert.StartsWith("MELDANIXRemoteWeb — AUTHENTICATED READ-ONLY HOST PREVIEW\n", text);
        Assert.Contains($"Upstream HTTP {(int)hostRoot.StatusCode}\n", text);
    }

    [Fact]
    public async Task RadioStatusReadsTheHostFrequency()
    {
        using var station = await Start(radio: true);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync("/radio-status")).StatusCode);
        var http = await SignedIn(new CookieContainer());
        var status = await http.GetAsync("/radio-status");
        // Status JSON gets the strictest CSP, default-src 'none', and reflects the connection made
        // in Start.
        Assert.Equal("default-src 'none'", status.Headers.GetValues("Content-Security-Policy").Single());
        Assert.Contains("\"connected\":true", await status.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ApiPassesReadsAndCommands()
    {
        // connect: false lets the test itself see the radio go from disconnected to connected
        // through the gateway's /api pass-through.
        using var station = await Start(radio: true, connect: false);
        var http = await SignedIn(new CookieContainer());
        Assert.Contains("\"connected\":false", await http.GetStringAsync("/api/frequency"));
        var connect = await Post(http, "/api/connect");
        Assert.Equal("{\"connected\":true}", await connect.Content.ReadAsStringAsync());
        Assert.Contains("\"connected\":true", await http.GetStringAsync("/api/frequency"));
        // The gateway refuses reboot with 403. Transmit-on reaches the host and gets 409 here; the
        // audio test shows the same call succeeding while a transmit audio stream is open.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(http, "/api/power/reboot")).StatusCode);
        var transmit = await Post(http, "/api/transmit/on");
        Assert.Equal(HttpStatusCode.Conflict, transmit.StatusCode);
    }

    [Fact]
    public async Task RxAudioDevicesPassTheHostAnswer()
    {
        using var station = await Start(host: true);
        // The gateway must relay the host's status and body unchanged, whatever the host answers
        // for the device list.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client().GetAsync("/api/rx-audio/devices")).StatusCode);
        var http = await SignedIn(new CookieContainer());
        var host = await new HttpClient().GetAsync("http://127.0.0.1:7610/api/rx-audio/devices");
        var relayed = await http.GetAsync("/api/rx-audio/devices");
        Assert.Equal(host.StatusCode, relayed.StatusCode);
        Assert.Equal(await host.Content.ReadAsStringAsync(), await relayed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AudioStreamsRelayTheHost()
    {
        using var station = await Start(radio: true);
        var jar = new CookieContainer();
        var http = await SignedIn(jar);
        // Here the Host's receive audio fails before its upgrade (no WinMM), so the relay answers 503.
        using var rx = await Socket(jar, "/api/rx-audio/stream?device=0");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, rx.HttpStatusCode);
        // The transmit stream opens and first sends a message describing the audio format, checked
        // here by its pcm16le field.
        using var tx = await Socket(jar, "/api/tx-audio/stream");
        Assert.Equal(WebSocketState.Open, tx.State);
        var buffer = new byte[256];
        var first = await tx.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Contains("\"format\":\"pcm16le\"", Encoding.UTF8.GetString(buffer, 0, first.Count));
        // One all-zero frame, the same 960-byte size as the host tests' 10 ms frame; with the
        // stream open, transmit can be switched on and off.
        await tx.SendAsync(new byte[960], WebSocketMessageType.Binary, true, CancellationToken.None);
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/api/transmit/on")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/api/transmit/off")).StatusCode);
        await tx.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        // Once the stream is closed, transmit-on returns to 409; the host may notice the close
        // late, hence the polling.
        await Eventually(async () => (await Post(http, "/api/transmit/on")).StatusCode == HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task RadioPostsReachTheHost()
    {
        using var station = await Start(radio: true);
        var http = await SignedIn(new CookieContainer());
        // The extra JSON field is accepted. The reply names the requested frequency at once, while
        // the radio status is polled until it shows the change.
        var frequency = await Post(http, "/radio-frequency-set", "{\"frequencyHz\":7100000,\"extra\":1}");
        Assert.Contains("\"requestedHz\":7100000", await frequency.Content.ReadAsStringAsync());
        await Eventually(async () => (await http.GetStringAsync("/radio-status")).Contains("\"frequencyHz\":7100000"));
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/radio-mode-set", "{\"mode\":\"CW\"}")).StatusCode);
        await Eventually(async () => (await http.GetStringAsync("/radio-status")).Contains("\"mode\":\"CW\""));
        // Power commands reply with text saying that the request was sent, not that the radio has
        // changed state.
        var off = await Post(http, "/radio-face-power", "{\"command\":\"off\"}");
        Assert.Contains("OFF REQUEST SENT", await off.Content.ReadAsStringAsync());
        var on = await Post(http, "/radio-power-on");
        Assert.Contains("ON REQUEST SENT", await on.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UpstreamStatusTellsWhetherTheHostAnswers()
    {
        using var station = await Start();
        // Without credentials the route is 401. With the access key as bearer it reports the host
        // down with 503 until StartHost, then reports it reachable with the host's three-digit
        // status.
        var http = Client();
        var bearer = "Bearer " + Key(station);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/upstream-status")).StatusCode);
        var down = await Get(http, "/upstream-status", bearer: bearer);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, down.StatusCode);
        Assert.Equal("HOST UNREACHABLE; RADIO ACCESS STILL DISABLED.\n", await down.Content.ReadAsStringAsync());
        station.StartHost();
        var up = await (await Get(http, "/upstream-status", bearer: bearer)).Content.ReadAsStringAsync();
        Assert.Matches(@"^HOST REACHABLE \(HTTP \d{3}\); RADIO ACCESS STILL DISABLED\.\n$", up);
    }

    [Fact]
    public async Task EverythingElseIsForbidden()
    {
        using var station = await Start();
        var http = await SignedIn(new CookieContainer());
        // GET /logout is 401 even with a session, since the logout test signs out by POST. An
        // unlisted path such as /radio-live/x is 403 with a fixed text, even with the key as
        // bearer.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/logout")).StatusCode);
        var answer = await Get(http, "/radio-live/x", bearer: "Bearer " + Key(station));
        Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
        Assert.Equal("MELDANIXRemoteWeb gateway: AUTHENTICATED, BUT RADIO ACCESS DISABLED.\n", await answer.Content.ReadAsStringAsync());
    }
}
