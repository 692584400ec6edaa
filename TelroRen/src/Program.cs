/*
 * Runs a local web server that lets a browser read and drive a networked radio through JSON
 * endpoints and static pages. Startup settles the settings file, picks HTTP or HTTPS listeners
 * from the setup dialog or environment variables, and adds Basic-auth checks when HTTPS is on. All
 * readback state sits in static fields guarded by the `sync` lock: events from the radio client
 * write it and GET handlers copy it out. POST handlers take the connected client under that lock,
 * then send commands outside it. Their answers say only that a readback is awaited, so the next
 * GET shows the result. Power-on and reconnect logic share the `connecting` flag and timestamps so
 * that only one login runs at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using TelroRen;

static partial class Program
{
    /// <summary>
    /// Path of the startup diagnostic log; `LogStartup` writes to it, so it must be set before the
    /// first `LogStartup` call in `Main`.
    /// </summary>
    static string httpsStartupLog;
    static string? operatorUser;
    static string? operatorPassword;
    /// <summary>
    /// The current radio client, or null while disconnected or while a connect or rebuild is in
    /// progress; read and replaced only under `sync`.
    /// </summary>
    static IcomLan? radio;
    /// <summary>
    /// Lock object guarding every mutable field here that is shared between request handlers and
    /// the radio client's event callbacks.
    /// </summary>
    static object sync;
    /// <summary>
    /// Last accepted scope sweep; kept between polls so that a poll with no new sweep can still
    /// return recent data.
    /// </summary>
    static int[]? scopeSamples;
    /// <summary>
    /// Counts accepted sweeps since the last connect, so a polling client can tell a fresh sweep
    /// from one it has already drawn.
    /// </summary>
    static long scopeVersion;
    static DateTime scopeReceivedUtc;
    static long scopeLowHz;
    /// <summary>
    /// Last frequency readback in Hz; 0 means none yet, which `SetModeAsync` treats as a high-band
    /// frequency.
    /// </summary>
    static long frequencyHz;
    static long scopeHighHz;
    /// <summary>
    /// Seven meter readings, indexed in the order of the list built in the `FullStateChanged`
    /// handler; a null slot has no reading yet.
    /// </summary>
    static int?[] meterValues;
    /// <summary>
    /// Parallel to `meterValues`; `DateTime.MinValue` marks a slot that has never changed, which
    /// `GetMeters` turns into null.
    /// </summary>
    static DateTime[] meterUpdatedUtc;
    /// <summary>
    /// Three readback levels in the order AF gain, RF gain, squelch, filled by the
    /// `FullStateChanged` handler.
    /// </summary>
    static int?[] mainKnobLevels;
    /// <summary>
    /// Single-slot gate for MAIN knob commands; `WaitAsync(0)` makes a second request fail at once
    /// with a conflict instead of queueing behind the first.
    /// </summary>
    static SemaphoreSlim mainKnobGate;
    /// <summary>
    /// Six MULTI readbacks indexed like the `index` route parameter of `SetMultiAsync`.
    /// </summary>
    static int?[] multiReadback;
    /// <summary>
    /// Three on/off readbacks: the DigiSel, manual-notch and monitor states, in that order.
    /// </summary>
    static bool?[] multiEnabled;
    static SemaphoreSlim multiGate;
    /// <summary>
    /// Mode text from the radio; "---" until the first readback arrives.
    /// </summary>
    static string mode;
    static int? panelPbt1;
    static int? panelPbt2;
    static int? panelKeySpeed;
    static int? panelCwPitch;
    static bool? panelRit;
    static bool? panelDeltaTx;
    static int? panelRitOffset;
    static SemaphoreSlim frequencyPanelGate;
    static int?[] subKnobLevels;
    static SemaphoreSlim accessoryGate;
    static SemaphoreSlim subKnobGate;
    static SemaphoreSlim leftControlGate;
    static SemaphoreSlim frequencySetGate;
    /// <summary>
    /// Status text for the UI, set by connect logic and by the client's `StatusChanged` event.
    /// </summary>
    static string status;
    static string error;
    /// <summary>
    /// True while `ConnectRadioAsync` runs; it stops a second login and stops
    /// `RebuildAfterWakeAsync` from starting one at the same time.
    /// </summary>
    static bool connecting;
    /// <summary>
    /// Power state shown to the user; it moves between UNKNOWN, the two "request sent" texts and
    /// the "frequency received" text.
    /// </summary>
    static string powerIndicator;
    static string radioSettingsPath;
    /// <summary>
    /// Time of the last non-zero frequency readback, compared with `powerRequestedUtc` to judge
    /// whether the radio answered after a power request.
    /// </summary>
    static DateTime lastFrequencyUtc;
    /// <summary>
    /// Time of the latest power command; `RebuildAfterWakeAsync` uses it to detect that a newer
    /// request has superseded its own.
    /// </summary>
    static DateTime powerRequestedUtc;
    static SemaphoreSlim txGate;
    static SemaphoreSlim txAudioGate;
    static WebApplication app;
    static bool httpsEnabled;
    static string? lanAddress;

    /// <summary>
    /// Settles the settings file, chooses listeners, builds the host, resets shared state, maps
    /// routes and then blocks in `app.Run` until shutdown; routes and state must be in place before
    /// `Run`.
    /// </summary>
    static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        // Credentials now live in a subfolder; the older path one level up is migrated once if
        // only it exists.
        radioSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELDANIX Software Works", "MELDANIX RemoteWEB", "Credentials", "radio-settings.json");
        string legacySettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELDANIX Software Works", "MELDANIX RemoteWEB", "radio-settings.json");
        // Migration runs only when the new file is absent, so an existing new file is never
        // overwritten by the old one.
        if (!File.Exists(radioSettingsPath) && File.Exists(legacySettingsPath))
        {
            string legacy = File.ReadAllText(legacySettingsPath);
            // A blank old file is left alone and not copied, so the setup dialog still sees no
            // settings.
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(radioSettingsPath)!);
                File.WriteAllText(radioSettingsPath, legacy);
                // The old file is deleted only after the copy reads back identical, so a failed
                // write never loses the settings.
                if (File.ReadAllText(radioSettingsPath) == legacy) File.Delete(legacySettingsPath);
            }
        }

        // Under the startup manager the interactive dialog is skipped, so the settings file has to
        // exist already; otherwise the dialog runs and a false return (setup abandoned) exits
        // before any host starts.
        if (Environment.GetEnvironmentVariable("MELDANIX_REMOTE_STARTUP_MANAGED") == "1")
        {
            if (!File.Exists(radioSettingsPath))
                throw new InvalidOperationException("Radio settings are missing. Configure them in MELDANIX RemoteWEB Startup.");
        }
        else if (!RadioSetupDialog.Run(radioSettingsPath))
        {
            return;
        }

        // Dialog values take precedence, and environment variables fill in when the dialog left a
        // value unset.
        lanAddress = RadioSetupDialog.HttpsLanIp ?? Environment.GetEnvironmentVariable("MELDANIX_REMOTE_LAN_IP");
        string? pfxPath = RadioSetupDialog.HttpsPfx ?? Environment.GetEnvironmentVariable("MELDANIX_REMOTE_HTTPS_PFX");
        string? pfxPassword = RadioSetupDialog.HttpsPassword ?? Environment.GetEnvironmentVariable("MELDANIX_REMOTE_HTTPS_PASSWORD");
        httpsStartupLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELDANIX Software Works", "MELDANIX RemoteWEB", "HttpsStartup.log");
        // Logs only whether the certificate and login were supplied, never the password values
        // themselves.
        LogStartup($"Setup completed; HTTPS selected={!string.IsNullOrWhiteSpace(pfxPath)}; LAN IP={lanAddress ?? "(none)"}; PFX present={!string.IsNullOrWhiteSpace(pfxPath) && File.Exists(pfxPath)}; operator login supplied={!string.IsNullOrWhiteSpace(RadioSetupDialog.OperatorUser)}");

        // The HTTPS listener binds to the LAN address, so a certificate without an address cannot
        // be used.
        if (!string.IsNullOrWhiteSpace(pfxPath) && string.IsNullOrWhiteSpace(lanAddress))
            throw new InvalidOperationException("MELDANIX_REMOTE_HTTPS_PFX requires MELDANIX_REMOTE_LAN_IP.");

        if (!string.IsNullOrWhiteSpace(lanAddress))
        {
            // Accepts only IPv4 addresses in private ranges; after this check `parsed` is non-null
            // and is used for binding below.
            if (!IPAddress.TryParse(lanAddress, out IPAddress? parsed) || parsed.AddressFamily != AddressFamily.InterNetwork || !IsPrivateLan(parsed))
                throw new InvalidOperationException("MELDANIX_REMOTE_LAN_IP must be a private LAN IPv4 address on this PC.");
            if (!string.IsNullOrWhiteSpace(pfxPath))
            {
                string fullPfxPath = Path.GetFullPath(pfxPath);
                if (!File.Exists(fullPfxPath)) throw new FileNotFoundException("HTTPS certificate PFX not found.", fullPfxPath);
                // The password opens the PFX; `HasPrivateKey` is then checked because a
                // certificate without its key cannot serve TLS.
                X509Certificate2 certificate = new(fullPfxPath, pfxPassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                if (!certificate.HasPrivateKey) throw new InvalidOperationException("HTTPS PFX must include its private key.");
                LogStartup($"PFX loaded successfully; subject={certificate.Subject}; expires={certificate.NotAfter:yyyy-MM-dd}; private key=yes; planned HTTPS endpoint={parsed}:7611");
                // With HTTPS, plain HTTP stays on loopback port 7610 and the LAN gets HTTPS only
                // on 7611.
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.Listen(IPAddress.Loopback, 7610);
                    options.Listen(parsed, 7611, listen => listen.UseHttps(certificate));
                });
            }
            else
            {
                // Without a certificate, both loopback and the LAN address serve plain HTTP on
                // port 7610.
                builder.WebHost.UseUrls("http://127.0.0.1:7610", $"http://{parsed}:7610");
            }
        }
        else
        {
            // No LAN address means the UI is reachable from this machine only.
            builder.WebHost.UseUrls("http://127.0.0.1:7610");
        }

        app = builder.Build();
        operatorUser = RadioSetupDialog.OperatorUser ?? Environment.GetEnvironmentVariable("MELDANIX_REMOTE_OPERATOR_USER");
        operatorPassword = RadioSetupDialog.OperatorPassword ?? Environment.GetEnvironmentVariable("MELDANIX_REMOTE_OPERATOR_PASSWORD");
        httpsEnabled = !string.IsNullOrWhiteSpace(pfxPath);
        // The length check reads `operatorPassword.Length` only after the null-or-blank test has
        // passed, so it never sees null; HTTPS without a login of at least 8 characters stops
        // startup.
        if (httpsEnabled && (string.IsNullOrWhiteSpace(operatorUser) || string.IsNullOrWhiteSpace(operatorPassword) || operatorPassword.Length < 8))
            throw new InvalidOperationException("HTTPS requires operator username and password (at least 8 characters).");
        // Added before static files and endpoints, so it guards pages and API calls alike; with
        // HTTP only, no login is asked for.
        if (httpsEnabled) app.Use(OperatorAuthAsync);

        // Shared state is set up after `Build` but before `Run`, so no request or radio event can
        // find a null array.
        sync = new object();
        radio = null;
        frequencyHz = 0;
        mode = "---";
        multiReadback = new int?[6];
        multiEnabled = new bool?[3];
        panelPbt1 = null;
        panelPbt2 = null;
        panelKeySpeed = null;
        panelCwPitch = null;
        panelRitOffset = null;
        panelRit = null;
        panelDeltaTx = null;
        subKnobLevels = new int?[3];
        mainKnobLevels = new int?[3];
        meterValues = new int?[7];
        meterUpdatedUtc = new DateTime[7];
        status = "NOT CONNECTED";
        error = "";
        connecting = false;
        lastFrequencyUtc = DateTime.MinValue;
        powerRequestedUtc = DateTime.MinValue;
        powerIndicator = "UNKNOWN";
        scopeSamples = null;
        scopeVersion = 0;
        scopeLowHz = 0;
        scopeHighHz = 0;
        scopeReceivedUtc = DateTime.MinValue;

        // Registered before the static-file middleware, so the audio service's own setup takes
        // effect ahead of the file pipeline.
        TelroRen.RxAudioService.Register(app);
        // Must come before `UseStaticFiles` so that "/" is rewritten to the default page before
        // files are looked up.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.MapGet("/health", Health);
        app.MapGet("/api/scope", GetScope);
        app.MapGet("/api/meters", GetMeters);
        app.MapGet("/api/main-knob", GetMainKnob);
        // Gates are created before `Run`, so a handler never meets a null semaphore.
        mainKnobGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/main-knob", SetMainKnobAsync);
        frequencyPanelGate = new SemaphoreSlim(1, 1);
        multiGate = new SemaphoreSlim(1, 1);
        app.MapGet("/api/multi-popup", GetMultiPopup);
        // The literal "state" segment keeps this route apart from the numeric `{index:int}` route
        // below.
        app.MapPost("/api/multi-popup/state/{index:int}", ToggleMultiStateAsync);
        app.MapPost("/api/multi-popup/{index:int}", SetMultiAsync);
        app.MapGet("/api/frequency-panel", GetFrequencyPanel);
        app.MapPost("/api/frequency-panel/{action}", FrequencyPanelActionAsync);
        app.MapGet("/api/left-accessories", GetLeftAccessories);
        accessoryGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/left-accessories/{control}", ToggleAccessoryAsync);
        subKnobGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/sub-knob", SetSubKnobAsync);
        app.MapGet("/api/left-controls", GetLeftControls);
        leftControlGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/left-controls/{control}", LeftControlAsync);
        frequencySetGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/frequency/set", SetFrequencyAsync);
        app.MapPost("/api/mode/set", SetModeAsync);
        app.MapGet("/api/frequency", GetFrequency);
        app.MapPost("/api/connect", ConnectAsync);
        app.MapPost("/api/power/{command}", PowerAsync);
        txGate = new SemaphoreSlim(1, 1);
        app.MapPost("/api/transmit/{command}", TransmitAsync);
        txAudioGate = new SemaphoreSlim(1, 1);
        app.Map("/api/tx-audio/stream", TxAudio);
        // Disposing on shutdown closes the radio session before the process exits.
        app.Lifetime.ApplicationStopping.Register(DisposeRadio);
        app.Lifetime.ApplicationStarted.Register(OnStarted);

        // Startup failures such as a port already in use or a bad certificate surface from `Run`;
        // they are logged to the diagnostic file, then rethrown.
        try
        {
            LogStartup("Starting ASP.NET Core host...");
            app.Run();
            LogStartup("Host stopped normally.");
        }
        catch (Exception ex)
        {
            LogStartup("HOST STARTUP FAILURE: " + ex);
            Console.Error.WriteLine("HTTPS/server startup failed. Diagnostic file: " + httpsStartupLog);
            throw;
        }
    }

    internal static bool IsPrivateLan(IPAddress ip)
    {
        byte[] bytes = ip.GetAddressBytes();
        if (bytes[0] == 10) return true;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
        return bytes[0] == 192 && bytes[1] == 168;
    }

    /// <summary>
    /// Appends timestamped power-handling events next to the executable; write errors are swallowed
    /// so tracing can never fail a request.
    /// </summary>
    internal static void PowerTrace(string message)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "PowerRecoveryTrace.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Always writes the line to the console; if the file write fails it reports on stderr and
    /// continues, so logging never aborts startup.
    /// </summary>
    static void LogStartup(string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
        Console.WriteLine(line);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(httpsStartupLog)!);
            File.AppendAllText(httpsStartupLog, line + Environment.NewLine);
        }
        catch (Exception ex) { Console.Error.WriteLine("HTTPS diagnostic log write failed: " + ex.Message); }
    }

    /// <summary>
    /// Basic-auth middleware. Requests on the plain-HTTP loopback listener pass straight through,
    /// and HTTPS requests must carry the operator login or get 401.
    /// </summary>
    static async Task OperatorAuthAsync(HttpContext context, RequestDelegate next)
    {
        if (!context.Request.IsHttps) { await next(context); return; }
        string header = context.Request.Headers.Authorization.ToString();
        bool authorized = false;
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Skips the six-character "Basic " prefix; bad Base64 throws `FormatException`,
                // which is caught below and leaves the request unauthorized.
                byte[] decoded = Convert.FromBase64String(header.Substring(6).Trim());
                // Decoded credentials over 4096 bytes are rejected without parsing.
                if (decoded.Length <= 4096)
                {
                    string credentials = Encoding.UTF8.GetString(decoded);
                    // Splits at the first colon, so the password may itself contain colons; `colon
                    // > 0` rejects an empty user name.
                    int colon = credentials.IndexOf(':');
                    if (colon > 0)
                    {
                        string user = credentials.Substring(0, colon);
                        string password = credentials.Substring(colon + 1);
                        // Both sides are hashed to 32-byte SHA-256 digests, so `FixedTimeEquals`
                        // compares equal-length inputs whatever the lengths typed.
                        byte[] userHash = SHA256.HashData(Encoding.UTF8.GetBytes(user));
                        byte[] expectedUserHash = SHA256.HashData(Encoding.UTF8.GetBytes(operatorUser!));
                        byte[] passwordHash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
                        byte[] expectedPasswordHash = SHA256.HashData(Encoding.UTF8.GetBytes(operatorPassword!));
                        authorized = CryptographicOperations.FixedTimeEquals(userHash, expectedUserHash)
                            && CryptographicOperations.FixedTimeEquals(passwordHash, expectedPasswordHash);
                    }
                }
            }
            catch (FormatException) { }
        }
        if (!authorized)
        {
            // The challenge header makes browsers show a login prompt, and `no-store` keeps the
            // 401 response out of caches.
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"MELDANIX RemoteWEB LAN Test\", charset=\"UTF-8\"";
            context.Response.Headers.CacheControl = "no-store";
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        await next(context);
    }

    /// <summary>
    /// Health probe: reports whether a radio session exists, with no lock and no radio traffic.
    /// </summary>
    static IResult Health()
        => Results.Json(new { product = "MELDANIX Remote Station Web Edition", handoff = "", radioConnected = radio?.Connected ?? false });

    /// <summary>
    /// Each poll moves the newest sweep from the client into the cache under `sync`, so polling is
    /// what advances `scopeVersion`.
    /// </summary>
    static IResult GetScope()
    {
        lock (sync)
        {
            bool connected = radio?.Connected == true && radio.Active;
            // Only sweeps of exactly 689 samples are accepted; any other length leaves the cache
            // and version unchanged.
            if (connected && radio!.TryTakeLatestScopeSweep(out int[] sweep) && sweep.Length == 689)
            {
                scopeSamples = sweep;
                scopeVersion++;
                scopeReceivedUtc = DateTime.UtcNow;
            }
            // Samples are withheld when the session is down or the last sweep is 5 s old or more;
            // for example, a sweep cached at t=0 is served up to t=4.9 and returns null at t=5,
            // though `version` and `receivedUtc` stay visible.
            return Results.Json(new
            {
                connected,
                scopePacketsSeen = radio?.ScopePacketsSeen ?? 0L,
                scopeSweepsAccepted = radio?.ScopeSweepsAccepted ?? 0L,
                version = scopeVersion,
                receivedUtc = scopeReceivedUtc == DateTime.MinValue ? null : (DateTime?)scopeReceivedUtc,
                lowHz = scopeLowHz,
                frequencyHz,
                highHz = scopeHighHz,
                samples = connected && scopeReceivedUtc != DateTime.MinValue && (DateTime.UtcNow - scopeReceivedUtc).TotalSeconds < 5 ? scopeSamples : null
            });
        }
    }

    /// <summary>
    /// Returns the cached meter arrays; slots never updated report a null timestamp instead of
    /// `DateTime.MinValue`.
    /// </summary>
    static IResult GetMeters()
    {
        lock (sync)
        {
            return Results.Json(new
            {
                connected = radio?.Connected ?? false,
                values = meterValues,
                updatedUtc = meterUpdatedUtc.Select(t => t == DateTime.MinValue ? default(DateTime?) : t).ToArray()
            });
        }
    }

    static IResult GetMainKnob()
    {
        lock (sync) return Results.Json(new { connected = radio?.Connected == true && radio.Active, levels = mainKnobLevels });
    }

    /// <summary>
    /// Function must be 1–3 and value 0–255; invalid input is rejected before the gate is taken.
    /// The new level shows up later through `FullStateChanged` in `mainKnobLevels`.
    /// </summary>
    static async Task<IResult> SetMainKnobAsync(MainKnobRequest request)
    {
        if (request.Function < 1 || request.Function > 3 || request.Value < 0 || request.Value > 255)
            return Results.BadRequest(new { error = "Invalid MAIN knob function or value." });
        bool acquired = await mainKnobGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "MAIN knob command in progress." });
        try
        {
            IcomLan? active;
            // The client is taken under the lock, and the await happens outside it because `lock`
            // cannot span an await; the radio must be both connected and active.
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect and power on IC-7610 first." });
            await active.SetMainLevelAsync((byte)request.Function, request.Value);
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { mainKnobGate.Release(); }
    }

    static IResult GetMultiPopup()
    {
        lock (sync)
        {
            return Results.Json(new
            {
                connected = radio?.Connected == true && radio.Active,
                levels = multiReadback,
                enabled = multiEnabled,
                autoNotch = radio?.AutoNotchEnabled,
                manualNotch = radio?.ManualNotchEnabled
            });
        }
    }

    /// <summary>
    /// Only indexes 2, 3 and 5 have an on/off state; every toggle needs the current readback,
    /// because the command sends the opposite of it.
    /// </summary>
    static async Task<IResult> ToggleMultiStateAsync(int index)
    {
        if (index != 2 && index != 3 && index != 5) return Results.BadRequest(new { error = "No state toggle for this control" });
        bool acquired = await multiGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "MULTI command busy" });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect radio first" });
            if (index == 3)
            {
                // The notch cycle depends on both notch flags, so it waits until the auto and
                // manual states have both been read back.
                if (!active.AutoNotchEnabled.HasValue || !active.ManualNotchEnabled.HasValue)
                    return Results.BadRequest(new { error = "Waiting for NOTCH state readback" });
                await active.CycleMultiNotchStateAsync();
            }
            else
            {
                bool? current = index == 2 ? active.DigiSelEnabled : active.MonitorEnabled;
                if (!current.HasValue) return Results.BadRequest(new { error = "Waiting for state readback" });
                // Index 2 toggles the DigiSel state and index 5 the monitor state, each with its
                // own sub-command byte.
                await active.SetMultiStateAsync(index == 2 ? (byte)0x4E : (byte)0x45, !current.Value);
            }
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { multiGate.Release(); }
    }

    /// <summary>
    /// Sets one of six MULTI levels; the index is checked against 0–5 before the gate, and values
    /// are clamped rather than rejected.
    /// </summary>
    static async Task<IResult> SetMultiAsync(int index, PanelActionRequest req)
    {
        if (index < 0 || index > 5) return Results.BadRequest(new { error = "Invalid MULTI function" });
        bool acquired = await multiGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "MULTI command busy" });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect radio first" });
            if (index == 4)
            {
                // Notch width takes only 0–2, so 7 is sent as 2 and −1 as 0.
                await active.SetMultiNotchWidthAsync((int)Math.Clamp(req.Value, 0L, 2L));
            }
            else
            {
                // The index picks the sub-command by its position in this table; the level is
                // clamped to 0–255, so 300 is sent as 255.
                byte[] subCommands = [0x0A, 0x0B, 0x13, 0x0D, 0x00, 0x15];
                await active.SetMultiLevelAsync(subCommands[index], (int)Math.Clamp(req.Value, 0L, 255L));
            }
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { multiGate.Release(); }
    }

    /// <summary>
    /// Mixes flags read live from the client's properties with panel values cached by
    /// `FullStateChanged`; flags are null while disconnected.
    /// </summary>
    static IResult GetFrequencyPanel()
    {
        lock (sync)
        {
            IcomLan? active = radio?.Connected == true && radio.Active ? radio : null;
            return Results.Json(new
            {
                connected = active != null,
                split = active?.SplitEnabled,
                dual = active?.DualwatchEnabled,
                sub = active?.SubSelected,
                filter = active?.ReceiveFilter,
                apf = active?.ApfSetting,
                tpf = active?.TpfEnabled,
                mode,
                pbt1 = panelPbt1,
                pbt2 = panelPbt2,
                keySpeed = panelKeySpeed,
                cwPitch = panelCwPitch,
                rit = panelRit,
                deltaTx = panelDeltaTx,
                ritOffset = panelRitOffset,
                frequencyHz
            });
        }
    }

    /// <summary>
    /// Runs one named control under a single gate; the action name is matched case-insensitively
    /// and unknown names give 400.
    /// </summary>
    static async Task<IResult> FrequencyPanelActionAsync(string action, PanelActionRequest req)
    {
        bool acquired = await frequencyPanelGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "Frequency panel command in progress" });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect and power on IC-7610 first." });
            string key = action.ToUpperInvariant();
            switch (key)
            {
                case "SPLIT":
                    // Toggles need a known current state because they send its opposite; until the
                    // first readback they answer 400.
                    if (!active.SplitEnabled.HasValue) return Results.BadRequest(new { error = "Awaiting SPLIT readback" });
                    await active.SetSplitEnabledAsync(!active.SplitEnabled.Value);
                    break;
                case "DUAL":
                    if (!active.DualwatchEnabled.HasValue) return Results.BadRequest(new { error = "Awaiting DUAL-W readback" });
                    await active.SetDualwatchEnabledAsync(!active.DualwatchEnabled.Value);
                    break;
                case "MAINSUB":
                    if (!active.SubSelected.HasValue) return Results.BadRequest(new { error = "Awaiting MAIN/SUB readback" });
                    await active.SetMainSubSelectionAsync(!active.SubSelected.Value);
                    break;
                case "CHANGE":
                    await active.ExchangeMainSubAsync();
                    break;
                case "XFC":
                    // Any non-zero `Value` selects one side and zero the other.
                    await active.SelectMainSubAsync(req.Value != 0);
                    break;
                case "FILTER":
                    if (!active.ReceiveFilter.HasValue) return Results.BadRequest(new { error = "Awaiting FILTER readback" });
                    // Cycles the filter 1 → 2 → 3 → 1; a readback of 3 or more wraps to 1.
                    await active.SetReceiveFilterAsync(active.ReceiveFilter.Value >= 3 ? 1 : active.ReceiveFilter.Value + 1);
                    break;
                case "APFTPF":
                    // Passes the last mode readback, since the command takes the current mode as
                    // input.
                    await active.ToggleApfTpfAsync(mode);
                    break;
                case "PBT1":
                case "PBT2":
                    // Both PBT controls share one call and are told apart by a byte; the level is
                    // clamped to 0–255.
                    await active.SetTwinPbtLevelAsync((byte)(key == "PBT1" ? 7 : 8), (int)Math.Clamp(req.Value, 0L, 255L));
                    break;
                case "PITCH":
                case "KEY":
                    await active.SetKeySpeedPitchLevelAsync((byte)(key == "KEY" ? 12 : 9), (int)Math.Clamp(req.Value, 0L, 255L));
                    break;
                case "RIT":
                    await active.ToggleRitDeltaTxAsync(1);
                    break;
                case "ATX":
                    await active.ToggleRitDeltaTxAsync(2);
                    break;
                case "CLEAR":
                    await active.ClearRitDeltaTxOffsetAsync();
                    break;
                case "RITOFFSET":
                    // Offset is clamped to ±9999, so 12000 is sent as 9999.
                    await active.SetRitDeltaTxOffsetAsync((int)Math.Clamp(req.Value, -9999L, 9999L));
                    break;
                case "TUNE":
                    // Same 30 kHz–60 MHz range as `SetFrequencyAsync`, but here an out-of-range
                    // value is rejected, not clamped.
                    if (req.Value < 30000 || req.Value > 60000000) return Results.BadRequest(new { error = "Frequency out of range" });
                    await active.SetFrequencyAsync(req.Value);
                    break;
                case "MULTI":
                    await active.SetMultiLevelAsync(0x0A, (int)Math.Clamp(req.Value, 0L, 255L));
                    break;
                default:
                    return Results.BadRequest(new { error = "Unknown frequency control" });
            }
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { frequencyPanelGate.Release(); }
    }

    static IResult GetLeftAccessories()
    {
        lock (sync)
        {
            IcomLan? active = radio?.Connected == true && radio.Active ? radio : null;
            return Results.Json(new
            {
                connected = active != null,
                tuner = active?.TunerEnabled,
                nb = active?.NoiseBlankerEnabled,
                nr = active?.NoiseReductionEnabled,
                subLevels = subKnobLevels
            });
        }
    }

    /// <summary>
    /// Toggles tuner, NB or NR from the current readback; NB and NR use synchronous calls on the
    /// client, the tuner an async one.
    /// </summary>
    static async Task<IResult> ToggleAccessoryAsync(string control)
    {
        bool acquired = await accessoryGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "Left accessory command in progress." });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect and power on IC-7610 first." });
            switch (control.ToUpperInvariant())
            {
                case "TUNER":
                    if (!active.TunerEnabled.HasValue) return Results.BadRequest(new { error = "Awaiting tuner state readback." });
                    await active.SetTunerEnabledAsync(!active.TunerEnabled.Value);
                    break;
                case "NB":
                    if (!active.NoiseBlankerEnabled.HasValue) return Results.BadRequest(new { error = "Awaiting NB state readback." });
                    active.SetNoiseBlanker(!active.NoiseBlankerEnabled.Value);
                    break;
                case "NR":
                    if (!active.NoiseReductionEnabled.HasValue) return Results.BadRequest(new { error = "Awaiting NR state readback." });
                    active.SetNoiseReduction(!active.NoiseReductionEnabled.Value);
                    break;
                default:
                    return Results.BadRequest(new { error = "Unknown accessory." });
            }
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { accessoryGate.Release(); }
    }

    /// <summary>
    /// Accepts function 1 or 2 only, with a value of 0–255, checked before the gate.
    /// </summary>
    static async Task<IResult> SetSubKnobAsync(MainKnobRequest request)
    {
        if (request.Function < 1 || request.Function > 2 || request.Value < 0 || request.Value > 255)
            return Results.BadRequest(new { error = "Invalid SUB knob value." });
        bool acquired = await subKnobGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "SUB knob busy." });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect and power on IC-7610 first." });
            await active.SetSubLevelAsync((byte)request.Function, request.Value);
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { subKnobGate.Release(); }
    }

    static IResult GetLeftControls()
    {
        lock (sync)
        {
            IcomLan? active = radio?.Connected == true && radio.Active ? radio : null;
            return Results.Json(new
            {
                connected = active != null,
                antenna = active?.Antenna,
                preamp = active?.Preamp,
                attenuatorDb = active?.AttenuatorDb,
                ipPlus = active?.IpPlusEnabled,
                agc = active?.AgcSpeed,
                vox = active?.VoxEnabled,
                comp = active?.CompressorEnabled
            });
        }
    }

    /// <summary>
    /// Steps or toggles receiver and transmit settings. Unlike the other toggle handlers it does
    /// not wait for a readback: unknown states count as defaults.
    /// </summary>
    static async Task<IResult> LeftControlAsync(string control)
    {
        bool acquired = await leftControlGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "Control request already in progress." });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "IC-7610 LAN is not ACTIVE." });
            switch (control.ToUpperInvariant())
            {
                case "ANT":
                    // With no antenna readback the value counts as 0, so the first press selects
                    // 2; 2 goes to 1 and any other value to 2.
                    active.SetAntenna(active.Antenna.GetValueOrDefault() == 2 ? 1 : 2);
                    break;
                case "PAMP":
                    // Cycles preamp 0 → 1 → 2 → 0; an unknown state counts as 0, so the first
                    // press sends 1.
                    active.SetPreamp((active.Preamp.GetValueOrDefault() + 1) % 3);
                    break;
                case "ATT":
                    int attenuator = active.AttenuatorDb.GetValueOrDefault();
                    // Steps by 3 dB and wraps at 45: 42 becomes 45, then 45 becomes 0.
                    active.SetAttenuatorDb(attenuator >= 45 ? 0 : attenuator + 3);
                    break;
                case "IP":
                    active.SetIpPlus(!active.IpPlusEnabled.GetValueOrDefault());
                    break;
                case "AGC":
                    // Unknown AGC counts as 2, so the first press sends 3; 3 or more wraps to 1.
                    int agc = active.AgcSpeed.GetValueOrDefault(2);
                    await active.SetAgcSpeedAsync(agc >= 3 ? 1 : agc + 1);
                    break;
                case "VOX":
                    await active.SetVoxEnabledAsync(!active.VoxEnabled.GetValueOrDefault());
                    break;
                case "COMP":
                    await active.SetCompressorEnabledAsync(!active.CompressorEnabled.GetValueOrDefault());
                    break;
                default:
                    return Results.BadRequest(new { error = "Unknown left-column control." });
            }
            return Results.Ok(new { requested = control, awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { leftControlGate.Release(); }
    }

    /// <summary>
    /// Rejects frequencies outside 30,000–60,000,000 Hz before taking the gate, so an invalid
    /// request never blocks a valid one.
    /// </summary>
    static async Task<IResult> SetFrequencyAsync(FrequencySetRequest request)
    {
        if (request.FrequencyHz < 30000 || request.FrequencyHz > 60000000)
            return Results.BadRequest(new { error = "Frequency must be between 0.03000 and 60.00000 MHz." });
        bool acquired = await frequencySetGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "Frequency request already in progress." });
        try
        {
            IcomLan? active;
            lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "Connect and power on the IC-7610 first." });
            await active.SetFrequencyAsync(request.FrequencyHz);
            return Results.Ok(new { requestedHz = request.FrequencyHz, awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { frequencySetGate.Release(); }
    }

    /// <summary>
    /// Sends a mode without a gate; PSK, DATA and unknown names map to an empty string and return
    /// 400.
    /// </summary>
    static async Task<IResult> SetModeAsync(ModeSelection request)
    {
        IcomLan? active;
        lock (sync) active = radio?.Connected == true && radio.Active ? radio : null;
        if (active == null) return Results.BadRequest(new { error = "Connect and power on the IC-7610 first." });
        // SSB becomes LSB below 10 MHz, else USB; 7,074,000 Hz gives LSB and 14,074,000 Hz gives
        // USB. An unknown frequency of 0 also gives USB because of the `> 0` test.
        string radioMode = (request.Mode ?? "").ToUpperInvariant() switch
        {
            "SSB" => frequencyHz > 0 && frequencyHz < 10000000 ? "LSB" : "USB",
            "CW" => "CW",
            "RTTY" => "RTTY",
            "AM" => "AM",
            "FM" => "FM",
            _ => ""
        };
        if (radioMode.Length == 0)
            return Results.BadRequest(new { error = "PSK/DATA require the IC-7610 data-mode command; not enabled in this handoff." });
        try
        {
            await active.SetModeAsync(radioMode);
            // Asks for a fresh frequency-and-mode readback, so the `StateChanged` handler updates
            // `mode` soon after the change.
            active.QueryFrequencyAndMode();
            return Results.Ok(new { awaitingReadback = true });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
    }

    /// <summary>
    /// Main polling snapshot; `transmitting` is null while no session exists.
    /// </summary>
    static IResult GetFrequency()
    {
        lock (sync)
        {
            return Results.Json(new
            {
                connected = radio?.Connected ?? false,
                frequencyHz,
                mode,
                status,
                error,
                connecting,
                powerIndicator,
                transmitting = radio?.Connected == true ? radio.Transmitting : null
            });
        }
    }

    // Returns null when the LAN session is up, otherwise the failure result.
    static async Task<IResult?> ConnectRadioAsync()
    {
        // Claims the `connecting` flag and clears cached scope and meter data in one locked step,
        // so two logins cannot start together and no stale data is served.
        IcomLan? stale;
        lock (sync)
        {
            if (connecting || radio?.Connected == true) return Results.Conflict(new { error = "Already connected or connecting" });
            connecting = true;
            stale = radio;
            radio = null;
            error = "";
            status = "CONNECTING";
            scopeSamples = null;
            scopeVersion = 0;
            scopeLowHz = scopeHighHz = 0;
            scopeReceivedUtc = DateTime.MinValue;
            Array.Clear(meterValues);
            Array.Clear(meterUpdatedUtc);
        }
        IcomLan? candidate = null;
        try
        {
            // A session that dropped is closed before the new login, as after a wake.
            stale?.Dispose();
            // Settings are read again on each attempt, so edits to the file take effect at the
            // next connect.
            if (!File.Exists(radioSettingsPath)) throw new Exception("radio-settings.json is missing.");
            string json = File.ReadAllText(radioSettingsPath);
            RadioSettings settings = JsonSerializer.Deserialize<RadioSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new RadioSettings();
            if (string.IsNullOrWhiteSpace(settings.RadioIp) || string.IsNullOrWhiteSpace(settings.UserId) || string.IsNullOrWhiteSpace(settings.Password))
                throw new Exception("Fill in RadioIp, UserId and Password in radio-settings.json first.");
            candidate = new IcomLan(settings.RadioIp, settings.UserId, settings.Password);
            // Handlers are attached before `ConnectAsync`, so events raised during login are not
            // lost; each writes shared state under `sync`.
            candidate.ScopeRangeChanged += (low, high) =>
            {
                lock (sync)
                {
                    scopeLowHz = low;
                    scopeHighHz = high;
                }
            };
            candidate.FullStateChanged += state =>
            {
                lock (sync)
                {
                    multiReadback[0] = state.RfPowerSetting;
                    multiReadback[1] = state.MicGainSetting;
                    multiReadback[2] = state.DigiSelShift;
                    multiReadback[3] = state.NotchPosition;
                    multiReadback[4] = state.NotchWidth;
                    multiReadback[5] = state.MonitorLevel;
                    multiEnabled[0] = state.DigiSelEnabled;
                    multiEnabled[1] = state.ManualNotchEnabled;
                    multiEnabled[2] = state.MonitorEnabled;
                    panelPbt1 = state.Pbt1;
                    panelPbt2 = state.Pbt2;
                    panelKeySpeed = state.KeySpeedLevel;
                    panelCwPitch = state.CwPitchLevel;
                    panelRitOffset = state.RitOffsetHz;
                    panelRit = state.RitEnabled;
                    panelDeltaTx = state.DeltaTxEnabled;
                    subKnobLevels[0] = state.SubAfGain;
                    subKnobLevels[1] = state.SubRfGain;
                    subKnobLevels[2] = state.SubSquelch;
                    mainKnobLevels[0] = state.MainAfGain;
                    mainKnobLevels[1] = state.MainRfGain;
                    mainKnobLevels[2] = state.MainSquelch;
                    // Meter order here sets the index order of `meterValues` and
                    // `meterUpdatedUtc`.
                    int?[] meters = [state.SMeter, state.RfPower, state.Swr, state.Alc, state.Comp, state.Voltage, state.Current];
                    for (int i = 0; i < meters.Length; i++)
                    {
                        // A null reading keeps the previous value, and the timestamp moves only on
                        // a change; for example, readings 5, 5, 7 stamp the slot twice, at the
                        // first 5 and at 7.
                        if (meters[i].HasValue && meterValues[i] != meters[i])
                        {
                            meterValues[i] = meters[i];
                            meterUpdatedUtc[i] = DateTime.UtcNow;
                        }
                    }
                }
            };
            candidate.StateChanged += (hz, newMode) =>
            {
                lock (sync)
                {
                    // A zero frequency is ignored, so `frequencyHz` and `lastFrequencyUtc` keep
                    // their last real values.
                    if (hz > 0)
                    {
                        frequencyHz = hz;
                        lastFrequencyUtc = DateTime.UtcNow;
                        // A frequency never clears a pending OFF request; a pending ON gives way
                        // once a frequency arrives later than the request.
                        if (powerIndicator != "OFF REQUEST SENT — AWAITING RADIO"
                            && (powerIndicator != "ON REQUEST SENT — AWAITING RADIO" || lastFrequencyUtc > powerRequestedUtc))
                            powerIndicator = "ON (FREQUENCY RECEIVED)";
                    }
                    mode = newMode;
                }
            };
            candidate.StatusChanged += message =>
            {
                lock (sync) status = message;
            };
            // A rejected login throws, so the catch block below disposes the client and reports
            // the failure.
            if (!await candidate.ConnectAsync()) throw new Exception("IC-7610 LAN login rejected.");
            lock (sync)
            {
                // The client is published only after login succeeds, so handlers never see a
                // half-connected session.
                radio = candidate;
                powerIndicator = "UNKNOWN";
                status = "CONNECTED — WAITING FOR FREQUENCY";
            }
            candidate.RequestScopeOn();
            return null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[CONNECT] " + ex.GetType().Name + ": " + ex.Message);
            try
            {
                string errorLog = Path.Combine(AppContext.BaseDirectory, "RadioConnectionError.log");
                File.AppendAllText(errorLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [CONNECT] {ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}");
            }
            catch { }
            // Disposes the failed client; `radio` is still null here, so no handler can reach it.
            candidate?.Dispose();
            lock (sync)
            {
                status = "NOT CONNECTED";
                error = ex.Message;
            }
            return Results.BadRequest(new { error = ex.Message });
        }
        finally
        {
            // Always cleared, whether the attempt succeeded or failed, so a later connect or
            // power-on is not blocked.
            lock (sync) connecting = false;
        }
    }

    static async Task<IResult> ConnectAsync()
    {
        IResult? failure = await ConnectRadioAsync();
        return failure ?? Results.Ok(new { connected = true });
    }

    /// <summary>
    /// "on" with no session connects first, then sends the power command; "off" needs an existing
    /// session.
    /// </summary>
    static async Task<IResult> PowerAsync(string command)
    {
        PowerTrace($"POWER {command} received; connected={radio?.Connected ?? false}; connecting={connecting}; indicator={powerIndicator}");
        if (command != "on" && command != "off") return Results.BadRequest(new { error = "Use on or off." });
        if (command == "on" && radio?.Connected != true)
        {
            lock (sync)
            {
                // A connect already in progress returns a conflict here instead of the generic
                // message from `ConnectRadioAsync`.
                if (connecting) return Results.Conflict(new { error = "Connection in progress." });
            }
            IResult? failure = await ConnectRadioAsync();
            if (failure != null)
            {
                PowerTrace("POWER ON ConnectRadio returned failure; status=" + status + "; error=" + error);
                return failure;
            }
            PowerTrace($"POWER ON ConnectRadio succeeded; connected={radio?.Connected ?? false}");
            // Waits 1.5 s after the new login before sending the power command.
            await Task.Delay(1500);
        }
        lock (sync)
        {
            if (radio?.Connected != true) return Results.BadRequest(new { error = "Radio LAN not connected." });
            try
            {
                powerRequestedUtc = DateTime.UtcNow;
                PowerTrace("POWER " + command + " sending CI-V 18 " + (command == "on" ? "01" : "00"));
                // The send is under `sync`, so the client cannot be swapped out between the null
                // check and the send.
                radio.SendRadioPower(command == "on");
                PowerTrace("POWER " + command + " CI-V request queued successfully; physical power NOT confirmed");
                // The indicator says only that a request was sent; `StateChanged` changes it once
                // a frequency readback arrives.
                powerIndicator = command == "on" ? "ON REQUEST SENT — AWAITING RADIO" : "OFF REQUEST SENT — AWAITING RADIO";
                if (command == "on")
                {
                    // The request time is copied so the rebuild task can tell whether a later
                    // power request has replaced this one.
                    DateTime wakeRequestUtc = powerRequestedUtc;
                    _ = Task.Run(() => RebuildAfterWakeAsync(wakeRequestUtc));
                }
                return Results.Ok(new { powerIndicator });
            }
            catch (Exception ex)
            {
                PowerTrace($"POWER {command} failed: {ex}");
                return Results.BadRequest(new { error = ex.Message });
            }
        }
    }

    // After a power-on request, rebuild the LAN session if no frequency readback arrived.
    static async Task RebuildAfterWakeAsync(DateTime wakeRequestUtc)
    {
        // Waits 6 s, then gives up if a newer power request was made, a frequency arrived after
        // this one, or a connect is running. Otherwise the old session is dropped and a new login
        // runs.
        await Task.Delay(6000);
        IcomLan? stale;
        lock (sync)
        {
            if (powerRequestedUtc != wakeRequestUtc || lastFrequencyUtc > wakeRequestUtc || connecting) return;
            stale = radio;
            // Clearing `radio` lets `ConnectRadioAsync` pass its "already connected" check and
            // start a new login.
            radio = null;
            status = "CONNECTING";
        }
        PowerTrace("POWER ON: no frequency readback after 6s; rebuilding LAN session");
        // Disposal errors are only traced, so a broken old session does not stop the reconnect.
        try { stale?.Dispose(); }
        catch (Exception ex) { PowerTrace("LAN disposal: " + ex.Message); }
        IResult? failure = await ConnectRadioAsync();
        if (failure != null)
        {
            PowerTrace("LAN rebuild failed: " + error);
            return;
        }
        PowerTrace("LAN rebuilt after wake; requesting fresh radio state");
    }

    /// <summary>
    /// Runs on shutdown; takes the lock so disposal does not overlap a handler that is using the
    /// client.
    /// </summary>
    static void DisposeRadio()
    {
        lock (sync) radio?.Dispose();
    }

    /// <summary>
    /// Logs the addresses actually bound, then opens a browser at the matching URL unless the
    /// startup manager is in control; if that fails, the URL is printed for manual use.
    /// </summary>
    static void OnStarted()
    {
        try
        {
            IServerAddressesFeature? addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            LogStartup($"ApplicationStarted; HTTPS enabled={httpsEnabled}; advertised bound addresses={string.Join(", ", addresses?.Addresses ?? Array.Empty<string>())}");
            if (httpsEnabled)
                Console.WriteLine("Secure LAN URL: https://" + lanAddress + ":7611/ (browser trust required; separate operator login)");
            if (Environment.GetEnvironmentVariable("MELDANIX_REMOTE_STARTUP_MANAGED") != "1")
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = httpsEnabled ? "https://" + lanAddress + ":7611/" : "http://127.0.0.1:7610/", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Could not automatically open browser: " + ex.Message);
            Console.Error.WriteLine("Open " + (httpsEnabled ? "https://" + lanAddress + ":7611/" : "http://127.0.0.1:7610/") + " manually.");
        }
    }
}
