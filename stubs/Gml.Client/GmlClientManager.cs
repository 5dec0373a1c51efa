// Stand-in for Gml.Client's manager: every call goes over HTTP to the backend at HostUri
// (stubs/GmlBackend). A network failure throws, for the callers catch it; an HTTP error status
// becomes IsAuth false or Data null with the server's message. GetServerStatus is in ServerStatus.cs.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Dto.Profile;

namespace Gml.Client;

public sealed partial class GmlClientManager : IGmlClientManager
{
    // The backend refuses larger uploads; checking here first spares sending the file only to be refused.
    private const long MaxScreenshotBytes = 8 * 1024 * 1024;

    public GmlClientManager(Uri hostUri, string installationDirectory)
    {
        HostUri = hostUri;
        InstallationDirectory = installationDirectory;
    }

    public Uri HostUri { get; }
    public string InstallationDirectory { get; }

    public async Task<(ILauncherUser User, string Message, IEnumerable<string> Details)> Auth(string login, string password, string hwid, string? twoFactorCode = null)
    {
        using var request = BackendHttp.Request(HttpMethod.Post, BackendHttp.Url(HostUri, "api/v1/auth/signin"));
        request.Content = JsonContent.Create(new { login, password, hwid, twoFactorCode }, options: BackendHttp.Json);
        using var response = await BackendHttp.Client.SendAsync(request);
        if (response.IsSuccessStatusCode)
            return (await ReadUser(response), "Успешная авторизация", Array.Empty<string>());

        var error = await BackendHttp.ReadError(response);
        var user = new AuthLauncherUser
        {
            Name = login,
            IsAuth = false,
            // Only a 2FA account is ever asked for a code, so the flag also tells that 2FA is on.
            TwoFactorRequired = error.TwoFactorRequired,
            Has2Fa = error.TwoFactorRequired,
            DeviceApprovalUrl = string.IsNullOrWhiteSpace(error.DeviceApprovalUrl) ? null : error.DeviceApprovalUrl
        };
        return user.DeviceApprovalUrl is { } url
            ? (user, "Подтвердите новое устройство на сайте", new[] { url })
            : (user, error.Message!, Array.Empty<string>());
    }

    public async Task<(ILauncherUser User, string Message, IEnumerable<string> Details)> Auth(string accessToken)
    {
        using var request = BackendHttp.Request(HttpMethod.Get, BackendHttp.Url(HostUri, "api/v1/auth/session"), accessToken);
        using var response = await BackendHttp.Client.SendAsync(request);
        if (response.IsSuccessStatusCode)
            return (await ReadUser(response), "Сессия действительна", Array.Empty<string>());

        var error = await BackendHttp.ReadError(response);
        return (new AuthLauncherUser { AccessToken = accessToken, IsAuth = false }, error.Message!, Array.Empty<string>());
    }

    public async Task<PlayerTextures?> GetTexturesByName(string userName)
    {
        var url = BackendHttp.Url(HostUri, "api/v1/textures/" + Uri.EscapeDataString(userName));
        using var response = await BackendHttp.Client.GetAsync(url);
        // An unknown player (404) or any other refusal means "no textures", which the profile page shows as such.
        return response.IsSuccessStatusCode
            ? await response.Content.ReadFromJsonAsync<PlayerTextures>(BackendHttp.Json)
            : null;
    }

    public Task<ResponseMessage<LauncherSeasonInfo>> GetLauncherSeason(string accessToken)
        => Send<LauncherSeasonInfo>(BackendHttp.Request(HttpMethod.Get, BackendHttp.Url(HostUri, "api/v1/season"), accessToken));

    public async Task<ResponseMessage<LauncherScreenshotGallery>> GetScreenshotGallery(string accessToken)
    {
        var result = await Send<LauncherScreenshotGallery>(
            BackendHttp.Request(HttpMethod.Get, BackendHttp.Url(HostUri, "api/v1/screenshots"), accessToken));
        foreach (var shot in result.Data?.Community.Concat(result.Data.Mine) ?? [])
            LocalizeDates(shot);
        return result;
    }

    public async Task<ResponseMessage<LauncherScreenshotInfo>> UploadScreenshot(string accessToken, string filePath, string title, string? description)
    {
        var file = new FileInfo(filePath);
        if (!file.Exists)
            throw new FileNotFoundException("Файл скриншота не найден", filePath);
        if (file.Length > MaxScreenshotBytes)
            return new ResponseMessage<LauncherScreenshotInfo> { Message = "Файл больше 8 МБ", StatusCode = (int)HttpStatusCode.RequestEntityTooLarge };

        await using var stream = file.OpenRead();
        var filePart = new StreamContent(stream);
        // The type is only a hint; the backend decides by the file's own signature.
        filePart.Headers.ContentType = new(file.Extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".png" => "image/png",
            _ => "application/octet-stream"
        });
        var form = new MultipartFormDataContent
        {
            { filePart, "file", file.Name },
            { new StringContent(title), "title" }
        };
        if (description is not null)
            form.Add(new StringContent(description), "description");

        var request = BackendHttp.Request(HttpMethod.Post, BackendHttp.Url(HostUri, "api/v1/screenshots"), accessToken);
        request.Content = form;
        var result = await Send<LauncherScreenshotInfo>(request);
        if (result.Data is not null)
            LocalizeDates(result.Data);
        return result;
    }

    public async Task<ResponseMessage<LauncherScreenshotCommentInfo>> AddScreenshotComment(string accessToken, string screenshotId, string body)
    {
        var request = BackendHttp.Request(HttpMethod.Post,
            BackendHttp.Url(HostUri, $"api/v1/screenshots/{Uri.EscapeDataString(screenshotId)}/comments"), accessToken);
        request.Content = JsonContent.Create(new CommentBody(body), options: BackendHttp.Json);
        var result = await Send<LauncherScreenshotCommentInfo>(request);
        if (result.Data is not null)
            result.Data.CreatedAt = LocalTime(result.Data.CreatedAt);
        return result;
    }

    public Task<ResponseMessage<LauncherSettingsInfo>> GetLauncherSettings()
        => Send<LauncherSettingsInfo>(BackendHttp.Request(HttpMethod.Get, BackendHttp.Url(HostUri, "api/v1/settings")));

    public async Task<IReadOnlyList<ProfileReadDto>> GetProfiles(string accessToken)
        => await GetList<ProfileReadDto>(BackendHttp.Request(HttpMethod.Get, BackendHttp.Url(HostUri, "api/v1/profiles"), accessToken));

    public async Task<IReadOnlyList<LauncherNewsInfo>> GetNews()
        => await GetList<LauncherNewsInfo>(BackendHttp.Request(HttpMethod.Get, BackendHttp.Url(HostUri, "api/v1/news")));

    public async Task<int> DownloadMissingFiles(string accessToken, ProfileReadDto profile, CancellationToken token = default)
    {
        var root = ProfileDirectory(profile);
        var files = await GetList<GameFileBody>(BackendHttp.Request(HttpMethod.Get,
            BackendHttp.Url(HostUri, $"api/v1/profiles/{Uri.EscapeDataString(profile.Name)}/files"), accessToken), token);

        var fetched = 0;
        foreach (var file in files)
        {
            var target = SafeTarget(root, file.Path);
            if (File.Exists(target) && new FileInfo(target).Length == file.Size &&
                string.Equals(await BackendHttp.Sha256Of(target, token), file.Sha256, StringComparison.OrdinalIgnoreCase))
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var url = Uri.TryCreate(file.Url, UriKind.Absolute, out var absolute) ? absolute : BackendHttp.Url(HostUri, file.Url);
            // The token goes only to the backend itself, never to a mirror named in the list.
            var sameHost = Uri.Compare(url, HostUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
            using var request = BackendHttp.Request(HttpMethod.Get, url, sameHost ? accessToken : null);
            using var response = await BackendHttp.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
                throw BackendHttp.Failure(response, $"Не удалось скачать {file.Path}: {(await BackendHttp.ReadError(response)).Message}");

            // Written beside the target and moved in whole, so an interrupted download never looks complete.
            var part = target + ".part";
            await using (var output = File.Create(part))
                await response.Content.CopyToAsync(output, token);
            var hash = await BackendHttp.Sha256Of(part, token);
            if (new FileInfo(part).Length != file.Size || !string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException($"Файл {file.Path} повреждён при загрузке (размер или SHA-256 не совпали)");
            }
            File.Move(part, target, overwrite: true);
            fetched++;
        }
        return fetched;
    }

    public Task<Process> StartGame(ILauncherUser user, ProfileReadDto profile)
    {
        var profileDir = ProfileDirectory(profile);
        var gameFile = Path.Combine(profileDir, GameProcess.GameFile);
        if (!File.Exists(gameFile))
            throw new FileNotFoundException($"Файлы игры не найдены ({gameFile}). Сначала загрузите сборку.", gameFile);
        var java = GameProcess.FindJava()
                   ?? throw new FileNotFoundException("Java не найдена. Установите Java 17 или новее либо задайте JAVA_HOME.");

        var args = new List<string>
        {
            "--username", user.Name, "--uuid", user.Uuid, "--accessToken", user.AccessToken,
            "--version", profile.GameVersion, "--gameDir", profileDir
        };
        if (GameProcess.SplitAddress(profile.Address) is { } server)
            args.AddRange(["--server", server.Host, "--port", server.Port.ToString(CultureInfo.InvariantCulture)]);
        return Task.FromResult(GameProcess.Start(java, gameFile, profileDir, args));
    }

    // ---------- private ----------

    /// <summary>InstallationDirectory/clients/NAME; a name that would leave that folder is refused.</summary>
    private string ProfileDirectory(ProfileReadDto profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name is "." or ".." ||
            profile.Name.IndexOfAny([.. Path.GetInvalidFileNameChars(), '/', '\\']) >= 0)
            throw new ArgumentException($"Недопустимое имя сборки: \"{profile.Name}\"", nameof(profile));
        return Path.GetFullPath(Path.Combine(InstallationDirectory, "clients", profile.Name));
    }

    /// <summary>The list comes from the network, so a rooted or ".." path must not write outside the profile.</summary>
    private static string SafeTarget(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.StartsWith('/') || relative.StartsWith('\\') ||
            relative.Split('/', '\\').Any(part => part is ".." or ""))
            throw new InvalidDataException($"Недопустимый путь файла в списке сборки: \"{relative}\"");
        var target = Path.GetFullPath(Path.Combine(root, relative));
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException($"Недопустимый путь файла в списке сборки: \"{relative}\"");
        return target;
    }

    private static async Task<ILauncherUser> ReadUser(HttpResponseMessage response)
    {
        var body = await response.Content.ReadFromJsonAsync<UserBody>(BackendHttp.Json)
                   ?? throw new InvalidDataException("Пустой ответ сервера авторизации");
        return new AuthLauncherUser
        {
            Name = body.Name,
            Uuid = body.Uuid,
            AccessToken = body.AccessToken,
            ExpiredDate = body.ExpiresAt.UtcDateTime,
            TextureUrl = body.TextureUrl ?? string.Empty,
            CapeUrl = body.CapeUrl ?? string.Empty,
            Has2Fa = body.Has2Fa,
            TwitchLinked = body.TwitchLinked,
            DiscordLinked = body.DiscordLinked,
            IsAuth = true
        };
    }

    /// <summary>Success gives Data; an error status gives Data null with the server's message.</summary>
    private static async Task<ResponseMessage<T>> Send<T>(HttpRequestMessage request)
    {
        using (request)
        using (var response = await BackendHttp.Client.SendAsync(request))
        {
            if (response.IsSuccessStatusCode)
                return new ResponseMessage<T>
                {
                    Data = await response.Content.ReadFromJsonAsync<T>(BackendHttp.Json),
                    StatusCode = (int)response.StatusCode
                };
            return new ResponseMessage<T>
            {
                Message = (await BackendHttp.ReadError(response)).Message!,
                StatusCode = (int)response.StatusCode
            };
        }
    }

    /// <summary>Lists have no Message to carry a refusal, so an error status throws with the server's message.</summary>
    private static async Task<List<T>> GetList<T>(HttpRequestMessage request, CancellationToken token = default)
    {
        using (request)
        using (var response = await BackendHttp.Client.SendAsync(request, token))
        {
            if (!response.IsSuccessStatusCode)
                throw BackendHttp.Failure(response, (await BackendHttp.ReadError(response)).Message!);
            return await response.Content.ReadFromJsonAsync<List<T>>(BackendHttp.Json, token) ?? [];
        }
    }

    // The backend sends ISO-8601 instants; the gallery shows them as they are, so they become local text here.
    private static void LocalizeDates(LauncherScreenshotInfo shot)
    {
        shot.CreatedAt = LocalTime(shot.CreatedAt);
        foreach (var comment in shot.Comments)
            comment.CreatedAt = LocalTime(comment.CreatedAt);
    }

    private static string LocalTime(string value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            : value;
}
