// Stand-in for the IC-7610's LAN interface, for running and testing the Host without the radio.
// Written from what the Host's IcomLan and IcomCiv send and read: it listens on 127.0.0.1
// UDP 50001 (control), 50002 (CI-V serial) and 50003 (audio) and checks the user ID and password
// given as its two arguments.
// Start: dotnet run --project stubs/RadioStandIn -- USER PASSWORD
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: RadioStandIn USER PASSWORD");
    return 2;
}
await new RadioStandIn(args[0], args[1]).RunAsync();
return 0;

/// <summary>
/// One radio: the LAN sessions the Host opens, and the state its CI-V commands read and set.
/// Every packet is handled under one lock.
/// </summary>
sealed class RadioStandIn(string user, string password)
{
    const int ControlPort = 50001, SerialPort = 50002, AudioPort = 50003;
    readonly object gate = new();
    readonly uint sid = (uint)Random.Shared.Next(1, int.MaxValue);
    readonly Dictionary<int, UdpClient> sockets = [];
    // Per port, the Host streams that completed the bootstrap, with the Host's session id.
    readonly Dictionary<int, Dictionary<IPEndPoint, uint>> peers = new() { [ControlPort] = [], [SerialPort] = [], [AudioPort] = [] };
    readonly HashSet<string> tokens = [];
    IPEndPoint? scopePeer;
    ushort seq = 1;

    bool poweredOn = true;
    int selected;                                     // 0 main, 1 sub: 03, 04, 05 and 06 act on it
    readonly long[] frequency = [14_074_000, 7_074_000];
    readonly byte[] mode = [0x01, 0x00], filter = [1, 1];
    // Every other setting, under its command and sub-command (hex) with the bytes a read returns.
    readonly Dictionary<string, byte[]> settings = (
        "0F:00 07C2:00 11:00 12:0000 1401:0128 1402:0255 1403:0000 1407:0128 1408:0128 1409:0128 140A:0255 " +
        "140B:0128 140C:0100 140D:0128 1413:0128 1415:0064 1602:00 1612:02 1616:00 1622:00 1632:00 1640:00 " +
        "1641:00 1644:00 1645:00 1646:00 1648:00 164E:00 164F:00 1657:01 1665:00 1C00:00 1C01:00 2100:000000 " +
        "2101:00 2102:00 2710:00 2711:00 29011401:0128 29011402:0255 29011403:0000")
        .Split(' ').Select(item => item.Split(':')).ToDictionary(p => p[0], p => Convert.FromHexString(p[1]));
    long txFrames, txFramesPrinted;
    int txPeak;

    bool Transmitting => settings["1C00"][0] == 1;

    public async Task RunAsync()
    {
        foreach (int port in new[] { ControlPort, SerialPort, AudioPort })
            sockets[port] = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Console.WriteLine($"Radio stand-in listening on 127.0.0.1 UDP {ControlPort}-{AudioPort} for user {user}");
        foreach (int port in sockets.Keys) _ = Task.Run(() => ReceiveAsync(port));
        for (long tick = 1; ; tick++)
        {
            await Task.Delay(250);
            lock (gate)
            {
                // The scope sweep goes a few times a second while both scope switches are on.
                if (poweredOn && scopePeer != null && settings["2710"][0] == 1 && settings["2711"][0] == 1
                    && peers[SerialPort].TryGetValue(scopePeer, out uint host))
                    Send(SerialPort, scopePeer, ScopeSweep(host));
                if (txFrames != txFramesPrinted && tick % 4 == 0)
                {
                    txFramesPrinted = txFrames;
                    Console.WriteLine($"TX audio frames {txFrames}, peak {txPeak}");
                }
            }
        }
    }

    async Task ReceiveAsync(int port)
    {
        while (true)
        {
            UdpReceiveResult received;
            try { received = await sockets[port].ReceiveAsync(); }
            catch (SocketException) { continue; }
            lock (gate)
            {
                try { Handle(port, received.RemoteEndPoint, received.Buffer); }
                catch (Exception ex) { Console.Error.WriteLine($"Port {port}: {ex.Message}"); }
            }
        }
    }

    void Handle(int port, IPEndPoint from, byte[] b)
    {
        var streams = peers[port];
        if (b.Length == 16)
        {
            uint host = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(8));
            switch (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(4)))
            {
                case 3: // connect: answered with this radio's session id
                    streams[from] = host;
                    if (port == SerialPort) scopePeer = from;
                    Send(port, from, Header(16, 4, host));
                    break;
                case 6: // ready: echoed
                    if (streams.ContainsKey(from)) Send(port, from, Header(16, 6, host));
                    break;
                case 5: // disconnect
                    streams.Remove(from);
                    break;
            }
            return;
        }
        if (!streams.TryGetValue(from, out uint hostSid)) return;
        if (port == ControlPort) Control(from, hostSid, b);
        else if (port == SerialPort && b.Length >= 22 && b[16] == 0xc1 && b.Length >= 21 + b[17])
        {
            foreach (var reply in Civ(b.AsSpan(21, b[17]).ToArray()))
            {
                byte[] frame = [0xfe, 0xfe, 0xe0, 0x98, .. reply, 0xfd];
                var packet = Header(21 + frame.Length, 0, hostSid);
                packet[16] = 0xc1;
                packet[17] = (byte)frame.Length;
                frame.CopyTo(packet, 21);
                Send(port, from, packet);
            }
        }
        else if (port == AudioPort && b.Length >= 24 && b[16] == 0x80 && poweredOn && Transmitting)
        {
            // TX audio: 16-bit little-endian PCM from 24, its length big-endian at 22.
            int length = Math.Min(BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(22)), b.Length - 24);
            for (int i = 24; i + 1 < 24 + length; i += 2)
                txPeak = Math.Max(txPeak, Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(i))));
            txFrames++;
        }
    }

    void Control(IPEndPoint from, uint hostSid, byte[] b)
    {
        if (b.Length == 0x80 && b[0] == 0x80)
        {
            // Login: the user ID at 64 and the password at 80, each encoded by Passcode.
            bool valid = b.AsSpan(64, 16).SequenceEqual(Passcode(user)) && b.AsSpan(80, 16).SequenceEqual(Passcode(password));
            var reply = Header(0x60, 0, hostSid);
            if (valid)
            {
                Random.Shared.NextBytes(reply.AsSpan(26, 6));
                reply[26] |= 1;
                tokens.Add(Convert.ToHexString(reply, 26, 6));
            }
            // A wrong pair gets a reply without a token, so no session.
            Console.WriteLine(valid ? $"Login accepted for {user}" : "Login refused: wrong user ID or password");
            Send(ControlPort, from, reply);
            return;
        }
        if (b.Length < 32 || !tokens.Contains(Convert.ToHexString(b, 26, 6))) return;
        if (b.Length == 0x40 && b[0] == 0x40)
        {
            switch (b[21])
            {
                case 0x02: // capabilities, the radio name at 66
                    var capabilities = Header(0xa8, 0, hostSid);
                    Encoding.ASCII.GetBytes("IC-7610").CopyTo(capabilities, 66);
                    Send(ControlPort, from, capabilities);
                    break;
                case 0x05: // authentication (and its renewal)
                    var auth = Header(0x40, 0, hostSid);
                    auth[21] = 0x05;
                    b.AsSpan(26, 6).CopyTo(auth.AsSpan(26));
                    Send(ControlPort, from, auth);
                    break;
                case 0x01: // close
                    tokens.Remove(Convert.ToHexString(b, 26, 6));
                    break;
            }
        }
        else if (b.Length == 0x90 && b[0] == 0x90)
        {
            // Connection info: the serial and audio streams are granted.
            var status = Header(0x90, 0, hostSid);
            status[0x60] = 1;
            Send(ControlPort, from, status);
            Console.WriteLine("Session granted: serial 50002, audio 50003");
        }
    }

    /// <summary>
    /// Applies or answers one CI-V frame from the controller (FE FE 98 E0 ... FD). The replies are
    /// command bodies; a setting is answered FB, an unknown read FA.
    /// </summary>
    IEnumerable<byte[]> Civ(byte[] f)
    {
        if (f.Length < 6 || f[0] != 0xfe || f[1] != 0xfe || f[2] != 0x98 || f[3] != 0xe0 || f[^1] != 0xfd) return [];
        byte[] body = f[4..^1];
        byte[] ok = [0xfb], ng = [0xfa];
        if (!poweredOn)
        {
            // In standby only power-on is taken. Waking restarts the LAN streams with no reply, so
            // the Host's old session goes quiet and it logs in again.
            if (body is not [0x18, 0x01]) return [];
            poweredOn = true;
            foreach (var streams in peers.Values) streams.Clear();
            tokens.Clear();
            scopePeer = null;
            Console.WriteLine("Power on: LAN streams restarted");
            return [];
        }
        switch (body)
        {
            case [0x03]: return [[0x03, .. Bcd(frequency[selected], 5)]];
            case [0x04]: return [[0x04, mode[selected], filter[selected]]];
            case [0x05, _, _, _, _, _]:
                frequency[selected] = FromBcd(body[1..]);
                return [ok];
            case [0x06, byte m, .. var rest]:
                mode[selected] = m;
                if (rest.Length > 0) filter[selected] = rest[0];
                return [ok];
            case [0x07, 0xc0 or 0xc1]:
                settings["07C2"] = [(byte)(body[1] & 1)];
                return [ok];
            case [0x07, 0xd0 or 0xd1]:
                selected = body[1] & 1;
                return [ok];
            case [0x07, 0xd2]: return [[0x07, 0xd2, (byte)selected]];
            case [0x07, 0xb0]:
                (frequency[0], frequency[1], mode[0], mode[1], filter[0], filter[1]) = (frequency[1], frequency[0], mode[1], mode[0], filter[1], filter[0]);
                return [ok];
            case [0x15, byte meter]: return [[0x15, meter, .. Bcd(Meter(meter), 2).Reverse()]];
            case [0x18, 0x00]:
                poweredOn = false;
                Console.WriteLine("Standby");
                return [ok];
            case [0x18, 0x01]: return [ok];
        }
        int keyLength = body[0] switch { 0x07 or 0x14 or 0x16 or 0x1c or 0x21 or 0x27 => 2, 0x29 => 4, _ => 1 };
        if (body.Length < keyLength) return [ng];
        string key = Convert.ToHexString(body, 0, keyLength);
        if (body.Length > keyLength)
        {
            settings[key] = body[keyLength..];
            return [ok];
        }
        return settings.TryGetValue(key, out var value) ? [[.. body, .. value]] : [ng];
    }

    /// <summary>Meter readings 0..255 drawn from the state: receive on the S-meter, the rest on transmit.</summary>
    int Meter(byte meter)
    {
        int Level(string key) => (int)FromBcd(settings[key].Reverse().ToArray());
        return meter switch
        {
            0x02 => Transmitting ? 0 : Math.Clamp(70 + 20 * settings["1602"][0] - 2 * Level("11") + Random.Shared.Next(10), 0, 255),
            0x11 => Transmitting ? Level("140A") * 4 / 5 : 0,
            0x12 => Transmitting ? 24 : 0,
            0x13 => Transmitting ? 60 : 0,
            0x14 => Transmitting && settings["1644"][0] == 1 ? 80 : 0,
            0x15 => 138,
            0x16 => Transmitting ? 150 : 12,
            0x17 => 60,
            _ => 0
        };
    }

    /// <summary>
    /// The 732-byte sweep: frame FE FE E0 98 27 00 from 21, the centre and half-span from 31 and
    /// 36 (span byte 30 = 0), 689 points from 42, FD at 731. A noise floor and a peak at the tuned
    /// frequency, in the middle.
    /// </summary>
    byte[] ScopeSweep(uint hostSid)
    {
        var b = Header(732, 0, hostSid);
        BinaryPrimitives.WriteUInt32LittleEndian(b, 732);
        b[16] = 0xc1;
        byte[] frame = [0xfe, 0xfe, 0xe0, 0x98, 0x27, 0x00, 0x00, 0x01, 0x01, 0x00];
        frame.CopyTo(b, 21);
        Bcd(frequency[selected], 5).CopyTo(b, 31);
        Bcd(50_000, 5).CopyTo(b, 36);
        int floor = 25 + 10 * settings["1602"][0] - settings["11"][0] / 3;
        for (int k = 0; k < 689; k++)
            b[42 + k] = (byte)Math.Clamp(floor + Random.Shared.Next(12) + 150 / (1 + (k - 344) * (k - 344) / 4), 0, 200);
        b[731] = 0xfd;
        return b;
    }

    byte[] Header(int length, ushort type, uint hostSid)
    {
        var b = new byte[length];
        b[0] = (byte)length;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4), type);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6), seq++);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(8), sid);
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(12), hostSid);
        return b;
    }

    void Send(int port, IPEndPoint to, byte[] packet) => sockets[port].Send(packet, packet.Length, to);

    /// <summary>Packed BCD, least significant digit pair first: 14,074,000 in 5 bytes is 00 40 07 14 00.</summary>
    static byte[] Bcd(long value, int bytes)
    {
        var b = new byte[bytes];
        for (int i = 0; i < bytes; i++, value /= 100) b[i] = (byte)((value / 10 % 10) << 4 | value % 10);
        return b;
    }

    static long FromBcd(byte[] b)
    {
        long value = 0;
        for (int i = b.Length - 1; i >= 0; i--) value = value * 100 + (b[i] >> 4) * 10 + (b[i] & 0x0f);
        return value;
    }

    /// <summary>The credential encoding of the login: each character offset by its index, wrapped into 32..126, through a table.</summary>
    static byte[] Passcode(string s)
    {
        var table = Convert.FromHexString(
            "475D4C42662023464E57453D677660416239592D687E7C657D4929727378216E5A5E4A3E712C2A543C3A634F4375" +
            "27795B3570486B566F34326C30616D7B2F4B64382B2E50403F55333725772426746A28534D69225C443136583B7A515F52");
        var o = new byte[16];
        var a = Encoding.ASCII.GetBytes(s);
        for (int i = 0; i < Math.Min(16, a.Length); i++)
        {
            int v = a[i] + i;
            if (v > 126) v = 32 + v % 127;
            o[i] = table[v - 32];
        }
        return o;
    }
}
