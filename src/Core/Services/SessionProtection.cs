/*
 * Encrypts session JSON with Windows DPAPI for the current user and tags the result with a prefix;
 * on other systems the text is returned unchanged. Unprotect passes untagged values through as
 * they are. It returns null for a tagged value that is read off Windows, is not valid base64 or
 * fails to decrypt.
 */
using System.Security.Cryptography;
using System.Text;
namespace Gml.Launcher.Core.Services;
public static class SessionProtection
{
    private const string Prefix = "tl-dpapi-v1:";
    /// <summary>
    /// Protect and Unprotect must use the same entropy, or previously stored blobs no longer
    /// decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenviRen/session-storage/v1");
    public static string Protect(string json) => OperatingSystem.IsWindows() ? Prefix + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser)) : json;
    public static string? Unprotect(string value)
    {
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        if (!OperatingSystem.IsWindows()) return null;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value[Prefix.Length..]), Entropy, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }
    public static bool IsProtected(string value) => value.StartsWith(Prefix, StringComparison.Ordinal);
}
