/*
 * Handles the two keying endpoints. TransmitAsync switches transmit on or off, and TxAudio accepts
 * a WebSocket, announces the PCM format it expects and forwards each binary frame to the radio as
 * transmit audio. Both read the shared radio reference under the sync lock and use it only if it
 * is connected. Each holds its own semaphore, txGate or txAudioGate, taken with WaitAsync(0), so a
 * second request is refused at once rather than queued. While audio streams, a background watchdog
 * unkeys if audio stops or keying runs too long. Teardown unkeys if still keyed and releases the
 * audio gate.
 */
using System.Net.WebSockets;
using System.Text;
using TelroRen;

// Transmit: keying endpoint and the browser TX-audio WebSocket.

static partial class Program
{
    /// <summary>
    /// A command other than "on" or "off" gets 400 before the gate is touched, so a malformed
    /// request never holds txGate.
    /// </summary>
    static async Task<IResult> TransmitAsync(string command)
    {
        if (command != "on" && command != "off") return Results.BadRequest(new { error = "Use on or off." });
        // WaitAsync(0) does not wait: if another keying request holds txGate, this one gets 409
        // instead of queuing behind it.
        bool acquired = await txGate.WaitAsync(0);
        if (!acquired) return Results.Conflict(new { error = "TX/RX request in progress." });
        try
        {
            IcomLan? active;
            // The reference is copied into a local under sync and then used outside the lock; a
            // radio that is not connected counts as none.
            lock (sync) active = radio?.Connected == true ? radio : null;
            if (active == null) return Results.BadRequest(new { error = "IC-7610 LAN not connected." });
            await active.SetTransmitAsync(command == "on");
            // The reply reads active.Transmitting after the awaited call rather than echoing the
            // requested state.
            return Results.Ok(new { requested = command, transmitting = active.Transmitting });
        }
        catch (Exception ex) { return Results.BadRequest(new { error = ex.Message }); }
        finally { txGate.Release(); }
    }

    static async Task TxAudio(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
        IcomLan? active;
        lock (sync) active = radio?.Connected == true ? radio : null;
        if (active == null) { ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable; await ctx.Response.WriteAsync("IC-7610 LAN not connected."); return; }
        // The gate is taken only after the connection check, so the 503 path never holds it.
        bool acquired = await txAudioGate.WaitAsync(0);
        if (!acquired) { ctx.Response.StatusCode = StatusCodes.Status409Conflict; await ctx.Response.WriteAsync("TX audio already in use."); return; }
        WebSocket accepted;
        // The finally below is not yet in force, so a failed accept must release the gate itself
        // before rethrowing.
        try { accepted = await ctx.WebSockets.AcceptWebSocketAsync(); } catch { txAudioGate.Release(); throw; }
        using WebSocket socket = accepted;
        // Linked to RequestAborted, so the watchdog stops when the request aborts or when the
        // finally calls Cancel.
        using var watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
        Task? watchdog = null;
        long hostFrames = 0;
        long hostBytes = 0;
        string hostLog = Path.Combine(AppContext.BaseDirectory, "TxAudioHostWebSocketTrace.log");
        // Appends one line with the frame and byte counters and the requested PTT state; write
        // errors are swallowed so tracing never ends the stream.
        void Trace(string eventName)
        {
            try { File.AppendAllText(hostLog, $"[{DateTime.UtcNow:O}] {eventName} FRAMES={hostFrames} BYTES={hostBytes} PTT={active.RequestedTransmitting}\n"); } catch { }
        }
        Trace("OPEN");
        try
        {
            active.SetRemoteTxSource(true);
            // Clients must send 48000 Hz mono 16-bit little-endian PCM, as stated in this first
            // text message.
            await socket.SendAsync(Encoding.UTF8.GetBytes("{\"rate\":48000,\"channels\":1,\"format\":\"pcm16le\"}"), WebSocketMessageType.Text, true, ctx.RequestAborted);
            // The watchdog polls every 250 ms, so its timings run up to one tick late.
            watchdog = Task.Run(async () =>
            {
                DateTime keyedSince = DateTime.MinValue;
                while (!watchdogCts.IsCancellationRequested)
                {
                    try { await Task.Delay(250, watchdogCts.Token); } catch { break; }
                    if (!active.RequestedTransmitting) { keyedSince = DateTime.MinValue; continue; } // timers reset on RX
                    DateTime now = DateTime.UtcNow;
                    // Keyed time is measured from the first tick that saw the radio keyed.
                    if (keyedSince == DateTime.MinValue) keyedSince = now;
                    // Both parts are needed, so a fresh key gets 3 s of grace even when the last
                    // audio is old. Keyed at t=0 with last audio at t=-10: at t=2 not stalled, at
                    // t=3.25 stalled.
                    bool stalled = (now - active.RemoteTxLastAudioUtc).TotalSeconds > 3 && (now - keyedSince).TotalSeconds > 3;
                    bool overTime = (now - keyedSince).TotalSeconds > 180;
                    if (!stalled && !overTime) continue;
                    // Unkey errors are ignored, and keyedSince is reset so the next key starts a
                    // fresh timing. When both limits trip, the message reports the stall.
                    try { await active.SetTransmitAsync(false); } catch { }
                    keyedSince = DateTime.MinValue;
                    try { await socket.SendAsync(Encoding.UTF8.GetBytes(stalled ? "{\"txStopped\":\"audio stalled\"}" : "{\"txStopped\":\"time limit\"}"), WebSocketMessageType.Text, true, CancellationToken.None); } catch { }
                }
            });
            // A frame larger than this 16 KiB buffer arrives with EndOfMessage false and closes
            // the socket as MessageTooBig.
            byte[] buffer = new byte[16 * 1024];
            while (socket.State == WebSocketState.Open && !ctx.RequestAborted.IsCancellationRequested)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ctx.RequestAborted);
                // Text messages from the client are read and ignored.
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Binary)
                {
                    if (!result.EndOfMessage) { await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "TX audio frame too large", CancellationToken.None); break; }
                    // Frames under 2 bytes, less than one 16-bit sample, are dropped. Frames 1,
                    // 100, 200 and so on are traced.
                    if (result.Count >= 2)
                    {
                        hostFrames++; hostBytes += result.Count;
                        if (hostFrames == 1 || hostFrames % 100 == 0) Trace("RECEIVED");
                        // The span points into the buffer that the next ReceiveAsync overwrites.
                        active.PushRemoteTxAudio(buffer.AsSpan(0, result.Count));
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            Trace("CLOSE");
            // The watchdog is stopped and awaited first, so it no longer unkeys or sends on the
            // socket while teardown runs.
            watchdogCts.Cancel();
            try { if (watchdog != null) await watchdog; } catch { }
            try { active.SetRemoteTxSource(false); } catch { }
            try { if (active.RequestedTransmitting) await active.SetTransmitAsync(false); } catch { }
            // CloseReceived means the client sent its close and still needs a reply.
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "TX audio stopped", CancellationToken.None); } catch { }
            // Released last, so a new TX audio socket can start only after this one has unkeyed
            // and left the radio's remote source off.
            txAudioGate.Release();
        }
    }
}
