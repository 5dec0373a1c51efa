// Stand-in for the game server (a Minecraft server is not rebuilt here). It speaks just enough of the
// protocol for the launcher: Server List Ping (status JSON + ping/pong) and the start of a login, so a
// connected game client shows up in the player count until its socket closes.
// Usage: GameServer [--version 1.20.1] PORT [PORT ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

var version = "1.20.1";
var ports = new List<int>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--version" && i + 1 < args.Length) version = args[++i];
    else if (int.TryParse(args[i], out var p) && p is > 0 and < 65536) ports.Add(p);
    else { Console.Error.WriteLine($"unknown argument '{args[i]}'; usage: GameServer [--version X] PORT [PORT ...]"); return 2; }
}
if (ports.Count == 0) ports.Add(25565);

var servers = ports.Select(p => new StandInServer(p, version)).ToList();
foreach (var s in servers) s.Start();
Console.WriteLine($"game server stand-in ({version}) listening on 127.0.0.1:{string.Join(", ", ports)}; Ctrl+C to stop");
await Task.WhenAll(servers.Select(s => s.AcceptLoop()));
return 0;

sealed class StandInServer(int port, string version)
{
    // 763 is the protocol number of 1.20.1; the launcher only reads the player counts, so it is not matched to --version.
    private const int ProtocolNumber = 763;
    private const int MaxPlayers = 100;

    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly Dictionary<Guid, string> _players = new(); // guarded by itself

    public void Start() => _listener.Start();

    public async Task AcceptLoop()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var _ = client;
        client.NoDelay = true;
        var stream = client.GetStream();
        try
        {
            // A socket that connects and says nothing must not hold a task forever; logged-in players are exempt.
            using var idle = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var handshake = await ReadPacket(stream, idle.Token);
            var at = 0;
            if (ReadVarInt(handshake, ref at) != 0x00) return;
            ReadVarInt(handshake, ref at);                 // client's protocol number
            ReadString(handshake, ref at);                 // host it dialled
            at += 2;                                       // port it dialled
            var nextState = ReadVarInt(handshake, ref at);

            if (nextState == 1) await ServeStatus(stream, idle.Token);
            else if (nextState == 2) await ServeLogin(stream, idle.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException)
        {
            // The peer went away or sent garbage; nothing to keep for it.
        }
    }

    private async Task ServeStatus(NetworkStream stream, CancellationToken ct)
    {
        while (true)
        {
            var packet = await ReadPacket(stream, ct);
            var at = 0;
            var id = ReadVarInt(packet, ref at);
            if (id == 0x00)
            {
                var body = new List<byte>();
                WriteVarInt(body, 0x00);
                WriteString(body, StatusJson());
                await SendPacket(stream, body, ct);
            }
            else if (id == 0x01)
            {
                // Pong is the ping packet echoed unchanged; the client times the round trip.
                await SendPacket(stream, packet, ct);
                return;
            }
            else return;
        }
    }

    private async Task ServeLogin(NetworkStream stream, CancellationToken ct)
    {
        var packet = await ReadPacket(stream, ct);
        var at = 0;
        if (ReadVarInt(packet, ref at) != 0x00) return;
        var name = ReadString(packet, ref at);   // newer clients append a UUID; it is not needed here

        var key = Guid.NewGuid();
        int online;
        lock (_players) { _players[key] = name; online = _players.Count; }
        Console.WriteLine($"[:{port}] {name} joined ({online} online)");
        try
        {
            // The game stand-in keeps the socket open while it runs; whatever it sends is discarded.
            var sink = new byte[4096];
            while (await stream.ReadAsync(sink) > 0) { }
        }
        catch (IOException) { }
        finally
        {
            lock (_players) { _players.Remove(key); online = _players.Count; }
            Console.WriteLine($"[:{port}] {name} left ({online} online)");
        }
    }

    private string StatusJson()
    {
        List<object> sample;
        lock (_players)
            sample = _players.Select(p => (object)new { name = p.Value, id = p.Key.ToString() }).ToList();
        return JsonSerializer.Serialize(new
        {
            version = new { name = version, protocol = ProtocolNumber },
            players = new { max = MaxPlayers, online = sample.Count, sample },
            description = new { text = $"RenviRen stand-in :{port}" },
        });
    }

    // Packets on the wire: VarInt length, then the body (VarInt packet id + data).
    private static async Task SendPacket(NetworkStream stream, IReadOnlyCollection<byte> body, CancellationToken ct)
    {
        var frame = new List<byte>(body.Count + 5);
        WriteVarInt(frame, body.Count);
        frame.AddRange(body);
        await stream.WriteAsync(frame.ToArray(), ct);
    }

    private static async Task<byte[]> ReadPacket(NetworkStream stream, CancellationToken ct)
    {
        var length = 0;
        var one = new byte[1];
        for (var shift = 0; ; shift += 7)
        {
            if (shift >= 35) throw new InvalidDataException("VarInt too long");
            await stream.ReadExactlyAsync(one, ct);
            length |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) break;
        }
        // Handshake, status and login start are all small; a huge length means this is not our protocol.
        if (length is <= 0 or > 64 * 1024) throw new InvalidDataException("bad packet length");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return body;
    }

    private static void WriteVarInt(List<byte> buffer, int value)
    {
        var v = (uint)value;
        while (v >= 0x80) { buffer.Add((byte)(v | 0x80)); v >>= 7; }
        buffer.Add((byte)v);
    }

    private static void WriteString(List<byte> buffer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteVarInt(buffer, bytes.Length);
        buffer.AddRange(bytes);
    }

    private static int ReadVarInt(byte[] data, ref int at)
    {
        var result = 0;
        for (var shift = 0; ; shift += 7)
        {
            if (shift >= 35 || at >= data.Length) throw new InvalidDataException("bad VarInt");
            var b = data[at++];
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
        }
    }

    private static string ReadString(byte[] data, ref int at)
    {
        var length = ReadVarInt(data, ref at);
        if (length < 0 || at + length > data.Length) throw new InvalidDataException("bad string");
        var text = Encoding.UTF8.GetString(data, at, length);
        at += length;
        return text;
    }
}
