// Stand-in for the Gml.Client library (not served by any registry): the types the launcher calls,
// in the namespaces it names. The work is done over HTTP against HostUri (GmlClientManager.cs).
using System.Diagnostics;
using Gml.Client.Models;
using Gml.Dto.Profile;

namespace Gml.Client.Interfaces
{
    public interface IGmlClientManager
    {
        Uri HostUri { get; }
        string InstallationDirectory { get; }

        /// <summary>Sign-in with login and password; hwid is the device proof, twoFactorCode the TOTP code.</summary>
        Task<(ILauncherUser User, string Message, IEnumerable<string> Details)> Auth(string login, string password, string hwid, string? twoFactorCode = null);

        /// <summary>Checks a saved access token; Item1 is an AuthLauncherUser, IsAuth false when rejected.</summary>
        Task<(ILauncherUser User, string Message, IEnumerable<string> Details)> Auth(string accessToken);

        Task<PlayerTextures?> GetTexturesByName(string userName);
        Task<ResponseMessage<LauncherSeasonInfo>> GetLauncherSeason(string accessToken);
        Task<ResponseMessage<LauncherScreenshotGallery>> GetScreenshotGallery(string accessToken);
        Task<ResponseMessage<LauncherScreenshotInfo>> UploadScreenshot(string accessToken, string filePath, string title, string? description);
        Task<ResponseMessage<LauncherScreenshotCommentInfo>> AddScreenshotComment(string accessToken, string screenshotId, string body);
        Task<ResponseMessage<LauncherSettingsInfo>> GetLauncherSettings();
        Task<IReadOnlyList<ProfileReadDto>> GetProfiles(string accessToken);
        Task<IReadOnlyList<LauncherNewsInfo>> GetNews();

        /// <summary>Brings the profile's game files into InstallationDirectory; returns how many were fetched.</summary>
        Task<int> DownloadMissingFiles(string accessToken, ProfileReadDto profile, CancellationToken token = default);

        /// <summary>Starts the profile's game for the user; the process ends when the game closes.</summary>
        Task<Process> StartGame(ILauncherUser user, ProfileReadDto profile);

        /// <summary>Asks the game server at "host:port" for its status and measures the ping.</summary>
        Task<ServerStatusInfo> GetServerStatus(string address, CancellationToken token = default);
    }

    public interface ILauncherUser
    {
        string Name { get; }
        string AccessToken { get; }
        string TextureUrl { get; }
        string CapeUrl { get; }
        bool IsAuth { get; }
        bool IsNotExpired { get; }
        DateTime ExpiredDate { get; }
        bool Has2Fa { get; }
        string Uuid { get; }
    }

    public sealed class LauncherQuestInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int Progress { get; set; }
        public int Target { get; set; }
        public int Reward { get; set; }
        public bool Completed { get; set; }
        public string ProgressText => $"{Math.Min(Progress, Target)} / {Target}";
    }

    public sealed class LauncherScreenshotCommentInfo
    {
        public string Id { get; set; } = string.Empty;
        public string AuthorName { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;
    }

    public sealed class LauncherScreenshotInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string AuthorName { get; set; } = string.Empty;
        public string ImageUrl { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;
        /// <summary>pending, approved or rejected.</summary>
        public string Status { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        /// <summary>Colour of the status line, "#RRGGBB".</summary>
        public string StatusBrush { get; set; } = string.Empty;
        public List<LauncherScreenshotCommentInfo> Comments { get; set; } = new();
    }
}

namespace Gml.Client.Models
{
    using Gml.Client.Interfaces;

    public sealed class AuthLauncherUser : ILauncherUser
    {
        public string Name { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public string TextureUrl { get; set; } = string.Empty;
        public string CapeUrl { get; set; } = string.Empty;
        public bool IsAuth { get; set; }
        public bool IsNotExpired => ExpiredDate > DateTime.UtcNow;
        public DateTime ExpiredDate { get; set; }
        public bool Has2Fa { get; set; }
        public string Uuid { get; set; } = string.Empty;
        public bool TwitchLinked { get; set; }
        public bool DiscordLinked { get; set; }
        /// <summary>The password was right, the two-factor code is still needed.</summary>
        public bool TwoFactorRequired { get; set; }
        /// <summary>Set when this device must first be approved on the site.</summary>
        public string? DeviceApprovalUrl { get; set; }
    }

    public sealed class ResponseMessage<T>
    {
        public T? Data { get; set; }
        public string Message { get; set; } = string.Empty;
        public int StatusCode { get; set; }
    }

    public sealed class PlayerTextures
    {
        public string FullSkinUrl { get; set; } = string.Empty;
        public string FullCapeUrl { get; set; } = string.Empty;
    }

    public sealed class LauncherSeasonInfo
    {
        public bool CoinsAvailable { get; set; }
        public long Coins { get; set; }
        public string? WalletServerName { get; set; }
        public string? WalletUpdatedAt { get; set; }
        public int PendingRewards { get; set; }
        public List<LauncherQuestInfo> Quests { get; set; } = new();
    }

    public sealed class LauncherScreenshotGallery
    {
        public List<LauncherScreenshotInfo> Community { get; set; } = new();
        public List<LauncherScreenshotInfo> Mine { get; set; } = new();
    }

    public sealed class LauncherSettingsInfo
    {
        public string ProjectName { get; set; } = string.Empty;
        public string ServerTime { get; set; } = string.Empty;
    }

    public sealed class LauncherNewsInfo
    {
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public DateTimeOffset CreatedAt { get; set; }
        public string ImageUrl { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Date => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy");
        public bool HasLink => !string.IsNullOrWhiteSpace(Url);
    }

    public sealed class ServerStatusInfo
    {
        public bool IsOnline { get; set; }
        public int Online { get; set; }
        public int Max { get; set; }
        public long PingMs { get; set; }
    }
}

namespace Gml.Dto.Profile
{
    public sealed class ProfileReadDto
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string GameVersion { get; set; } = string.Empty;
        public string BackgroundUrl { get; set; } = string.Empty;
        /// <summary>Game server address, "host:port".</summary>
        public string Address { get; set; } = string.Empty;
    }
}
