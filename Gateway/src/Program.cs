/*
 * Runs a loopback-only web gateway that signs browsers in and relays a restricted set of requests
 * to a local radio Host service on another loopback port. At startup it makes sure a 64-hex-digit
 * access key file exists. That key signs remember-me cookies and pairing links and is also the
 * bearer token for the final fallback, while a random per-process session token backs the session
 * cookie. One request handler first re-mints a stale session from a valid remember-me cookie and
 * sets security headers. It then tests paths in a fixed order: sign-in and pairing pages, proxied
 * UI assets, the receive and transmit audio WebSocket relays, a filtered /api pass-through, and
 * dedicated power, frequency and mode endpoints. Login failures and the lockout time are shared by
 * the password and pairing paths, and the count of open transmit audio streams gates the
 * transmit-on command.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
// Listens on loopback only, so remote browsers reach the gateway through a tunnel; AllowedOrigin
// and CloudflarePublicHttps recognise those tunnel host names.
builder.WebHost.UseUrls("http://127.0.0.1:8761");
var app = builder.Build();
// Fresh for every process: 32 random bytes give 64 uppercase hex characters. A restart therefore
// invalidates every session cookie, and only remember-me cookies survive it, through the re-mint
// step at the top of the handler.
var sessionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
// Failure counter shared by /authenticate and /pair. It resets to 0 on any success and whenever a
// lockout starts.
var loginFailures = 0;
// Number of transmit audio relays currently open. It rises after the browser socket is accepted
// and falls in that relay's finally block, and /api/transmit/on is refused while it is below 1.
var txAudioStreams = 0;
// MinValue means no lockout is in force when the process starts.
var lockedUntil = DateTimeOffset.MinValue;

var credentialDirectory = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials");
// CreateDirectory does nothing when the folder already exists, so this is harmless on every start
// after the first.
Directory.CreateDirectory(credentialDirectory);
var keyFile = Path.Combine(credentialDirectory, "gateway-access-key.txt");
// A key file at an older location is migrated into the credentials folder before the new key file
// is read.
var oldKeyFile = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "MELDANIXRemoteWeb", "Gateway", "gateway-access-key.txt");
if (File.Exists(oldKeyFile))
{
    // The old file is copied only when no new key exists, so an existing new key always wins.
    if (!File.Exists(keyFile)) File.Copy(oldKeyFile, keyFile);
    // The old file is deleted only when it is byte-for-byte equal to the new one. If both existed
    // with different contents, the old file stays and the new key is used.
    if (File.ReadAllBytes(oldKeyFile).AsSpan().SequenceEqual(File.ReadAllBytes(keyFile)))
        File.Delete(oldKeyFile);
}
if (!File.Exists(keyFile))
{
    // A generated key is 32 random bytes written as 64 hex characters, which is exactly the shape
    // the startup check on the key demands.
    var generated = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    // CreateNew throws if the file already exists, so a key written between the existence check
    // and this line is never overwritten.
    using var output = new FileStream(keyFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    using var writer = new StreamWriter(output);
    // WriteLine appends a line terminator; the Trim when the key is read removes it again.
    writer.WriteLine(generated);
}

// Read again on every /authenticate attempt; its "Password" property is the password the browser
// must match.
var radioSettingsFile = Path.Combine(credentialDirectory, "radio-settings.json");
// Sends keep-alive pings every 20 seconds on the browser-facing WebSockets used by the audio
// relays.
app.UseWebSockets(new WebSocketOptions
{
    KeepAliveInterval = TimeSpan.FromSeconds(20)
});

// Accepts a request only when its Origin header parses as an absolute URI and matches one of three
// cases. The first is plain http on loopback at the gateway's own port, with the Host header also
// loopback. The second is an https Cloudflare quick-tunnel subdomain equal to the request host,
// with a Cf-Visitor header mentioning https. The third is the one fixed named host, with the same
// host and header checks. A missing Origin fails TryCreate, so the method returns false. It is
// used for the WebSocket upgrades and the state-changing POSTs.
static bool AllowedOrigin(HttpContext ctx)
{
    var origin = ctx.Request.Headers.Origin.ToString();
    if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
    var host = ctx.Request.Host.Host;
    var local = uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1" &&
        uri.Port == 8761 && host == "127.0.0.1";
    var tunnel = uri.Scheme == Uri.UriSchemeHttps &&
        uri.Host.EndsWith(".trycloudflare.com", StringComparison.OrdinalIgnoreCase) &&
        uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) &&
        ctx.Request.Headers["Cf-Visitor"].ToString().Contains("https", StringComparison.OrdinalIgnoreCase);
    var namedTunnel = uri.Scheme == Uri.UriSchemeHttps &&
        uri.Host.Equals("radio-gateway.example", StringComparison.OrdinalIgnoreCase) &&
        uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) &&
        ctx.Request.Headers["Cf-Visitor"].ToString().Contains("https", StringComparison.OrdinalIgnoreCase);
    return local || tunnel || namedTunnel;
}

// HMAC-SHA256 keyed with the decoded access key over "MELDANIX-HO84:" plus the expiry text,
// returned as 64 uppercase hex characters. A cookie is "<unix seconds>.<mac>", e.g. expiry text
// "123" signs the bytes "MELDANIX-HO84:123".
static string RememberCookieMac(string expiry, string secret)
{
    using var mac = new HMACSHA256(Convert.FromHexString(secret));
    return Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes("MELDANIX-HO84:" + expiry)));
}

// Splits at the first dot only, so any further dots stay in the MAC part and fail the hex check.
// The expiry must be an integer strictly in the future and at most 366 days ahead; cookies are
// issued 365 days ahead, which leaves a day of slack. A null cookie makes parts null, and
// parts?.Length == 2 is then false.
static bool RememberCookieValid(string? value, string secret)
{
    var parts = value?.Split('.', 2);
    // The MAC is compared after ToUpperInvariant against the uppercase hex that RememberCookieMac
    // returns, so lowercase hex is also accepted. FixedTimeEquals takes the same time however many
    // leading characters match.
    return parts?.Length == 2 &&
        long.TryParse(parts[0], out var expiry) &&
        expiry > DateTimeOffset.UtcNow.ToUnixTimeSeconds() &&
        expiry <= DateTimeOffset.UtcNow.AddDays(366).ToUnixTimeSeconds() &&
        parts[1].Length == 64 && parts[1].All(Uri.IsHexDigit) &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(RememberCookieMac(parts[0], secret)),
            Encoding.ASCII.GetBytes(parts[1].ToUpperInvariant()));
}

// Uses the same "<unix seconds>.<64 hex>" shape as the remember cookie, but with a one-hour
// window. Example: an expiry 30 minutes ahead with a correct MAC passes, while one 2 hours ahead
// is rejected even if its MAC is correct.
static bool PairingValid(string? value, string secret)
{
    var parts = value?.Split('.', 2);

    if (parts?.Length != 2 ||
        !long.TryParse(parts[0], out var expiry) ||
        expiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
        expiry > DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() ||
        parts[1].Length != 64 ||
        !parts[1].All(Uri.IsHexDigit))
    {
        return false;
    }

    // The key is the same decoded access key, but the label prefix differs, so a remember-cookie
    // value does not verify as a pairing token for the same expiry text.
    using var mac = new HMACSHA256(Convert.FromHexString(secret));
    var expected = Convert.ToHexString(
        mac.ComputeHash(Encoding.UTF8.GetBytes("MELDANIX-PAIR:" + parts[0])));

    return CryptographicOperations.FixedTimeEquals(
        Encoding.ASCII.GetBytes(expected),
        Encoding.ASCII.GetBytes(parts[1].ToUpperInvariant()));
}

// Decides the Secure flag on every cookie the gateway sets. It is true only for tunnel host names
// whose Cf-Visitor header says https; on plain loopback http it is false, so the browser still
// stores the cookies.
static bool CloudflarePublicHttps(HttpContext ctx)
{
    var host = ctx.Request.Host.Host;
    return (host.EndsWith(".trycloudflare.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("radio-gateway.example", StringComparison.OrdinalIgnoreCase)) &&
        ctx.Request.Headers["Cf-Visitor"].ToString()
            .Contains("https", StringComparison.OrdinalIgnoreCase);
}

// Read once at startup and used for every HMAC and the bearer comparison. Editing the file needs a
// restart to take effect.
var accessKey = File.ReadAllText(keyFile).Trim();
// Throwing here stops the process before the server starts, so the gateway never runs with a
// malformed key.
if (accessKey.Length != 64 || !accessKey.All(Uri.IsHexDigit))
    throw new InvalidOperationException("Gateway access key file is invalid. Refusing to start.");
// One random marker per process for a browser that passed the password step. It is set as a cookie
// scoped to /login for 5 minutes, and GET and POST /login compare against it.
var pendingAuthToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
// Pairing tokens already redeemed, stored in uppercase so a letter-case variant of a used link is
// also refused; the byte value is unused. It lives in memory only.
var usedPairTokens = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();

// Always writes the session cookie with the current sessionToken, with no Expires, so it lasts for
// the browser session. When remember is true it also writes a remember cookie that expires in 365
// days and is signed with the access key. Both are HttpOnly, SameSite Strict and scoped to "/".
void SetSessionCookies(HttpContext ctx, bool remember)
{
    var secure = CloudflarePublicHttps(ctx);
    ctx.Response.Cookies.Append("meldanix_gateway_session", sessionToken, new CookieOptions
    {
        HttpOnly = true,
        SameSite = SameSiteMode.Strict,
        Secure = secure,
        Path = "/",
        IsEssential = true
    });
    if (!remember) return;

    // 365 days stays inside the 366-day ceiling that RememberCookieValid enforces.
    var expiry = DateTimeOffset.UtcNow.AddDays(365);
    var value = expiry.ToUnixTimeSeconds().ToString();
    ctx.Response.Cookies.Append("meldanix_gateway_remember", value + "." + RememberCookieMac(value, accessKey), new CookieOptions
    {
        HttpOnly = true,
        SameSite = SameSiteMode.Strict,
        Secure = secure,
        Path = "/",
        IsEssential = true,
        Expires = expiry
    });
}

// A single terminal handler. Branches are tested top to bottom and each returns, so the order
// decides which checks apply; anything unmatched falls through to the bearer check near the end.
app.Run(async context =>
{
    // /logout is excluded so that a logout request cannot re-mint the very session it is deleting.
    if (!(context.Request.Path == "/logout") &&
        RememberCookieValid(context.Request.Cookies["meldanix_gateway_remember"], accessKey))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        // Re-minting happens only when the session cookie is missing or does not match the current
        // token, for example after a restart.
        if (bytes.Length != current.Length ||
            !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            // A gateway restart creates a new random session. A valid
            // remember-me cookie silently mints that session.
            SetSessionCookies(context, true);
            // A GET page request is redirected to its own URL, query string included, so the
            // browser repeats it with the new cookie. Other requests carry on with the cookie they
            // arrived with, so their session checks below still fail this time and only later
            // requests carry the new one.
            if (HttpMethods.IsGet(context.Request.Method) &&
                !context.Request.Path.StartsWithSegments("/api"))
            {
                context.Response.Redirect(context.Request.Path + context.Request.QueryString);
                return;
            }
        }
    }

    // These headers apply to every response below; only the /radio-panel branch removes
    // X-Frame-Options, to allow same-origin framing.
    context.Response.Headers.CacheControl = "no-store";
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";
    context.Response.Headers["X-Frame-Options"] = "DENY";

    // The root page only redirects, to the live panel when the session cookie matches and to the
    // sign-in page otherwise.
    if (context.Request.Path == "/" && HttpMethods.IsGet(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        var valid = bytes.Length == current.Length &&
                    CryptographicOperations.FixedTimeEquals(bytes, current);
        context.Response.Redirect(valid ? "/radio-live" : "/login");
        return;
    }

    // Answers every method with a fixed 403 and "LOCKED", whatever the session state.
    if (context.Request.Path == "/health")
    {
        // Must never expose a receiver status, URL, token or control path.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsync("LOCKED");
        return;
    }

    // Sign-in happens in two stages. Without a valid pending cookie this page shows the password
    // form, which posts to /authenticate. With one, it shows a form that posts to /login, with the
    // remember checkbox ticked by default. The pending cookie is scoped to /login, so this path is
    // where the browser sends it.
    if (context.Request.Path == "/login" && HttpMethods.IsGet(context.Request.Method))
    {
        var pending = context.Request.Cookies["meldanix_gateway_pending"] ?? "";
        var authenticated = pending.Length == pendingAuthToken.Length &&
            CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(pending), Encoding.UTF8.GetBytes(pendingAuthToken));

        context.Response.ContentType = "text/html; charset=utf-8";
        // The access key field is a disabled placeholder with fixed text; no part of the key is
        // written into the page.
        var body = authenticated
            ? """
<p>Network Password verified. Gateway key retrieved securely.</p>
<label>Gateway access key<input type="password" value="Saved key ready" disabled
style="display:block;width:100%;margin:12px 0;padding:10px"></label>
<form method="post" action="/login">
<label style="display:block;margin:10px 0"><input type="checkbox" name="remember" value="yes" checked> Remember this device (stay signed in)</label>
<button type="submit">OPEN RADIO</button></form>
"""
            : """
<p>Enter your saved IC-7610 Network Password to authorize this browser.</p>
<form method="post" action="/authenticate">
<label>Network Password<input type="password" name="password" autocomplete="current-password" required
style="display:block;width:100%;margin:12px 0;padding:10px"></label>
<button type="submit">AUTHENTICATE</button></form>
<label>Gateway access key<input type="password" disabled
style="display:block;width:100%;margin:12px 0;padding:10px"></label>
<button disabled>OPEN RADIO</button>
""";
        await context.Response.WriteAsync("""
<!doctype html><html lang="en"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>MELDANIX RemoteWEB - Sign In</title></head>
<body style="font:16px Segoe UI,Arial,sans-serif;max-width:460px;margin:4rem auto;padding:1rem">
<h2>MELDANIX RemoteWEB — IC-7610</h2>
""" + body + "</body></html>");
        return;
    }

    if (context.Request.Path == "/authenticate" &&
        HttpMethods.IsPost(context.Request.Method))
    {
        // Requires a form content type, and a declared length between 1 and 2048 bytes whenever a
        // length is given.
        if (context.Request.ContentLength is > 2048 or < 1 ||
            !context.Request.HasFormContentType)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // The lockout is checked before the form is read, so requests during a lockout are not
        // counted as further failures.
        if (DateTimeOffset.UtcNow < lockedUntil)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await context.Response.WriteAsync("Too many attempts. Try again later.");
            return;
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        var supplied = form["password"].ToString();
        var configured = "";

        try
        {
            // Any failure here, such as a missing file, invalid JSON or a non-string Password that
            // makes GetString throw, is swallowed and leaves configured empty.
            using var document = JsonDocument.Parse(File.ReadAllText(radioSettingsFile));

            if (document.RootElement.TryGetProperty("Password", out var password))
            {
                configured = password.GetString() ?? "";
            }
        }
        catch
        {
        }

        var suppliedBytes = Encoding.UTF8.GetBytes(supplied);
        var configuredBytes = Encoding.UTF8.GetBytes(configured);
        // An empty configured password never matches, so with no usable settings file this sign-in
        // route rejects every attempt.
        var valid = configuredBytes.Length != 0 &&
            suppliedBytes.Length == configuredBytes.Length &&
            CryptographicOperations.FixedTimeEquals(suppliedBytes, configuredBytes);

        if (!valid)
        {
            // Example: failures 1 to 4 only return 401. The failure that brings the counter to 5
            // sets a five-minute lockout and resets the counter to 0.
            if (Interlocked.Increment(ref loginFailures) >= 5)
            {
                lockedUntil = DateTimeOffset.UtcNow.AddMinutes(5);
                Interlocked.Exchange(ref loginFailures, 0);
            }

            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync("Invalid Network Password.");
            return;
        }

        Interlocked.Exchange(ref loginFailures, 0);
        // Marks this browser as password-verified for 5 minutes on /login only. The token is the
        // same for every browser within one process.
        context.Response.Cookies.Append("meldanix_gateway_pending", pendingAuthToken, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = CloudflarePublicHttps(context),
            Path = "/login",
            IsEssential = true,
            MaxAge = TimeSpan.FromMinutes(5)
        });
        // The redirect returns to GET /login, which now sees the pending cookie and shows the OPEN
        // RADIO form.
        context.Response.Redirect("/login");
        return;
    }

    // The second sign-in step: it turns a valid pending cookie into session cookies and optionally
    // a remember cookie.
    if (context.Request.Path == "/login" && HttpMethods.IsPost(context.Request.Method))
    {
        // A length of 0 is accepted, because with the checkbox cleared the form has no named
        // fields and posts an empty body.
        if (context.Request.ContentLength is > 1024 or < 0 ||
            !context.Request.HasFormContentType)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        var pending = context.Request.Cookies["meldanix_gateway_pending"] ?? "";
        var pendingValid = pending.Length == pendingAuthToken.Length &&
            CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(pending), Encoding.UTF8.GetBytes(pendingAuthToken));

        if (!pendingValid)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        // The pending cookie is deleted with the same /login path it was set with, so the browser
        // matches and removes it.
        context.Response.Cookies.Delete("meldanix_gateway_pending", new CookieOptions
        {
            Path = "/login",
            Secure = CloudflarePublicHttps(context)
        });
        // Only the exact value "yes" turns on the remember cookie; an absent or different value
        // gives a session cookie alone.
        SetSessionCookies(context, form["remember"].ToString() == "yes");
        context.Response.Redirect("/radio-live");
        return;
    }

    // A pairing link signs a browser in directly, without the password. It shares the lockout and
    // failure counter with /authenticate.
    if (context.Request.Path == "/pair" && HttpMethods.IsGet(context.Request.Method))
    {
        if (DateTimeOffset.UtcNow < lockedUntil)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await context.Response.WriteAsync("Too many attempts. Try again later.");
            return;
        }

        var supplied = context.Request.Query["t"].ToString();
        // Validity is checked first, so only genuine tokens are recorded. A second use of the same
        // link, in either letter case, fails TryAdd and counts as a failed attempt.
        if (!PairingValid(supplied, accessKey) || !usedPairTokens.TryAdd(supplied.ToUpperInvariant(), 0))
        {
            if (Interlocked.Increment(ref loginFailures) >= 5)
            {
                lockedUntil = DateTimeOffset.UtcNow.AddMinutes(5);
                Interlocked.Exchange(ref loginFailures, 0);
            }

            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync(
                "Device link is invalid, expired or already used. " +
                "Create a new one in MELDANIX RemoteWEB Startup.");
            return;
        }

        Interlocked.Exchange(ref loginFailures, 0);
        // Pairing always issues the 365-day remember cookie, as well as the session cookie.
        SetSessionCookies(context, true);
        context.Response.Redirect("/radio-live");
        return;
    }

    // Answers any method, with 200 or 401 and a plain-text line, depending only on whether the
    // session cookie matches.
    if (context.Request.Path == "/session-status")
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        var valid = bytes.Length == current.Length && CryptographicOperations.FixedTimeEquals(bytes, current);
        context.Response.StatusCode = valid ? StatusCodes.Status200OK : StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(valid
            ? "BROWSER SESSION: PASS. Authenticated RX controls available."
            : "LOCAL BROWSER SESSION: NOT AUTHENTICATED.");
        return;
    }

    if (context.Request.Path == "/logout" && HttpMethods.IsPost(context.Request.Method))
    {
        // Both cookies are deleted with Path "/", matching how SetSessionCookies set them; the 204
        // response has no body.
        context.Response.Cookies.Delete("meldanix_gateway_session", new CookieOptions { Path = "/" });
        context.Response.Cookies.Delete("meldanix_gateway_remember", new CookieOptions { Path = "/" });
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        return;
    }

    // A text-only preview of the Host's root page: a header block followed by whatever the first
    // read of the upstream body returns, at most 16 KiB.
    if (context.Request.Path == "/radio-preview" && HttpMethods.IsGet(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var cookieBytes = Encoding.UTF8.GetBytes(cookie);
        var currentBytes = Encoding.UTF8.GetBytes(sessionToken);
        var valid = cookieBytes.Length == currentBytes.Length &&
            CryptographicOperations.FixedTimeEquals(cookieBytes, currentBytes);
        if (!valid)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync("Local browser login required.");
            return;
        }

        try
        {
            // No redirects, cookies or proxy, so the request goes straight to the loopback Host
            // and any redirect comes back as a status code instead of being followed.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync(
                "http://127.0.0.1:7610/", HttpCompletionOption.ResponseHeadersRead,
                context.RequestAborted);

            // The Host's status code is copied, while the body is served as plain text under a
            // sandboxing CSP, so nothing from the Host runs in the browser.
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.Headers["Content-Security-Policy"] =
                "default-src 'none'; sandbox";
            await context.Response.WriteAsync(
                "MELDANIXRemoteWeb — AUTHENTICATED READ-ONLY HOST PREVIEW\n" +
                $"Upstream HTTP {(int)response.StatusCode}\n" +
                "No scripts, radio commands, audio, or TX forwarded.\n\n");
            await using var body = await response.Content.ReadAsStreamAsync(context.RequestAborted);
            var buffer = new byte[16 * 1024];
            var count = await body.ReadAsync(buffer.AsMemory(), context.RequestAborted);
            await context.Response.Body.WriteAsync(buffer.AsMemory(0, count), context.RequestAborted);
        }
        catch (Exception)
        {
            // Once the header block has been sent the status can no longer change, so a later
            // failure just ends the response.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Local radio Host unavailable.");
            }
        }
        return;
    }

    // Proxies three fixed UI resources from the Host after a session check; no other path reaches
    // the Host through this branch.
    if ((context.Request.Path == "/radio-panel" ||
        context.Request.Path == "/ic7610-reference.png" ||
        context.Request.Path == "/scope-text-bright.png") &&
        HttpMethods.IsGet(context.Request.Method))
    {
        // Locally authenticated RX UI assets.
        // No radio endpoint, audio, PTT, power, or mutating command is forwarded.
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        var requestPath = context.Request.Path.Value;
        // Example: "/radio-panel" fetches the Host's "/", while "/ic7610-reference.png" is fetched
        // under its own path.
        var asset = requestPath == "/radio-panel" ? "/" : requestPath;
        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await client.GetAsync(
                "http://127.0.0.1:7610" + asset,
                HttpCompletionOption.ResponseHeadersRead,
                context.RequestAborted);
            // Any non-success status from the Host becomes 502 with an empty body.
            if (!response.IsSuccessStatusCode)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                return;
            }

            if (requestPath == "/radio-panel")
            {
                var html = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
                // Bodies over 2,000,000 bytes are refused with 502. The whole body is read before
                // this check.
                if (html.Length > 2_000_000)
                {
                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                    return;
                }
                // The default DENY is replaced by frame-ancestors 'self', so the panel can be
                // framed by this origin only. Inline scripts and styles are allowed, and
                // connect-src 'self' limits the panel's network calls to this gateway.
                context.Response.Headers.Remove("X-Frame-Options");
                context.Response.Headers["Content-Security-Policy"] =
                    "default-src 'none'; img-src 'self' data:; style-src 'unsafe-inline'; " +
                    "script-src 'unsafe-inline'; connect-src 'self'; frame-ancestors 'self'; " +
                    "base-uri 'none'; form-action 'none'";
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.Body.WriteAsync(html, context.RequestAborted);
            }
            else
            {
                var png = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
                if (png.Length > 2_000_000)
                {
                    context.Response.StatusCode = StatusCodes.Status502BadGateway;
                    return;
                }
                context.Response.ContentType = "image/png";
                // The panel is MELDANIX-owned local chrome, but a radio reference
                // artwork image must never grant this origin broader scripting
                // or framing authority through an inherited active-content CSP.
                context.Response.Headers["Content-Security-Policy"] = "default-src 'none'";
                await context.Response.Body.WriteAsync(png, context.RequestAborted);
            }
        }
        catch (Exception)
        {
            // On a timeout or a connection failure the response is a 503 with an empty body.
            if (!context.Response.HasStarted) context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        }
        return;
    }

    // Proxies the Host's list of receive audio devices, which the browser needs to choose the
    // device number for the stream below.
    if (context.Request.Path == "/api/rx-audio/devices" &&
        HttpMethods.IsGet(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync(
                "http://127.0.0.1:7610/api/rx-audio/devices", context.RequestAborted);
            var json = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            // Device lists over 64 KiB become 502; otherwise the Host's status and body pass
            // through unchanged.
            if (json.Length > 64 * 1024)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                return;
            }
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.Body.WriteAsync(json, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"error\":\"Host audio devices unavailable\"}");
            }
        }
        return;
    }

    // Matches any method. After the session check it requires a WebSocket upgrade, an allowed
    // Origin and a device number from 0 to 128.
    if (context.Request.Path == "/api/rx-audio/stream")
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        // Example: "?device=3" is forwarded as device=3; "-1", "129", a non-number or a missing
        // value gets 400.
        if (!context.WebSockets.IsWebSocketRequest || !AllowedOrigin(context) ||
            !int.TryParse(context.Request.Query["device"], out var deviceNumber) ||
            deviceNumber < 0 || deviceNumber > 128)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        // The Host socket is connected before the browser socket is accepted, so a Host failure
        // can still be reported as an ordinary 503 response.
        using var upstream = new ClientWebSocket();
        upstream.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            await upstream.ConnectAsync(
                new Uri("ws://127.0.0.1:7610/api/rx-audio/stream?device=" + deviceNumber),
                context.RequestAborted);
        }
        catch (Exception)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsync("Host receive audio unavailable.");
            return;
        }

        using var local = await context.WebSockets.AcceptWebSocketAsync();
        // One-way relay from Host to browser. Each read of up to 64 KiB is sent on with its
        // message type and end-of-message flag, so fragmented messages arrive whole, and nothing
        // from the browser is ever read.
        var buffer = new byte[64 * 1024];
        try
        {
            while (upstream.State == WebSocketState.Open &&
                   local.State == WebSocketState.Open &&
                   !context.RequestAborted.IsCancellationRequested)
            {
                var result = await upstream.ReceiveAsync(new ArraySegment<byte>(buffer),
                    context.RequestAborted);
                // A Close from the Host ends the loop, and the finally block then closes the
                // browser side with a normal closure.
                if (result.MessageType == WebSocketMessageType.Close) break;
                await local.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count),
                    result.MessageType, result.EndOfMessage, context.RequestAborted);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            // Each close is attempted only while that socket is still open. Errors are swallowed,
            // because the peer may have dropped the connection in the meantime.
            if (local.State == WebSocketState.Open)
            {
                try
                {
                    await local.CloseAsync(WebSocketCloseStatus.NormalClosure,
                        "RX audio stopped", CancellationToken.None);
                }
                catch
                {
                }
            }
            if (upstream.State == WebSocketState.Open)
            {
                try
                {
                    await upstream.CloseAsync(WebSocketCloseStatus.NormalClosure,
                        "RX audio stopped", CancellationToken.None);
                }
                catch
                {
                }
            }
        }
        return;
    }

    // Two-way transmit relay: binary audio goes from browser to Host, and only text messages come
    // back from Host to browser.
    if (context.Request.Path == "/api/tx-audio/stream")
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        if (!context.WebSockets.IsWebSocketRequest || !AllowedOrigin(context))
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var upstream = new ClientWebSocket();
        upstream.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        try
        {
            await upstream.ConnectAsync(
                new Uri("ws://127.0.0.1:7610/api/tx-audio/stream"),
                context.RequestAborted);
        }
        catch (Exception)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            await context.Response.WriteAsync("Host transmit audio unavailable.");
            return;
        }

        using var downstream = await context.WebSockets.AcceptWebSocketAsync();
        // Counted only after the browser socket is accepted. From here until the finally block,
        // POST /api/transmit/on passes its stream check.
        Interlocked.Increment(ref txAudioStreams);
        var relayFrames = 0L;
        var relayBytes = 0L;
        // Trace lines go to a log file beside the application binary; a failed write is ignored so
        // tracing cannot break the relay.
        var relayLog = Path.Combine(AppContext.BaseDirectory, "TxAudioGatewayTrace.log");
        void Trace(string eventName)
        {
            // Interlocked.Read gives a consistent 64-bit value while the relay loop is updating
            // the counters.
            try { File.AppendAllText(relayLog, $"[{DateTime.UtcNow:O}] {eventName} FRAMES={Interlocked.Read(ref relayFrames)} BYTES={Interlocked.Read(ref relayBytes)}\n"); } catch { }
        }
        Trace("OPEN");
        // Linked to the request abort. Either loop ending cancels it, which stops the other loop
        // too.
        using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var downstreamRead = Task.CompletedTask;
        try
        {
            // The background reader forwards Host-to-browser traffic. Only text reads that end a
            // message, of up to 2048 bytes, are sent on; binary data and text reads that do not
            // end a message are dropped.
            downstreamRead = Task.Run(async () =>
            {
                var hostBuffer = new byte[2048];
                try
                {
                    while (upstream.State == WebSocketState.Open &&
                           downstream.State == WebSocketState.Open &&
                           !relayCts.IsCancellationRequested)
                    {
                        var result = await upstream.ReceiveAsync(new ArraySegment<byte>(hostBuffer),
                            relayCts.Token);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        if (result.MessageType == WebSocketMessageType.Text && result.EndOfMessage)
                            await downstream.SendAsync(
                                new ArraySegment<byte>(hostBuffer, 0, result.Count),
                                WebSocketMessageType.Text, true, relayCts.Token);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Cancelling in finally means that when the Host side ends or fails, the
                    // browser-to-Host loop stops as well.
                    relayCts.Cancel();
                }
            });
            // Each browser audio message has to fit in one 16 KiB read. A binary read without
            // EndOfMessage ends the relay instead of being forwarded as a fragment.
            var buffer = new byte[16 * 1024];
            while (upstream.State == WebSocketState.Open &&
                   downstream.State == WebSocketState.Open &&
                   !relayCts.IsCancellationRequested)
            {
                var result = await downstream.ReceiveAsync(new ArraySegment<byte>(buffer),
                    relayCts.Token);
                if (result.MessageType == WebSocketMessageType.Close) break;
                // Text messages from the browser are skipped, so only binary frames ever reach the
                // Host's transmit endpoint.
                if (result.MessageType != WebSocketMessageType.Binary)
                    continue;
                if (!result.EndOfMessage) break;
                await upstream.SendAsync(
                        new ArraySegment<byte>(buffer, 0, result.Count),
                        WebSocketMessageType.Binary, true, relayCts.Token);
                var frame = Interlocked.Increment(ref relayFrames);
                Interlocked.Add(ref relayBytes, result.Count);
                // Example: trace lines are written at frames 1, 100, 200 and so on, each with the
                // running frame and byte totals.
                if (frame == 1 || frame % 100 == 0) Trace("RELAY");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            // The reader task is awaited before the counter drops, so the stream counts as open
            // until both directions have stopped.
            relayCts.Cancel();
            try { await downstreamRead; } catch { }
            Trace("CLOSE");
            Interlocked.Decrement(ref txAudioStreams);
            // CloseReceived is included so that a close handshake started by the peer is completed
            // from this side.
            if (upstream.State == WebSocketState.Open || upstream.State == WebSocketState.CloseReceived)
            {
                try
                {
                    await upstream.CloseAsync(WebSocketCloseStatus.NormalClosure,
                        "TX audio stopped", CancellationToken.None);
                }
                catch
                {
                }
            }
            if (downstream.State == WebSocketState.Open || downstream.State == WebSocketState.CloseReceived)
            {
                try
                {
                    await downstream.CloseAsync(WebSocketCloseStatus.NormalClosure,
                        "TX audio stopped", CancellationToken.None);
                }
                catch
                {
                }
            }
        }
        return;
    }

    // The allow-list runs before the session check, so an unlisted command gets 403 even without a
    // session. Allowed commands then need a session, POSTs also need an allowed Origin, and
    // transmit-on needs an open TX stream.
    if (context.Request.Path.StartsWithSegments("/api"))
    {
        var apiCommand = context.Request.Path.Value ?? "";
        // A GET is forwarded only for these exact paths; subpaths are not read-only.
        bool radioStatusReadOnly = apiCommand is
            "/api/frequency" or "/api/main-knob" or "/api/scope" or "/api/meters" or
            "/api/multi-popup" or "/api/frequency-panel" or "/api/left-accessories" or
            "/api/left-controls";
        // A POST is forwarded only for these exact paths or one of the four prefixes, and the
        // prefix rules below then narrow each prefix.
        bool radioCommandAllowed =
            apiCommand is "/api/main-knob" or "/api/sub-knob" or "/api/power/on" or "/api/power/off" or
                "/api/mode/set" or "/api/frequency/set" or "/api/connect" or
                "/api/transmit/on" or "/api/transmit/off" ||
            apiCommand.StartsWith("/api/multi-popup/", StringComparison.Ordinal) ||
            apiCommand.StartsWith("/api/frequency-panel/", StringComparison.Ordinal) ||
            apiCommand.StartsWith("/api/left-accessories/", StringComparison.Ordinal) ||
            apiCommand.StartsWith("/api/left-controls/", StringComparison.Ordinal);

        // The prefix rules below override the broad StartsWith above. "/api/multi-popup/3" and
        // "/api/multi-popup/state/3" pass; "/api/multi-popup/6" and "/api/multi-popup/state/4" do
        // not. The states are those the Host toggles: 2, 3 and 5.
        if (apiCommand.StartsWith("/api/multi-popup/", StringComparison.Ordinal))
        {
            var popup = apiCommand["/api/multi-popup/".Length..];
            radioCommandAllowed =
                (int.TryParse(popup, out var popupIndex) && popupIndex is >= 0 and <= 5) ||
                (popup.StartsWith("state/", StringComparison.Ordinal) &&
                 int.TryParse(popup["state/".Length..], out var popupState) && popupState is 2 or 3 or 5);
        }

        if (apiCommand.StartsWith("/api/frequency-panel/", StringComparison.Ordinal))
        {
            // The suffix is compared in uppercase but forwarded in its original case. Example:
            // "/api/frequency-panel/rit" passes and is sent to the Host as ".../rit".
            var control = apiCommand["/api/frequency-panel/".Length..].ToUpperInvariant();
            radioCommandAllowed = control is
                "RIT" or "ATX" or "XFC" or "KEY" or "DELTA-TX" or "CW-PITCH" or "DUAL" or
                "PBT1" or "PBT2" or "TUNE" or "KEY-SPEED" or "RITOFFSET" or "RIT-OFFSET" or
                "CLEAR" or "SPLIT" or "PITCH" or "MULTI" or "CHANGE" or "FILTER" or
                "APFTPF" or "MAINSUB";
        }

        if (apiCommand.StartsWith("/api/left-accessories/", StringComparison.Ordinal))
        {
            var control = apiCommand["/api/left-accessories/".Length..].ToUpperInvariant();
            // Any other suffix under this prefix, including an empty one, makes the command
            // disallowed.
            radioCommandAllowed = control is "NB" or "NR" or "TUNER";
        }

        if (apiCommand.StartsWith("/api/left-controls/", StringComparison.Ordinal))
        {
            var control = apiCommand["/api/left-controls/".Length..].ToUpperInvariant();
            radioCommandAllowed = control is
                "ANT" or "ATT" or "AGC" or "VOX" or "PAMP" or "COMP" or "IP";
        }

        // Example: GET "/api/power/on" and POST "/api/frequency" both get 403. "/api/main-knob" is
        // on both lists, so GET and POST are both forwarded. Methods other than GET and POST are
        // always refused.
        if (!(HttpMethods.IsGet(context.Request.Method) && radioStatusReadOnly) &&
            !(HttpMethods.IsPost(context.Request.Method) && radioCommandAllowed))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{\"error\":\"Gateway command not permitted\"}");
            return;
        }

        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var cookieBytes = Encoding.UTF8.GetBytes(cookie);
        var currentBytes = Encoding.UTF8.GetBytes(sessionToken);
        if (cookieBytes.Length != currentBytes.Length ||
            !CryptographicOperations.FixedTimeEquals(cookieBytes, currentBytes))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{\"error\":\"Gateway session expired\"}");
            return;
        }

        // Only POSTs need an allowed Origin; the read-only GETs do not.
        if (HttpMethods.IsPost(context.Request.Method) && !AllowedOrigin(context))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{\"error\":\"Gateway request origin rejected\"}");
            return;
        }

        // Switching transmit on is refused with 409 until a transmit audio relay is open.
        // Volatile.Read gives the current value written by other requests.
        if (HttpMethods.IsPost(context.Request.Method) && apiCommand == "/api/transmit/on" &&
            Volatile.Read(ref txAudioStreams) < 1)
        {
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{\"error\":\"Enable MIC first (TX audio stream not open).\"}");
            return;
        }

        if (HttpMethods.IsPost(context.Request.Method))
        {
            // Rejects early on a declared length. Bodies without a declared length are measured
            // after buffering, further down.
            if (context.Request.ContentLength is > 4096)
            {
                context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                return;
            }
        }

        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            // Only the path is forwarded; the query string of the browser's request is not sent to
            // the Host.
            using var upstream = new HttpRequestMessage(
                HttpMethods.IsGet(context.Request.Method) ? HttpMethod.Get : HttpMethod.Post,
                "http://127.0.0.1:7610" + apiCommand);
            if (HttpMethods.IsPost(context.Request.Method))
            {
                using var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body, context.RequestAborted);
                if (body.Length > 4096)
                {
                    context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }
                upstream.Content = new ByteArrayContent(body.ToArray());
                // The forwarded body is always labelled application/json, whatever content type
                // the browser sent.
                upstream.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }
            using var response = await client.SendAsync(upstream, context.RequestAborted);
            // The Host's status is copied first; if the body then proves larger than 2,000,000
            // bytes, the status is replaced with 502 before anything is written.
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            var json = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            if (json.Length > 2_000_000)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                return;
            }
            await context.Response.Body.WriteAsync(json, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"error\":\"Host command unavailable\"}");
            }
        }
        return;
    }

    // Returns the Host's /api/frequency status as JSON, under a session check and a 16 KiB size
    // limit.
    if (context.Request.Path == "/radio-status" && HttpMethods.IsGet(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync("Local browser login required.");
            return;
        }

        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync(
                "http://127.0.0.1:7610/api/frequency", HttpCompletionOption.ResponseHeadersRead,
                context.RequestAborted);
            if (!response.IsSuccessStatusCode)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                await context.Response.WriteAsync("Host status request failed.");
                return;
            }

            var json = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            if (json.Length > 16_384)
            {
                context.Response.StatusCode = StatusCodes.Status502BadGateway;
                await context.Response.WriteAsync("Host status response too large.");
                return;
            }

            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'none'";
            await context.Response.Body.WriteAsync(json, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Local radio Host unavailable.");
            }
        }
        return;
    }

    // Sends the browser to the panel when the session matches, and to the sign-in page otherwise.
    if (context.Request.Path == "/radio-live" && HttpMethods.IsGet(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.Redirect("/login");
            return;
        }

        context.Response.Redirect("/radio-panel");
        return;
    }

    // Expects a JSON body of 1 to 64 bytes, such as {"command":"on"}, from an allowed Origin, and
    // maps it to the Host's power on or power off command.
    if (context.Request.Path == "/radio-face-power" &&
        HttpMethods.IsPost(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!AllowedOrigin(context) || !context.Request.HasJsonContentType() ||
            context.Request.ContentLength is not (>= 1 and <= 64))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, cancellationToken: context.RequestAborted);
            if (!document.RootElement.TryGetProperty("command", out var commandElement) ||
                commandElement.ValueKind != JsonValueKind.String)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var command = commandElement.GetString() ?? "";
            // Only lowercase "on" or "off" is accepted. The value is inserted into the Host path,
            // so no other text can reach it.
            if (command is not ("on" or "off"))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            // The Host receives an empty JSON object; the browser's body is used only to choose
            // the command.
            using var requestContent = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                $"http://127.0.0.1:7610/api/power/{command}", requestContent,
                context.RequestAborted);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            var payload = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            // A Host reply over 8 KiB is not copied, so the browser gets the Host's status with an
            // empty body.
            if (payload.Length <= 8_192)
                await context.Response.Body.WriteAsync(payload, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Radio Host power request unavailable.");
            }
        }
        return;
    }
    // Power-on only. The 1 to 32 byte JSON body is checked for size and content type but never
    // parsed.
    if (context.Request.Path == "/radio-power-on" &&
        HttpMethods.IsPost(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!AllowedOrigin(context) || !context.Request.HasJsonContentType() ||
            context.Request.ContentLength is not (>= 1 and <= 32))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            using var requestContent = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                "http://127.0.0.1:7610/api/power/on", requestContent,
                context.RequestAborted);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            var payload = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            if (payload.Length <= 8_192)
                await context.Response.Body.WriteAsync(payload, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Radio Host power request unavailable.");
            }
        }
        return;
    }
    // Sets the frequency from a JSON body of up to 128 bytes that holds a numeric frequencyHz.
    if (context.Request.Path == "/radio-frequency-set" &&
        HttpMethods.IsPost(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!AllowedOrigin(context) || !context.Request.HasJsonContentType() ||
            context.Request.ContentLength is not (>= 1 and <= 128))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, cancellationToken: context.RequestAborted);
            // Strings, and through TryGetInt64 fractions such as 14074000.5, are rejected. Only
            // 30,000 to 60,000,000 Hz inclusive is accepted.
            if (!document.RootElement.TryGetProperty("frequencyHz", out var element) ||
                element.ValueKind != JsonValueKind.Number ||
                !element.TryGetInt64(out var frequencyHz) ||
                frequencyHz is < 30_000 or > 60_000_000)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("Invalid frequency.");
                return;
            }

            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            // The request to the Host is rebuilt from the checked value, so extra properties are
            // dropped. Example: {"frequencyHz":14074000,"x":1} is sent as
            // {"frequencyHz":14074000}.
            var payload = JsonSerializer.Serialize(new { frequencyHz });
            using var requestContent = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                "http://127.0.0.1:7610/api/frequency/set", requestContent, context.RequestAborted);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            var result = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            if (result.Length <= 8_192)
                await context.Response.Body.WriteAsync(result, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Radio Host frequency request unavailable.");
            }
        }
        return;
    }

    // Sets the mode from a JSON body of up to 128 bytes with a string "mode" property.
    if (context.Request.Path == "/radio-mode-set" &&
        HttpMethods.IsPost(context.Request.Method))
    {
        var cookie = context.Request.Cookies["meldanix_gateway_session"] ?? "";
        var bytes = Encoding.UTF8.GetBytes(cookie);
        var current = Encoding.UTF8.GetBytes(sessionToken);
        if (bytes.Length != current.Length || !CryptographicOperations.FixedTimeEquals(bytes, current))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!AllowedOrigin(context) || !context.Request.HasJsonContentType() ||
            context.Request.ContentLength is not (>= 1 and <= 128))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, cancellationToken: context.RequestAborted);
            if (!document.RootElement.TryGetProperty("mode", out var element) ||
                element.ValueKind != JsonValueKind.String)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var mode = element.GetString() ?? "";
            // The comparison is case-sensitive, so "ssb" is rejected with "Unsupported mode.".
            if (mode is not ("SSB" or "CW" or "RTTY" or "AM" or "FM"))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                await context.Response.WriteAsync("Unsupported mode.");
                return;
            }

            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            // The body is re-serialised from the checked mode string alone, so nothing else from
            // the browser's JSON reaches the Host.
            var payload = JsonSerializer.Serialize(new { mode });
            using var requestContent = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                "http://127.0.0.1:7610/api/mode/set", requestContent, context.RequestAborted);
            context.Response.StatusCode = (int)response.StatusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            var result = await response.Content.ReadAsByteArrayAsync(context.RequestAborted);
            if (result.Length <= 8_192)
                await context.Response.Body.WriteAsync(result, context.RequestAborted);
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync("Radio Host mode request unavailable.");
            }
        }
        return;
    }

    // Requests that match no branch above need the access key as a bearer token. The scheme word
    // matches in any letter case, and the token is trimmed.
    var authorization = context.Request.Headers.Authorization.ToString();
    const string bearer = "Bearer ";
    var suppliedBearer = authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase)
        ? authorization[bearer.Length..].Trim()
        : "";
    var suppliedBearerBytes = Encoding.UTF8.GetBytes(suppliedBearer);
    // The comparison is case-sensitive against the key exactly as read from the file, so the hex
    // letter case must match.
    var accessKeyBytes = Encoding.UTF8.GetBytes(accessKey);

    // Exact byte comparison with the existing high-entropy token.
    if (suppliedBearerBytes.Length != accessKeyBytes.Length ||
        !CryptographicOperations.FixedTimeEquals(suppliedBearerBytes, accessKeyBytes))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Bearer";
        await context.Response.WriteAsync("MELDANIXRemoteWeb gateway: AUTHENTICATION REQUIRED.\n");
        return;
    }

    // With a valid bearer token, reports only whether the Host answers HTTP within 3 seconds and
    // with what status; nothing from the Host's body is returned.
    if (context.Request.Path == "/upstream-status" &&
        HttpMethods.IsGet(context.Request.Method))
    {
        // Validate only the dedicated Host's HTTP listener, without its
        // managed WebSocket/radio controller path. No upstream token is sent.
        try
        {
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) };
            using var upstream = new HttpRequestMessage(
                HttpMethod.Get, "http://127.0.0.1:7610/");
            using var response = await client.SendAsync(
                upstream, HttpCompletionOption.ResponseHeadersRead,
                context.RequestAborted);
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(
                $"HOST REACHABLE (HTTP {(int)response.StatusCode}); RADIO ACCESS STILL DISABLED.\n");
        }
        catch (Exception)
        {
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsync(
                    "HOST UNREACHABLE; RADIO ACCESS STILL DISABLED.\n");
            }
        }
        return;
    }

    // Fail closed: nothing is forwarded.
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    await context.Response.WriteAsync(
        "MELDANIXRemoteWeb gateway: AUTHENTICATED, BUT RADIO ACCESS DISABLED.\n");
});

// Starts the server and blocks until the process shuts down.
app.Run();
