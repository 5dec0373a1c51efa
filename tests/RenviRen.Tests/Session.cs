using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace RenviRen.Tests;

/// <summary>
/// Sign-in against the backend stand-in through the client the launcher registered.
/// </summary>
public static class Session
{
    public static readonly HttpClient Http = new();

    public static IGmlClientManager Manager => Locator.Current.GetService<IGmlClientManager>()!;

    /// <summary>Signs in from this machine's device, approving it on the site when asked.</summary>
    public static async Task<ILauncherUser> SignIn(string login, string password)
    {
        DeviceProofTransport.ConfigureDeviceId();
        var (user, _, _) = await Manager.Auth(login, password, DeviceProofTransport.DeviceId);
        if (user is AuthLauncherUser { DeviceApprovalUrl: { Length: > 0 } url })
        {
            (await Http.GetAsync(url)).EnsureSuccessStatusCode();
            (user, _, _) = await Manager.Auth(login, password, DeviceProofTransport.DeviceId);
        }
        Assert.True(user.IsAuth);
        return user;
    }

    /// <summary>Signs in, then opens the main window on the overview as the program does, its lists loaded.</summary>
    public static async Task<(MainWindowViewModel Window, OverviewPageViewModel Overview)> OpenOverview(
        string login = "steve", string password = "steve123")
    {
        var window = new MainWindowViewModel(null, await SignIn(login, password));
        var overview = Assert.IsType<OverviewPageViewModel>(await window.StartPage);
        await overview.Loading;
        return (window, overview);
    }

    public static async Task Execute(ICommand command) => await ((ReactiveCommand<Unit, Unit>)command).Execute();

    /// <summary>RFC 6238 code (SHA-1, 30 s, 6 digits) of a base32 secret, as an authenticator app shows it.</summary>
    public static string TotpCode(string base32Secret)
    {
        var bits = string.Concat(base32Secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        var offset = hash[^1] & 0x0F;
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % 1_000_000).ToString("D6");
    }
}
