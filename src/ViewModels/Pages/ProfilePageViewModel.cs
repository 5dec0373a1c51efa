/*
 * Shows the signed-in account's profile page: session and two-factor state, skin and cape
 * previews, and whether Twitch and Discord are linked. Construction seeds everything from the
 * cached launcher user, then starts LoadData. LoadData fetches textures by name and asks the
 * host's cape animation endpoint at the same time, with the account-link check running alongside.
 * The endpoint's answer wins over the texture record's cape fields. The IsBusy flag keeps one
 * refresh at a time, and UpdateTextureStatuses turns the final URLs into display text.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;
using System.Windows.Input;
using ReactiveUI.Fody.Helpers;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using Sentry;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Text.Json;

namespace Gml.Launcher.ViewModels.Pages;

public class ProfilePageViewModel : PageViewModelBase
{
    private readonly IGmlClientManager _manager;
    [Reactive] public string TextureUrl { get; set; }
    [Reactive] public string CapeUrl { get; set; }
    [Reactive] public bool HasCape { get; set; }
    [Reactive] public bool HasAnimatedCape { get; set; }
    [Reactive] public bool IsBusy { get; set; }
    [Reactive] public string ProfileLoadStatus { get; set; }
    [Reactive] public string SkinStatusText { get; set; }
    [Reactive] public string CapeStatusText { get; set; }
    [Reactive] public ILauncherUser LauncherUser { get; set; }
    
    internal ProfilePageViewModel(
        IScreen screen,
        ILauncherUser launcherUser,
        IGmlClientManager manager,
        ILocalizationService? localizationService = null)
        : base(screen, localizationService)
    {
        // Placeholder texts are set first, and both link statuses start as "unavailable" until
        // RefreshLinkStatuses gets a valid auth response.
        ProfileLoadStatus = Assets.Resources.LauncherUiText.LauncherProfileReady;
        SkinStatusText = Assets.Resources.LauncherUiText.LauncherCheckingSkin;
        CapeStatusText = Assets.Resources.LauncherUiText.LauncherCheckingCape;
        TwitchLinkStatus = FormatLinkStatus(null);
        DiscordLinkStatus = FormatLinkStatus(null);
        // Only launcherUser is null-checked; manager is stored as given.
        LauncherUser = launcherUser
                       ?? throw new ArgumentNullException(nameof(launcherUser));
        _manager = manager;
        TextureUrl = launcherUser.TextureUrl;
        CapeUrl = launcherUser.CapeUrl;
        // Cape flags come from the cached URL so the page shows something before the network
        // refresh finishes.
        HasCape = !string.IsNullOrWhiteSpace(CapeUrl);
        HasAnimatedCape = IsAnimatedTexture(CapeUrl);

        RefreshProfileCommand = ReactiveCommand.CreateFromTask(LoadData);
        // Status texts are computed from the cached values before LoadData runs, so they are never
        // left at the "checking" placeholders.
        UpdateTextureStatuses();
        // The returned task is not awaited, so the constructor returns at once. A refresh command
        // fired meanwhile returns early because IsBusy is already true.
        LoadData();
    }

    public string Title
        => LocalizationService.GetString("DefaultPageTitle");

    public string ProfileUrl
        => new Uri(_manager.HostUri, "/profile").ToString();

    [Reactive] public string TwitchLinkStatus { get; private set; }
    [Reactive] public string DiscordLinkStatus { get; private set; }

    /// <summary>
    /// A null argument, as in the constructor, gives the "status unavailable" text rather than "not
    /// linked".
    /// </summary>
    private static string FormatLinkStatus(bool? linked)
        => linked switch
        {
            true  => Assets.Resources.LauncherUiText.LauncherLinked,
            false => Assets.Resources.LauncherUiText.LauncherNotLinked,
            _     => Assets.Resources.LauncherUiText.LauncherStatusUnavailable
        };

    /// <summary>
    /// Link statuses change only when auth returns an AuthLauncherUser with IsAuth set. Otherwise
    /// they keep their previous text. Any exception is logged by type name only, so this task never
    /// faults and LoadData can always await it.
    /// </summary>
    private async Task RefreshLinkStatuses()
    {
        try
        {
            var authResult = await _manager.Auth(LauncherUser.AccessToken);
            if (authResult.User is AuthLauncherUser authUser && authUser.IsAuth)
            {
                TwitchLinkStatus = FormatLinkStatus(authUser.TwitchLinked);
                DiscordLinkStatus = FormatLinkStatus(authUser.DiscordLinked);
            }
        }
        catch (Exception e)
        {
            Core.LauncherDiagnostics.Write($"Account link status refresh failed: {e.GetType().Name}");
        }
    }

    public ICommand RefreshProfileCommand { get; }
    
    /// <summary>
    /// Both account getters treat the account as needing sign-in when either IsAuth or IsNotExpired
    /// is false.
    /// </summary>
    public string AccountStatusText 
    {
        get
        {
            if (!LauncherUser.IsAuth || !LauncherUser.IsNotExpired)
            {
                return Assets.Resources.LauncherUiText.LauncherSignInAgain;
            }
            return Assets.Resources.LauncherUiText.LauncherAccountActive;
        }
    }

    public string AccountStatusColor 
    {
        get
        {
            if (!LauncherUser.IsAuth || !LauncherUser.IsNotExpired)
            {
                return "#F1A84B";
            }
            return "#36C98F";
        }
    }

    public string SessionExpiresText
    {
        get
        {
            // DateTime.MinValue stands for "no expiry given". Any other value is shown in local
            // time as day.month.year and a 24-hour clock.
            if (LauncherUser.ExpiredDate == DateTime.MinValue)
            {
                return Assets.Resources.LauncherUiText.LauncherNoExpirationGiven;
            }
            return LauncherUser.ExpiredDate.ToLocalTime().ToString("dd.MM.yyyy, HH:mm");
        }
    }

    public string TwoFactorStatusText 
    {
        get
        {
            if (!LauncherUser.Has2Fa)
            {
                return "Двухфакторная защита не включена";
            }
            return "Двухфакторная защита включена";
        }
    }

    public string TwoFactorShortText 
    {
        get
        {
            if (!LauncherUser.Has2Fa)
            {
                return Assets.Resources.LauncherUiText.LauncherDisabled;
            }
            return Assets.Resources.LauncherUiText.LauncherEnabled;
        }
    }

    public string UuidDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(LauncherUser.Uuid))
            {
                return Assets.Resources.LauncherUiText.LauncherUnavailable;
            }
            return LauncherUser.Uuid;
        }
    }

    private async Task LoadData()
    {
        // The guard drops overlapping calls instead of queuing them, so a second refresh during a
        // slow one does nothing.
        if (IsBusy)
            return;

        IsBusy = true;
        // Started before the texture work so both run together, and awaited in the finally block
        // so IsBusy stays true until it ends.
        var linkTask = RefreshLinkStatuses();
        
        ProfileLoadStatus = Assets.Resources.LauncherUiText.LauncherRefreshingProfile;
        try
        {
            var texturesTask = _manager.GetTexturesByName(LauncherUser.Name);
            // Passing an empty fallback means a failed endpoint call yields an empty URL, which
            // triggers the texture-record fallback below.
            var capeTask = ResolveCapePreview(string.Empty);
            // ResolveCapePreview catches its own errors, so a failure here comes from the texture
            // request and lands in the catch block.
            await Task.WhenAll(texturesTask, capeTask);
            var result = await texturesTask;

            if (result is null)
            {
                ProfileLoadStatus = Assets.Resources.LauncherUiText.LauncherProfileLoadedTexturesUnavailable;
                // The finally block still runs, so statuses update from the unchanged cached URLs.
                return;
            }

            // An empty skin URL keeps the previous TextureUrl instead of clearing it.
            if (!string.IsNullOrWhiteSpace(result.FullSkinUrl))
            {
                TextureUrl = result.FullSkinUrl;
            }

            // Property names are tried in order, so an animated texture URL is preferred over the
            // plain cape fields.
            var textureCapeUrl = ResolveTextureUrl(
                result,
                "TextureCapeAnimatedUrl",
                "FullCapeUrl",
                "TextureCapeUrl",
                "ExternalTextureCapeUrl");

            var resolvedCape = await capeTask;
            if (string.IsNullOrWhiteSpace(resolvedCape.Url))
            {
                // Animation is inferred from the URL here, since only the endpoint reports it
                // explicitly.
                resolvedCape = (textureCapeUrl, IsAnimatedTexture(textureCapeUrl));
            }

            CapeUrl = resolvedCape.Url;
            HasCape = !string.IsNullOrWhiteSpace(CapeUrl);
            HasAnimatedCape = resolvedCape.Animated;
            
            ProfileLoadStatus = Assets.Resources.LauncherUiText.LauncherProfileUpdated;
        }
        catch (Exception e)
        {
            ProfileLoadStatus = Assets.Resources.LauncherUiText.LauncherCouldNotRefreshTextures;
            SentrySdk.CaptureException(e);
        }
        finally
        {
            await linkTask;
            UpdateTextureStatuses();
            IsBusy = false;
        }
    }

    private void UpdateTextureStatuses()
    {
        SkinStatusText = string.IsNullOrWhiteSpace(TextureUrl) 
            ? Assets.Resources.LauncherUiText.LauncherDefaultSkin 
            : Assets.Resources.LauncherUiText.LauncherCustomSkin;

        CapeStatusText = HasCape 
            ? (HasAnimatedCape ? Assets.Resources.LauncherUiText.LauncherAnimatedCape : Assets.Resources.LauncherUiText.LauncherCapeEquipped) 
            : Assets.Resources.LauncherUiText.LauncherNoCapeEquipped;
    }

    /// <summary>
    /// Reads string properties by name through reflection, so the texture model only needs to
    /// expose any of the names. Example: an empty TextureCapeAnimatedUrl and a set FullCapeUrl
    /// returns FullCapeUrl. A missing or non-string property is skipped, and no match returns an
    /// empty string.
    /// </summary>
    private static string ResolveTextureUrl(object? source, params string[] propertyNames)
    {
        if (source is null)
        {
            return string.Empty;
        }

        var sourceType = source.GetType();

        foreach (var propertyName in propertyNames)
        {
            if (sourceType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(source) is string value &&
                !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static bool IsAnimatedTexture(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // For absolute URIs only AbsolutePath is tested, so a query such as "?v=.gif" on a ".png"
        // path does not count as animated.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var absolute)
            ? absolute.AbsolutePath
            : url;

        return path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/cape/animated", StringComparison.OrdinalIgnoreCase)
            || path.Contains("/cloaks/animated", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared by every instance. A request slower than five seconds throws and falls into
    /// ResolveCapePreview's catch, which returns the fallback.
    /// </summary>
    private static readonly HttpClient CapeClient = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    /// <summary>
    /// A non-success status, an exception, unparsable JSON or a non-object root all end in the
    /// fallback. An animated answer counts only when it also has a URL; otherwise a static URL is
    /// used.
    /// </summary>
    private async Task<(string Url, bool Animated)> ResolveCapePreview(string fallbackUrl)
    {
        try
        {
            var endpoint = new Uri(
                _manager.HostUri,
                "/api/minecraft/cape/animation?cape=" + Uri.EscapeDataString(LauncherUser.Name));
            using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
            request.Headers.UserAgent.ParseAdd("RenviRen-Launcher/1.0");
            using var response = await CapeClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                return (fallbackUrl, IsAnimatedTexture(fallbackUrl));
            }

            await using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            var root = document.RootElement;
            var animated = ReadJsonBoolean(root, "animated", "Animated");
            var animatedUrl = ReadJsonString(root, "animated_url", "AnimatedUrl", "url", "Url");
            var staticUrl = ReadJsonString(root, "static_url", "StaticUrl");

            if (animated && !string.IsNullOrWhiteSpace(animatedUrl))
            {
                return (ToAbsoluteUrl(animatedUrl), true);
            }

            if (!string.IsNullOrWhiteSpace(staticUrl))
            {
                return (ToAbsoluteUrl(staticUrl), false);
            }
        }
        catch
        {
        }

        return (fallbackUrl, IsAnimatedTexture(fallbackUrl));
    }

    /// <summary>
    /// Example: against a host base ending in "/app/", "capes/x.png" resolves under "/app/", while
    /// "/capes/x.png" replaces the base path.
    /// </summary>
    private string ToAbsoluteUrl(string url)
        // On Unix a rooted path such as "/capes/x.png" parses as an absolute file URI; it is still relative to HostUri.
        => Uri.TryCreate(url, UriKind.Absolute, out var absolute) && !absolute.IsFile
            ? absolute.ToString()
            : new Uri(_manager.HostUri, url).ToString();

    /// <summary>
    /// Returns the first matching property in document order, not in the order of names. For
    /// {"url":"a","animated_url":"b"} the result is "a". Matching ignores case, and a non-object
    /// root throws.
    /// </summary>
    private static string ReadJsonString(JsonElement root, params string[] names)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (names.Contains(property.Name, StringComparer.OrdinalIgnoreCase) &&
                property.Value.ValueKind == JsonValueKind.String)
            {
                return property.Value.GetString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A missing key, or one whose value is not a JSON boolean (for example the string "true"),
    /// gives false.
    /// </summary>
    private static bool ReadJsonBoolean(JsonElement root, params string[] names)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (names.Contains(property.Name, StringComparer.OrdinalIgnoreCase) &&
                property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return property.Value.GetBoolean();
            }
        }

        return false;
    }
}
