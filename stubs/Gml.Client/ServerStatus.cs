// Server status for the launcher's server picker: asks a game server directly with the
// Minecraft Server List Ping protocol (status request, then ping/pong for the round trip).
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Gml.Client.Models;

namespace Gml.Client;

public sealed partial class GmlClientManager
{
    private const int DefaultGamePort = 25565;

    // A server that does not answer within this time is shown as offline rather than hanging the picker.
    private static readonly TimeSpan ServerStatusTimeout = TimeSpan.FromSeconds(3);

    public async Task<ServerStatusInfo> GetServerStatus(string address, CancellationToken token = default)
    {
        if (!TryParseServerAddress(address, out var host, out var port))
            return new ServerStatusInfo();

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ServerStatusTimeout);
        var ct = timeout.Token;

        try
        {
            using var client = new TcpClient { NoDelay = true };
            await client.ConnectAsync(host, port, ct);
            var stream = client.GetStream();

            // Handshake: protocol -1 is the convention for "only asking for status", next state 1 = status.
            var handshake = new List<byte>();
            SlpWriteVarInt(handshake, 0x00);
            SlpWriteVarInt(handshake, -1);
            SlpWriteString(handshake, host);
            handshake.Add((byte)(port >> 8));
            handshake.Add((byte)port);
            SlpWriteVarInt(handshake, 1);
            await SlpSendPacket(stream, handshake, ct);
            await SlpSendPacket(stream, [0x00], ct); // Status Request, no payload

            var response = await SlpReadPacket(stream, ct);
            var offset = 0;
            if (SlpReadVarInt(response, ref offset) != 0x00)
                return new ServerStatusInfo();
            var json = SlpReadString(response, ref offset);

            var status = new ServerStatusInfo { IsOnline = true };
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.TryGetProperty("players", out var players))
                {
                    if (players.TryGetProperty("online", out var online) && online.TryGetInt32(out var o)) status.Online = o;
                    if (players.TryGetProperty("max", out var max) && max.TryGetInt32(out var m)) status.Max = m;
                }
            }

            // Ping: the server echoes the long back; the time until it does is the ping shown to the player.
            var payload = Stopwatch.GetTimestamp();
            var ping = new List<byte>();
            SlpWriteVarInt(ping, 0x01);
            var longBytes = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(longBytes, payload);
            ping.AddRange(longBytes);

            var watch = Stopwatch.StartNew();
            await SlpSendPacket(stream, ping, ct);
            try
            {
                var pong = await SlpReadPacket(stream, ct);
                watch.Stop();
                offset = 0;
                var pongOk = SlpReadVarInt(pong, ref offset) == 0x01 && pong.Length - offset == 8
                             && BinaryPrimitives.ReadInt64BigEndian(pong.AsSpan(offset)) == payload;
                status.PingMs = pongOk ? watch.ElapsedMilliseconds : -1;
            }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or InvalidDataException)
            {
                // Some servers close after the status answer; they are online, only the ping is unknown.
                status.PingMs = -1;
            }

            return status;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw; // the caller gave up; not a statement about the server
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException
                                       or InvalidDataException or JsonException or ArgumentException)
        {
            // Unreachable, refused, timed out or spoke something else: the picker shows it as offline.
            return new ServerStatusInfo();
        }
    }

    // "host", "host:port" or "[v6]:port"; the port defaults to the game's standard port.
    private static bool TryParseServerAddress(string address, out string host, out int port)
    {
        host = string.Empty;
        port = DefaultGamePort;
        address = address?.Trim() ?? string.Empty;
        if (address.Length == 0)
            return false;

        string? portText = null;
        if (address.StartsWith('['))
        {
            var close = address.IndexOf(']');
            if (close < 0) return false;
            host = address[1..close];
            if (close + 1 < address.Length)
            {
                if (address[close + 1] != ':') return false;
                portText = address[(close + 2)..];
            }
        }
        else
        {
            var colon = address.LastIndexOf(':');
            // More than one colon without brackets is a bare IPv6 address, not host:port.
            if (colon >= 0 && address.IndexOf(':') == colon)
            {
                host = address[..colon];
                portText = address[(colon + 1)..];
            }
            else
            {
                host = address;
            }
        }

        if (portText != null && (!int.TryParse(portText, out port) || port is < 1 or > 65535))
            return false;
        return host.Length > 0;
    }

    private static async Task SlpSendPacket(NetworkStream stream, IReadOnlyCollection<byte> body, CancellationToken ct)
    {
        var frame = new List<byte>(body.Count + 5);
        SlpWriteVarInt(frame, body.Count);
        frame.AddRange(body);
        await stream.WriteAsync(frame.ToArray(), ct);
    }

    private static async Task<byte[]> SlpReadPacket(NetworkStream stream, CancellationToken ct)
    {
        var length = 0;
        for (var shift = 0; ; shift += 7)
        {
            if (shift >= 35) throw new InvalidDataException("VarInt too long");
            var one = new byte[1];
            await stream.ReadExactlyAsync(one, ct);
            length |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) break;
        }

        // A status answer is a few kilobytes at most (favicons included); refuse nonsense lengths.
        if (length is <= 0 or > 1 << 21) throw new InvalidDataException("bad packet length");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return body;
    }

    private static void SlpWriteVarInt(List<byte> buffer, int value)
    {
        var v = (uint)value;
        while (v >= 0x80)
        {
            buffer.Add((byte)(v | 0x80));
            v >>= 7;
        }
        buffer.Add((byte)v);
    }

    private static void SlpWriteString(List<byte> buffer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        SlpWriteVarInt(buffer, bytes.Length);
        buffer.AddRange(bytes);
    }

    private static int SlpReadVarInt(byte[] data, ref int offset)
    {
        var result = 0;
        for (var shift = 0; ; shift += 7)
        {
            if (shift >= 35 || offset >= data.Length) throw new InvalidDataException("bad VarInt");
            var b = data[offset++];
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
        }
    }

    private static string SlpReadString(byte[] data, ref int offset)
    {
        var length = SlpReadVarInt(data, ref offset);
        if (length < 0 || offset + length > data.Length) throw new InvalidDataException("bad string");
        var text = Encoding.UTF8.GetString(data, offset, length);
        offset += length;
        return text;
    }
}
