/*
 * Exercises the host's HTTP API on port 7610 directly, without the gateway. HostApi gives short
 * extension calls that parse answers as JSON and poll a GET until a predicate holds, because
 * commands reach the radio asynchronously and show up only in later polled state. ConnectedHost is
 * a class fixture shared by all HostRadioTests: it starts the radio process and the host once,
 * connects, and waits for a full poll round. Those tests therefore run against one live session
 * and re-read any state they depend on. HostSessionTests build their own station because they log
 * in, fail or power-cycle the radio.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Xunit;

namespace Station.Tests;

/// <summary>Calls on the Host's HTTP API at 127.0.0.1:7610.</summary>
static class HostApi
{
    public static HttpClient Client() => new() { BaseAddress = new Uri("http://127.0.0.1:7610") };

    public static async Task<JsonElement> Get(this HttpClient http, string path)
        => JsonDocument.Parse(await http.GetStringAsync(path)).RootElement;

    /// <summary>POSTs a JSON body and returns the status code with the answer.</summary>
    public static async Task<(int Status, JsonElement Body)> Post(this HttpClient http, string path, object? body = null)
    {
        // A null body is posted as an empty JSON object.
        using var response = await http.PostAsJsonAsync(path, body ?? new { });
        string text = await response.Content.ReadAsStringAsync();
        // An empty reply becomes JSON null, so callers still get the status without a parse error.
        return ((int)response.StatusCode, JsonDocument.Parse(text.Length == 0 ? "null" : text).RootElement);
    }

    public static async Task Ok(this HttpClient http, string path, object? body = null)
    {
        var (status, answer) = await http.Post(path, body);
        // On failure the message names the path, the status and the answer.
        Assert.True(status == 200, $"{path}: {status} {answer}");
    }

    /// <summary>Polls a GET until the answer satisfies ready, for at most the given seconds.</summary>
    public static async Task<JsonElement> Until(this HttpClient http, string path, Func<JsonElement, bool> ready, int seconds = 10)
    {
        // The GET runs at least once. After the deadline it throws TimeoutException carrying the
        // last answer; it waits 100 ms between tries.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var answer = await http.Get(path);
            if (ready(answer)) return answer;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{path}: {answer}");
            await Task.Delay(100);
        }
    }

    public static JsonElement P(this JsonElement json, string name) => json.GetProperty(name);
    /// <summary>
    /// Int and Bool map JSON null or any other kind to C# null, so tests can wait for a value to
    /// appear (Bool() != null) and compare nullable values directly.
    /// </summary>
    public static int? Int(this JsonElement json) => json.ValueKind == JsonValueKind.Number ? json.GetInt32() : null;
    public static bool? Bool(this JsonElement json) => json.ValueKind is JsonValueKind.True or JsonValueKind.False ? json.GetBoolean() : null;
    /// <summary>
    /// Elements that are not numbers become null entries, keeping their positions in the array.
    /// </summary>
    public static int?[] Ints(this JsonElement json) => json.EnumerateArray().Select(Int).ToArray();
}

/// <summary>
/// The radio stand-in and the Host started managed, connected, with one full round of the Host's
/// polled state read back.
/// </summary>
public sealed class ConnectedHost : IDisposable
{
    /// <summary>
    /// The station, the radio process and the client live for the whole fixture; Radio is kept so
    /// tests can read that process's output.
    /// </summary>
    public Station Station { get; } = new();
    public Process Radio { get; }
    public HttpClient Http { get; } = HostApi.Client();

    public ConnectedHost()
    {
        Station.WriteRadioSettings();
        Radio = Station.StartRadio();
        Station.StartHost();
        // GetAwaiter().GetResult() is used because a constructor cannot await; a failed connect
        // throws and fails the fixture.
        Http.Ok("/api/connect").GetAwaiter().GetResult();
        // 21 02 is the last of the slowly polled reads.
        Http.Until("/api/frequency-panel", j => j.P("deltaTx").Bool() != null).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        Http.Dispose();
        Station.Dispose();
    }
}

public class HostRadioTests(ConnectedHost host) : IClassFixture<ConnectedHost>
{
    readonly HttpClient http = host.Http;

    /// <summary>
    /// Sets a frequency and waits until the host's polled state reports it, so the next step starts
    /// from a known frequency.
    /// </summary>
    async Task Frequency(long hz)
    {
        await http.Ok("/api/frequency/set", new { frequencyHz = hz });
        await http.Until("/api/frequency", j => j.P("frequencyHz").GetInt64() == hz);
    }

    [Fact]
    public async Task FrequencySetWithinItsBounds()
    {
        // The bounds are inclusive: 30 kHz and 60 MHz are accepted, and one hertz outside either
        // bound gives 400.
        await Frequency(30_000);
        await Frequency(60_000_000);
        await Frequency(7_050_000);
        foreach (long hz in new long[] { 29_999, 60_000_001 })
            Assert.Equal(400, (await http.Post("/api/frequency/set", new { frequencyHz = hz })).Status);
    }

    [Fact]
    public async Task ModeSetWithSsbTakingLsbBelowTenMegahertz()
    {
        // SSB resolves to LSB at 7.1 MHz and to USB at 14.2 MHz; the other modes come back as
        // given, and an unknown mode such as PSK is 400.
        foreach (var (hz, mode, expected) in new[] { (7_100_000L, "SSB", "LSB"), (14_200_000L, "SSB", "USB"), (14_200_000L, "CW", "CW"), (14_200_000L, "RTTY", "RTTY"), (14_200_000L, "AM", "AM"), (14_200_000L, "FM", "FM") })
        {
            await Frequency(hz);
            await http.Ok("/api/mode/set", new { mode });
            await http.Until("/api/frequency", j => j.P("mode").GetString() == expected);
        }
        Assert.Equal(400, (await http.Post("/api/mode/set", new { mode = "PSK" })).Status);
    }

    [Fact]
    public async Task ScopeShowsTheSweepAroundTheTunedFrequency()
    {
        // The sweep spans 50 kHz either side of the tuned frequency in 689 points; the middle
        // point, index 344, must stand more than 50 above the first one.
        var scope = await http.Until("/api/scope", j => j.P("samples").ValueKind == JsonValueKind.Array);
        int?[] samples = scope.P("samples").Ints();
        long hz = scope.P("frequencyHz").GetInt64();
        Assert.Equal(689, samples.Length);
        Assert.Equal(hz - 50_000, scope.P("lowHz").GetInt64());
        Assert.Equal(hz + 50_000, scope.P("highHz").GetInt64());
        Assert.True(samples[344] > samples[0] + 50);
    }

    [Fact]
    public async Task MetersReadTheRadio()
    {
        // Waits until no meter value is null before reading any of them.
        var meters = await http.Until("/api/meters", j => j.P("values").Ints().All(v => v != null));
        Assert.True(meters.P("values")[0].GetInt32() > 0);
        Assert.Equal(138, meters.P("values")[5].GetInt32());
    }

    [Fact]
    public async Task MainAndSubKnobSetLevels()
    {
        // Function 1 lands in levels[0], function 3 in levels[2], and sub function 2 in
        // subLevels[1]; main function 4, sub function 3 and value 256 are rejected with 400.
        await http.Ok("/api/main-knob", new { function = 1, value = 200 });
        await http.Ok("/api/main-knob", new { function = 3, value = 7 });
        await http.Ok("/api/sub-knob", new { function = 2, value = 99 });
        await http.Until("/api/main-knob", j => j.P("levels").Ints() is [200, _, 7]);
        await http.Until("/api/left-accessories", j => j.P("subLevels").Ints()[1] == 99);
        Assert.Equal(400, (await http.Post("/api/main-knob", new { function = 4, value = 1 })).Status);
        Assert.Equal(400, (await http.Post("/api/sub-knob", new { function = 3, value = 1 })).Status);
        Assert.Equal(400, (await http.Post("/api/main-knob", new { function = 1, value = 256 })).Status);
    }

    [Fact]
    public async Task MultiLevelsAndStateToggles()
    {
        // Six levels for indices 0 to 5; posting to index 6 is rejected.
        int[] levels = [11, 22, 33, 44, 2, 55];
        for (int i = 0; i < levels.Length; i++) await http.Ok($"/api/multi-popup/{i}", new { value = levels[i] });
        var before = await http.Get("/api/multi-popup");
        bool?[] enabled = before.P("enabled").EnumerateArray().Select(HostApi.Bool).ToArray();
        // The wait checks the effects of toggling states 2, 3 and 5: enabled[0] and enabled[2]
        // flipped and the auto/manual notch pair changed. Toggling state 1 is refused.
        foreach (int index in new[] { 2, 3, 5 }) await http.Ok($"/api/multi-popup/state/{index}");
        await http.Until("/api/multi-popup", j => j.P("levels").Ints().SequenceEqual(levels.Select(v => (int?)v))
            && j.P("enabled")[0].Bool() == !enabled[0] && j.P("enabled")[2].Bool() == !enabled[2]
            && (j.P("autoNotch").Bool(), j.P("manualNotch").Bool()) != (before.P("autoNotch").Bool(), before.P("manualNotch").Bool()));
        Assert.Equal(400, (await http.Post("/api/multi-popup/state/1")).Status);
        Assert.Equal(400, (await http.Post("/api/multi-popup/6", new { value = 1 })).Status);
    }

    [Fact]
    public async Task FrequencyPanelActions()
    {
        await http.Ok("/api/mode/set", new { mode = "CW" });
        var p = await http.Until("/api/frequency-panel", j => j.P("mode").GetString() == "CW");
        // Toggles flip their flag and FILTER steps 1→2→3→1 (p % 3 + 1). Value actions set their
        // field, MULTI sets multi-popup level 0, and TUNE sets the frequency.
        foreach (var (action, value) in new[] { ("SPLIT", 0), ("DUAL", 0), ("FILTER", 0), ("APFTPF", 0), ("RIT", 0), ("ATX", 0), ("PBT1", 10), ("PBT2", 20),
            ("KEY", 30), ("PITCH", 40), ("RITOFFSET", -1234), ("MULTI", 77), ("TUNE", 21_074_000) })
            await http.Ok($"/api/frequency-panel/{action}", new { value });
        await http.Until("/api/frequency-panel", j => j.P("split").Bool() != p.P("split").Bool() && j.P("dual").Bool() != p.P("dual").Bool()
            && j.P("filter").Int() == p.P("filter").Int() % 3 + 1 && j.P("apf").Int() != p.P("apf").Int()
            && j.P("rit").Bool() != p.P("rit").Bool() && j.P("deltaTx").Bool() != p.P("deltaTx").Bool()
            && j.P("pbt1").Int() == 10 && j.P("pbt2").Int() == 20 && j.P("keySpeed").Int() == 30 && j.P("cwPitch").Int() == 40
            && j.P("ritOffset").Int() == -1234 && j.P("frequencyHz").GetInt64() == 21_074_000);
        await http.Until("/api/multi-popup", j => j.P("levels")[0].Int() == 77);
        // CLEAR zeroes the RIT offset and XFC switches to sub. MAINSUB back to main keeps 21.074
        // MHz, and CHANGE then brings in a different frequency.
        await http.Ok("/api/frequency-panel/CLEAR", new { value = 0 });
        await http.Ok("/api/frequency-panel/XFC", new { value = 1 });
        await http.Until("/api/frequency-panel", j => j.P("ritOffset").Int() == 0 && j.P("sub").Bool() == true);
        await http.Ok("/api/frequency-panel/MAINSUB", new { value = 0 });
        await http.Until("/api/frequency-panel", j => j.P("sub").Bool() == false && j.P("frequencyHz").GetInt64() == 21_074_000);
        await http.Ok("/api/frequency-panel/CHANGE", new { value = 0 });
        await http.Until("/api/frequency-panel", j => j.P("frequencyHz").GetInt64() != 21_074_000);
        // TUNE keeps the same 30 kHz lower bound as frequency set.
        Assert.Equal(400, (await http.Post("/api/frequency-panel/TUNE", new { value = 29_999 })).Status);
        Assert.Equal(400, (await http.Post("/api/frequency-panel/NOPE", new { value = 0 })).Status);
    }

    [Fact]
    public async Task LeftAccessoriesToggle()
    {
        var a = await http.Get("/api/left-accessories");
        foreach (string control in new[] { "TUNER", "NB", "NR" }) await http.Ok($"/api/left-accessories/{control}");
        // Each of TUNER, NB and NR toggles its lower-case flag.
        await http.Until("/api/left-accessories", j => new[] { "tuner", "nb", "nr" }.All(n => j.P(n).Bool() == !a.P(n).Bool()));
        Assert.Equal(400, (await http.Post("/api/left-accessories/NOPE")).Status);
    }

    [Fact]
    public async Task LeftControlsStep()
    {
        var c = await http.Get("/api/left-controls");
        foreach (string control in new[] { "ANT", "PAMP", "ATT", "IP", "AGC", "VOX", "COMP" }) await http.Ok($"/api/left-controls/{control}");
        // The expected values are traced from the first read: antenna alternates 1 and 2, preamp
        // cycles 0→1→2→0, the attenuator rises 3 dB and wraps from 45 to 0, and AGC cycles
        // 1→2→3→1. For example, an attenuator of 6 becomes 9.
        int antenna = c.P("antenna").Int() == 2 ? 1 : 2, preamp = (c.P("preamp").Int()!.Value + 1) % 3;
        int att = c.P("attenuatorDb").Int() >= 45 ? 0 : c.P("attenuatorDb").Int()!.Value + 3, agc = c.P("agc").Int() >= 3 ? 1 : c.P("agc").Int()!.Value + 1;
        // A missing or null ipPlus counts as off before it is flipped.
        await http.Until("/api/left-controls", j => j.P("antenna").Int() == antenna && j.P("preamp").Int() == preamp && j.P("attenuatorDb").Int() == att
            && j.P("ipPlus").Bool() == !(c.P("ipPlus").Bool() ?? false) && j.P("agc").Int() == agc
            && j.P("vox").Bool() == !c.P("vox").Bool() && j.P("comp").Bool() == !c.P("comp").Bool());
        Assert.Equal(400, (await http.Post("/api/left-controls/NOPE")).Status);
    }

    [Fact]
    public async Task TransmitOnAndOff()
    {
        // Meter 1 must rise above zero while transmitting.
        await http.Ok("/api/transmit/on");
        await http.Until("/api/frequency", j => j.P("transmitting").Bool() == true);
        await http.Until("/api/meters", j => j.P("values")[1].Int() > 0);
        await http.Ok("/api/transmit/off");
        await http.Until("/api/frequency", j => j.P("transmitting").Bool() == false);
    }

    [Fact]
    public async Task TxAudioStreamReachesTheRadio()
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:7610/api/tx-audio/stream"), default);
        var format = new byte[256];
        Assert.Contains("pcm16le", System.Text.Encoding.UTF8.GetString(format, 0, (await socket.ReceiveAsync(format, default)).Count));
        await http.Ok("/api/transmit/on");
        // 10 ms of 48 kHz 16-bit mono: a square wave of amplitude 12000.
        var frame = new byte[960];
        // Each sample takes 2 bytes; sample i is +12000 when i / 24 is even, so samples 0–23 are
        // positive, 24–47 negative, and so on.
        for (int i = 0; i < 480; i++) BitConverter.TryWriteBytes(frame.AsSpan(2 * i), (short)(i / 24 % 2 == 0 ? 12000 : -12000));
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Frames are sent every 10 ms until the radio process logs a peak of 12000 or 15 s pass;
        // the final assert turns a timeout into a failure.
        while (!host.Station.OutputOf(host.Radio).Contains("peak 12000") && DateTime.UtcNow < deadline)
        {
            await socket.SendAsync(frame, WebSocketMessageType.Binary, true, default);
            await Task.Delay(10);
        }
        await http.Ok("/api/transmit/off");
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
        Assert.Contains("peak 12000", host.Station.OutputOf(host.Radio));
    }
}

/// <summary>Jobs that change the session itself, each with a Host and stand-in of its own.</summary>
public class HostSessionTests
{
    [Fact]
    public async Task ConnectLogsInAndAWrongPasswordIsRefused()
    {
        using var station = new Station();
        station.StartRadio();
        // Settings are written with a wrong password first and rewritten later; the second connect
        // succeeds without restarting the host.
        station.WriteRadioSettings(password: "wrong-pass");
        station.StartHost();
        using var http = HostApi.Client();
        var (status, refused) = await http.Post("/api/connect");
        Assert.Equal(400, status);
        Assert.Contains("Authentication", refused.P("error").GetString());
        Assert.False((await http.Get("/health")).P("radioConnected").GetBoolean());

        station.WriteRadioSettings();
        Assert.True((await http.Post("/api/connect")).Body.P("connected").GetBoolean());
        // After login the host reports the radio's frequency and mode; connecting again while
        // connected gives 409.
        await http.Until("/api/frequency", j => j.P("frequencyHz").GetInt64() == 14_074_000 && j.P("mode").GetString() == "USB");
        Assert.Equal(409, (await http.Post("/api/connect")).Status);
    }

    [Fact]
    public async Task PowerOffThenOnRebuildsTheSession()
    {
        using var station = new Station();
        var radio = station.StartRadio();
        station.WriteRadioSettings();
        station.StartHost();
        using var http = HostApi.Client();
        await http.Ok("/api/connect");
        await http.Ok("/api/power/off");
        // The GET only paces the wait; the condition reads the radio process output for Standby.
        await http.Until("/api/frequency", j => station.OutputOf(radio).Contains("Standby"));
        await http.Ok("/api/power/on");
        // The woken radio has dropped the old session: the Host logs in again after 6 s.
        await http.Until("/api/frequency", j => j.P("powerIndicator").GetString() == "ON (FREQUENCY RECEIVED)", 20);
        // The radio's output must hold exactly two logins: the first connect and the one made
        // after power on.
        Assert.Equal(2, station.OutputOf(radio).Split("Login accepted").Length - 1);
        Assert.True((await http.Get("/api/frequency")).P("connected").GetBoolean());
    }
}
