// Stands in for the Minecraft client, which is not rebuilt here. The launcher downloads this file
// as one of a profile's game files and starts it with Java's source launcher:
//   java RenviRenGame.java --username NAME --uuid UUID --accessToken TOKEN --version 1.20.1
//        --gameDir DIR [--server HOST --port PORT] [--seconds N]
// It prints its arguments (token redacted), makes <gameDir>/screenshots and <gameDir>/logs/latest.log
// as the real client does, joins the game server with a Minecraft-protocol handshake and Login Start
// (so a server stand-in can see the player), stays up a few seconds and exits with code 0.
import java.io.ByteArrayOutputStream;
import java.io.IOException;
import java.io.OutputStream;
import java.net.InetSocketAddress;
import java.net.Socket;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.nio.file.Path;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.ArrayList;
import java.util.LinkedHashMap;
import java.util.List;
import java.util.Map;

public class RenviRenGame {
    // 763 is the protocol number of 1.20.1, the version most profiles here claim.
    private static final int PROTOCOL = 763;
    private static final List<String> LOG = new ArrayList<>();

    public static void main(String[] args) throws Exception {
        Map<String, String> options = parse(args);
        Path gameDir = Path.of(options.getOrDefault("gameDir", ".")).toAbsolutePath();
        Files.createDirectories(gameDir.resolve("screenshots"));
        Files.createDirectories(gameDir.resolve("logs"));

        log("RenviRen game stand-in starting");
        for (Map.Entry<String, String> e : options.entrySet()) {
            // The token is a credential: it must not reach the console or the log file.
            String value = e.getKey().equalsIgnoreCase("accessToken") ? "<redacted>" : e.getValue();
            log("  --" + e.getKey() + " " + value);
        }

        int seconds = Integer.parseInt(options.getOrDefault("seconds", "5"));
        Socket socket = null;
        String server = options.get("server");
        if (server != null && options.containsKey("port")) {
            int port = Integer.parseInt(options.get("port"));
            try {
                socket = new Socket();
                socket.connect(new InetSocketAddress(server, port), 3000);
                OutputStream out = socket.getOutputStream();
                out.write(handshake(server, port));
                out.write(loginStart(options.getOrDefault("username", "Player")));
                out.flush();
                log("Connected to " + server + ":" + port + " as " + options.getOrDefault("username", "Player"));
            } catch (IOException e) {
                // No game server is fine: the stand-in still runs, like a client left in the menu.
                log("Could not reach " + server + ":" + port + " (" + e.getMessage() + "), staying in the menu");
                closeQuietly(socket);
                socket = null;
            }
        }

        Thread.sleep(seconds * 1000L);
        closeQuietly(socket);
        log("Stopping after " + seconds + " s");
        Files.write(gameDir.resolve("logs").resolve("latest.log"), LOG, StandardCharsets.UTF_8);
        System.exit(0);
    }

    private static Map<String, String> parse(String[] args) {
        Map<String, String> options = new LinkedHashMap<>();
        for (int i = 0; i < args.length; i++) {
            if (args[i].startsWith("--")) {
                String key = args[i].substring(2);
                String value = i + 1 < args.length && !args[i + 1].startsWith("--") ? args[++i] : "true";
                options.put(key, value);
            }
        }
        return options;
    }

    private static void log(String line) {
        String stamped = "[" + LocalTime.now().format(DateTimeFormatter.ofPattern("HH:mm:ss")) + "] " + line;
        System.out.println(stamped);
        LOG.add(stamped);
    }

    /** Handshake: id 0x00, protocol, server address, port, next state 2 (login). */
    private static byte[] handshake(String host, int port) {
        ByteArrayOutputStream body = new ByteArrayOutputStream();
        writeVarInt(body, 0x00);
        writeVarInt(body, PROTOCOL);
        writeString(body, host);
        body.write((port >> 8) & 0xFF);
        body.write(port & 0xFF);
        writeVarInt(body, 2);
        return framed(body);
    }

    /** Login Start: id 0x00 and the player name; a real 1.20.1 server also reads a UUID flag, the server stand-in does not. */
    private static byte[] loginStart(String username) {
        ByteArrayOutputStream body = new ByteArrayOutputStream();
        writeVarInt(body, 0x00);
        writeString(body, username);
        return framed(body);
    }

    private static byte[] framed(ByteArrayOutputStream body) {
        ByteArrayOutputStream packet = new ByteArrayOutputStream();
        writeVarInt(packet, body.size());
        packet.writeBytes(body.toByteArray());
        return packet.toByteArray();
    }

    private static void writeString(ByteArrayOutputStream out, String value) {
        byte[] bytes = value.getBytes(StandardCharsets.UTF_8);
        writeVarInt(out, bytes.length);
        out.writeBytes(bytes);
    }

    private static void writeVarInt(ByteArrayOutputStream out, int value) {
        while ((value & ~0x7F) != 0) {
            out.write((value & 0x7F) | 0x80);
            value >>>= 7;
        }
        out.write(value);
    }

    private static void closeQuietly(Socket socket) {
        try {
            if (socket != null) socket.close();
        } catch (IOException ignored) {
        }
    }
}
