/*
 * Serves receive audio from a local capture device. One endpoint lists the input devices and
 * suggests one. The stream endpoint first checks the requested device, then accepts a WebSocket
 * and records 48 kHz 16-bit stereo. The capture callback mixes each buffer down to mono and queues
 * it in a bounded channel. The request loop sends a text format header and then drains that
 * channel, sending each packet as a binary message until the client leaves or recording stops.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace TelroRen;

public static class RxAudioService
{
    public static void Register(WebApplication app)
    {
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        app.MapGet("/api/rx-audio/devices", () => {
            var devices = Enumerable.Range(0, NAudio.Wave.WaveIn.DeviceCount)
                                   .Select(i => { var c = NAudio.Wave.WaveIn.GetCapabilities(i); return new { index = i, name = c.ProductName }; })
                                   .ToArray();
            // FindIndex gives -1 when no device name matches.
            return Results.Json(new { devices, preferred = Array.FindIndex(devices, d => d.name.Contains("USB Audio CODEC", StringComparison.OrdinalIgnoreCase)) });
        });

        app.Map("/api/rx-audio/stream", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            string? raw = ctx.Request.Query["device"]; int index;
            // A missing, non-numeric or out-of-range index gets a plain 400 before any socket is
            // accepted.
            if (!int.TryParse(raw, out index) || index < 0 || index >= NAudio.Wave.WaveIn.DeviceCount) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; await ctx.Response.WriteAsync("Invalid audio input device"); return; }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            using var input = new NAudio.Wave.WaveInEvent { DeviceNumber = index, WaveFormat = new NAudio.Wave.WaveFormat(48000, 16, 2), BufferMilliseconds = 40, NumberOfBuffers = 4 };
            // The capture callback is the only writer and the send loop the only reader. Twelve 40
            // ms packets hold about 480 ms, and a full channel drops the oldest packet so a slow
            // client cannot build up delay.
            var packets = System.Threading.Channels.Channel.CreateBounded<byte[]>(new System.Threading.Channels.BoundedChannelOptions(12) { SingleReader = true, SingleWriter = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest });
            input.DataAvailable += (_, e) =>
            {
                if (e.BytesRecorded <= 0) return;
                // Each stereo frame is 4 bytes. A 40 ms buffer of 7680 bytes is 1920 frames, which
                // gives a 3840-byte mono packet.
                int frames = e.BytesRecorded / 4; var mono = new byte[frames * 2];
                for (int i = 0; i < frames; i++)
                {
                    short left = BitConverter.ToInt16(e.Buffer, i * 4), right = BitConverter.ToInt16(e.Buffer, i * 4 + 2);
                    // The sum is taken as int, so it cannot overflow: 30000 and 30000 average to
                    // 30000.
                    short mixed = (short)((left + right) / 2); BitConverter.TryWriteBytes(mono.AsSpan(i * 2, 2), mixed);
                }
                packets.Writer.TryWrite(mono);
            };
            // Completing the writer ends the ReadAllAsync loop when the device stops on its own.
            input.RecordingStopped += (_, _) => packets.Writer.TryComplete();
            try
            {
                input.StartRecording();
                await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes("{\"rate\":48000,\"channels\":1,\"format\":\"pcm16le\"}"), WebSocketMessageType.Text, true, ctx.RequestAborted);
                await foreach (var packet in packets.Reader.ReadAllAsync(ctx.RequestAborted)) { if (socket.State != WebSocketState.Open) break; await socket.SendAsync(packet.AsMemory(), WebSocketMessageType.Binary, true, ctx.RequestAborted); }
            }
            catch (OperationCanceledException) { } catch (Exception ex) { if (socket.State == WebSocketState.Open) { try { await socket.SendAsync(System.Text.Encoding.UTF8.GetBytes("{\"error\":" + JsonSerializer.Serialize(ex.Message) + "}"), WebSocketMessageType.Text, true, CancellationToken.None); } catch { } } }
            finally { try { input.StopRecording(); } catch { } packets.Writer.TryComplete(); if (socket.State == WebSocketState.Open) { try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "RX stopped", CancellationToken.None); } catch { } } }
        });
    }
}
