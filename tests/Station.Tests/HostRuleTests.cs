/*
 * Checks the Host's rules from two sides. IcomCiv turns raw reply frames into radio state inside
 * the test process. A Host process, started through Station with settings but no radio, must
 * refuse every control. HostGateTests instead shares one ConnectedHost fixture across the class
 * and fires concurrent commands at it.
 */
using System.Net.WebSockets;
using TelroRen;
using Xunit;

namespace Station.Tests;

public class HostRuleTests
{
    /// <summary>
    /// Strips the spaces used for readability, then hex-decodes. Convert.FromHexString throws on an
    /// odd digit count or a non-hex character, so a mistyped frame fails the test at once.
    /// </summary>
    static byte[] Frame(string hex) => Convert.FromHexString(hex.Replace(" ", ""));

    [Fact]
    public void CivRepliesAreParsedFromPackedBcd()
    {
        // 0x98 matches the second address byte of every accepted reply below; the ignored echo
        // carries the same pair swapped.
        var civ = new IcomCiv("COM1", 115200, 0x98);
        int changes = 0;
        // Each of the ten frames must raise StateChanged exactly once, which the count of 10
        // checks.
        civ.StateChanged += _ => changes++;
        foreach (string frame in new[] {
            "FEFE E098 03 0040071400 FD", "FEFE E098 04 03 02 FD", "FEFE E098 04 01 07 FD", "FEFE E098 14 01 0128 FD",
            "FEFE E098 29 01 14 02 0255 FD", "FEFE E098 21 00 34 12 01 FD", "FEFE E098 11 12 FD", "FEFE E098 12 01 01 FD",
            "FEFE E098 16 12 05 FD", "FEFE E098 15 02 0120 FD" })
            civ.ParseNetworkFrame(Frame(frame));
        // Example: the first frame's data 00 40 07 14 00, read as packed BCD with the lowest byte
        // first, gives 0014074000, the 14,074,000 Hz asserted.
        var s = civ.State;
        Assert.Equal((14_074_000L, "USB", 2), (s.FrequencyHz, s.Mode, s.ReceiveFilter));
        Assert.Equal((128, 255, -1234, 12), (s.MainAfGain, s.SubRfGain, s.RitOffsetHz, s.AttenuatorDb));
        Assert.Equal((2, true, 3, 120), (s.Antenna, s.RxAntennaEnabled, s.AgcSpeed, s.SMeter));
        Assert.Equal(10, changes);

        // Own commands echoed back (addresses swapped), frames without FD and unknown commands change nothing.
        foreach (string frame in new[] { "FEFE 98E0 03 0000000700 FD", "FEFE E098 03 0000000700", "FEFE E098 14 7F 0001 FD" })
            civ.ParseNetworkFrame(Frame(frame));
        // The echo and the frame without FD both carry another frequency. The unchanged 14,074,000
        // and the count still at 10 show that all three frames were dropped.
        Assert.Equal((14_074_000L, 10), (s.FrequencyHz, changes));
    }

    [Fact]
    public async Task WithoutTheRadioEveryControlAnswersNotConnected()
    {
        using var station = new Station();
        // Settings are written so the managed Host starts, but no RadioStandIn runs, so the Host
        // never has a radio.
        station.WriteRadioSettings();
        station.StartHost();
        using var http = HostApi.Client();
        foreach (string path in new[] { "/api/frequency", "/api/scope", "/api/meters", "/api/main-knob", "/api/multi-popup",
            "/api/frequency-panel", "/api/left-accessories", "/api/left-controls" })
            Assert.False((await http.Get(path)).P("connected").GetBoolean());
        foreach (var (path, body) in new (string, object?)[] { ("/api/frequency/set", new { frequencyHz = 14_000_000 }),
            ("/api/mode/set", new { mode = "CW" }), ("/api/main-knob", new { function = 1, value = 1 }), ("/api/sub-knob", new { function = 1, value = 1 }),
            ("/api/multi-popup/0", new { value = 1 }), ("/api/multi-popup/state/2", null), ("/api/frequency-panel/SPLIT", new { value = 0 }),
            ("/api/left-accessories/NB", null), ("/api/left-controls/ANT", null), ("/api/transmit/on", null), ("/api/power/off", null) })
            Assert.Equal(400, (await http.Post(path, body)).Status);

        using var socket = new ClientWebSocket();
        // Without CollectHttpResponseDetails the socket keeps no status after a refused handshake,
        // and HttpStatusCode could not show the 503.
        socket.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAsync<WebSocketException>(() => socket.ConnectAsync(new Uri("ws://127.0.0.1:7610/api/tx-audio/stream"), default));
        Assert.Equal(503, (int)socket.HttpStatusCode);

        // No radio answers the bootstrap.
        var (status, answer) = await http.Post("/api/connect");
        Assert.Equal(400, status);
        Assert.Contains("DISCOVERY", answer.P("error").GetString());
    }
}

/// <summary>A second command on a control whose previous one is still running is refused with 409.</summary>
public class HostGateTests(ConnectedHost host) : IClassFixture<ConnectedHost>
{
    [Fact]
    public async Task BusyGatesRefuseASecondCommand()
    {
        var http = host.Http;
        foreach (var (path, body) in new (string, object?)[] { ("/api/main-knob", new { function = 1, value = 10 }),
            ("/api/sub-knob", new { function = 1, value = 10 }), ("/api/left-controls/COMP", null),
            ("/api/left-accessories/TUNER", null), ("/api/frequency-panel/MAINSUB", new { value = 0 }) })
        {
            // Three identical posts start together. At least one must pass the gate with 200, and
            // at least one must meet it busy with 409. The failure message names the path and
            // every status.
            var statuses = (await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => http.Post(path, body)))).Select(a => a.Status).ToList();
            Assert.True(statuses.Contains(200) && statuses.Contains(409), $"{path}: {string.Join(", ", statuses)}");
            // Gives the commands just sent time to complete before the next control's burst.
            await Task.Delay(300);
        }
        // /api/connect is held to the same gate rule and is refused with 409 against the fixture's
        // host.
        Assert.Equal(409, (await http.Post("/api/connect")).Status);
    }
}
