/*
 * Drives an Icom transceiver over a CI-V serial link: public methods turn each request into one
 * command frame through Send, while the SerialPort DataReceived handler buffers incoming bytes,
 * cuts them into FE FE … FD frames and passes each to ParseFrame. ParseFrame accepts only frames
 * sent by the radio to the controller address and writes decoded values into the one shared
 * RadioState. After any recognised frame it marks the link connected, wakes a pending probe and
 * raises StateChanged. ConnectAndProbe must open the port first, because Send throws while it is
 * closed. Scope waveform frames are collected per division under their own lock and published as
 * one 689-point sweep plus range changes.
 */
using System.IO.Ports;

namespace TelroRen;

public sealed class IcomCiv : IDisposable, ISpectrumScopeProvider, IIcom7300Radio
{
    private readonly SerialPort _port;
    /// <summary>
    /// Source address placed in every outgoing frame and the destination a reply must carry before
    /// ParseFrame accepts it.
    /// </summary>
    private readonly byte _controllerAddress = 0xE0;
    private readonly byte _radioAddress;
    /// <summary>
    /// Receive buffer of raw bytes not yet cut into frames; it is only touched inside lock(_rx) on
    /// the serial event thread.
    /// </summary>
    private readonly List<byte> _rx = new();
    /// <summary>
    /// Auto-reset signal set by ParseFrame after every recognised frame, not only a frequency
    /// reply; ConnectAndProbe waits on it.
    /// </summary>
    private readonly AutoResetEvent _validReply = new(false);
    /// <summary>
    /// Serialises port writes so frames from different threads are not interleaved byte by byte.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// Guards _scopeDivisions and the scope range fields between the serial thread and
    /// ResetScopeAssembly.
    /// </summary>
    private readonly object _scopeLock = new();
    // Scope waveform divisions 1..15, stored under their division number.
    private readonly byte[][] _scopeDivisions = new byte[16][];
    /// <summary>
    /// Label under which FA/FB replies are reported; volatile because DiagnoseScopeCommandResponse
    /// writes it while the serial thread reads it.
    /// </summary>
    private volatile string? _scopeCommandUnderTest;
    private int _scopeGeneration;
    private long _scopeLowHz;
    private long _scopeHighHz;

    /// <summary>
    /// One instance for the object's lifetime; StateChanged hands out this same object, so handlers
    /// see later updates made on the serial thread.
    /// </summary>
    public RadioState State { get; } = new();
    public string PortName => _port.PortName;
    public event Action<RadioState>? StateChanged;
    public event Action<bool>? ConnectionChanged;
    public event Action<string, string>? ScopeDiagnosticResult;
    public event Action<long, string, byte>? GeneBandStackRead;
    public event Action<int[]>? SpectrumSweepReceived;
    public event Action<long, long>? SpectrumRangeChanged;

    public IcomCiv(string portName, int baudRate, byte radioAddress)
    {
        _radioAddress = radioAddress;
        // Opens 8 data bits, no parity, one stop bit, with hardware and software handshaking off
        // and DTR and RTS held low.
        _port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
        {
            Handshake = Handshake.None,
            ReadTimeout = 250,
            WriteTimeout = 500,
            DtrEnable = false,
            RtsEnable = false
        };
        // DataReceived is raised on a worker thread, so every state update and event from
        // ParseFrame runs off the caller's thread.
        _port.DataReceived += Port_DataReceived;
    }

    public bool ConnectAndProbe(int timeoutMs = 900)
    {
        // Calling again while the port is open skips reopening and buffer discards and only
        // re-probes.
        if (!_port.IsOpen)
        {
            _port.Open();
            // Dropping stale input and output means the probe reply is not mixed with bytes left
            // from before the open.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }
        // A reply that arrived before this probe must not end its wait.
        _validReply.Reset();
        QueryFrequency();
        // Any recognised frame ends the wait, so an unrelated reply arriving inside the timeout
        // also counts as a successful probe.
        var ok = _validReply.WaitOne(timeoutMs);
        // SetConnected raises ConnectionChanged only when the flag actually changes.
        SetConnected(ok);
        if (ok)
        {
            // A real CI-V answer can echo the frequency command, so the mode query waits 35 ms.
            Thread.Sleep(35);
            QueryMode();
        }
        return ok;
    }

    public void Disconnect()
    {
        // Clears partial scope divisions first so a later connection does not finish a sweep with
        // stale data.
        ResetScopeAssembly();
        // Close errors are swallowed so the disconnected state is still published.
        try { if (_port.IsOpen) _port.Close(); } catch {}
        SetConnected(false);
    }

    /// <summary>
    /// Pacing sleeps come only after the first three reads; the later groups pace their own frames
    /// internally.
    /// </summary>
    public void QueryAll()
    {
        QueryFrequency();
        Thread.Sleep(25);
        QueryMode();
        Thread.Sleep(25);
        QueryTelemetry();
        Thread.Sleep(20);
        QueryMultiSettings();
        QueryMainAfRfSql();
        QuerySubAfRfSql();
        QueryTwinPbt();
        QueryApfTpf();
        QueryKeySpeedPitch();
        QueryRitDeltaTx();
        QuerySplit();
        QueryDualwatch();
        QueryMainSubSelection();
        QueryLeftStatusColumn();
        QueryNoiseControls();
    }

    public void QueryTelemetry()
    {
        // Meter reads whose replies ParseFrame's 0x15 branch stores as S-meter, RF power, SWR,
        // ALC, compression, voltage, current and temperature, in that order of sub-command.
        foreach (byte sub in new byte[] { 0x02, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17 })
        {
            Send(0x15, sub);
            Thread.Sleep(18);
        }
    }

    /// <summary>
    /// Answered with five packed-BCD frequency bytes, decoded by ParseFrame into State.FrequencyHz.
    /// </summary>
    public void QueryFrequency() => Send(0x03);

    // Full status refresh for the IC-7300.
    public void QueryIcom7300All()
    {
        QueryFrequency();
        Thread.Sleep(12);
        QueryModeAndFilter();
        Thread.Sleep(12);
        QueryTelemetry();
        Thread.Sleep(12);
        QueryMainAfRfSql();
        Thread.Sleep(12);
        QueryTwinPbt();
        Thread.Sleep(12);
        QuerySplit();
        Thread.Sleep(12);
        QueryRitDeltaTx();
        Thread.Sleep(12);
        QueryTransmit();
        Thread.Sleep(12);
        QueryTuner();
        Thread.Sleep(12);
        QueryNoiseControls();
        Thread.Sleep(12);
        // Preamp, attenuator, VOX and manual notch state reads.
        Send(0x16, 0x02);
        Thread.Sleep(10);
        Send(0x11);
        Thread.Sleep(10);
        Send(0x16, 0x46);
        Thread.Sleep(10);
        Send(0x16, 0x48);
    }

    /// <summary>
    /// 18 01 turns the radio on and 18 00 off; Send still needs the port to be open.
    /// </summary>
    public void SetPower(bool on) => Send(0x18, (byte)(on ? 0x01 : 0x00));

    public void SelectVfoA() => Send(0x07, 0x00);
    public void SelectVfoB() => Send(0x07, 0x01);
    public void ExchangeVfos() => Send(0x07, 0xB0); // A <-> B
    public void SetMemoryMode() => Send(0x08);
    public void TurnDualwatchOn() => Send(0x07, 0xC1);
    public void TurnDualwatchOff() => Send(0x07, 0xC0);
    public void QueryDualwatch() => Send(0x07, 0xC2);
    public void ExchangeMainSubBands() => Send(0x07, 0xB0); // 7300 Main <-> Sub exchange

    // Standard CI-V receiver-edit commands: Select Main Band, Select Sub Band,
    // then read the currently selected Main/Sub identity. No Dual-Watch command.
    public void SelectMainReceiver() => Send(0x07, 0xD0);
    public void SelectSubReceiver() => Send(0x07, 0xD1);
    public void QueryMainSubSelection() => Send(0x07, 0xD2);

    /// <summary>
    /// The reply's first data byte becomes State.SplitEnabled, nonzero meaning on.
    /// </summary>
    public void QuerySplit() => Send(0x0F);
    public void SetSplit(bool enabled) => Send(0x0F, enabled ? (byte)0x01 : (byte)0x00);

    public void QueryLeftStatusColumn()
    {
        // Antenna, attenuator, preamp, IP+, AGC, VOX, compressor, transmit and tuner reads, each
        // stored by its own ParseFrame branch.
        Send(0x12);
        Thread.Sleep(10);
        Send(0x11);
        Thread.Sleep(10);
        foreach (byte sub in new byte[] { 0x02, 0x65, 0x12, 0x46, 0x44 })
        {
            Send(0x16, sub);
            Thread.Sleep(10);
        }
        Send(0x1C, 0x00);
        Thread.Sleep(10);
        Send(0x1C, 0x01);
    }
    public void SetAntenna(int antenna, bool rxAntennaEnabled)
    {
        // Antenna 2 is sent as 1 and any other number as 0, matching the parser, which reads 1
        // back as antenna 2 and anything else as antenna 1.
        Send(0x12, (byte)(antenna == 2 ? 1 : 0), rxAntennaEnabled ? (byte)0x01 : (byte)0x00);
    }
    public void SetPreamp(int value) => Send(0x16, 0x02, (byte)Math.Clamp(value, 0, 2));
    public void SetAttenuatorDb(int db)
    {
        // Rounds up to the next multiple of 3 inside 3..45, for example 7 dB becomes 9 and 20 dB
        // becomes 21, while zero or negative gives 0 and 50 is capped at 45.
        db = db <= 0 ? 0 : Math.Clamp(((db + 2) / 3) * 3, 3, 45);
        // Packs the two decimal digits as one BCD byte, so 21 dB is sent as 0x21.
        Send(0x11, (byte)(((db / 10) << 4) | (db % 10)));
    }
    public void SetIpPlusEnabled(bool enabled) => Send(0x16, 0x65, enabled ? (byte)0x01 : (byte)0x00);
    /// <summary>
    /// Values outside 1..3 are clamped rather than rejected; the parser applies the same range on
    /// readback.
    /// </summary>
    public void SetAgcSpeed(int speed) => Send(0x16, 0x12, (byte)Math.Clamp(speed, 1, 3));
    public void SetVoxEnabled(bool enabled) => Send(0x16, 0x46, enabled ? (byte)0x01 : (byte)0x00);
    public void SetCompressorEnabled(bool enabled) => Send(0x16, 0x44, enabled ? (byte)0x01 : (byte)0x00);

    public void SetTransmit(bool transmit) => Send(0x1C, 0x00, transmit ? (byte)0x01 : (byte)0x00);
    public void QueryTransmit() => Send(0x1C, 0x00);
    public void SetTunerEnabled(bool enabled) => Send(0x1C, 0x01, enabled ? (byte)0x01 : (byte)0x00);
    public void StartTuning() => Send(0x1C, 0x01, 0x02);
    public void QueryTuner() => Send(0x1C, 0x01);
    /// <summary>
    /// Reads the newest band-stack entry; the reply raises GeneBandStackRead rather than updating
    /// State.
    /// </summary>
    public void ReadLatestGeneBandStack() => Send(0x1A, 0x01, 0x11, 0x01);

    public void QueryNoiseBlanker() => Send(0x16, 0x22);
    public void QueryNoiseReduction() => Send(0x16, 0x40);
    public void QueryNoiseControls()
    {
        QueryNoiseBlanker();
        Thread.Sleep(15);
        QueryNoiseReduction();
    }
    public void SetNoiseBlankerEnabled(bool enabled) => Send(0x16, 0x22, enabled ? (byte)0x01 : (byte)0x00);
    public void SetNoiseReductionEnabled(bool enabled) => Send(0x16, 0x40, enabled ? (byte)0x01 : (byte)0x00);

    // ICOM-7300 levels between 0000 and 0255, four-digit packed BCD.
    // Read one level per frame and do not chain an unrelated scope query.
    public void QueryRfPowerSetting() => Send(0x14, 0x0A);
    /// <summary>
    /// Each reply is decoded by DecodeMeterValue in the 0x14 branch and stored as main AF gain, RF
    /// gain or squelch.
    /// </summary>
    public void QueryMainAfRfSql()
    {
        Send(0x14, 0x01);
        Thread.Sleep(12);
        Send(0x14, 0x02);
        Thread.Sleep(12);
        Send(0x14, 0x03);
    }
    // Main AF / Main RF / Main SQL.
    public void SetMainAfGain(int value) => SetLevel(0x01, value);
    public void SetMainRfGain(int value) => SetLevel(0x02, value);
    public void SetMainSquelch(int value) => SetLevel(0x03, value);

    public void QuerySubAfRfSql()
    {
        // Sub-receiver levels wrap the 14 xx level command behind a 29 01 prefix; replies come
        // back through the 0x29 branch.
        Send(0x29, 0x01, 0x14, 0x01);
        Thread.Sleep(12);
        Send(0x29, 0x01, 0x14, 0x02);
        Thread.Sleep(12);
        Send(0x29, 0x01, 0x14, 0x03);
    }
    // Sub AF / Sub RF / Sub SQL: Set AF Level Sub / Set RF Level Sub /
    // Set SQC Level Sub. Values are packed BCD 0000-0255.
    public void SetSubAfGain(int value) => SetSubLevel(0x01, value);
    public void SetSubRfGain(int value) => SetSubLevel(0x02, value);
    public void SetSubSquelch(int value) => SetSubLevel(0x03, value);

    // TWIN PBT (14 07 / 14 08).
    public void QueryTwinPbt()
    {
        Send(0x14, 0x07);
        Thread.Sleep(12);
        Send(0x14, 0x08);
    }
    public void SetPbt1(int value) => SetLevel(0x07, value);
    public void SetPbt2(int value) => SetLevel(0x08, value);

    // RIT / DTX (21 00/01/02). One cycle reads frequency offset, RIT and DTX
    // while keeping each frame separately bus-acknowledged.
    public void QueryRitDeltaTx()
    {
        // Sub-command 00 returns the signed offset, 01 the RIT switch and 02 the delta-TX switch.
        Send(0x21, 0x00);
        Thread.Sleep(12);
        Send(0x21, 0x01);
        Thread.Sleep(12);
        Send(0x21, 0x02);
    }
    public void SetRitEnabled(bool enabled) => Send(0x21, 0x01, enabled ? (byte)0x01 : (byte)0x00);
    public void SetDeltaTxEnabled(bool enabled) => Send(0x21, 0x02, enabled ? (byte)0x01 : (byte)0x00);
    /// <summary>
    /// Writes a zero magnitude with a positive sign byte.
    /// </summary>
    public void ClearRitDeltaTxOffset() => Send(0x21, 0x00, 0x00, 0x00, 0x00);
    public void SetRitDeltaTxOffset(int hz)
    {
        // Values are clamped to ±9999 Hz, since only four BCD digits are sent.
        hz = Math.Clamp(hz, -9999, 9999);
        int absHz = Math.Abs(hz);
        // Ones and tens go in the first byte and hundreds and thousands in the second; for -1234
        // Hz this gives 34, then 12, then sign 01, the same layout ParseFrame decodes for 21 00.
        byte d0 = (byte)((((absHz / 10) % 10) << 4) | (absHz % 10));
        byte d1 = (byte)((((absHz / 1000) % 10) << 4) | ((absHz / 100) % 10));
        byte positiveNegative = hz < 0 ? (byte)0x01 : (byte)0x00;
        Send(0x21, 0x00, d0, d1, positiveNegative);
    }

    // Key Speed / CW Pitch (14 0C / 14 09).
    public void QueryKeySpeedPitch()
    {
        Send(0x14, 0x0C);
        Thread.Sleep(12);
        Send(0x14, 0x09);
    }
    public void SetKeySpeedLevel(int value) => SetLevel(0x0C, value);
    public void SetCwPitchLevel(int value) => SetLevel(0x09, value);

    // APF / TPF (16 32 / 16 4F).
    public void QueryApfTpf()
    {
        Send(0x16, 0x32);
        Thread.Sleep(12);
        Send(0x16, 0x4F);
    }
    public void SetApfSetting(int value)
    {
        // 0..3 is the range the parser also clamps APF readback to.
        value = Math.Clamp(value, 0, 3);
        Send(0x16, 0x32, (byte)value);
    }
    public void SetTpfEnabled(bool enabled) => Send(0x16, 0x4F, enabled ? (byte)0x01 : (byte)0x00);

    public void QueryMultiSettings()
    {
        // RF power, mic gain, digital-select shift, notch position and monitor level.
        foreach (byte sub in new byte[] { 0x0A, 0x0B, 0x13, 0x0D, 0x15 })
        {
            Send(0x14, sub);
            Thread.Sleep(12);
        }
        // Switch replies are single BCD bytes handled by the 0x16 branch.
        foreach (byte sub in new byte[] { 0x4E, 0x41, 0x48, 0x57, 0x45 })
        {
            // Digital select, auto notch, manual notch, notch width and monitor switches.
            Send(0x16, sub);
            Thread.Sleep(12);
        }
    }
    public void SetRfPowerSetting(int value)
    {
        value = Math.Clamp(value, 0, 255);
        // Produces two packed-BCD bytes; for example 128 becomes 01 28.
        byte[] encoded = EncodeLevelValue(value);
        Send(0x14, 0x0A, encoded[0], encoded[1]);
    }
    public void QueryMode() => Send(0x04);
    public void QueryModeAndFilter() => Send(0x04);
    /// <summary>
    /// The frequency is written as five little-endian BCD bytes via EncodeFrequency.
    /// </summary>
    public void SetFrequency(long hz) => Send(0x05, EncodeFrequency(hz));
    public void SetMicGainSetting(int value) => SetLevel(0x0B, value);
    public void SetDigiSelShift(int value) => SetLevel(0x13, value);
    public void SetNotchPosition(int value) => SetLevel(0x0D, value);
    public void SetMonitorLevel(int value) => SetLevel(0x15, value);

    public void SetDigiSelEnabled(bool enabled) => Send(0x16, 0x4E, enabled ? (byte)0x01 : (byte)0x00);
    public void SetAutoNotchEnabled(bool enabled) => Send(0x16, 0x41, enabled ? (byte)0x01 : (byte)0x00);
    public void SetManualNotchEnabled(bool enabled) => Send(0x16, 0x48, enabled ? (byte)0x01 : (byte)0x00);
    public void SetMonitorEnabled(bool enabled) => Send(0x16, 0x45, enabled ? (byte)0x01 : (byte)0x00);
    public void SetNotchWidth(int width)
    {
        width = Math.Clamp(width, 0, 2);
        Send(0x16, 0x57, (byte)width);
    }

    private void SetLevel(byte subCommand, int value)
    {
        // Clamped here and again in EncodeLevelValue; the result is the four-digit level in two
        // bytes after 14 and the sub-command.
        value = Math.Clamp(value, 0, 255);
        var encoded = EncodeLevelValue(value);
        Send(0x14, subCommand, encoded[0], encoded[1]);
    }

    private void SetSubLevel(byte subCommand, int value)
    {
        value = Math.Clamp(value, 0, 255);
        var encoded = EncodeLevelValue(value);
        // Same encoding as SetLevel, prefixed with 29 01 so the value targets the sub receiver.
        Send(0x29, 0x01, 0x14, subCommand, encoded[0], encoded[1]);
    }

    public void SetMode(string mode)
    {
        // Matching ignores case; any name outside the eight listed throws before anything is sent.
        byte code = mode.ToUpperInvariant() switch
        {
            "LSB" => 0x00,
            "USB" => 0x01,
            "AM" => 0x02,
            "CW" => 0x03,
            "RTTY" => 0x04,
            "FM" => 0x05,
            "CW-R" => 0x07,
            "RTTY-R" => 0x08,
            _ => throw new ArgumentException("Unsupported mode")
        };
        Send(0x06, code);
    }

    public void SetReceiveFilter(int filter)
    {
        filter = Math.Clamp(filter, 1, 3);   // 1=FIL1/wide 2=FIL2/medium 3=FIL3/narrow
        // The mode byte has to be resent with the filter, so the last mode decoded from the radio
        // is reused; a null mode, or an unknown code kept as hex text by DecodeMode, throws
        // instead of sending.
        byte code = State.Mode?.ToUpperInvariant() switch
        {
            "LSB" => 0x00,
            "USB" => 0x01,
            "AM" => 0x02,
            "CW" => 0x03,
            "RTTY" => 0x04,
            "FM" => 0x05,
            "CW-R" => 0x07,
            "RTTY-R" => 0x08,
            _ => throw new InvalidOperationException("Radio mode is not confirmed.")
        };
        Send(0x06, code, (byte)filter);
    }

    // Scope Hold: 27 17 00 00 or 27 17 00 01. Readback is 27 17 00.
    public void SetScopeHold(bool on) => Send(0x27, 0x17, 0x00, on ? (byte)0x01 : (byte)0x00);
    public void QueryScopeHold() => Send(0x27, 0x17, 0x00);
    // Scope Mode: 27 14 00 Mode; readback is 27 14 00.
    // Mode values are 00=center, 01=fixed, 02=scroll-C, 03=scroll-F.
    public void SetScopeMode(byte mode) => Send(0x27, 0x14, 0x00, mode);
    public void QueryScopeMode() => Send(0x27, 0x14, 0x00);
    // ICOM-7300 Scope Select: 27 12 00 = Main/VFO A, 27 12 01 = Sub/VFO B.
    public void SetScopeReceiver(bool sub) => Send(0x27, 0x12, sub ? (byte)0x01 : (byte)0x00);
    public void QueryScopeReceiver() => Send(0x27, 0x12);
    // Spectrum Scope ON/OFF is 27 10 (on/off); a readback request is 27 10 only.
    public void SetSpectrumScopeEnabled(bool on)
    {
        Send(0x27, 0x10, on ? (byte)0x01 : (byte)0x00);
        // Turning the scope on also sends 27 11 01, the same frame DiagnoseScopeCommandResponse
        // reports under the "data" label.
        if (on) Send(0x27, 0x11, 0x01);
    }
    public void QuerySpectrumScopeEnabled() => Send(0x27, 0x10);

    public void StartSpectrumScope() => DiagnoseScopeCommandResponse();
    public void DiagnoseScopeCommandResponse()
    {
        // All three labels are reset to WAITING first, so a label with no reply stays WAITING
        // after the run.
        ScopeDiagnosticResult?.Invoke("scope", "WAITING");
        ScopeDiagnosticResult?.Invoke("data", "WAITING");
        ScopeDiagnosticResult?.Invoke("readback", "WAITING");
        // While this label is set, each FA or FB reply received is reported under it; the 250 ms
        // sleeps are the listening windows, so the caller is blocked about half a second.
        _scopeCommandUnderTest = "scope";
        Send(0x27, 0x10, 0x01);
        Thread.Sleep(250);
        _scopeCommandUnderTest = null;
        _scopeCommandUnderTest = "data";
        Send(0x27, 0x11, 0x01);
        Thread.Sleep(250);
        _scopeCommandUnderTest = null;
        // Sent after the label is cleared; its answer is reported through the 27 11 parse branch
        // as "readback" ON or OFF, not as an ACK.
        Send(0x27, 0x11);
    }

    private void Send(byte command, params byte[] data)
    {
        // Every public command goes through here, so none can be used before ConnectAndProbe opens
        // the port.
        if (!_port.IsOpen) throw new InvalidOperationException("CI-V COM port is not open.");
        // Frame layout is preamble FE FE, radio (destination), controller (source), command, data
        // bytes, then the FD terminator.
        var frame = new List<byte> { 0xFE, 0xFE, _radioAddress, _controllerAddress, command };
        frame.AddRange(data);
        frame.Add(0xFD);
        lock (_sendLock)
        {
            _port.Write(frame.ToArray(), 0, frame.Count);
        }
    }

    private void Port_DataReceived(object? sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Bytes are handled one at a time, and frame extraction runs after each byte, so
            // parsing happens on this thread while the _rx lock is held.
            while (_port.IsOpen && _port.BytesToRead > 0)
            {
                int value = _port.ReadByte();
                // ReadByte returns -1 only at end of stream; the loop stops then instead of
                // storing it.
                if (value < 0) break;
                lock (_rx)
                {
                    _rx.Add((byte)value);
                    ExtractFrames();
                }
            }
        }
        catch
        {
            // Any read or parse exception, including one thrown by an event handler, is reported
            // as a lost connection.
            SetConnected(false);
        }
    }

    private void ExtractFrames()
    {
        while (true)
        {
            // Loops so several complete frames in the buffer are parsed within one call.
            int start = FindPreamble();
            if (start < 0)
            {
                // Without an FE FE pair, more than two buffered bytes are thrown away but the last,
                // which may be the first FE of a frame; two or fewer are kept for the next byte.
                if (_rx.Count > 2) _rx.RemoveRange(0, _rx.Count - 1);
                return;
            }
            // Bytes before the preamble are noise and are dropped, leaving FE FE at index 0.
            if (start > 0) _rx.RemoveRange(0, start);
            // Searching from index 2 skips the preamble; without a terminator the partial frame
            // stays buffered until more bytes come.
            int end = _rx.IndexOf(0xFD, 2);
            if (end < 0) return;
            var frame = _rx.Take(end + 1).ToArray();
            _rx.RemoveRange(0, end + 1);
            ParseFrame(frame);
        }
    }

    private int FindPreamble()
    {
        // Stops one short of the end because a pair needs a following byte.
        for (int i = 0; i < _rx.Count - 1; i++)
            if (_rx[i] == 0xFE && _rx[i + 1] == 0xFE) return i;
        return -1;
    }

    /// <summary>
    /// Frames received by other transports go through the same checks and state updates as serial
    /// frames.
    /// </summary>
    public void ParseNetworkFrame(byte[] frame) => ParseFrame(frame);

    private void ParseFrame(byte[] f)
    {
        // Shortest accepted frame is six bytes: preamble, two addresses, command and terminator.
        if (f.Length < 6 || f[0] != 0xFE || f[1] != 0xFE || f[^1] != 0xFD) return;
        // Only frames from the radio to this controller are accepted; echoes of our own commands
        // carry the addresses the other way round and are dropped.
        if (f[2] != _controllerAddress || f[3] != _radioAddress) return;
        byte command = f[4];
        bool valid = false;

        // 03 replies and 00 frames decode alike: five BCD bytes at f[5..9], so at least 11 bytes
        // overall.
        if ((command == 0x03 || command == 0x00) && f.Length >= 11)
        {
            State.FrequencyHz = DecodeFrequency(f.Skip(5).Take(5).ToArray());
            valid = true;
        }
        else if ((command == 0x04 || command == 0x01) && f.Length >= 7)
        {
            State.Mode = DecodeMode(f[5]);
            // A filter byte is stored only when present and in 1..3; shorter mode frames leave the
            // last filter value.
            if (f.Length >= 8 && f[6] is >= 0x01 and <= 0x03)
                State.ReceiveFilter = f[6];
            valid = true;
        }
        else if (command == 0x21 && f.Length >= 8)
        {
            byte sub = f[5];
            if (sub == 0x01)
            {
                State.RitEnabled = f[6] != 0;
                valid = true;
            }
            else if (sub == 0x02)
            {
                State.DeltaTxEnabled = f[6] != 0;
                valid = true;
            }
            else if (sub == 0x00 && f.Length >= 10)
            {
                // Low nibble of f[6] is ones, high nibble tens, then f[7] gives hundreds and
                // thousands; f[8] equal to 01 makes the offset negative.
                int magnitude = (f[6] & 0x0F) + ((f[6] >> 4) & 0x0F) * 10
                              + (f[7] & 0x0F) * 100 + ((f[7] >> 4) & 0x0F) * 1000;
                State.RitOffsetHz = f[8] == 0x01 ? -magnitude : magnitude;
                valid = true;
            }
        }
        else if (command == 0x1A && f.Length >= 16 && f[5] == 0x01 && f[6] == 0x11 && f[7] == 0x01)
        {
            // Five frequency bytes come first, then the mode at f[13] and the filter at f[14]. No
            // event fires when the frequency decodes to zero.
            long frequencyHz = DecodeFrequency(f.Skip(8).Take(5).ToArray());
            string mode = DecodeMode(f[13]);
            byte filter = f[14];
            if (frequencyHz > 0) GeneBandStackRead?.Invoke(frequencyHz, mode, filter);
            valid = true;
        }
        else if (command == 0x27 && f.Length >= 10 && f[5] == 0x00)
        {
            ParseScopeWaveformFrame(f);
            valid = true;
        }
        else if (command == 0x27 && f.Length >= 7 && f[5] == 0x11)
        {
            // The seven-byte form is still counted as valid even though no readback result can be
            // reported from it.
            if (f.Length >= 8) ScopeDiagnosticResult?.Invoke("readback", f[6] == 0x01 ? "ON" : "OFF");
            valid = true;
        }
        else if (command == 0x07 && f.Length >= 8 && f[5] == 0xC2)
        {
            State.DualwatchEnabled = f[6] != 0;
            valid = true;
        }
        else if (command == 0x07 && f.Length >= 8 && f[5] == 0xD2)
        {
            State.SubSelected = f[6] != 0;
            valid = true;
        }
        else if (command == 0x0F && f.Length >= 7)
        {
            State.SplitEnabled = f[5] != 0;
            valid = true;
        }
        else if (command == 0x11 && f.Length >= 7)
        {
            // The single BCD byte is read as decibels, so 0x21 gives 21.
            State.AttenuatorDb = DecodeBcdByte(f[5]);
            valid = true;
        }
        else if (command == 0x12 && f.Length >= 8)
        {
            State.Antenna = f[5] == 1 ? 2 : 1;
            State.RxAntennaEnabled = f[6] != 0;
            valid = true;
        }
        else if (command == 0x1C && f.Length >= 8 && f[5] == 0x00)
        {
            State.Transmitting = f[6] != 0;
            valid = true;
        }
        else if (command == 0x1C && f.Length >= 8 && f[5] == 0x01)
        {
            State.TunerEnabled = f[6] != 0;
            valid = true;
        }
        else if (command == 0x29 && f.Length >= 11 && f[5] == 0x01 && f[6] == 0x14)
        {
            // 29 01 14 <sub> <value 0000..0255>.
            int value = DecodeMeterValue(f.Skip(8).Take(f.Length - 9).ToArray());
            switch (f[7])
            {
                case 0x01: State.SubAfGain = value; valid = true; break;
                case 0x02: State.SubRfGain = value; valid = true; break;
                case 0x03: State.SubSquelch = value; valid = true; break;
            }
        }
        else if (command == 0x14 && f.Length >= 9)
        {
            // Everything between the sub-command and FD is taken as the BCD level, so the digit
            // count follows the frame length.
            int value = DecodeMeterValue(f.Skip(6).Take(f.Length - 7).ToArray());
            switch (f[5])
            {
                case 0x01: State.MainAfGain = value; valid = true; break;
                case 0x02: State.MainRfGain = value; valid = true; break;
                case 0x03: State.MainSquelch = value; valid = true; break;
                case 0x09: State.CwPitchLevel = value; valid = true; break;
                case 0x0C: State.KeySpeedLevel = value; valid = true; break;
                case 0x07: State.Pbt1 = value; valid = true; break;
                case 0x08: State.Pbt2 = value; valid = true; break;
                case 0x0A: State.RfPowerSetting = value; valid = true; break;
                case 0x0B: State.MicGainSetting = value; valid = true; break;
                case 0x13: State.DigiSelShift = value; valid = true; break;
                case 0x0D: State.NotchPosition = value; valid = true; break;
                case 0x15: State.MonitorLevel = value; valid = true; break;
            }
        }
        else if (command == 0x16 && f.Length >= 8)
        {
            byte sub = f[5];
            int value = DecodeBcdByte(f[6]);
            switch (sub)
            {
                // Readback is clamped to the same ranges the setter uses, so an out-of-range byte
                // cannot leave State outside them.
                case 0x32: State.ApfSetting = Math.Clamp(value, 0, 3); valid = true; break;
                case 0x4E: State.DigiSelEnabled = value != 0; valid = true; break;
                case 0x41: State.AutoNotchEnabled = value != 0; valid = true; break;
                case 0x48: State.ManualNotchEnabled = value != 0; valid = true; break;
                case 0x45: State.MonitorEnabled = value != 0; valid = true; break;
                case 0x02: State.Preamp = Math.Clamp(value, 0, 2); valid = true; break;
                case 0x12: State.AgcSpeed = Math.Clamp(value, 1, 3); valid = true; break;
                case 0x4F: State.TpfEnabled = value != 0; valid = true; break;
                case 0x57: State.NotchWidth = Math.Clamp(value, 0, 2); valid = true; break;
                case 0x65: State.IpPlusEnabled = value != 0; valid = true; break;
                case 0x46: State.VoxEnabled = value != 0; valid = true; break;
                case 0x44: State.CompressorEnabled = value != 0; valid = true; break;
                case 0x22: State.NoiseBlankerEnabled = value != 0; valid = true; break;
                case 0x40: State.NoiseReductionEnabled = value != 0; valid = true; break;
            }
        }
        else if (command == 0x15 && f.Length >= 9)
        {
            byte sub = f[5];
            // Same multi-byte BCD decoding as the level replies.
            int value = DecodeMeterValue(f.Skip(6).Take(f.Length - 7).ToArray());
            switch (sub)
            {
                case 0x02: State.SMeter = value; valid = true; break;
                case 0x11: State.RfPower = value; valid = true; break;
                case 0x12: State.Swr = value; valid = true; break;
                case 0x13: State.Alc = value; valid = true; break;
                case 0x14: State.Comp = value; valid = true; break;
                case 0x15: State.Voltage = value; valid = true; break;
                case 0x16: State.Current = value; valid = true; break;
                case 0x17: State.Temperature = value; valid = true; break;
            }
        }
        else if (command == 0xFB || command == 0xFA)
        {
            // Icom returns the single byte FA/FB for a failed/accepted
            // transaction.
            var operation = _scopeCommandUnderTest;
            // FA/FB replies outside a diagnostic run are dropped silently but still count as valid
            // traffic.
            if (operation != null)
                ScopeDiagnosticResult?.Invoke(operation, command == 0xFB ? "ACK (FB)" : "NG (FA)");
            valid = true;
        }

        // Frames matching no branch, or a known command with an unknown sub-command, change
        // nothing and raise no events.
        if (!valid) return;
        SetConnected(true);
        // Signalled for every valid frame, which is what lets ConnectAndProbe return as soon as
        // the radio answers anything.
        _validReply.Set();
        StateChanged?.Invoke(State);
    }

    private void ParseScopeWaveformFrame(byte[] f)
    {
        // f[6] selects the display, f[7] the division number and f[8] the division count, each as
        // one BCD byte.
        byte display = f[6];
        // Only the main scope stream is assembled.
        if (display != 0)
            return;


        int divisionNumber = DecodeBcdByte(f[7]);
        int divisionCount = DecodeBcdByte(f[8]);

        // Only the fifteen-division layout is accepted; a frame with any other count is ignored
        // outright.
        if (divisionCount != 15 || divisionNumber < 1 || divisionNumber > 15)
            return;

        lock (_scopeLock)
        {
            // A first division marks a new waveform set. Store it under its
            // explicit sequence number and assemble only complete sets.
            if (divisionNumber == 1)
            {
                // Clearing here drops partly collected divisions from an earlier incomplete set.
                Array.Clear(_scopeDivisions);
                _scopeGeneration++;

                if (f.Length > 15)
                {
                    byte rangeHeader = f[9];
                    // Header 01 or 03 carries explicit lower and upper edges at f[10..14] and
                    // f[15..19]; a range is published only when low is positive and above high.
                    if ((rangeHeader == 0x01 || rangeHeader == 0x03) && f.Length >= 21)
                    {
                        var low = DecodeFrequency(f.Skip(10).Take(5).ToArray());
                        var high = DecodeFrequency(f.Skip(15).Take(5).ToArray());
                        if (low > 0 && high > low)
                        {
                            _scopeLowHz = low;
                            _scopeHighHz = high;
                            SpectrumRangeChanged?.Invoke(low, high);
                        }
                    }
                    else if ((rangeHeader == 0x00 || rangeHeader == 0x02) && f.Length >= 19)
                    {
                        var center = DecodeFrequency(f.Skip(10).Take(5).ToArray());
                        // Span comes in three BCD bytes and is padded to five so DecodeFrequency
                        // can read it; the published range is center minus span to center plus
                        // span, with the lower edge floored at zero.
                        byte[] spanBytes = f.Skip(15).Take(3).Concat(new byte[] { 0x00, 0x00 }).ToArray();
                        var span = DecodeFrequency(spanBytes);
                        if (center > 0 && span > 0)
                        {
                            _scopeLowHz = Math.Max(0, center - span);
                            _scopeHighHz = center + span;
                            SpectrumRangeChanged?.Invoke(_scopeLowHz, _scopeHighHz);
                        }
                    }
                }

                // Division 1 holds range data only and adds no points to the sweep.
                return;
            }

            // Color bytes run from f[9] up to the byte before FD, so the payload is the frame
            // length minus ten.
            int payloadLength = f.Length - 10;
            if (payloadLength <= 0)
                return;

            byte[] colors = new byte[payloadLength];
            Array.Copy(f, 9, colors, 0, payloadLength);
            _scopeDivisions[divisionNumber] = colors;

            // Nothing is published until every one of divisions 2 to 15 is present; a division
            // received twice simply overwrites the earlier copy.
            for (int division = 2; division <= 15; division++)
            {
                if (_scopeDivisions[division] == null)
                    return;
            }

            var sweep = new List<int>(689);
            for (int division = 2; division <= 15; division++)
            {
                foreach (byte color in _scopeDivisions[division])
                    sweep.Add(Math.Clamp((int)color, 0, 200));
            }

            // A set whose total differs from 689 points is thrown away without an event, though it
            // is still cleared below.
            if (sweep.Count == 689)
                SpectrumSweepReceived?.Invoke(sweep.ToArray());

            Array.Clear(_scopeDivisions);
        }
    }
    private void ResetScopeAssembly()
    {
        lock (_scopeLock)
        {
            Array.Clear(_scopeDivisions);
            _scopeLowHz = 0;
            _scopeHighHz = 0;
            _scopeGeneration++;
        }
    }

    /// <summary>
    /// Decodes one packed-BCD byte, for example 0x45 to 45; nibbles above 9 are not checked.
    /// </summary>
    private static int DecodeBcdByte(byte value) => ((value >> 4) & 0x0F) * 10 + (value & 0x0F);

    private void SetConnected(bool connected)
    {
        // Repeated calls with an unchanged value raise nothing, so handlers see only transitions.
        if (State.Connected == connected) return;
        State.Connected = connected;
        ConnectionChanged?.Invoke(connected);
    }

    private static byte[] EncodeFrequency(long hz)
    {
        byte[] b = new byte[5];
        long n = hz;
        // Each byte takes two decimal digits, least significant first: 14,074,000 Hz encodes as 00
        // 40 07 14 00, and digits beyond the tenth are dropped.
        for (int i = 0; i < 5; i++)
        {
            int low = (int)(n % 10); n /= 10;
            int high = (int)(n % 10); n /= 10;
            b[i] = (byte)((high << 4) | low);
        }
        return b;
    }

    private static long DecodeFrequency(byte[] bcd)
    {
        long mul = 1; long value = 0;
        foreach (byte x in bcd)
        {
            // Mirror of EncodeFrequency: the low nibble is the lower digit and the multiplier
            // grows tenfold per nibble.
            value += (x & 0x0F) * mul; mul *= 10;
            value += ((x >> 4) & 0x0F) * mul; mul *= 10;
        }
        return value;
    }

    private static byte[] EncodeLevelValue(int value)
    {
        value = Math.Clamp(value, 0, 255);
        // After the clamp the thousands digit is always 0, so the first byte holds only the
        // hundreds digit.
        int d0 = value / 1000;
        int d1 = (value / 100) % 10;
        int d2 = (value / 10) % 10;
        int d3 = value % 10;
        return new[] { (byte)((d0 << 4) | d1), (byte)((d2 << 4) | d3) };
    }

    private static int DecodeMeterValue(byte[] bcd)
    {
        int value = 0;
        foreach (byte x in bcd)
            value = value * 100 + ((x >> 4) & 0x0F) * 10 + (x & 0x0F);
        return value;
    }

    private static string DecodeMode(byte code) => code switch
    {
        0x00 => "LSB",
        0x01 => "USB",
        0x02 => "AM",
        0x03 => "CW",
        0x04 => "RTTY",
        0x05 => "FM",
        0x07 => "CW-R",
        0x08 => "RTTY-R",
        _ => $"0x{code:X2}"
    };

    public void Dispose()
    {
        // Unhooking first stops the serial thread from parsing while the port closes and is
        // disposed.
        _port.DataReceived -= Port_DataReceived;
        Disconnect();
        _port.Dispose();
        _validReply.Dispose();
    }
}
