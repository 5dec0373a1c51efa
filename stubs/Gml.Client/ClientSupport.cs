// Helpers behind GmlClientManager: the shared HTTP client and wire shapes of the backend
// stand-in (stubs/GmlBackend), and how the game stand-in is found and started. Kept outside the
// partial class so its private names cannot clash with the other parts of GmlClientManager.
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Client;

internal static class BackendHttp
{
    // One client for the process: sockets are pooled, and a per-call client would exhaust them.
    public static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Web defaults: camelCase out, case-insensitive in, the same as the backend's.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Joins a relative API path to the host, keeping any path the host URI already has.</summary>
    public static Uri Url(Uri host, string relative)
    {
        var text = host.ToString();
        return new Uri(new Uri(text.EndsWith('/') ? text : text + "/"), relative.TrimStart('/'));
    }

    public static HttpRequestMessage Request(HttpMethod method, Uri url, string? accessToken = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    /// <summary>The backend's error body is {"message": "..."}; anything else falls back to the status.</summary>
    public static async Task<ErrorBody> ReadError(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json);
            if (!string.IsNullOrWhiteSpace(body?.Message))
                return body;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            // Not JSON (a proxy's HTML page, an empty 404): the status line is all there is.
        }
        return new ErrorBody($"Ошибка сервера: {(int)response.StatusCode} {response.ReasonPhrase}", false, null);
    }

    public static HttpRequestException Failure(HttpResponseMessage response, string message)
        => new(message, null, response.StatusCode);

    public static async Task<string> Sha256Of(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
    }
}

internal sealed record ErrorBody(string? Message, bool TwoFactorRequired, string? DeviceApprovalUrl);

internal sealed record UserBody(
    string Name, string Uuid, string AccessToken, DateTimeOffset ExpiresAt, string? TextureUrl, string? CapeUrl,
    bool Has2Fa, bool TwitchLinked, bool DiscordLinked);

internal sealed record GameFileBody(string Path, long Size, string Sha256, string Url);

internal sealed record CommentBody(string Body);

internal static class GameProcess
{
    /// <summary>Where the backend puts the game stand-in among a profile's files.</summary>
    public const string GameFile = "client/RenviRenGame.java";

    /// <summary>JAVA_HOME first, as launchers conventionally honour it, then the PATH.</summary>
    public static string? FindJava()
    {
        var exe = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrWhiteSpace(home) && File.Exists(Path.Combine(home, "bin", exe)))
            return Path.Combine(home, "bin", exe);
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir.Trim('"'), exe))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>"host:port" or "[v6]:port"; a missing port is the game's default 25565. Null for a blank address.</summary>
    public static (string Host, int Port)? SplitAddress(string? address)
    {
        address = address?.Trim();
        if (string.IsNullOrEmpty(address))
            return null;
        if (address.StartsWith('[') && address.IndexOf(']') is var close and > 0)
            return (address[1..close], address.Length > close + 2 && int.TryParse(address[(close + 2)..], out var p6) ? p6 : 25565);
        var colon = address.LastIndexOf(':');
        if (colon > 0 && address.IndexOf(':') == colon && int.TryParse(address[(colon + 1)..], out var port))
            return (address[..colon], port);
        return (address, 25565);
    }

    public static Process Start(string java, string gameFile, string profileDir, IEnumerable<string> gameArgs)
    {
        var start = new ProcessStartInfo(java) { WorkingDirectory = profileDir, UseShellExecute = false };
        // ArgumentList quotes each item itself, so names and paths with spaces stay whole.
        start.ArgumentList.Add(gameFile);
        foreach (var arg in gameArgs)
            start.ArgumentList.Add(arg);
        return Process.Start(start) ?? throw new InvalidOperationException($"Не удалось запустить {java}");
    }
}
