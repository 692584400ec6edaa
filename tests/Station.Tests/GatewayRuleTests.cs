/*
 * xUnit tests that start a Gateway through the helpers imported from GatewayTests and drive it
 * over HTTP and WebSocket, asserting status codes, headers and bodies. They pin down the rules the
 * Gateway keeps: one failure counter shared by password and pairing attempts, with lockout, limits
 * on pairing links and remember cookies, Origin matched to the request host, an API allow-list
 * checked before the session, body, type and range checks on radio posts, exact bearer-key
 * matching, and size caps on bodies, replies and TX audio frames. Each test starts its own station
 * inside a using declaration.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using Xunit;
using static Station.Tests.GatewayTests;

namespace Station.Tests;

/// <summary>The rules the Gateway's jobs rest on, through the running Gateway.</summary>
public class GatewayRuleTests
{
    /// <summary>
    /// Reads the session cookie that sign-in left in the jar for Origin; the indexer finds nothing
    /// when no such cookie exists, and .Value then throws.
    /// </summary>
    static string SessionOf(CookieContainer jar) => jar.GetCookies(new Uri(Origin))["meldanix_gateway_session"]!.Value;

    /// <summary>
    /// Expects the lock after five counted failures. After the pairing success, the reused link is
    /// failure 1, the next four Fail calls reach 5, and both a correct password and a fresh link
    /// then get 429.
    /// </summary>
    [Fact]
    public async Task FailuresAreCountedTogetherResetBySuccessAndLockBoth()
    {
        using var station = await Start();
        var http = Client(new CookieContainer());
        var failures = 0;
        async Task Fail()
        {
            // Even counts post a wrong password and odd counts send a malformed pairing token. The
            // counter is never reset, so the alternation carries across the loops.
            var answer = failures++ % 2 == 0
                ? await http.PostAsync("/authenticate", Form(("password", "wrong")))
                : await http.GetAsync("/pair?t=1.2");
            Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
        }
        for (var i = 0; i < 4; i++) await Fail();
        // Four failures do not lock, and this success clears them, so the next four also leave the
        // account open.
        Assert.Equal(HttpStatusCode.Redirect, (await http.PostAsync("/authenticate", Form(("password", "radio-pass")))).StatusCode);
        for (var i = 0; i < 4; i++) await Fail();
        var link = PairLink(station, TimeSpan.FromMinutes(15));
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync(link)).StatusCode);
        // A used link counts as a failure.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(link)).StatusCode);
        for (var i = 0; i < 4; i++) await Fail();
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.PostAsync("/authenticate", Form(("password", "radio-pass")))).StatusCode);
        // The lock blocks pairing as well as password sign-in.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await http.GetAsync(PairLink(station, TimeSpan.FromMinutes(1)))).StatusCode);
    }

    [Fact]
    public async Task PairingLinksLastAtMostOneHour()
    {
        using var station = await Start();
        var http = Client();
        // Links valid for 61 minutes or already expired are refused, and so is a token signed with
        // the prefix that the remember-cookie test below uses.
        foreach (var refused in new[] { PairLink(station, TimeSpan.FromMinutes(61)), PairLink(station, TimeSpan.FromSeconds(-5)),
            "/pair?t=" + Signed(station, "MELDANIX-HO84:", TimeSpan.FromMinutes(15)) })
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(refused)).StatusCode);
        // 59 minutes lies inside the one-hour limit and is accepted.
        Assert.Equal(HttpStatusCode.Redirect, (await http.GetAsync(PairLink(station, TimeSpan.FromMinutes(59)))).StatusCode);
    }

    [Fact]
    public async Task RememberCookiesAreCheckedAndReMintTheSession()
    {
        using var station = await Start(radio: true);
        var http = Client();
        var valid = Signed(station, "MELDANIX-HO84:", TimeSpan.FromDays(365));
        // The last character is flipped between '0' and '1', so it always differs from the valid
        // token.
        var wrongMac = valid[..^1] + (valid[^1] == '0' ? '1' : '0');
        // A lower-cased token and one just under 366 days are accepted. 367 days, expired, altered
        // and pairing-prefixed tokens are refused.
        foreach (var (remember, reMinted) in new[] {
            (valid, true), (valid.ToLowerInvariant(), true), (Signed(station, "MELDANIX-HO84:", TimeSpan.FromDays(366) - TimeSpan.FromMinutes(1)), true),
            (Signed(station, "MELDANIX-HO84:", TimeSpan.FromDays(367)), false), (Signed(station, "MELDANIX-HO84:", TimeSpan.FromSeconds(-5)), false),
            (wrongMac, false), (Signed(station, "MELDANIX-PAIR:", TimeSpan.FromMinutes(15)), false) })
        {
            var answer = await Get(http, "/session-status", "meldanix_gateway_remember=" + remember);
            // Redirect is the accepted outcome; refused cookies get 401.
            Assert.Equal(reMinted ? HttpStatusCode.Redirect : HttpStatusCode.Unauthorized, answer.StatusCode);
        }
        // An /api call is not redirected: it fails once, with the new session set for the next call.
        var api = await Get(http, "/api/frequency", "meldanix_gateway_remember=" + valid);
        Assert.Equal(HttpStatusCode.Unauthorized, api.StatusCode);
        var session = api.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("meldanix_gateway_session="));
        // Split(';')[0] keeps only name=value and drops the cookie attributes. connected is true
        // because this station started with a radio.
        Assert.Contains("\"connected\":true", await (await Get(http, "/api/frequency", session.Split(';')[0])).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OriginMustMatchTheRequestHost()
    {
        using var station = await Start(radio: true);
        var jar = new CookieContainer();
        await SignedIn(jar);
        var http = Client();
        // Sends POST /api/transmit/off with the signed-in session and optional Origin, Host and
        // Cf-Visitor headers, so the status reflects only the origin check.
        async Task<HttpStatusCode> TransmitOff(string? origin, string? host = null, string? visitor = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/transmit/off") { Content = new StringContent("{}") };
            request.Headers.Add("Cookie", "meldanix_gateway_session=" + SessionOf(jar));
            if (origin != null) request.Headers.Add("Origin", origin);
            if (host != null) request.Headers.Host = host;
            if (visitor != null) request.Headers.Add("Cf-Visitor", visitor);
            return (await http.SendAsync(request)).StatusCode;
        }
        const string https = "{\"scheme\":\"https\"}";
        // Accepted: the test Origin on its own host, and an https Origin whose host equals Host
        // when Cf-Visitor reports https.
        Assert.Equal(HttpStatusCode.OK, await TransmitOff(Origin));
        Assert.Equal(HttpStatusCode.OK, await TransmitOff("https://a-b.trycloudflare.com", "a-b.trycloudflare.com", https));
        Assert.Equal(HttpStatusCode.OK, await TransmitOff("https://radio-gateway.example", "radio-gateway.example", https));
        // Refused: no Origin, "null", other ports or schemes, a Host that differs from the Origin,
        // and https without the Cf-Visitor header or with an http Origin.
        foreach (var (origin, host, visitor) in new (string?, string?, string?)[] {
            (null, null, null), ("null", null, null), ("http://localhost:8761", null, null), ("http://127.0.0.1:8762", null, null),
            ("https://127.0.0.1:8761", null, null), (Origin, "localhost:8761", null),
            ("https://a-b.trycloudflare.com", "a-b.trycloudflare.com", null), ("https://a-b.trycloudflare.com", "c-d.trycloudflare.com", https),
            ("http://radio-gateway.example", "radio-gateway.example", https) })
            Assert.Equal(HttpStatusCode.Forbidden, await TransmitOff(origin, host, visitor));
    }

    [Fact]
    public async Task ApiAllowListIsCheckedBeforeTheSession()
    {
        using var station = await Start(radio: true);
        var http = Client();
        // Without a session, a listed request fails the session check (401), any other the list (403).
        foreach (var (request, listed) in new[] {
            ("GET /api/scope", true), ("POST /api/connect", true), ("POST /api/multi-popup/5", true),
            ("POST /api/multi-popup/state/2", true), ("POST /api/multi-popup/state/3", true), ("POST /api/multi-popup/state/5", true),
            ("POST /api/frequency-panel/rit", true), ("POST /api/left-accessories/nb", true), ("POST /api/left-controls/att", true),
            ("GET /api/connect", false), ("POST /api/scope", false), ("PUT /api/scope", false), ("POST /api/power/reboot", false),
            ("POST /api/multi-popup/6", false), ("POST /api/multi-popup/state/1", false), ("POST /api/multi-popup/state/4", false),
            ("POST /api/frequency-panel/bogus", false), ("POST /api/left-accessories/att", false), ("POST /api/left-controls/nb", false) })
        {
            // Each case is written as "METHOD path" and split here.
            var parts = request.Split(' ');
            var answer = await http.SendAsync(new HttpRequestMessage(new HttpMethod(parts[0]), parts[1]));
            // The request text is the failure message, so a wrong case names itself.
            Assert.True((listed ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden) == answer.StatusCode, request);
        }
        // The three state toggles the Host has reach it and toggle, once it has read their states.
        var signedIn = await SignedIn(new CookieContainer());
        foreach (var state in new[] { 2, 3, 5 })
            await Eventually(async () => (await (await Post(signedIn, "/api/multi-popup/state/" + state)).Content.ReadAsStringAsync()).Contains("awaitingReadback"));
    }

    [Fact]
    public async Task RadioPostsCheckSessionOriginBodyAndRange()
    {
        using var station = await Start(radio: true);
        var http = await SignedIn(new CookieContainer());
        // Each path has its own body cap in bytes; one byte over gets 403, as do a missing
        // session, a missing Origin and a text/plain body.
        foreach (var (path, cap) in new[] { ("/radio-face-power", 64), ("/radio-power-on", 32), ("/radio-frequency-set", 128), ("/radio-mode-set", 128) })
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post(Client(), path)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(http, path, origin: null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(http, path, type: "text/plain")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Post(http, path, "{}".PadRight(cap + 1))).StatusCode);
        }
        // An empty body is refused as well.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(http, "/radio-power-on", "")).StatusCode);
        // Well-formed requests with bad content get 400: a missing or non-string command, "On" in
        // the wrong case, frequencies outside range or not whole numbers, a lower-case mode or a
        // numeric mode.
        foreach (var (path, body) in new[] {
            ("/radio-face-power", "{}"), ("/radio-face-power", "{\"command\":true}"), ("/radio-face-power", "{\"command\":\"On\"}"),
            ("/radio-frequency-set", "{\"frequencyHz\":29999}"), ("/radio-frequency-set", "{\"frequencyHz\":60000001}"),
            ("/radio-frequency-set", "{\"frequencyHz\":7074000.5}"), ("/radio-frequency-set", "{\"frequencyHz\":\"7074000\"}"),
            ("/radio-mode-set", "{\"mode\":\"cw\"}"), ("/radio-mode-set", "{\"mode\":3}") })
            Assert.True((await Post(http, path, body)).StatusCode == HttpStatusCode.BadRequest, path + " " + body);
        // 30000 and 60000000 are the inclusive ends of the accepted range and are echoed as
        // requestedHz.
        foreach (var hz in new[] { 30_000, 60_000_000 })
            Assert.Contains($"\"requestedHz\":{hz}", await (await Post(http, "/radio-frequency-set", $"{{\"frequencyHz\":{hz}}}")).Content.ReadAsStringAsync());
        // A body padded to exactly 128 bytes passes, so the cap is inclusive and trailing spaces
        // are allowed.
        Assert.Equal(HttpStatusCode.OK, (await Post(http, "/radio-mode-set", "{\"mode\":\"FM\"}".PadRight(128))).StatusCode);
    }

    [Fact]
    public async Task BearerIsTheExactKey()
    {
        using var station = await Start();
        var jar = new CookieContainer();
        var http = await SignedIn(jar);
        var key = Key(station);
        // A session cookie alone does not pass; the 401 carries a Bearer challenge.
        var refused = await http.GetAsync("/anything");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("Bearer", refused.Headers.WwwAuthenticate.Single().Scheme);
        // Refused with 401: a lower-cased key, only its first 63 characters, the Basic scheme and
        // an empty token.
        foreach (var bearer in new[] { "Bearer " + key.ToLowerInvariant(), "Bearer " + key[..63], "Basic " + key, "Bearer " })
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(Client(), "/anything", bearer: bearer)).StatusCode);
        // The exact key passes authentication, so the unknown path then gets 403; the scheme name
        // is matched regardless of case and extra spaces are tolerated.
        foreach (var bearer in new[] { "Bearer " + key, "bearer  " + key + " " })
            Assert.Equal(HttpStatusCode.Forbidden, (await Get(Client(), "/anything", bearer: bearer)).StatusCode);
    }

    [Fact]
    public async Task SizeCapsRefuseOversizedBodiesAndReplies()
    {
        var web = Directory.CreateTempSubdirectory("web-").FullName;
        try
        {
            // Files one byte over 2,000,000 bytes in the web root test the reply cap, which
            // answers 502.
            File.WriteAllText(Path.Combine(web, "index.html"), new string(' ', 2_000_001));
            File.WriteAllBytes(Path.Combine(web, "scope-text-bright.png"), new byte[2_000_001]);
            using var station = await Start(radio: true, hostEnvironment: ("ASPNETCORE_WEBROOT", web));
            var jar = new CookieContainer();
            var http = await SignedIn(jar);
            // Over-long form fields and an empty form are refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/authenticate", Form(("password", new string('x', 2040))))).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/authenticate", Form())).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/login", Form(("remember", new string('y', 1020))))).StatusCode);
            Assert.Equal(HttpStatusCode.BadGateway, (await http.GetAsync("/radio-panel")).StatusCode);
            Assert.Equal(HttpStatusCode.BadGateway, (await http.GetAsync("/scope-text-bright.png")).StatusCode);
            // /api bodies: at most 4096 bytes, declared or chunked.
            var knob = "{\"function\":1,\"value\":10}";
            // Padded to exactly 4096 bytes the body passes; at 4097 it gets 413.
            Assert.Equal(HttpStatusCode.OK, (await Post(http, "/api/main-knob", knob.PadRight(4096))).StatusCode);
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Post(http, "/api/main-knob", knob.PadRight(4097))).StatusCode);
            var chunked = new HttpRequestMessage(HttpMethod.Post, "/api/main-knob") { Content = new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes(knob.PadRight(4097)))) };
            chunked.Headers.Add("Origin", Origin);
            // Chunked sending declares no length, so the cap must hold on the bytes actually read.
            chunked.Headers.TransferEncodingChunked = true;
            Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await http.SendAsync(chunked)).StatusCode);
            // A microphone frame over 16 KB ends the TX audio relay.
            using var tx = await Socket(jar, "/api/tx-audio/stream");
            var buffer = new byte[256];
            // The first message is the text format header sent on open.
            Assert.Equal(WebSocketMessageType.Text, (await tx.ReceiveAsync(buffer, CancellationToken.None)).MessageType);
            // 20000 bytes exceed the 16 KiB receive buffer, so the relay closes the socket; the
            // 10-second token keeps a missing close from hanging the test.
            await tx.SendAsync(new byte[20_000], WebSocketMessageType.Binary, true, CancellationToken.None);
            Assert.Equal(WebSocketMessageType.Close, (await tx.ReceiveAsync(buffer, new CancellationTokenSource(10_000).Token)).MessageType);
        }
        finally { Directory.Delete(web, true); }
    }
}
