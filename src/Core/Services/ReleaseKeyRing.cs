/*
 * Verifies a detached release-manifest signature against a JSON trust policy. The policy lists 1
 * to 32 keys, each with an id, a status, a validity window and a PEM public key. The envelope
 * names its signing key by id. Verify checks both schemas and picks exactly one matching active
 * key that is valid at the given time. It then recomputes that key's fingerprint from the PEM, and
 * only then hands payload and signature to SignedReleaseManifest.Verify with PSS padding.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

public static class ReleaseKeyRing
{
    /// <summary>
    /// The id is the lowercase hex SHA-256 of the DER SubjectPublicKeyInfo, so it is always 64
    /// characters long, which matches the length check in Verify.
    /// </summary>
    public static string KeyId(RSA key) => Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    public static IReadOnlyDictionary<string, string> Verify(byte[] payload, string envelopeJson, string policyJson, DateTimeOffset? time = null)
    {
        // Both limits count characters and are checked before any parsing: 16384 for the envelope
        // and 1 MiB for the policy.
        if (envelopeJson.Length > 16384 || policyJson.Length > 1024 * 1024)
        {
            throw new CryptographicException("Signing policy exceeds size limit.");
        }

        using var envelope = JsonDocument.Parse(envelopeJson);
        using var policy = JsonDocument.Parse(policyJson);
        var root = envelope.RootElement;
        var trust = policy.RootElement;
        if (root.GetProperty("schema").GetInt32() != 2 || trust.GetProperty("schema").GetInt32() != 1 || root.GetProperty("algorithm").GetString() != "RSA-PSS-SHA256")
        {
            throw new CryptographicException("Unsupported signing algorithm or policy.");
        }

        string? keyId = root.GetProperty("keyId").GetString();
        if (keyId?.Length != 64)
        {
            throw new CryptographicException("Invalid signing key identifier.");
        }

        var keys = trust.GetProperty("keys").EnumerateArray().ToArray();
        // Ids must be unique across the policy, so the lookup below can find at most one
        // candidate; a null id counts as one distinct value.
        if (keys.Length is 0 or > 32 || keys.Select(k => k.GetProperty("id").GetString()).Distinct().Count() != keys.Length)
        {
            throw new CryptographicException("Invalid or duplicated trust keys.");
        }

        var candidates = keys.Where(k => k.GetProperty("id").GetString() == keyId).ToArray();
        if (candidates.Length != 1)
        {
            throw new CryptographicException("Signing key is not trusted.");
        }

        var key = candidates[0];
        if (key.GetProperty("status").GetString() != "active")
        {
            throw new CryptographicException("Signing key has been revoked or retired.");
        }

        var now = time ?? DateTimeOffset.UtcNow;
        // The window is half-open: a key is usable from notBefore inclusive up to notAfter
        // exclusive. Passing time checks against a fixed instant instead of the clock.
        if (now < key.GetProperty("notBefore").GetDateTimeOffset() || now >= key.GetProperty("notAfter").GetDateTimeOffset())
        {
            throw new CryptographicException("Signing key is outside its validity period.");
        }

        string publicKeyPem = key.GetProperty("publicKeyPem").GetString() ?? "";
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        // Ties the policy's id to the actual key material, so an entry cannot pair a trusted id
        // with a different PEM. The ordinal comparison means the envelope id must already be
        // lowercase hex.
        if (!string.Equals(KeyId(rsa), keyId, StringComparison.Ordinal))
        {
            throw new CryptographicException("Trust key fingerprint mismatch.");
        }

        // Returns the map of file names to digests produced by the manifest check.
        return SignedReleaseManifest.Verify(payload, Convert.FromBase64String(root.GetProperty("signature").GetString() ?? ""), publicKeyPem, RSASignaturePadding.Pss);
    }
}
