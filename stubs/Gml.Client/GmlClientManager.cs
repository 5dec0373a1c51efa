// Stand-in for Gml.Client's manager: every call goes over HTTP to the backend at HostUri.
using System.Diagnostics;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Dto.Profile;

namespace Gml.Client;

public sealed partial class GmlClientManager : IGmlClientManager
{
    public GmlClientManager(Uri hostUri, string installationDirectory)
    {
        HostUri = hostUri;
        InstallationDirectory = installationDirectory;
    }

    public Uri HostUri { get; }
    public string InstallationDirectory { get; }

    public Task<(ILauncherUser User, string Message, IEnumerable<string> Details)> Auth(string login, string password, string hwid, string? twoFactorCode = null) => throw new NotImplementedException();
    public Task<(ILauncherUser User, string Message, IEnumerable<string> Details)> Auth(string accessToken) => throw new NotImplementedException();
    public Task<PlayerTextures?> GetTexturesByName(string userName) => throw new NotImplementedException();
    public Task<ResponseMessage<LauncherSeasonInfo>> GetLauncherSeason(string accessToken) => throw new NotImplementedException();
    public Task<ResponseMessage<LauncherScreenshotGallery>> GetScreenshotGallery(string accessToken) => throw new NotImplementedException();
    public Task<ResponseMessage<LauncherScreenshotInfo>> UploadScreenshot(string accessToken, string filePath, string title, string? description) => throw new NotImplementedException();
    public Task<ResponseMessage<LauncherScreenshotCommentInfo>> AddScreenshotComment(string accessToken, string screenshotId, string body) => throw new NotImplementedException();
    public Task<ResponseMessage<LauncherSettingsInfo>> GetLauncherSettings() => throw new NotImplementedException();
    public Task<IReadOnlyList<ProfileReadDto>> GetProfiles(string accessToken) => throw new NotImplementedException();
    public Task<IReadOnlyList<LauncherNewsInfo>> GetNews() => throw new NotImplementedException();
    public Task<int> DownloadMissingFiles(string accessToken, ProfileReadDto profile, CancellationToken token = default) => throw new NotImplementedException();
    public Task<Process> StartGame(ILauncherUser user, ProfileReadDto profile) => throw new NotImplementedException();
}
