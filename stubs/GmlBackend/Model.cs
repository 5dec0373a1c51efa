// The shapes of the data folder's JSON files and the small helpers the endpoints share.
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GmlBackend;

public sealed class UserRecord
{
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string Uuid { get; set; } = "";
    public string? Skin { get; set; }
    public string? Cape { get; set; }
    public string? AnimatedCape { get; set; }
    public string? TotpSecret { get; set; }
    /// <summary>Hardware ids this user has already approved; grows when an approval link is opened.</summary>
    public List<string> Devices { get; set; } = new();
    public bool TwitchLinked { get; set; }
    public bool DiscordLinked { get; set; }
}

public sealed class ProfileRecord
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public string? Background { get; set; }
    public string Address { get; set; } = "";
    /// <summary>Empty means every user sees the profile.</summary>
    public List<string> AllowedUsers { get; set; } = new();
    [JsonIgnore] public List<GameFile> Files { get; set; } = new();

    public bool VisibleTo(string user)
        => AllowedUsers.Count == 0 || AllowedUsers.Contains(user, StringComparer.OrdinalIgnoreCase);
}

/// <summary>One file of a profile: Path is relative to the profile folder, Source is where it is read from.</summary>
public sealed record GameFile(string Path, long Size, string Sha256, string Source)
{
    public static GameFile Of(string relativePath, string source)
    {
        using var stream = File.OpenRead(source);
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        return new GameFile(relativePath, new FileInfo(source).Length, hash, source);
    }
}

public sealed class NewsRecord
{
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string? Image { get; set; }
    public string? Url { get; set; }
}

public sealed class SeasonData
{
    public string WalletServerName { get; set; } = "";
    public List<QuestDefinition> Quests { get; set; } = new();
    public Dictionary<string, PlayerSeason> Players { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class QuestDefinition
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public int Target { get; set; }
    public int Reward { get; set; }
}

public sealed class PlayerSeason
{
    /// <summary>Null until the player has joined the server with the cases mod.</summary>
    public WalletRecord? Wallet { get; set; }
    public Dictionary<string, int> Progress { get; set; } = new();
}

public sealed class WalletRecord
{
    public long Coins { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public int PendingRewards { get; set; }
}

public sealed class ShotRecord
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>Relative to the data folder for shipped shots, absolute for uploads.</summary>
    public string File { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>pending, approved or rejected.</summary>
    public string Status { get; set; } = "pending";
    public List<CommentRecord> Comments { get; set; } = new();
}

public sealed class CommentRecord
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed record SignInRequest(string? Login, string? Password, string? Hwid, string? TwoFactorCode);
public sealed record CommentRequest(string? Body);
public sealed record Session(string User, DateTimeOffset ExpiresAt);
public sealed record BackendState(Dictionary<string, Session> Sessions, Dictionary<string, List<string>> Devices);
public sealed record PendingDevice(string User, string Hwid, DateTimeOffset ExpiresAt);

/// <summary>RFC 6238 time-based codes (HMAC-SHA1, 30 s steps, 6 digits) over an RFC 4648 base32 secret.</summary>
public static class Totp
{
    public static string Code(string base32Secret, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(Base32(base32Secret), counter);
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }

    /// <summary>One step either side is accepted so a clock a little off still signs in.</summary>
    public static bool Verify(string base32Secret, string code, DateTimeOffset now)
    {
        var step = now.ToUnixTimeSeconds() / 30;
        code = code.Trim();
        return code.Length == 6 && Enumerable.Range(-1, 3).Any(d => Code(base32Secret, step + d) == code);
    }

    private static byte[] Base32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant().Where(c => c is not ('=' or ' ' or '-')))
        {
            var index = alphabet.IndexOf(c);
            if (index < 0) throw new FormatException($"'{c}' is not a base32 character");
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return bytes.ToArray();
    }
}
