/*
 * Checks an RSA signature over a JSON manifest that maps relative file paths to SHA-256 hex
 * digests, then hashes files on disk against that map. Verify rejects small keys, bad signatures,
 * and unsafe or duplicate paths, and returns a case-insensitive map. VerifyFile resolves one entry
 * under a directory and refuses paths that leave it or pass through reparse points. It then
 * compares the file's hash in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

public static class SignedReleaseManifest
{
    public static IReadOnlyDictionary<string, string> Verify(byte[] payload, byte[] signature, string publicKeyPem, RSASignaturePadding? padding = null)
    {
        if (payload.Length > 1024 * 1024)
        {
            throw new CryptographicException("Manifest is too large.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // Keys under 3072 bits fail the same way as a bad signature. Padding defaults to PKCS#1
        // v1.5, while ReleaseKeyRing passes PSS.
        if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, padding ?? RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("Release manifest signature is invalid.");
        }

        // The payload is parsed only after the signature check succeeds, so unsigned JSON is never
        // read.
        using var document = JsonDocument.Parse(payload);
        if (document.RootElement.GetProperty("schema").GetInt32() != 1)
        {
            throw new CryptographicException("Unsupported release manifest.");
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty file in document.RootElement.GetProperty("files").EnumerateObject())
        {
            // Backslashes become slashes, so "a\b.dll" and "a/b.dll" are one key. Keys also ignore
            // case, so "A/B.dll" counts as a duplicate and TryAdd rejects it.
            string name = file.Name.Replace('\\', '/');
            string digest = file.Value.GetString() ?? "";
            // Rejects rooted paths, any colon, empty segments such as those from "a//b" or a
            // trailing slash, and "." or ".." segments; digests must be exactly 64 characters.
            if (Path.IsPathRooted(name) || name.Contains(':') || name.Split('/').Length == 0 || name.Split('/').Any(part => part is "" or "." or "..") || digest.Length != 64 || !result.TryAdd(name, digest))
            {
                throw new CryptographicException("Invalid release manifest entry.");
            }

            try
            {
                // The hex is parsed here only to reject non-hex characters; the digest itself is
                // kept as text.
                Convert.FromHexString(digest);
            }
            catch (FormatException)
            {
                throw new CryptographicException("Invalid SHA-256 digest.");
            }
        }

        // A manifest must list between 1 and 10000 files.
        if (result.Count is 0 or > 10000)
        {
            throw new CryptographicException("Invalid release manifest size.");
        }

        return result;
    }

    public static void VerifyFile(string directory, string relativePath, IReadOnlyDictionary<string, string> files)
    {
        relativePath = relativePath.Replace('\\', '/');
        if (!files.TryGetValue(relativePath, out string? expected))
        {
            throw new CryptographicException("File is missing from signed manifest.");
        }

        // The trailing separator stops a sibling such as "C:\app2" from passing the prefix check
        // for "C:\app".
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(root, relativePath));
        if (!path.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new CryptographicException("Release file escapes installation directory.");
        }
        // Walks upward from the file while the path is at least as long as root. For
        // "C:\app\a\b.dll" it checks b.dll and "C:\app\a"; "C:\app" has no trailing separator, so
        // it is one character too short and the loop stops there.
        for (string current = path; current.Length >= root.Length; current = Path.GetDirectoryName(current) ?? "")
        {
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new CryptographicException("Release file cannot be a symbolic link.");
            }
        }

        using var stream = File.OpenRead(path);
        // A 64-character hex digest decodes to 32 bytes, the SHA-256 length; FixedTimeEquals also
        // returns false when the lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expected)))
        {
            throw new CryptographicException($"Release file integrity check failed: {relativePath}");
        }
    }
}
