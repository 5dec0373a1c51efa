/*
 * Checks the launcher's installed files and downloaded update packages against signed manifests,
 * using trust material embedded as assembly resources. If a trust policy resource is present,
 * verification goes through ReleaseKeyRing with PSS. Otherwise a single embedded PEM key is used
 * with SignedReleaseManifest's default padding. If neither resource exists, both checks return
 * without doing anything.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;

namespace Gml.Launcher.Core.Services;

public static class ReleaseTrust
{
    /// <summary>
    /// Re-reads the embedded resource on every access, and is null when the assembly carries no
    /// policy.
    /// </summary>
    private static string? TrustPolicy
    {
        get
        {
            using var stream = typeof(ReleaseTrust).Assembly.GetManifestResourceStream("RenviRen.Security.ReleaseTrust.json");
            return stream is null ? null : new StreamReader(stream).ReadToEnd();
        }
    }

    public static bool IsConfigured => TrustPolicy is not null || PublicKey is not null;

    /// <summary>
    /// The signature argument is the raw .sig text. With a policy it is parsed as envelope JSON;
    /// without one it is read as base64.
    /// </summary>
    private static IReadOnlyDictionary<string, string> VerifyManifest(byte[] payload, string signature) =>
        TrustPolicy is { } policy
            ? ReleaseKeyRing.Verify(payload, signature, policy)
            : SignedReleaseManifest.Verify(payload, Convert.FromBase64String(signature), PublicKey ?? throw new CryptographicException("No trusted key configured."));

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint window, string text, string caption, uint type);

    public static void ShowIntegrityFailure()
    {
        const string message = "Не удалось проверить целостность RenviRen Launcher. Установите официальную версию с сайта launcher-downloads.example.";
        // On Windows a native message box with no owner window is shown, using 0x10, the Win32
        // stop-icon flag; elsewhere the message goes to standard error.
        if (OperatingSystem.IsWindows())
        {
            MessageBox(nint.Zero, message, "RenviRen Launcher", 0x10);
        }
        else
        {
            Console.Error.WriteLine(message);
        }
    }

    public static string? PublicKey
    {
        get
        {
            using var stream = typeof(ReleaseTrust).Assembly.GetManifestResourceStream("RenviRen.Security.ReleasePublicKey.pem");
            return stream is null ? null : new StreamReader(stream).ReadToEnd();
        }
    }

    public static void VerifyInstallation()
    {
        if (!IsConfigured)
        {
            return;
        }
        // The manifest, its signature and every listed file are read relative to the application
        // base directory, so a listed file missing on disk makes the check throw.
        string root = AppContext.BaseDirectory;
        var files = VerifyManifest(
            File.ReadAllBytes(Path.Combine(root, "launcher-integrity.json")),
            File.ReadAllText(Path.Combine(root, "launcher-integrity.sig")));
        foreach (string file in files.Keys)
        {
            SignedReleaseManifest.VerifyFile(root, file, files);
        }
    }

    public static async Task VerifyUpdate(string feedUrl, string packagesDirectory, string packageName)
    {
        if (!IsConfigured)
        {
            return;
        }

        var feed = new Uri(feedUrl);
        // Only HTTPS feeds pass; a relative feed string already throws in the Uri constructor
        // above.
        if (feed.Scheme != Uri.UriSchemeHttps)
        {
            throw new CryptographicException("Updates require HTTPS.");
        }
        // The 15-second timeout and 1 MiB buffer cap bound both downloads, and the cap equals the
        // manifest size limit.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 1024 * 1024 };
        byte[] payload = await client.GetByteArrayAsync(new Uri(feed, "release-security.json"));
        string signature = await client.GetStringAsync(new Uri(feed, "release-security.sig"));
        var files = VerifyManifest(payload, signature);
        // Only the one named package is hashed, not every entry in the update manifest.
        SignedReleaseManifest.VerifyFile(packagesDirectory, packageName, files);
    }
}
