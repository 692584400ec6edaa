/*
 * Connects to a networked radio over three UDP streams (control, serial and audio) and keeps them
 * alive while a caller reads state and sends commands. ConnectAsync runs the login, authentication
 * and connection-info handshake, then starts three background loops that share one cancellation
 * source. Run pings, re-authenticates, applies queued setting requests, polls radio state and
 * hands reply frames to an IcomCiv parser, whose event updates FrequencyHz and Mode. AudioRun puts
 * received audio packets back in order and filters them into an output buffer. TxAudioRun sends
 * microphone or remote PCM every 10 ms while the radio reports transmitting. Nearly every command
 * sender is gated on Active, and Dispose logs out, closes the streams and clears all fields.
 */
using NAudio.Wave;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace TelroRen
{
    /// <summary>
    /// Its fields are shared between caller threads and the three worker tasks. Requests cross
    /// threads through volatile flags and through int fields that Interlocked.Exchange swaps back
    /// to -1.
    /// </summary>
    public sealed class IcomLan : IDisposable
    {
        private readonly IPAddress radioIp;
        private readonly string user,password;
        /// <summary>
        /// Each stream owns its own UDP socket to one radio port. ConnectCore creates them and
        /// Dispose nulls them, so readers copy the field to a local before use.
        /// </summary>
        private IcomUdpStream? control,serial,audio;
        private CancellationTokenSource? cts; private Task? worker,audioWorker,txAudioWorker;
        /// <summary>
        /// Set by PowerOnClient and PowerOffClient and consumed at the top of AudioRun's loop, so
        /// the reorder collections are only ever touched by the audio thread.
        /// </summary>
        private volatile bool audioResetRequested;
        private NAudio.Wave.WaveInEvent? txMic; private NAudio.Wave.BufferedWaveProvider? txMicBuffer;
        /// <summary>
        /// When remoteTxSource is true, PushRemoteTxAudio feeds txMicBuffer instead of the local
        /// microphone. remoteTxLastAudioTicks holds the UTC ticks of the last push.
        /// </summary>
        private volatile bool txAudioRequested, remoteTxSource; private long remoteTxLastAudioTicks;
        /// <summary>
        /// Reset to 1 at the start of every transmit burst in TxAudioRun and incremented once per
        /// audio frame sent.
        /// </summary>
        private ushort txAudioSeq=1;
        /// <summary>
        /// Diagnostic counters for the current transmit request. SetTransmitAsync(true) zeroes them
        /// and GetTxAudioTraceSnapshot reports them.
        /// </summary>
        private long txCapturedBytes, txSentBytes, txSentPackets, txDroppedBytes;
        private long txPcmSamples, txPcmClipped;
        private long txUnderrunFrames, txUnderrunBytes, txFullFrames;
        private int txPcmPeakRaw, txPcmPeakDriven, txMaxBufferedBytes;
        private DateTime txRequestUtc, txFirstCaptureUtc, txFirstSendUtc, txRadioConfirmedUtc;
        private volatile bool txWasActive;
        private volatile bool txTraceActive;
        /// <summary>
        /// civSeq is incremented for every serial-stream packet built. authId holds the 6-byte
        /// token from the login reply; while it is empty, Run skips re-authentication and Dispose
        /// skips the logout packet.
        /// </summary>
        private ushort civSeq=1; private byte[] authId=Array.Empty<byte>();
        /// <summary>
        /// Parses reply frames from the radio; its State object backs all of the nullable read-only
        /// properties below, where null means not yet reported.
        /// </summary>
        private readonly IcomCiv stateParser=new("COM1",115200,152);
        private NAudio.Wave.WaveOutEvent? filteredOut;
        private NAudio.Wave.BufferedWaveProvider? filteredProvider;
        /// <summary>
        /// Filter memory carried from one audio packet to the next so the filtering stays
        /// continuous across packet boundaries; it is zeroed on reset and on power-on.
        /// </summary>
        private double hp_x1,hp_y1,lp_y1;
        /// <summary>
        /// hpA scales the high-pass step and lpA is the smoothing factor of the low-pass step in
        /// AudioRun's Drain.
        /// </summary>
        private const double hpA=0.974482283,lpA=0.342216;
        private readonly object scopeLatestLock = new();
        /// <summary>
        /// Holds only the newest 689-point sweep. Comparing scopeLatestVersion with
        /// scopeConsumedVersion lets TryTakeLatestScopeSweep return each sweep at most once.
        /// </summary>
        private int[]? scopeLatest;
        private long scopeLatestVersion,scopeConsumedVersion;
        /// <summary>
        /// The last range reported, so ScopeRangeChanged fires only when the low or high edge
        /// actually changes.
        /// </summary>
        private long scopeLowHz, scopeHighHz;
        private volatile bool scopeEnableRequested;
        private volatile bool scopeDisableRequested;
        private long scopePacketsSeen;
        private long scopeSweepPacketsAccepted;
        /// <summary>
        /// Zero means no sweep has arrived yet, or it was cleared by SendRadioPower. Run
        /// re-requests the scope whenever this is zero or older than 5 seconds.
        /// </summary>
        private long lastScopeSweepUtcTicks;
        /// <summary>
        /// Index into the rotating list of slow state queries used by RequestFastState.
        /// </summary>
        private int slowStateIndex;
        public bool Connected { get; private set; }
        public bool Active { get; private set; }
        public string Mode { get; private set; } = "---";
        public long FrequencyHz { get; private set; }
        public event Action<long,string>? StateChanged;
        public event Action<RadioState>? FullStateChanged;
        public event Action<string>? StatusChanged;
        public event Action<long,long>? ScopeRangeChanged;
        public event Action<long,string>? GeneBandStackRead;
        /// <summary>
        /// Each -1 means nothing is pending. The public setters store a value and Run swaps it back
        /// to -1, so a request is sent once; if several calls land before Run's next pass, only the
        /// newest value is sent.
        /// </summary>
        int nbRequested=-1,nrRequested=-1,antennaRequested=-1,preampRequested=-1,attenuatorRequested=-1,ipPlusRequested=-1; public bool? NoiseBlankerEnabled=>stateParser.State.NoiseBlankerEnabled; public bool? NoiseReductionEnabled=>stateParser.State.NoiseReductionEnabled;
        public int? Antenna=>stateParser.State.Antenna; public bool? RxAntennaEnabled=>stateParser.State.RxAntennaEnabled; public int? Preamp=>stateParser.State.Preamp;
        public int? AttenuatorDb=>stateParser.State.AttenuatorDb; public bool? IpPlusEnabled=>stateParser.State.IpPlusEnabled;
        /// <summary>
        /// RequestedTransmitting reports the local request, while Transmitting is what the radio
        /// last reported, so the two differ until the radio confirms.
        /// </summary>
        public int? AgcSpeed => stateParser.State.AgcSpeed; public bool? VoxEnabled => stateParser.State.VoxEnabled; public bool? CompressorEnabled => stateParser.State.CompressorEnabled; public bool? Transmitting => stateParser.State.Transmitting; public bool RequestedTransmitting => txAudioRequested; public bool? TunerEnabled => stateParser.State.TunerEnabled;
        public bool? SubSelected => stateParser.State.SubSelected;
        public bool? DualwatchEnabled => stateParser.State.DualwatchEnabled;
        public bool? SplitEnabled => stateParser.State.SplitEnabled;
        public int? ReceiveFilter => stateParser.State.ReceiveFilter;
        public bool? DigiSelEnabled => stateParser.State.DigiSelEnabled;
        public bool? AutoNotchEnabled => stateParser.State.AutoNotchEnabled;
        public bool? ManualNotchEnabled => stateParser.State.ManualNotchEnabled;
        public bool? MonitorEnabled => stateParser.State.MonitorEnabled;

        /// <summary>
        /// Read with Interlocked because the poll loop increments these counters on another thread.
        /// </summary>
        public long ScopePacketsSeen => Interlocked.Read(ref scopePacketsSeen);
        public long ScopeSweepsAccepted => Interlocked.Read(ref scopeSweepPacketsAccepted);
        /// <summary>
        /// IPAddress.Parse throws on an invalid address string. The parser handler copies frequency
        /// and mode, then raises FullStateChanged and StateChanged on the thread that parsed the
        /// frame, which is the poll loop.
        /// </summary>
        public IcomLan(string ip,string userId,string pw){radioIp=IPAddress.Parse(ip);user=userId;password=pw;stateParser.StateChanged+=s=>{FrequencyHz=s.FrequencyHz;Mode=s.Mode;FullStateChanged?.Invoke(s);StateChanged?.Invoke(FrequencyHz,Mode);};}
        /// <summary>
        /// The handshake blocks, so it runs on the thread pool. The three loops start only after it
        /// succeeds. ConnectCore returns false only when the radio is busy twice; other failures
        /// are rethrown, so the returned task faults.
        /// </summary>
        public async Task<bool> ConnectAsync(){ if(!await Task.Run(ConnectCore))return false; cts=new();worker=Task.Run(()=>Run(cts.Token));audioWorker=Task.Run(()=>AudioRun(cts.Token));txAudioWorker=Task.Run(()=>TxAudioRun(cts.Token));return true; }
        private bool ConnectCore()
        {
            // Names the current step so the catch block can log where the handshake failed.
            string stage="initialization";
            try
            {
                byte[] reply=Array.Empty<byte>();
                // Two attempts: if the login reply carries the busy marker, the control stream is
                // torn down and, after 500 ms, a new socket with a new local port tries again. A
                // second busy reply makes the method return false.
                for(int attempt=1;attempt<=2;attempt++)
                {
                    stage="control UDP 50001 socket"; control=new(radioIp,50001);
                    stage="control bootstrap"; control.Bootstrap();
                    stage="login request"; control.SendTracked(BuildLogin(control.LocalSid,control.RemoteSid,user,password));
                    // Login packets carry their own length in byte 0, so a 96-byte reply starts
                    // with 0x60.
                    stage="login response"; reply=control.WaitFor(b=>b.Length==96&&b[0]==0x60,"LOGIN",5000);
                    // Bytes 48..51 equal to ff ff ff fe are treated as the radio refusing the
                    // session as busy.
                    bool radioBusy=reply.AsSpan(48,4).SequenceEqual(new byte[]{0xff,0xff,0xff,0xfe});
                    if(!radioBusy)break;
                    try{control.Disconnect();}catch{} try{control.Dispose();}catch{} control=null;
                    if(attempt==2)return false; Thread.Sleep(500);
                }
                // The token is bytes 26..31 of the login reply. It is copied into every later
                // authentication, connection-info and logout packet.
                stage="authentication token"; authId=reply.Skip(26).Take(6).ToArray();
                // Two authentication packets are sent, differing only in the mode byte at offset
                // 21 (02, then 05).
                stage="authentication request 02"; control.SendTracked(BuildAuth(control.LocalSid,control.RemoteSid,authId,0x02));
                stage="authentication request 05"; control.SendTracked(BuildAuth(control.LocalSid,control.RemoteSid,authId,0x05));
                stage="authentication/capabilities response";
                // Both the 168-byte capabilities packet and the 64-byte authentication reply must
                // arrive within 6 seconds, in either order.
                byte[]? radioName=null;bool authDone=false;var deadline=DateTime.UtcNow.AddSeconds(6);
                // Each 600 ms without a packet sends an idle packet to keep the stream alive. The
                // 16 bytes at offset 66 of the capabilities packet are kept and echoed back in the
                // connection-info request.
                while(DateTime.UtcNow<deadline&&(!authDone||radioName==null)){var b=control.ReceiveOne(600);if(b.Length==0)control.SendIdle();else{if(b.Length==168&&b[0]==0xa8)radioName=b.Skip(66).Take(16).ToArray();if(b.Length==0x40&&b[0]==0x40&&b[21]==0x05)authDone=true;}}
                if(!authDone||radioName==null)throw new TimeoutException("Authentication/capabilities incomplete.");
                stage="connection-info request"; control.SendTracked(BuildConnInfo(control.LocalSid,control.RemoteSid,authId,radioName,user));
                // Waits up to 6 seconds for the 144-byte (0x90) reply; any other packet received
                // meanwhile is discarded by WaitFor.
                stage="connection-info response"; var status=control.WaitFor(b=>b.Length==0x90&&b[0]==0x90,"CONNINFO",6000);
                // Byte 0x60 of the reply must be 1, otherwise the radio did not grant the
                // requested streams and the connection attempt fails with an exception.
                if(status[0x60]!=1)throw new Exception("IC-7610 did not grant the requested network streams.");
                // The serial stream gets its own discovery handshake, and its ping sequence starts
                // at 1. The open packet uses mode 0x05; Dispose sends the same packet with mode 0
                // to close it.
                stage="serial UDP 50002 bootstrap"; serial=new(radioIp,50002);serial.Bootstrap();serial.SetPingSequence(1);
                serial.SendTracked(BuildSerialOpen(serial.LocalSid,serial.RemoteSid,civSeq++,0x05));
                stage="audio UDP 50003 bootstrap"; audio=new(radioIp,50003);
                audio.Bootstrap();
                // Both Connected and Active become true here, so the loops run and commands are
                // accepted immediately without a call to PowerOnClient.
                audio.SetPingSequence(1);control.SetPingSequence(2);Connected=true;Active=true;StatusChanged?.Invoke("CONNECTED — READ ONLY FREQUENCY");
                return true;
            }
            catch(Exception ex)
            {
                // The error is logged with the stage name and then rethrown, so callers still see
                // the original exception.
                Console.Error.WriteLine($"[LAN] FAILED at {stage}: {ex.GetType().Name}: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Paced by a 1 ms delay per pass. Keep-alive pings go out every 3 s and re-authentication
        /// every minute. Each queued setting is sent as a set command followed by a query, so the
        /// parser receives the value the radio actually applied. Replies are drained before and
        /// after the periodic state request.
        /// </summary>
        async Task Run(CancellationToken token)
        {
            var nextSerialPing=DateTime.UtcNow;
            var nextControlPing=DateTime.UtcNow;
            var nextReauth=DateTime.UtcNow.AddMinutes(1);
            var nextState=DateTime.UtcNow;
            var nextScopeEnableRetry=DateTime.UtcNow.AddSeconds(4);

            while(!token.IsCancellationRequested&&Connected)
            {
                var now=DateTime.UtcNow;

                if(now>=nextControlPing)
                {
                    control?.SendPing7();
                    nextControlPing=now.AddSeconds(3);
                }

                if(now>=nextSerialPing)
                {
                    serial?.SendPing7();
                    nextSerialPing=now.AddSeconds(3);
                }

                // Re-authentication reuses the mode-05 packet and needs the full 6-byte token.
                if(now>=nextReauth&&control!=null&&authId.Length==6)
                {
                    control.SendTracked(BuildAuth(control.LocalSid,control.RemoteSid,authId,0x05));
                    nextReauth=now.AddMinutes(1);
                }

                if(serial!=null)
                {
                    // Exchange consumes the request even when Active is false, so a setting made
                    // in standby is dropped rather than replayed later.
                    var requestedNb=Interlocked.Exchange(ref nbRequested,-1);

                    if(Active&&requestedNb>=0)
                    {
                        try
                        {
                            // The query right after the set makes the radio report the new value,
                            // which updates NoiseBlankerEnabled through the parser.
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x22,(byte)requestedNb)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x22)));
                        }
                        catch{}
                    }

                    var requestedNr=Interlocked.Exchange(ref nrRequested,-1);

                    if(Active&&requestedNr>=0)
                    {
                        try
                        {
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x40,(byte)requestedNr)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x40)));
                        }
                        catch{}
                    }

                    var requestedAntenna=Interlocked.Exchange(ref antennaRequested,-1);

                    // SetAntenna only ever stores 1 or 2, and -1 means nothing is pending, so the
                    // check is >= 1 rather than >= 0.
                    if(Active&&requestedAntenna>=1)
                    {
                        try
                        {
                            // Antenna 2 is sent as 1 and antenna 1 as 0. The second data byte
                            // repeats the current RX-antenna state so switching antennas does not
                            // change it; when that state is unknown it is sent as off.
                            byte value=(byte)(requestedAntenna==2?1:0);
                            byte rx=(byte)((stateParser.State.RxAntennaEnabled??false)?1:0);

                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x12,value,rx)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x12)));
                        }
                        catch{}
                    }

                    var requestedPreamp=Interlocked.Exchange(ref preampRequested,-1);

                    if(Active&&requestedPreamp>=0)
                    {
                        try
                        {
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x02,(byte)requestedPreamp)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x02)));
                        }
                        catch{}
                    }

                    var requestedAttenuator=Interlocked.Exchange(ref attenuatorRequested,-1);

                    if(Active&&requestedAttenuator>=0)
                    {
                        try
                        {
                            // Rounds up to the next multiple of 3 within 3..45, with 0 meaning
                            // off. For example, 7 gives ((7+2)/3)*3 = 9, 1 gives 3, and 44 gives
                            // 45.
                            int db=requestedAttenuator<=0?0:Math.Clamp(((requestedAttenuator+2)/3)*3,3,45);
                            // Packs the decibel value as two BCD digits in one byte: 9 becomes
                            // 0x09 and 45 becomes 0x45.
                            byte bcd=(byte)(((db/10)<<4)|(db%10));

                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x11,bcd)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x11)));
                        }
                        catch{}
                    }

                    var requestedIpPlus=Interlocked.Exchange(ref ipPlusRequested,-1);

                    if(Active&&requestedIpPlus>=0)
                    {
                        try
                        {
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x65,(byte)requestedIpPlus)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x16,0x65)));
                        }
                        catch{}
                    }

                    // Disabling is not gated on Active. It sends the 27 11 and 27 10 commands with
                    // 00, the reverse order of the enable pair below.
                    if(scopeDisableRequested)
                    {
                        scopeDisableRequested=false;

                        try
                        {
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x27,0x11,0x00)));

                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x27,0x10,0x00)));
                        }
                        catch{}
                    }

                    // Checked every 5 seconds, starting 4 seconds after the loop begins. If no
                    // sweep has arrived in the last 5 seconds, or none ever, an enable is queued
                    // again.
                    if(Active&&now>=nextScopeEnableRetry)
                    {
                        nextScopeEnableRetry=now.AddSeconds(5);

                        bool noRecentSweep=
                            Interlocked.Read(ref lastScopeSweepUtcTicks)==0||
                            now.Ticks-Interlocked.Read(ref lastScopeSweepUtcTicks)>
                                TimeSpan.FromSeconds(5).Ticks;

                        if(noRecentSweep)scopeEnableRequested=true;
                    }

                    if(Active&&scopeEnableRequested)
                    {
                        scopeEnableRequested=false;

                        try
                        {
                            // Enabling sends 27 10 01 and then 27 11 01. The flag is cleared
                            // before sending, so a failed send is not retried until the next stale
                            // check.
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x27,0x10,0x01)));
                            serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,CivFrame(0x27,0x11,0x01)));
                        }
                        catch{}
                    }
                }

                // Draining both before and after the state request, 64 packets at most each time,
                // keeps replies from piling up in the socket between 75 ms polls.
                if(Active&&serial!=null)
                {
                    try{DrainSerialReplies(serial);}catch{}

                    if(now>=nextState)
                    {
                        try{RequestFastState(serial);}catch{}
                        // A state request is sent at most every 75 ms; the delay at the end of the
                        // loop can make the gap longer.
                        nextState=now.AddMilliseconds(75);
                    }

                    try{DrainSerialReplies(serial);}catch{}
                }

                // Task.Delay(1) waits at least 1 ms, and may wait longer depending on the system
                // timer. Cancellation throws OperationCanceledException, which ends the task.
                await Task.Delay(1,token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Replaces any previous capture device. It creates a 400 ms buffer of 48 kHz 16-bit mono
        /// (38,400 bytes) that discards overflow instead of blocking, and opens input device 0 with
        /// 20 ms capture blocks.
        /// </summary>
        private void CreateTxMicrophone()
        {
            try{txMic?.StopRecording();}catch{} try{txMic?.Dispose();}catch{}
            txMicBuffer=new(new NAudio.Wave.WaveFormat(48000,16,1)){BufferDuration=TimeSpan.FromMilliseconds(400),DiscardOnBufferOverflow=true,ReadFully=true};
            txMic=new(){DeviceNumber=0,WaveFormat=new NAudio.Wave.WaveFormat(48000,16,1),BufferMilliseconds=20};
            txMic.DataAvailable += (_,e)=>
            {
                // Captured audio is kept only while Active, a transmit is requested and the local
                // microphone is the source. Otherwise each block is thrown away.
                if(Active && txAudioRequested && !remoteTxSource && txMicBuffer!=null)
                {
                    // The first-capture time is stamped once per transmit request, because
                    // SetTransmitAsync resets it to default.
                    if(txFirstCaptureUtc==default)txFirstCaptureUtc=DateTime.UtcNow;
                    Interlocked.Add(ref txCapturedBytes,e.BytesRecorded);
                    txMicBuffer.AddSamples(e.Buffer,0,e.BytesRecorded);
                    int b0=txMicBuffer.BufferedBytes; if(b0>txMaxBufferedBytes)txMaxBufferedBytes=b0;
                }
            };
        }
        /// <summary>
        /// Switching to the remote source creates the shared buffer if no microphone did. It clears
        /// any queued samples so audio from the previous source is never sent after the switch.
        /// </summary>
        public void SetRemoteTxSource(bool enabled)
        {
            if(enabled && txMicBuffer==null)
                txMicBuffer=new(new NAudio.Wave.WaveFormat(48000,16,1)){BufferDuration=TimeSpan.FromMilliseconds(400),DiscardOnBufferOverflow=true,ReadFully=true};
            remoteTxSource=enabled;
            Interlocked.Exchange(ref remoteTxLastAudioTicks,DateTime.UtcNow.Ticks);
            txMicBuffer?.ClearBuffer();
        }
        public DateTime RemoteTxLastAudioUtc => new(Interlocked.Read(ref remoteTxLastAudioTicks),DateTimeKind.Utc);
        public void PushRemoteTxAudio(ReadOnlySpan<byte> pcm)
        {
            // Inputs shorter than one 16-bit sample are ignored. Any other push stamps the
            // last-audio time even when nothing is buffered, so callers can see that the feed is
            // alive while not transmitting.
            if(!remoteTxSource || pcm.Length<2)return;
            Interlocked.Exchange(ref remoteTxLastAudioTicks,DateTime.UtcNow.Ticks);
            var buffer=txMicBuffer;
            if(!Active || !txAudioRequested || buffer==null)return;
            // Drops a trailing odd byte so samples stay aligned: 961 bytes become 960.
            int length=pcm.Length&~1;
            if(txFirstCaptureUtc==default)txFirstCaptureUtc=DateTime.UtcNow;
            Interlocked.Add(ref txCapturedBytes,length);
            // The span is copied to an array because AddSamples takes a byte array.
            var copy=pcm.Slice(0,length).ToArray();
            buffer.AddSamples(copy,0,copy.Length);
            int b=buffer.BufferedBytes; if(b>txMaxBufferedBytes)txMaxBufferedBytes=b;
        }
        /// <summary>
        /// Reorders received audio by the 16-bit sequence number in each packet. pending holds
        /// out-of-order payloads, expected is the next number to play, gapSince marks when a hole
        /// was first seen, and requested lists numbers already asked for again.
        /// </summary>
        async Task AudioRun(CancellationToken token)
        {
            var pending = new Dictionary<ushort, byte[]>();
            var requested = new HashSet<ushort>();
            ushort? expected = null;
            DateTime? gapSince = null;
            var nextAudioPing=DateTime.UtcNow;

            while (!token.IsCancellationRequested && Connected && audio != null)
            {
                // The reset is done on this thread so pending and requested never need locking.
                if (audioResetRequested)
                {
                    pending.Clear();
                    requested.Clear();
                    expected = null;
                    gapSince = null;
                    hp_x1 = hp_y1 = lp_y1 = 0;
                    filteredProvider?.ClearBuffer();
                    audioResetRequested = false;
                }

                var nowAudio=DateTime.UtcNow;
                // The audio stream gets its own keep-alive ping every 3 seconds.
                if(nowAudio>=nextAudioPing){audio.SendPing7();nextAudioPing=nowAudio.AddSeconds(3);}
                bool transmitActive=Active&&txAudioRequested&&stateParser.State.Transmitting==true;
                // While transmitting, the receive timeout drops to 1 ms so this loop stays
                // responsive; otherwise it waits up to 10 ms per packet.
                var packet = audio.ReceiveOne(transmitActive?1:10);
                // Covers a timeout and an answered ping, which both return an empty array, as well
                // as any packet too short to have the 24-byte header.
                if (packet.Length < 24)
                {
                    await Task.Yield();
                    continue;
                }

                // Two packet shapes count as audio: 1,388 bytes (0x56c) and 580 bytes (0x244). In
                // both, the first bytes hold that length little-endian, and the payload after the
                // 24-byte header is 1,364 or 556 bytes.
                bool type07 = packet.Length == 0x56c &&
                              packet.AsSpan(0,6).SequenceEqual(new byte[] { 0x6c,5,0,0,0,0 });
                bool type04 = packet.Length == 0x244 &&
                              packet.AsSpan(0, 6).SequenceEqual(new byte[] { 0x44, 0x02, 0, 0, 0, 0 });

                bool packetIsAudio = type07 || type04;
                if (!packetIsAudio)
                    continue;

                // While in standby, audio is dropped and the ordering state is forgotten, so
                // playback restarts from whatever packet arrives first after power-on.
                if (!Active)
                {
                    pending.Clear();
                    requested.Clear();
                    expected = null;
                    gapSince = null;
                    continue;
                }

                // The sequence number is little-endian at bytes 6..7. The first packet after a
                // reset sets the starting point.
                var seq = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(6, 2));
                if (expected is null)
                    expected = seq;

                // A duplicate or retransmitted copy of a number already held is ignored, and the
                // first copy is kept.
                if (!pending.ContainsKey(seq))
                    pending[seq] = packet[24..];

                // Plays consecutive packets starting at expected until the next one is missing.
                // The ushort arithmetic wraps, so 65535 is followed by 0.
                void Drain()
                {
                    while (expected is ushort nxt && pending.Remove(nxt, out var chunk))
                    {
                        var filtered = new byte[chunk.Length];
                        for (int n = 0; n + 1 < chunk.Length; n += 2)
                        {
                            // Samples are 16-bit little-endian.
                            short raw = (short)(chunk[n] | (chunk[n + 1] << 8));

                            double inX = raw;
                            // A first-order high-pass step. For example, a first sample of 1000
                            // with zeroed state gives 0.974482283 × 1000 ≈ 974.48, and a constant
                            // input decays toward 0 because x minus the previous x is 0.
                            double hpOut = hpA * (hp_y1 + inX - hp_x1);
                            hp_x1 = inX;
                            hp_y1 = hpOut;

                            // A one-pole low-pass step on the high-pass output. Continuing the
                            // example, 0 + 0.342216 × 974.48 ≈ 333.49, which rounds to 333.
                            lp_y1 = lp_y1 + lpA * (hpOut - lp_y1);
                            int v = (int)Math.Round(lp_y1);
                            // Clamped so the rounded value always fits back into a 16-bit sample.
                            v = Math.Clamp(v, short.MinValue, short.MaxValue);
                            filtered[n] = (byte)v;
                            filtered[n + 1] = (byte)(v >> 8);
                        }

                        filteredProvider?.AddSamples(filtered, 0, filtered.Length);
                        expected = (ushort)(nxt + 1);
                        gapSince = null;
                    }
                }

                Drain();

                // A gap means later packets are held but the expected one is not. Nothing after
                // the hole plays until it is filled or skipped.
                if (expected is not null && pending.Count>0 && !pending.ContainsKey(expected.Value))
                {
                    gapSince ??= DateTime.UtcNow;
                    if ((DateTime.UtcNow - gapSince.Value).TotalMilliseconds >= 100)
                    {
                        // Request the missing packet once, but do not hold back newer audio
                        // indefinitely if it is lost or arrives externally out of order.
                        ushort first = pending.Keys.OrderBy(x => (ushort)(x - expected.Value)).First();
                        ushort expectedSeq=expected.Value;
                        // A retransmit is asked once per missing number, and only when the next
                        // held packet is at most 10 ahead; the copy then gets another 100 ms. A
                        // second timeout for the same number, or a wider gap, jumps expected to
                        // first and abandons everything in between.
                        if(((ushort)(first-expectedSeq))<=10 && requested.Add(expectedSeq))
                        {
                            // The request names one sequence number. Clearing gapSince gives the
                            // retransmitted copy another 100 ms to arrive.
                            audio.RequestRetransmit(expectedSeq,expectedSeq);
                            gapSince=null;
                        }
                        else
                        {
                            // Recover near the newest audio after a long outage, avoiding stale bursts.
                            expected=first;
                            gapSince=null;
                            Drain();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one 960-byte frame, 480 samples or 10 ms at 48 kHz, on a stopwatch schedule. It
        /// runs only while Active, a transmit is requested and the parser reports the radio
        /// transmitting, so nothing is sent before the radio confirms the key-up.
        /// </summary>
        async Task TxAudioRun(CancellationToken token)
        {
            var clock = Stopwatch.StartNew();
            long nextDeadline = clock.ElapsedMilliseconds;
            bool wasSending = false;
            long nextTraceMs=0;
            double txLimiterGain=1.0;
            while(!token.IsCancellationRequested && Connected)
            {
                bool sending = Active && txAudioRequested && stateParser.State.Transmitting==true;
                // While a transmit is requested, a trace of the pipeline is appended to a log file
                // beside the executable every 2 seconds, even before sending starts. File errors
                // are ignored.
                if(txAudioRequested && clock.ElapsedMilliseconds>=nextTraceMs)
                {
                    nextTraceMs=clock.ElapsedMilliseconds+2000;
                    try{File.AppendAllText(Path.Combine(AppContext.BaseDirectory,"TxAudioPathTrace.log"),$"[{DateTime.UtcNow:O}] ACTIVE={Active} REMOTE_SOURCE={remoteTxSource} AUDIO_SOCKET={audio!=null} SENDING={sending}\r\n{GetTxAudioTraceSnapshot()}\r\n\r\n");}catch{}
                }
                // On leaving the sending state the buffer is cleared, the limiter is reset, and
                // the deadline is pinned to the clock so the next burst does not start with a
                // catch-up run of frames.
                if(!sending)
                {
                    if(wasSending) txMicBuffer?.ClearBuffer();
                    wasSending = false;
                    txLimiterGain = 1.0;
                    nextDeadline = clock.ElapsedMilliseconds;
                    await Task.Delay(1,token).ConfigureAwait(false);
                    continue;
                }

                // At the start of a burst, the audio sequence restarts at 1. The first frame waits
                // 80 ms for a remote source or 40 ms for the microphone, so a few frames can build
                // up in the buffer first.
                if(!wasSending)
                {
                    txAudioSeq = 1;
                    if(txRadioConfirmedUtc==default)txRadioConfirmedUtc=DateTime.UtcNow;
                    nextDeadline = clock.ElapsedMilliseconds + (remoteTxSource?80:40);
                    wasSending = true;
                }

                long now = clock.ElapsedMilliseconds;
                // More than 1 ms early sleeps for up to 5 ms, within 1 ms it spins, and at or past
                // the deadline it sends. For example, 7 ms left sleeps 5 ms and then loops again.
                long waitMs = nextDeadline - now;
                if(waitMs > 1)
                    await Task.Delay((int)Math.Min(waitMs - 1,5),token).ConfigureAwait(false);
                else if(waitMs > 0)
                    Thread.SpinWait(250);
                else
                {
                    var mic = txMicBuffer;
                    if(mic != null)
                    {
                        const int frameBytes=960;
                        // For remote RX->TX just trim accumulated source-rate drift. Keep several
                        // 10 ms frames only; do not add one half-second of end-to-end lag.
                        int targetFrames=remoteTxSource?15:6;
                        // Caps the backlog at 6 frames (5,760 bytes, 60 ms) for the microphone or
                        // 15 frames (14,400 bytes) for a remote source. A 7,000-byte backlog on
                        // the microphone drops two whole frames, oldest first, leaving 5,080
                        // bytes.
                        int maxBytes=frameBytes*targetFrames;
                        while(mic.BufferedBytes>maxBytes)
                        {
                            var dump=new byte[frameBytes];
                            mic.Read(dump,0,dump.Length);
                            Interlocked.Add(ref txDroppedBytes,dump.Length);
                        }
                        var pcm=new byte[frameBytes];
                        // Rounded down to whole samples. Any shortfall stays as zeros because pcm
                        // is a freshly allocated array, so a short frame is padded with silence at
                        // its end.
                        int available=Math.Min(mic.BufferedBytes,frameBytes)&~1;
                        if(available>0) mic.Read(pcm,0,available);
                        if(available < frameBytes)
                        {
                            // Startup/network jitter: transmit exact real-time silence instead
                            // of skipping PCM.
                            Interlocked.Increment(ref txUnderrunFrames);
                            Interlocked.Add(ref txUnderrunBytes,frameBytes-available);
                        }
                        else Interlocked.Increment(ref txFullFrames);
                        // Real-time TX limiter: track the frame peak and back off the injected gain.
                        int pcmPeak=0;
                        for(int p=0;p+1<pcm.Length;p+=2)
                        {
                            int sample=BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(p,2));
                            // A magnitude of 32768 is used for the most negative sample.
                            int mag=sample==short.MinValue?32768:Math.Abs(sample);
                            if(mag>pcmPeak)pcmPeak=mag;
                        }
                        double txDrive=1.0;
                        double wantedGain=pcmPeak==0?1.0:Math.Min(1.0,30000.0/(pcmPeak*txDrive));
                        txLimiterGain=Math.Min(wantedGain,txLimiterGain+0.02);
                        for(int p=0;p+1<pcm.Length;p+=2)
                        {
                            short raw=BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(p,2));
                            int magRaw=raw==short.MinValue?32768:Math.Abs((int)raw);
                            if(magRaw>txPcmPeakRaw)txPcmPeakRaw=magRaw;
                            // The clip counter counts scaled values that fall outside the 16-bit
                            // range before the clamp limits them.
                            int v=(int)Math.Round(raw*txDrive*txLimiterGain);
                            int mag=v==int.MinValue?int.MaxValue:Math.Abs(v);
                            if(mag>txPcmPeakDriven)txPcmPeakDriven=mag;
                            Interlocked.Increment(ref txPcmSamples);
                            if(v<short.MinValue||v>short.MaxValue)Interlocked.Increment(ref txPcmClipped);
                            v=Math.Clamp(v,short.MinValue,short.MaxValue);
                            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(p,2),(short)v);
                        }
                        // Stamped when the first frame is ready, even if the checks below stop it
                        // from being sent.
                        if(txFirstSendUtc==default)txFirstSendUtc=DateTime.UtcNow;
                        var a=audio;
                        // Active and the request are checked again just before sending, because
                        // the caller may have unkeyed while this frame was being prepared.
                        if(a!=null && Active && txAudioRequested)
                        {
                            a.SendAudio(txAudioSeq++,pcm);
                            Interlocked.Add(ref txSentBytes,pcm.Length);
                            Interlocked.Add(ref txSentPackets,1);
                        }
                    }
                    // Deadlines advance by exactly 10 ms. If the loop falls more than 60 ms
                    // behind, for example after a 100 ms stall, the schedule restarts from now and
                    // the missed frames are skipped, not sent in a burst.
                    nextDeadline += 10;
                    now = clock.ElapsedMilliseconds;
                    if(now - nextDeadline > 60)
                        nextDeadline = now;
                }
            }
        }

        public string GetTxAudioTraceSnapshot()
        {
            // Returns -1 when either timestamp is unset, so events that did not happen print as -1
            // ms.
            double Ms(DateTime t)=>t!=default && txRequestUtc!=default ? (t-txRequestUtc).TotalMilliseconds:-1;
            var now=DateTime.UtcNow;
            int buffered=txMicBuffer?.BufferedBytes ?? 0;
            return
                $"REQUESTED TX: {txAudioRequested}    RADIO TX: {stateParser.State.Transmitting}\r\n" +
                $"TX AGE: {(txRequestUtc!=default?(now-txRequestUtc).TotalSeconds:0.000):0.000} s\r\n" +
                $"FIRST CAPTURE: {Ms(txFirstCaptureUtc):0} ms after TX request\r\n" +
                $"RADIO TX CONFIRMED: {Ms(txRadioConfirmedUtc):0} ms after TX request\r\n" +
                $"FIRST UDP AUDIO SEND: {Ms(txFirstSendUtc):0} ms after TX request\r\n" +
                $"CAPTURED: {Interlocked.Read(ref txCapturedBytes):N0} bytes\r\n" +
                $"SENT: {Interlocked.Read(ref txSentBytes):N0} bytes / {Interlocked.Read(ref txSentPackets):N0} UDP audio packets\r\n" +
                $"DROPPED STALE: {Interlocked.Read(ref txDroppedBytes):N0} bytes\r\n" +
                $"TX07 FULL / SHORT PCM FRAMES: {Interlocked.Read(ref txFullFrames):N0} / {Interlocked.Read(ref txUnderrunFrames):N0}\r\n" +
                $"TX07 SILENCE PADDED: {Interlocked.Read(ref txUnderrunBytes):N0} bytes\r\n" +
                $"MIC BUFFER NOW / MAX: {buffered:N0} / {txMaxBufferedBytes:N0} bytes\r\n" +
                $"MIC PCM PEAK: {txPcmPeakRaw:N0} / 32,768  ({(txPcmPeakRaw*100.0/32768.0):0.0}%)\r\n" +
                $"AFTER TX DRIVE PEAK: {Math.Min(txPcmPeakDriven,32768):N0} / 32,768  ({(Math.Min(txPcmPeakDriven,32768)*100.0/32768.0):0.0}%)\r\n" +
                $"CLIPPING: {(Interlocked.Read(ref txPcmSamples)==0?0:Interlocked.Read(ref txPcmClipped)*100.0/Interlocked.Read(ref txPcmSamples)):0.00}%  ({Interlocked.Read(ref txPcmClipped):N0}/{Interlocked.Read(ref txPcmSamples):N0} samples)\r\n" +
                $"EXPECTED REAL-TIME RATE: 96,000 bytes/sec (48 kHz, 16-bit, mono)";
        }

        /// <summary>
        /// Only queues the request; Run sends it on its next pass while Active.
        /// </summary>
        public void SetNoiseBlanker(bool enabled)
        {
            Interlocked.Exchange(ref nbRequested,enabled?1:0);
        }

        public void SetNoiseReduction(bool enabled)
        {
            Interlocked.Exchange(ref nrRequested,enabled?1:0);
        }

        /// <summary>
        /// Any value other than 2 selects antenna 1.
        /// </summary>
        public void SetAntenna(int antenna)
        {
            Interlocked.Exchange(ref antennaRequested,antenna==2?2:1);
        }

        public void SetPreamp(int value)
        {
            // Clamped to 0..2 before queueing.
            Interlocked.Exchange(ref preampRequested,Math.Clamp(value,0,2));
        }

        public void SetAttenuatorDb(int db)
        {
            // Clamped to 0..45 here. Run then rounds the value up to the attenuator's 3 dB steps.
            Interlocked.Exchange(ref attenuatorRequested,Math.Clamp(db,0,45));
        }

        public void SetIpPlus(bool enabled)
        {
            Interlocked.Exchange(ref ipPlusRequested,enabled?1:0);
        }


        /// <summary>
        /// Ignored when not connected. Clearing the opposite flag means the most recent of
        /// RequestScopeOn and RequestScopeOff wins.
        /// </summary>
        public void RequestScopeOn()
        {
            if(!Connected)return;

            scopeDisableRequested=false;
            scopeEnableRequested=true;
        }

        public void RequestScopeOff()
        {
            if(!Connected)return;

            scopeEnableRequested=false;
            scopeDisableRequested=true;
        }

        /// <summary>
        /// Returns a copy, so the caller can keep it while the poll loop overwrites the shared
        /// buffer. It returns false with an empty array when there is no sweep, or none newer than
        /// the last one taken.
        /// </summary>
        public bool TryTakeLatestScopeSweep(out int[] samples)
        {
            lock(scopeLatestLock)
            {
                if(scopeLatest==null||scopeConsumedVersion==scopeLatestVersion)
                {
                    samples=Array.Empty<int>();
                    return false;
                }

                samples=(int[])scopeLatest.Clone();
                scopeConsumedVersion=scopeLatestVersion;
                return true;
            }
        }

        /// <summary>
        /// Throws if not connected. It blocks the caller, sending the power-on command three more
        /// times 350 ms apart, which takes about one second in total.
        /// </summary>
        public void SendRadioPower(bool powerOn)
        {
            var s=serial;
            if(!Connected || s==null)throw new InvalidOperationException("Authenticated LAN serial stream required.");
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,CivFrame(0x18,(byte)(powerOn?1:0))));
            if(powerOn)
            {
                // Repeat the power-on command a few times.
                for(int attempt=0;attempt<3;attempt++)
                {
                    Thread.Sleep(350);
                    if(!Connected)break;
                    s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,CivFrame(0x18,0x01)));
                }
            }
            // Force a fresh scope-enable request after the radio power request.
            Interlocked.Exchange(ref lastScopeSweepUtcTicks,0);
            // The buffer is cleared so no sweep from before the power change is returned to a
            // caller.
            lock(scopeLatestLock)
            {
                scopeLatest=null;
                scopeConsumedVersion=scopeLatestVersion;
            }
            if(powerOn)RequestScopeOn();
            StatusChanged?.Invoke(powerOn?"RADIO POWER ON REQUEST SENT":"RADIO STANDBY REQUEST SENT");
        }

        /// <summary>
        /// Does nothing unless connected and in standby. It resets the filters on this thread and
        /// also flags AudioRun to clear its ordering state. The microphone starts recording, but
        /// its handler keeps nothing until a transmit is requested.
        /// </summary>
        public void PowerOnClient()
        {
            if(!Connected||Active)return;
            filteredProvider?.ClearBuffer(); hp_x1=hp_y1=lp_y1=0; audioResetRequested=true; Active=true;
            filteredOut?.Play();
            // Keep the mic unbuffered until TX is actually requested.
            txAudioRequested=false;
            CreateTxMicrophone();
            txMicBuffer?.ClearBuffer();
            try{txMic?.StartRecording();}catch{}
            StatusChanged?.Invoke("POWER ON — RX/TX AUDIO");
        }
        /// <summary>
        /// Clearing Active also stops TxAudioRun and makes AudioRun drop incoming packets. Queued
        /// setting requests stop being sent.
        /// </summary>
        public void PowerOffClient()
        {
            if(!Connected||!Active)return;
            Active=false;txAudioRequested=false;audioResetRequested=true;filteredOut?.Pause();
            try{txMic?.StopRecording();}catch{}
            txMicBuffer?.ClearBuffer();filteredProvider?.ClearBuffer();StatusChanged?.Invoke("CONNECTED — STANDBY");
        }
        /// <summary>
        /// Each call sends the frequency, mode and S-meter queries, plus one entry from a 46-entry
        /// rotating list. At 75 ms per call, each slow item is refreshed no more often than about
        /// every 3.45 s; 16 40 and 16 41 appear twice, so they come round twice as often.
        /// </summary>
        private void RequestFastState(IcomUdpStream s)
        {
            var essential=new[]
            {
                CivFrame(0x03), // frequency
                CivFrame(0x04), // operating mode
                CivFrame(0x15,0x02), // S-meter only
            };

            foreach(var command in essential)
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));

            var commands=new[]
            {
                CivFrame(0x15,0x11),
                CivFrame(0x15,0x12),
                CivFrame(0x15,0x13),
                CivFrame(0x15,0x14),
                CivFrame(0x15,0x15),
                CivFrame(0x15,0x16),
                CivFrame(0x15,0x17),

                CivFrame(0x14,0x0A),
                CivFrame(0x14,0x0B),
                CivFrame(0x14,0x13),
                CivFrame(0x14,0x0D),
                CivFrame(0x14,0x15),
                CivFrame(0x14,0x01),
                CivFrame(0x14,0x02),
                CivFrame(0x14,0x03),
                CivFrame(0x14,0x07),
                CivFrame(0x14,0x08),
                CivFrame(0x14,0x09),
                CivFrame(0x14,0x0C),

                CivFrame(0x16,0x22), // NB
                CivFrame(0x16,0x41), // AUTO NOTCH
                CivFrame(0x16,0x48), // MANUAL NOTCH
                CivFrame(0x16,0x4E),
                CivFrame(0x16,0x57), // notch width
                CivFrame(0x16,0x32), // APF
                CivFrame(0x16,0x4F), // TPF
                CivFrame(0x16,0x02), // PREAMP
                CivFrame(0x16,0x12), // AGC
                CivFrame(0x16,0x16),
                CivFrame(0x16,0x46), // VOX
                CivFrame(0x16,0x44), // COMPRESSOR
                CivFrame(0x16,0x45), // MONITOR
                CivFrame(0x16,0x40), // NR
                CivFrame(0x16,0x50), // DIGI-SEL
                CivFrame(0x16,0x40),
                CivFrame(0x16,0x41),

                CivFrame(0x0F),      // SPLIT
                CivFrame(0x07,0xc2), // DUAL WATCH
                CivFrame(0x07,0xd2), // MAIN/SUB select
                CivFrame(0x11),      // attenuator
                CivFrame(0x12),      // RX antenna and Ant.1/2
                CivFrame(0x1c,0x00), // TX status
                CivFrame(0x1c,0x01), // tuner
                CivFrame(0x21,0x00), // RIT/delta-TX offset
                CivFrame(0x21,0x01), // RIT
                CivFrame(0x21,0x02), // delta-TX
            };


        // slowStateIndex keeps counting up and the modulo picks the next entry in order.
        var cmd=commands[slowStateIndex++%commands.Length];

            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,cmd));
        }
        /// <summary>
        /// Reads up to 64 packets per call. ReceiveOne(0) becomes a 1 ms wait, so an empty socket
        /// returns quickly.
        /// </summary>
        private void DrainSerialReplies(IcomUdpStream s)
        {
            for(int i=0;i<64;i++)
            {
                var b=s.ReceiveOne(0);
                if(b.Length==0)break;
                // Counts every packet carrying the 27 00 command at bytes 25..26, whether or not
                // it is accepted as a sweep below.
                if(b.Length>=27 && b[25]==0x27 && b[26]==0x00)
                    Interlocked.Increment(ref scopePacketsSeen);
                // A full sweep is exactly 732 bytes: a reply frame starting at byte 21 with header
                // fe fe e0 98 and command 27 00, ending with fd at byte 731.
                if(b.Length==732 &&
                   b[21]==0xfe&&b[22]==0xfe&&b[23]==0xe0&&b[24]==0x98&&
                   b[25]==0x27&&b[26]==0x00&&b[731]==0xfd)
                {
                    // Range fields are read only when bytes 27 and 41 are both zero. The wave data
                    // below is copied for every packet of this shape.
                    if(b[27]==0x00 && b[41]==0x00)
                    {
                        byte scopeMode=b[30];
                        long low=0,high=0;

                        // Modes 1..3 carry the low and high edges directly. Mode 0 carries centre
                        // and half-span: centre 14,100,000 with half 50,000 gives
                        // 14,050,000..14,150,000, and low is floored at 1 Hz.
                        if(scopeMode==0x01 || scopeMode==0x02 || scopeMode==0x03)
                        {
                            low =DecodeLanBcdFrequency(b,31);
                            high=DecodeLanBcdFrequency(b,36);
                        }

                        // Center mode: center frequency and half-span.
                        else if(scopeMode==0)
                        {
                            long center=DecodeLanBcdFrequency(b,31);
                            long halfSpan=DecodeLanBcdFrequency(b,36);

                            if(center>0 && halfSpan>0)
                            {
                                low =Math.Max(1,center-halfSpan);
                                high=center+halfSpan;
                            }
                        }

                        // A range is accepted only when it is positive and increasing, so a zero
                        // or inverted decode never reaches ScopeRangeChanged.
                        if(low>0 && high>low)
                        {
                                if(low!=scopeLowHz || high!=scopeHighHz)
                                {scopeLowHz=low;scopeHighHz=high;ScopeRangeChanged?.Invoke(low,high);}
                        }
                    }
                    lock(scopeLatestLock)
                    {
                        // Allocated once, then overwritten in place for every accepted sweep.
                        scopeLatest ??= new int[689];

                        // Bytes 42..730 = 689 wave-data points.
                        for(int k=0;k<689;++k)
                            scopeLatest[k]=b[42+k];

                        scopeLatestVersion++;
                        Interlocked.Increment(ref scopeSweepPacketsAccepted);
                        Interlocked.Exchange(ref lastScopeSweepUtcTicks,DateTime.UtcNow.Ticks);
                    }
                    continue;
                }
                // Other packets are serial data only if byte 16 is 0xc1 and byte 17 gives a
                // nonzero payload length that fits; the payload starts at byte 21, the same layout
                // BuildSerialData writes.
                if(b.Length<22||b[16]!=0xc1||b[17]==0)continue;
                int len=b[17];if(b.Length<21+len)continue;var data=b.Skip(21).Take(len).ToArray();
                // Frames that begin with the same fe fe 98 e0 prefix as outgoing commands are
                // skipped; only frames with e0 and 98 swapped are treated as replies.
                if(data.Length>=6&&data[0]==0xfe&&data[1]==0xfe&&data[2]==0x98&&data[3]==0xe0)continue;
                // A band-stack reply carries the frequency in five BCD bytes at offset 8 and the
                // mode code at offset 13. It goes to GeneBandStackRead rather than to the state
                // parser.
                if(data.Length>=16&&data[0]==0xfe&&data[1]==0xfe&&data[2]==0xe0&&data[3]==0x98&&data[4]==0x1a&&data[5]==0x01&&data[6]==0x11&&data[7]==0x01&&data[data.Length-1]==0xfd)
                {
                    long radioHz=DecodeLanBcdFrequency(data,8);
                    if(radioHz>0)
                        GeneBandStackRead?.Invoke(radioHz,ModeName(data[13]));
                    continue;
                }
                // Every remaining reply frame goes to the parser, which may raise the state events
                // on this thread.
                if(data.Length>=6&&data[0]==0xfe&&data[1]==0xfe&&data[2]==0xe0&&data[3]==0x98)stateParser.ParseNetworkFrame(data);
            }
        }
        /// <summary>
        /// Reads five bytes, least significant first and the low nibble before the high. For
        /// example, 00 00 10 14 00 decodes to 14,100,000.
        /// </summary>
        private static long DecodeLanBcdFrequency(byte[] data,int offset)
        {
            long multiplier=1;
            long value=0;

            for(int i=0;i<5;++i)
            {
                int low=data[offset+i] & 0x0F;
                int high=(data[offset+i]>>4) & 0x0F;

                value+=low*multiplier;
                multiplier*=10;

                value+=high*multiplier;
                multiplier*=10;
            }

            return value;
        }

        /// <summary>
        /// Wraps a command body in fe fe 98 e0 … fd, so CivFrame(0x16,0x22) gives fe fe 98 e0 16 22 fd.
        /// </summary>
        private static byte[] CivFrame(params byte[] body){var b=new byte[body.Length+5];b[0]=0xfe;b[1]=0xfe;b[2]=0x98;b[3]=0xe0;body.CopyTo(b,4);b[^1]=0xfd;return b;}
        private static byte[] SubLevel(byte sub)=>CivFrame(0x29,0x01,0x14,sub);
        /// <summary>
        /// Does nothing if not connected or in standby. The reply arrives asynchronously through
        /// DrainSerialReplies and GeneBandStackRead.
        /// </summary>
        public void ReadLatestGeneBandStack()
        {
            var s=serial;
            if(s==null||!Active)return;
            // Query only; never write radio memory here.
            byte[] cmd={0xfe,0xfe,0x98,0xe0,0x1a,0x01,0x11,0x01,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,cmd));
        }
        /// <summary>
        /// Sends the select command (07 d1 for sub, d0 for main). It waits 80 ms, sends 07 d2, then
        /// waits 50 ms and re-queries frequency and mode. The serial field is re-read after each
        /// await in case Dispose or standby happened meanwhile.
        /// </summary>
        public async Task SetMainSubSelectionAsync(bool selectSub)
        {
            var s=serial;if(s==null||!Active)return;
            var uiSelect=new byte[]{0xfe,0xfe,0x98,0xe0,0x07,0,0xfd};uiSelect[5]=selectSub?(byte)0xd1:(byte)0xd0;
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,uiSelect)); await Task.Delay(80).ConfigureAwait(false);
            s=serial;if(s==null||!Active)return;
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,new byte[]{0xfe,0xfe,0x98,0xe0,0x07,0xd2,0xfd}));await Task.Delay(50).ConfigureAwait(false);QueryFrequencyAndMode();
        }

        /// <summary>
        /// Sends 07 c1 to enable or 07 c0 to disable, with no follow-up query; the poll loop's
        /// rotating 07 c2 query later updates the state.
        /// </summary>
        public Task SetDualwatchEnabledAsync(bool enabled)=>Task.Run(()=>
        {
            var s=serial;if(s==null||!Active)return;
            var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x07,0x00,0xfd};
            command[5]=enabled?(byte)0xc1:(byte)0xc0;
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
        });

        public Task SetSplitEnabledAsync(bool enabled)=>Task.Run(()=>
        {
            var s=serial;if(s==null||!Active)return;
            var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x0f,(byte)(enabled?1:0),0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
        });

        /// <summary>
        /// Only the listed sub-commands are sent. The value is clamped to 0..255 and written as
        /// four BCD digits in two bytes: 128 becomes 01 28.
        /// </summary>
        public Task SetMultiLevelAsync(byte subCommand,int value)
        {
            return Task.Run(()=>
            {
                if(subCommand!=0x0a&&subCommand!=0x0b&&subCommand!=0x13&&subCommand!=0x0d&&subCommand!=0x15)return;
                var s=serial;if(s==null||!Active)return;
                value=Math.Clamp(value,0,255);
                byte high=(byte)(((value/1000)<<4)|((value/100)%10));
                byte low=(byte)((((value/10)%10)<<4)|(value%10));
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x14,subCommand,high,low,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task SetMultiNotchWidthAsync(int width)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                // Clamped to 0..2 and sent as a single raw byte.
                width=Math.Clamp(width,0,2);
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x57,(byte)width,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task SetMultiStateAsync(byte subCommand,bool enabled)
        {
            return Task.Run(()=>
            {
                // Sub-commands outside the four listed are ignored.
                if(subCommand!=0x4e&&subCommand!=0x41&&subCommand!=0x48&&subCommand!=0x45)return;
                var s=serial;if(s==null||!Active)return;
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,subCommand,(byte)(enabled?1:0),0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        /// <summary>
        /// The next state is chosen from the last parsed notch state, so a cycle started before the
        /// poll loop has reported anything begins with auto on.
        /// </summary>
        public Task CycleMultiNotchStateAsync()
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;

                // Single-click cycle: AUTO ON -> MANUAL ON -> OFF -> AUTO ON.
                if(stateParser.State.AutoNotchEnabled==true)
                {
                    // The short pause separates turning auto off from turning manual on.
                    SetFunctionState(0x41,false);
                    Thread.Sleep(18);
                    SetFunctionState(0x48,true);
                }
                else if(stateParser.State.ManualNotchEnabled==true)
                {
                    SetFunctionState(0x48,false);
                }
                else
                {
                    SetFunctionState(0x41,true);
                }
            });
        }

        /// <summary>
        /// Sends the 03 and 04 queries. The replies update FrequencyHz and Mode through the parser
        /// event.
        /// </summary>
        public void QueryFrequencyAndMode()
        {
            var s=serial;if(s==null||!Active)return;
            var frequencyCommand=new byte[]{0xfe,0xfe,0x98,0xe0,0x03,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,frequencyCommand));
            var modeCommand=new byte[]{0xfe,0xfe,0x98,0xe0,0x04,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,modeCommand));
        }

        public int? ApfSetting => stateParser.State.ApfSetting;
        public bool? TpfEnabled => stateParser.State.TpfEnabled;

        // CW-family mode = APF for the currently tuned mode. RTTY-family mode = TPF.
        // The underlying CI-V controls are 16 32 and 16 4F.
        public Task ToggleApfTpfAsync(string mode)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                mode=(mode??"").ToUpperInvariant();

                // In CW modes the APF is set to 1 when its level is unknown or at most 0, and to 0
                // otherwise. In RTTY modes the TPF is flipped. Any other mode sends nothing.
                if(mode=="CW" || mode=="CW-R")
                {
                    int level=ApfSetting ?? 0;
                    var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x32,(byte)(level<=0?1:0),0xfd};
                    s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
                }
                else if(mode=="RTTY" || mode=="RTTY-R")
                {
                    bool enabled=TpfEnabled==true;
                    var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x4F,(byte)(enabled?0:1),0xfd};
                    s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
                }
            });
        }

        public Task SetTwinPbtLevelAsync(byte subCommand,int value)
        {
            return Task.Run(()=>
            {
                // Only sub-commands 07 and 08 are sent, with the same clamp and four-digit BCD
                // encoding as SetMultiLevelAsync.
                if(subCommand!=0x07&&subCommand!=0x08)return;
                var s=serial;if(s==null||!Active)return;
                value=Math.Clamp(value,0,255);
                byte high=(byte)(((value/1000)<<4)|((value/100)%10));
                byte low=(byte)((((value/10)%10)<<4)|(value%10));
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x14,subCommand,high,low,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        /// <summary>
        /// Unlike SetMainSubSelectionAsync, this sends only the select command, with no delay or
        /// follow-up queries.
        /// </summary>
        public Task SelectMainSubAsync(bool sub)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x07,0,0xfd};
                command[5]=sub?(byte)0xd1:(byte)0xd0;
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task ExchangeMainSubAsync()
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x07,0xb0,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task ToggleRitDeltaTxAsync(byte subCommand)
        {
            return Task.Run(()=>
            {
                if(subCommand!=0x01&&subCommand!=0x02)return;
                var s=serial;if(s==null||!Active)return;
                // The new state is the inverse of what the parser last reported; an unknown state
                // counts as off, so the first toggle turns it on.
                bool enabled=subCommand==0x01?stateParser.State.RitEnabled==true:stateParser.State.DeltaTxEnabled==true;
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x21,subCommand,(byte)(enabled?0:1),0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task SetRitDeltaTxOffsetAsync(int hz)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                // Clamped to ±9999 Hz. Four BCD digits are written low pair first, followed by a
                // sign byte. For example, -1234 gives 34 12 01.
                hz=Math.Clamp(hz,-9999,9999);
                int absolute=Math.Abs(hz);
                byte cd=(byte)(((absolute/10)%10)<<4|(absolute%10));
                byte ab=(byte)(((absolute/1000)%10)<<4|((absolute/100)%10));
                byte sign=(byte)(hz<0?1:0);
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x21,0x00,cd,ab,sign,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }
        public Task ClearRitDeltaTxOffsetAsync()=>SetRitDeltaTxOffsetAsync(0);

        public Task SetKeySpeedPitchLevelAsync(byte subCommand,int value)
        {
            return Task.Run(()=>
            {
                // Only sub-commands 0c and 09 are sent, with the same clamp and BCD encoding as
                // the other level setters.
                if(subCommand!=0x0c&&subCommand!=0x09)return;
                var s=serial;if(s==null||!Active)return;
                value=Math.Clamp(value,0,255);
                byte high=(byte)(((value/1000)<<4)|((value/100)%10));
                byte low=(byte)((((value/10)%10)<<4)|(value%10));
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x14,subCommand,high,low,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task SetReceiveFilterAsync(int filter)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                filter=Math.Clamp(filter,1,3);
                // The filter is sent together with the current mode, taken from the cached Mode
                // string. Modes not listed fall back to code 01.
                byte modeCode=Mode.ToUpperInvariant() switch
                {
                    "LSB"=>0x00,"USB"=>0x01,"AM"=>0x02,"CW"=>0x03,
                    "RTTY"=>0x04,"FM"=>0x05,"CW-R"=>0x07,"RTTY-R"=>0x08,
                    _=>0x01
                };
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x06,modeCode,(byte)filter,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task SetModeAsync(string mode)
        {
            return Task.Run(()=>
            {
                if(serial==null||!Active)return;
                // An unlisted mode throws inside Task.Run, so the returned task faults. The filter
                // byte is always sent as 01.
                byte modeByte=mode.ToUpperInvariant() switch
                {
                    "LSB"=>0x00, "USB"=>0x01, "AM"=>0x02, "CW"=>0x03,
                    "RTTY"=>0x04, "FM"=>0x05, "CW-R"=>0x07, "RTTY-R"=>0x08,
                    _=>throw new ArgumentException("Unsupported IC-7610 mode.")
                };
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x06,modeByte,0x01,0xfd};
                serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,command));
            });
        }

        public Task SetAgcSpeedAsync(int speed)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                byte value=(byte)Math.Clamp(speed,1,3);
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x12,value,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        public Task SetVoxEnabledAsync(bool enabled)
        {
            return Task.Run(()=>
            {
                var s=serial;if(s==null||!Active)return;
                var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x46,(byte)(enabled?1:0),0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            });
        }

        /// <summary>
        /// The set command is sent twice, 120 ms apart, followed 80 ms later by a query, so the
        /// parser reports the value the radio actually applied.
        /// </summary>
        public async Task SetCompressorEnabledAsync(bool enabled)
        {
            var s=serial;if(s==null||!Active)return;
            byte value=(byte)(enabled?1:0);
            var set=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x44,value,0xfd};

            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,set));
            await Task.Delay(120).ConfigureAwait(false);
            s=serial;if(s==null||!Active)return;
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,set));
            await Task.Delay(80).ConfigureAwait(false);
            s=serial;if(s==null||!Active)return;
            var query=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,0x44,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,query));
        }

        /// <summary>
        /// txAudioRequested is set before anything else so TxAudioRun and the microphone handler
        /// see it at once. On key-up the counters and timestamps are reset and capture starts;
        /// TxAudioRun sends only after the radio reports transmitting.
        /// </summary>
        public async Task SetTransmitAsync(bool transmit)
        {
            var s=serial;if(s==null||!Active)return;
            txAudioRequested=transmit;
            if(transmit)
            {
                Interlocked.Exchange(ref txCapturedBytes,0);
                Interlocked.Exchange(ref txSentBytes,0);
                Interlocked.Exchange(ref txSentPackets,0);
                Interlocked.Exchange(ref txDroppedBytes,0);
                Interlocked.Exchange(ref txPcmSamples,0);
                Interlocked.Exchange(ref txPcmClipped,0);
                Interlocked.Exchange(ref txUnderrunFrames,0);
                Interlocked.Exchange(ref txUnderrunBytes,0);
                Interlocked.Exchange(ref txFullFrames,0);
                txPcmPeakRaw=0;txPcmPeakDriven=0;txMaxBufferedBytes=0;
                txRequestUtc=DateTime.UtcNow;txFirstCaptureUtc=default;txFirstSendUtc=default;txRadioConfirmedUtc=default;txTraceActive=true;
                txMicBuffer?.ClearBuffer();
                // Start microphone capture with the TX request.
                try{txMic?.StartRecording();}catch{}
            }
            else
            {
                // Stop microphone capture immediately on unkey. Do not let the idle microphone
                // continue feeding the 400 ms buffer and be injected ahead of the next TX PTT-on.
                try{txMic?.StopRecording();}catch{}
                txMicBuffer?.ClearBuffer();
                txWasActive=false;
            }
            // The 1c 00 command with 01 keys the transmitter and with 00 releases it.
            var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x1c,0x00,(byte)(transmit?1:0),0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            // On release the command is sent a second time, and 5 ms later a 1c 00 query asks the
            // radio to report its transmit state.
            if(!transmit)
            {
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
                await Task.Delay(5).ConfigureAwait(false);
                s=serial;if(s==null||!Active)return;
                var queryTx=new byte[]{0xfe,0xfe,0x98,0xe0,0x1c,0x00,0xfd};
                s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,queryTx));
            }
        }

        /// <summary>
        /// Sends the tuner command and queries it 80 ms later so the parser picks up the new state.
        /// </summary>
        public async Task SetTunerEnabledAsync(bool enabled)
        {
            var s=serial;if(s==null||!Active)return;
            var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x1c,0x01,(byte)(enabled?1:0),0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
            await Task.Delay(80).ConfigureAwait(false);
            s=serial;if(s==null||!Active)return;
            var query=new byte[]{0xfe,0xfe,0x98,0xe0,0x1c,0x01,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,query));
        }
        /// <summary>
        /// Only sub-commands 01..03 are accepted. The value is clamped and BCD-encoded as in the
        /// other level setters, then read back 80 ms later.
        /// </summary>
        public async Task SetMainLevelAsync(byte subCommand,int value)
        {
            if(subCommand!=0x01&&subCommand!=0x02&&subCommand!=0x03)return;
            var s=serial;if(s==null||!Active)return;
            value=Math.Clamp(value,0,255);
            byte high=(byte)(((value/1000)<<4)|((value/100)%10));
            byte low=(byte)((((value/10)%10)<<4)|(value%10));
            var set=new byte[]{0xfe,0xfe,0x98,0xe0,0x14,subCommand,high,low,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,set));
            await Task.Delay(80).ConfigureAwait(false);
            s=serial;if(s==null||!Active)return;
            var query=new byte[]{0xfe,0xfe,0x98,0xe0,0x14,subCommand,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,query));
        }
        /// <summary>
        /// Same encoding as SetMainLevelAsync, but wrapped in the 29 01 prefix. The read-back query
        /// uses the same prefix.
        /// </summary>
        public async Task SetSubLevelAsync(byte subCommand,int value)
        {
            if(subCommand!=0x01&&subCommand!=0x02&&subCommand!=0x03)return;
            var s=serial;if(s==null||!Active)return;
            value=Math.Clamp(value,0,255);
            byte high=(byte)(((value/1000)<<4)|((value/100)%10));
            byte low=(byte)((((value/10)%10)<<4)|(value%10));
            var set=new byte[]{0xfe,0xfe,0x98,0xe0,0x29,0x01,0x14,subCommand,high,low,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,set));
            await Task.Delay(80).ConfigureAwait(false);
            s=serial;if(s==null||!Active)return;
            var query=new byte[]{0xfe,0xfe,0x98,0xe0,0x29,0x01,0x14,subCommand,0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,query));
        }

        /// <summary>
        /// FrequencyHz is set as soon as the command is sent, without waiting for the radio. The
        /// next 03 reply through the parser overwrites it with the radio's value.
        /// </summary>
        public Task SetFrequencyAsync(long hz)
        {
            return Task.Run(()=>
            {
                if(serial==null||!Active)return;
                Span<byte> bcd=stackalloc byte[5];
                EncodeFreq(hz,bcd);
                var cmd=new byte[]{0xfe,0xfe,0x98,0xe0,0x05,bcd[0],bcd[1],bcd[2],bcd[3],bcd[4],0xfd};
                serial.SendTracked(BuildSerialData(serial.LocalSid,serial.RemoteSid,civSeq++,cmd));
                FrequencyHz=hz;
            });
        }

        /// <summary>
        /// Packets already waiting are first read and thrown away. While waiting for the 03 reply,
        /// every other packet read is discarded as well. It throws TimeoutException if no reply
        /// arrives within ms.
        /// </summary>
        long ReadFrequency(IcomUdpStream s,int ms)
        {
            while(s.ReceiveOne(1).Length!=0);
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,new byte[]{0xfe,0xfe,0x98,0xe0,0x03,0xfd}));
            var end=DateTime.UtcNow.AddMilliseconds(ms);
            while(DateTime.UtcNow<end)
            {
                var packet=s.ReceiveOne(20);
                if(packet.Length<22||packet[16]!=0xc1||packet[17]==0||packet.Length<21+packet[17])continue;
                var d=packet.Skip(21).Take(packet[17]).ToArray();
                if(d.Length>=11&&d[0]==0xfe&&d[1]==0xfe&&d[2]==0xe0&&d[3]==0x98&&d[4]==0x03&&d[^1]==0xfd)
                    return DecodeFreq(d.AsSpan(5,5));
            }
            throw new TimeoutException();
        }
        /// <summary>
        /// Works like ReadFrequency but for the 04 reply, whose mode byte at offset 5 is turned
        /// into a name by ModeName.
        /// </summary>
        string ReadMode(IcomUdpStream s,int ms)
        {
            while(s.ReceiveOne(1).Length!=0);
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,new byte[]{0xfe,0xfe,0x98,0xe0,0x04,0xfd}));
            var end=DateTime.UtcNow.AddMilliseconds(ms);
            while(DateTime.UtcNow<end)
            {
                var packet=s.ReceiveOne(20);
                if(packet.Length<22||packet[16]!=0xc1||packet[17]==0||packet.Length<21+packet[17])continue;
                var d=packet.Skip(21).Take(packet[17]).ToArray();
                if(d.Length>=8&&d[0]==0xfe&&d[1]==0xfe&&d[2]==0xe0&&d[3]==0x98&&d[4]==0x04&&d[^1]==0xfd)
                    return ModeName(d[5]);
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Clearing the flags ends all three loops, and each is given up to 350 ms. The serial
        /// stream is closed with mode 0 and the session logged out with authentication mode 01. A
        /// 500 ms pause lets those packets go out before every stream is disconnected and disposed,
        /// so the call blocks for at least half a second.
        /// </summary>
        public void Dispose()
        {
            Active=false;Connected=false;
            try{cts?.Cancel();}catch{}
            try{filteredOut?.Stop();}catch{}
            try{txMic?.StopRecording();}catch{}
            try{worker?.Wait(350);}catch{}try{audioWorker?.Wait(350);}catch{}try{txAudioWorker?.Wait(350);}catch{}
            try{if(serial!=null)serial.SendTracked(BuildSerialOpen(serial.LocalSid,serial.RemoteSid,civSeq++,0));}catch{}
            try{if(control!=null&&authId.Length==6)control.SendTracked(BuildAuth(control.LocalSid,control.RemoteSid,authId,0x01));}catch{}
            Thread.Sleep(500);
            try{audio?.Disconnect();}catch{}try{serial?.Disconnect();}catch{}try{control?.Disconnect();}catch{}
            try{filteredOut?.Dispose();}catch{} try{txMic?.Dispose();}catch{}
            try{audio?.Dispose();}catch{}try{serial?.Dispose();}catch{}try{control?.Dispose();}catch{}try{cts?.Dispose();}catch{}
            filteredOut=null;filteredProvider=null;txMic=null;txMicBuffer=null;audio=null;serial=null;control=null;cts=null;worker=null;audioWorker=null;txAudioWorker=null;authId=Array.Empty<byte>();
        }
        /// <summary>
        /// The inverse of DecodeFreq: 14,100,000 becomes 00 00 10 14 00. Digits beyond the tenth
        /// are silently lost.
        /// </summary>
        static void EncodeFreq(long hz,Span<byte> b){long x=hz;for(int n=0;n<5;n++){int l=(int)(x%10);x/=10;int h=(int)(x%10);x/=10;b[n]=(byte)((h<<4)|l);}}
        static long DecodeFreq(ReadOnlySpan<byte> b){long v=0,m=1;foreach(var x in b){v+=(x&0x0f)*m;m*=10;v+=((x>>4)&0x0f)*m;m*=10;}return v;}
        /// <summary>
        /// Unknown codes come back as hex text, for example 0x0C.
        /// </summary>
        static string ModeName(byte m)=>m switch{0=>"LSB",1=>"USB",2=>"AM",3=>"CW",4=>"RTTY",5=>"FM",6=>"WFM",7=>"CW-R",8=>"RTTY-R",_=>$"0x{m:X2}"};
        /// <summary>
        /// Builds a 128-byte packet: session ids big-endian at 8 and 12, two random bytes at 26,
        /// the encoded user at 64, the encoded password at 80 (16 bytes each) and a fixed ASCII
        /// client name at 96. SendTracked later stamps the sequence number at 6.
        /// </summary>
        static byte[] BuildLogin(uint l,uint r,string u,string pw){var b=new byte[0x80];b[0]=0x80;BE(b,8,l);BE(b,12,r);b[19]=0x70;b[20]=0x01;RandomNumberGenerator.Fill(b.AsSpan(26,2));Passcode(u).CopyTo(b,64);Passcode(pw).CopyTo(b,80);Encoding.ASCII.GetBytes("icom-pc").CopyTo(b,96);return b;}
        /// <summary>
        /// Builds a 64-byte packet with the mode byte at 21 and the 6-byte token at 26. It is used
        /// for mode 02 and 05 during login and re-authentication, and for mode 01 at logout.
        /// </summary>
        static byte[] BuildAuth(uint l,uint r,byte[] a,byte m){var b=new byte[0x40];b[0]=0x40;BE(b,8,l);BE(b,12,r);b[19]=0x30;b[20]=0x01;b[21]=m;a.CopyTo(b,26);return b;}
        /// <summary>
        /// Builds a 144-byte packet with the token at 26, the 16 capability bytes at 32, a model
        /// string at 64 and the encoded user at 96. Two 48000 sample-rate fields follow, then the
        /// serial and audio ports 50002 and 50003, and a further 16-bit value of 300 at 134, all
        /// big-endian.
        /// </summary>
        static byte[] BuildConnInfo(uint l,uint r,byte[] a,byte[] c,string u){var b=new byte[0x90];b[0]=0x90;BE(b,8,l);BE(b,12,r);b[19]=0x80;b[20]=0x01;b[21]=0x03;a.CopyTo(b,26);c.CopyTo(b,32);Encoding.ASCII.GetBytes("IC-7610").CopyTo(b,64);Passcode(u).CopyTo(b,96);b[112]=1;b[113]=1;b[114]=4;b[115]=4;BE16(b,118,48000);BE16(b,122,48000);BE16(b,126,50002);BE16(b,130,50003);BE16(b,134,300);b[136]=1;return b;}
        /// <summary>
        /// Builds a 22-byte packet with the c0 marker at 16, the serial-level sequence number
        /// big-endian at 19 and the open mode at 21.
        /// </summary>
        static byte[] BuildSerialOpen(uint l,uint r,ushort s,byte m){var b=new byte[0x16];b[0]=0x16;BE(b,8,l);BE(b,12,r);b[16]=0xc0;b[17]=0x01;BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(19,2),s);b[21]=m;return b;}
        /// <summary>
        /// Builds a 21-byte header plus the frame. The total length goes in byte 0 and the frame
        /// length in byte 17, each as a single byte, with the c1 marker at 16 and civSeq big-endian
        /// at 19.
        /// </summary>
        static byte[] BuildSerialData(uint l,uint r,ushort s,byte[] c){var b=new byte[0x15+c.Length];b[0]=(byte)b.Length;BE(b,8,l);BE(b,12,r);b[16]=0xc1;b[17]=(byte)c.Length;BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(19,2),s);c.CopyTo(b,21);return b;}
        /// <summary>
        /// Encodes at most 16 characters. Each character's code plus its position selects an entry
        /// from the table. Values above 126 wrap to 32 + v % 127, so 130 becomes 35. Unused output
        /// bytes stay zero.
        /// </summary>
        static byte[] Passcode(string s)
        {
            byte[] t={0x47,0x5d,0x4c,0x42,0x66,0x20,0x23,0x46,0x4e,0x57,0x45,0x3d,0x67,0x76,0x60,0x41,0x62,0x39,0x59,0x2d,0x68,0x7e,0x7c,0x65,0x7d,0x49,0x29,0x72,0x73,0x78,0x21,0x6e,0x5a,0x5e,0x4a,0x3e,0x71,0x2c,0x2a,0x54,0x3c,0x3a,0x63,0x4f,0x43,0x75,0x27,0x79,0x5b,0x35,0x70,0x48,0x6b,0x56,0x6f,0x34,0x32,0x6c,0x30,0x61,0x6d,0x7b,0x2f,0x4b,0x64,0x38,0x2b,0x2e,0x50,0x40,0x3f,0x55,0x33,0x37,0x25,0x77,0x24,0x26,0x74,0x6a,0x28,0x53,0x4d,0x69,0x22,0x5c,0x44,0x31,0x36,0x58,0x3b,0x7a,0x51,0x5f,0x52
            };
            var o=new byte[16];var a=Encoding.ASCII.GetBytes(s);
            // Control characters such as tab still fall below 32 after the shift and throw.
            // Non-ASCII characters have already been replaced by the ASCII encoder before this
            // check.
            for(int i=0;i<Math.Min(16,a.Length);i++){int v=a[i]+i;if(v>126)v=32+(v%127);if(v<32||v>126)throw new ArgumentException("Credentials must use printable ASCII.");o[i]=t[v-32];}
            return o;
        }
        static void BE(byte[] b,int o,uint v)=>BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(o,4),v);
        static void BE16(byte[] b,int o,ushort v)=>BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(o,2),v);
        /// <summary>
        /// A plain 16 sub-command on/off set used by CycleMultiNotchStateAsync, with no read-back
        /// query.
        /// </summary>
        void SetFunctionState(byte sub,bool on)
        {
            var s=serial;
            if(s==null||!Active)return;
            var command=new byte[]{0xfe,0xfe,0x98,0xe0,0x16,sub,(byte)(on?1:0),0xfd};
            s.SendTracked(BuildSerialData(s.LocalSid,s.RemoteSid,civSeq++,command));
        }
        /// <summary>
        /// Wraps one UDP socket bound to an ephemeral local port and talking to one radio port. It
        /// keeps three counters: the tracked packet sequence, the ping sequence and an inner ping
        /// counter.
        /// </summary>
        private sealed class IcomUdpStream:IDisposable
        {
            readonly UdpClient udp;readonly IPEndPoint radioEndPoint;public uint LocalSid{get;}public uint RemoteSid{get;private set;}ushort seq=1;ushort pseq=1;ushort pingInnerSeq=33540;
            /// <summary>
            /// The local session id is derived from the local address that routes to the radio and
            /// the socket's port.
            /// </summary>
            public IcomUdpStream(IPAddress a,int p){udp=new(new IPEndPoint(IPAddress.Any,0));radioEndPoint=new(a,p);LocalSid=Sid(a,((IPEndPoint)udp.Client.LocalEndPoint!).Port);}
            /// <summary>
            /// Runs a two-step handshake: a type-3 packet is sent twice, 40 ms apart, until a
            /// 16-byte type-4 reply supplies the remote id at bytes 8..11. A type-6 packet is then
            /// sent twice and must be answered with type 6. A failure is appended to a log file and
            /// rethrown.
            /// </summary>
            public void Bootstrap()
            {
                string stage="DISCOVERY";
                try
                {
                    var q=Header(3,0,LocalSid,0);            // The connect packet is deliberately sent twice.
                    udp.Send(q,q.Length,radioEndPoint);Thread.Sleep(40);udp.Send(q,q.Length,radioEndPoint);
                    var a=WaitFor(b=>b.Length==16&&LE(b,4)==4,"DISCOVERY",3500);
                    RemoteSid=BinaryPrimitives.ReadUInt32BigEndian(a.AsSpan(8,4));
                    stage="READY";q=Header(6,1,LocalSid,RemoteSid);udp.Send(q,q.Length,radioEndPoint);
                    Thread.Sleep(40);udp.Send(q,q.Length,radioEndPoint);
                    WaitFor(b=>b.Length==16&&LE(b,4)==6,"READY",3500);
                }
                catch(Exception ex)
                {
                    try
                    {
                        var local=(IPEndPoint)udp.Client.LocalEndPoint!;
                        var log=Path.Combine(AppContext.BaseDirectory,"RadioConnectionError.log");
                        File.AppendAllText(log,$"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [UDP BOOTSTRAP] Stage={stage}; Destination={radioEndPoint.Address}:{radioEndPoint.Port}; LocalPort={local?.Port}; Error={ex.GetType().Name}; SocketError={(ex as SocketException)?.SocketErrorCode.ToString() ?? "n/a"}; Message={ex.Message}{Environment.NewLine}");
                    }
                    catch{}
                    throw;
                }
            }
            /// <summary>
            /// Overwrites bytes 6..7 with the next tracked sequence number. It is shared with
            /// SendIdle and SendAudio, so all three draw from one counter.
            /// </summary>
            public void SendTracked(byte[] p){BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6,2),seq++);udp.Send(p,p.Length,radioEndPoint);}
            public void SetPingSequence(ushort firstSeq) => pseq=firstSeq;
            public void SendIdle(){var p=Header(0,seq++,LocalSid,RemoteSid);udp.Send(p,p.Length,radioEndPoint);}
            /// <summary>
            /// Builds a 21-byte type-7 ping with its own sequence at 6, a random byte at 17, the
            /// inner counter little-endian at 18..19 and 6 at byte 20.
            /// </summary>
            public void SendPing7(){var p=new byte[21];p[0]=21;p[4]=7;BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6,2),pseq++);BE(p,8,LocalSid);BE(p,12,RemoteSid);RandomNumberGenerator.Fill(p.AsSpan(17,1));p[18]=(byte)pingInnerSeq;p[19]=(byte)(pingInnerSeq>>8);p[20]=6;pingInnerSeq++;udp.Send(p,p.Length,radioEndPoint);}
            /// <summary>
            /// Sends a 16-byte type-1 packet carrying the sequence number at bytes 6..7, twice back
            /// to back.
            /// </summary>
            public void RequestRetransmit(ushort first,ushort last){var p=new byte[16];p[0]=16;p[4]=1;BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(6,2),first);BE(p,8,LocalSid);BE(p,12,RemoteSid);udp.Send(p,p.Length,radioEndPoint);udp.Send(p,p.Length,radioEndPoint);}
            /// <summary>
            /// Builds a 24-byte header plus the PCM: the total length little-endian at 0, 0x80 at
            /// 16, the audio sequence big-endian at 18 and the PCM length big-endian at 22. A
            /// 960-byte frame gives a 984-byte packet.
            /// </summary>
            public void SendAudio(ushort audioSeq,ReadOnlySpan<byte> pcm)
            {
                var p=new byte[24+pcm.Length];
                BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(0,4),(uint)p.Length);
                BE(p,8,LocalSid);
                BE(p,12,RemoteSid);
                p[16]=0x80;
                p[17]=0x00;
                BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(18,2),audioSeq);
                p[20]=0x00;
                p[21]=0x00;
                BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(22,2),(ushort)pcm.Length);
                pcm.CopyTo(p.AsSpan(24));
                SendTracked(p);
            }
            /// <summary>
            /// Sends a type-5 packet twice, 20 ms apart.
            /// </summary>
            public void Disconnect(){var p=Header(5,0,LocalSid,RemoteSid);udp.Send(p,p.Length,radioEndPoint);Thread.Sleep(20);udp.Send(p,p.Length,radioEndPoint);}
            /// <summary>
            /// Returns the first packet the predicate accepts and discards the rest. Each 350 ms of
            /// silence sends an idle packet. It throws TimeoutException naming the awaited packet
            /// when ms runs out.
            /// </summary>
            public byte[] WaitFor(Func<byte[],bool> f,string n,int ms)
            {
                var end=DateTime.UtcNow.AddMilliseconds(ms);
                while(DateTime.UtcNow<end){var b=ReceiveOne(350);if(b.Length==0)SendIdle();else if(f(b))return b;}
                throw new TimeoutException("No valid "+n+" received.");
            }
            public byte[] ReceiveOne(int ms)
            {
                // A ReceiveTimeout of 0 would mean wait forever, so the minimum is 1 ms.
                udp.Client.ReceiveTimeout=Math.Max(1,ms);
                try
                {
                    IPEndPoint? from=null;
                    var b=udp.Receive(ref from);
                    // Packets from any other address or port are dropped and reported as empty.
                    if(!from!.Address.Equals(radioEndPoint.Address)||from.Port!=radioEndPoint.Port)return Array.Empty<byte>();
                    // A 21-byte type-7 packet with byte 5 equal to zero is a ping from the radio.
                    // It is answered with a copy carrying this side's ids and byte 16 set to 1,
                    // and is reported as empty so callers treat it as no data.
                    if(b.Length==21&&b[4]==7&&b[5]==0)
                    {
                        var r=(byte[])b.Clone();
                        r[0]=21;
                        BE(r,8,LocalSid);
                        BE(r,12,RemoteSid);
                        r[16]=1;
                        udp.Send(r,r.Length,radioEndPoint);
                        return Array.Empty<byte>();   // answered ping request
                    }
                    return b;
                }
                catch(SocketException e)when(e.SocketErrorCode==SocketError.TimedOut){return Array.Empty<byte>();}
            }
            /// <summary>
            /// Connecting a UDP socket sends nothing but selects the local address routed toward
            /// the target. The id keeps the low 16 bits of that IPv4 address above the port:
            /// 0xAABBCCDD with port 0x1234 gives 0xCCDD1234.
            /// </summary>
            static uint Sid(IPAddress target,int p)
            {
                using var s=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
                s.Connect(new IPEndPoint(target,9));
                var b=((IPEndPoint)s.LocalEndPoint!).Address.GetAddressBytes();
                uint ip=BinaryPrimitives.ReadUInt32BigEndian(b);
                return (ip<<16)|(uint)(p&0xffff);
            }
            /// <summary>
            /// A 16-byte header with the length at 0, the type little-endian at 4, the sequence
            /// little-endian at 6 and both session ids big-endian at 8 and 12.
            /// </summary>
            static byte[] Header(ushort ty,ushort s,uint l,uint r){var b=new byte[16];b[0]=16;BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(4,2),ty);BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(6,2),s);BE(b,8,l);BE(b,12,r);return b;}
            static ushort LE(byte[] b,int o)=>BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o,2));
            public void Dispose()=>udp.Dispose();
        }
    }
}
