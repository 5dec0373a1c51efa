/*
 * Exercises the release-integrity checks through their public entry points:
 * SignedReleaseManifest.Verify over a signed JSON manifest, SignedReleaseManifest.VerifyFile over
 * files written to a per-test temp folder, and ReleaseKeyRing.Verify over a JSON envelope checked
 * against a JSON trust policy. Helpers at the bottom build every input from scratch. Manifest
 * wraps a files object in schema 1, Sign signs it with SHA-256 using shared keys, and Envelope,
 * Entry and Policy serialise anonymous objects into the shapes the key ring reads. Most rejections
 * go through Rejects, which needs a CryptographicException with an exact message, so changing a
 * message in the checked code breaks these tests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Gml.Launcher.Core.Services;
using Xunit;

namespace RenviRen.Tests;

/// <summary>
/// The release-integrity rules: the signed manifest (<see cref="SignedReleaseManifest"/>), the hash
/// check of installed files, and the key-ring envelope (<see cref="ReleaseKeyRing"/>).
/// </summary>
public sealed class ReleaseTrustTests : IDisposable
{
    /// <summary>
    /// Created once and shared by all tests. At 3072 bits it is accepted, while the 3064-bit test
    /// shows one step smaller is refused.
    /// </summary>
    private static readonly RSA Key = RSA.Create(3072);
    /// <summary>
    /// A second valid key, used wherever the signer, the listed key or the PEM must not match Key.
    /// </summary>
    private static readonly RSA OtherKey = RSA.Create(3072);
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest in hex. Its value only needs to be valid
    /// lowercase hex, since a short value such as "0123" is rejected as an entry.
    /// </summary>
    private static readonly string Digest = new('a', 64);
    /// <summary>
    /// Check time used by the key-ring tests; it lies between NotBefore and NotAfter, so keys built
    /// by Entry are inside their window.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 6, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Every policy entry built by Entry gets this window; the window test treats NotBefore as
    /// inclusive and NotAfter as exclusive.
    /// </summary>
    private static readonly DateTimeOffset NotBefore = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset NotAfter = new(2031, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own empty folder; the "N"
    /// format gives 32 hex digits with no dashes.
    /// </summary>
    private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rr-trust-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Recursive delete after each test removes everything the test wrote, links included.
    /// </summary>
    public void Dispose() => Directory.Delete(_temp, true);

    // ---- SignedReleaseManifest.Verify ----

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Verify_accepts_good_signature_and_normalises_names(bool pss)
    {
        // The first name has mixed case and a backslash, the second an uppercase digest. The $$
        // raw string keeps single braces as literal JSON and uses {{ }} for interpolation.
        byte[] payload = Manifest($$"""{"Bin\\App.dll":"{{Digest}}","lib/x.so":"{{Digest.ToUpperInvariant()}}"}""");
        var padding = pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;

        // PSS needs the padding passed explicitly. With null, Verify checks PKCS#1 v1.5, the
        // scheme Sign uses by default in the other tests.
        var files = SignedReleaseManifest.Verify(payload, Sign(payload, Key, padding), Pem(Key), pss ? padding : null);

        Assert.Equal(2, files.Count);
        // Looking up by "bin/app.dll" shows the returned map is keyed by the lowercase,
        // forward-slash form of each name.
        Assert.Equal(Digest, files["bin/app.dll"]);
        Assert.True(files.ContainsKey("lib/x.so"));
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("other-key")]
    [InlineData("pss-as-pkcs1")]
    public void Verify_rejects_bad_signature(string fault)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // Each fault breaks one part of the check: the signing key, the padding (a PSS signature
        // checked as PKCS#1, since no padding reaches Verify), or, below, the payload.
        byte[] signature = Sign(payload, fault == "other-key" ? OtherKey : Key, fault == "pss-as-pkcs1" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
        if (fault == "tampered")
        {
            // The signature still covers the a.dll payload, so the replaced bytes no longer match
            // it.
            payload = Manifest($$"""{"b.dll":"{{Digest}}"}""");
        }

        // All three faults must give the same message, so the result does not say which part
        // failed.
        Rejects("Release manifest signature is invalid.", () => SignedReleaseManifest.Verify(payload, signature, Pem(Key)));
    }

    [Fact]
    public void Verify_rejects_key_under_3072_bits_even_with_valid_signature()
    {
        // 3064 is the largest legal size below the limit (sizes step by 8 bits).
        using var small = RSA.Create(3064);
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");

        // The signature is valid for this key, so the rejection can only come from the key-size
        // rule.
        Rejects("Release manifest signature is invalid.", () => SignedReleaseManifest.Verify(payload, Sign(payload, small), Pem(small)));
    }

    [Theory]
    [InlineData("""{"schema":2,"files":{"a.dll":"DIGEST"}}""", typeof(CryptographicException))]
    [InlineData("""{"files":{"a.dll":"DIGEST"}}""", typeof(KeyNotFoundException))]
    public void Verify_rejects_other_or_missing_schema(string json, Type expected)
    {
        // DIGEST is a token swapped for the real digest. The payload is built here rather than
        // through Manifest so the schema can be changed or left out.
        byte[] payload = Encoding.UTF8.GetBytes(json.Replace("DIGEST", Digest));

        // An unsupported schema value fails as a CryptographicException, while a missing schema
        // property surfaces as KeyNotFoundException, so the two rows are told apart by exception
        // type.
        Assert.Throws(expected, () => SignedReleaseManifest.Verify(payload, Sign(payload, Key), Pem(Key)));
    }

    [Theory]
    // A rooted name also starts with an empty segment, so the empty-segment rule rejects it as well.
    [InlineData("""{"/etc/passwd":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"lib/../../x.dll":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"lib\\..\\..\\x.dll":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"./x.dll":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"lib//x.dll":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"C:x.dll":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"x.dll":"0123"}""", "Invalid release manifest entry.")]
    [InlineData("""{"x.dll":"D","X.DLL":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"lib\\x.dll":"D","lib/x.dll":"D"}""", "Invalid release manifest entry.")]
    [InlineData("""{"x.dll":"zzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzzz"}""", "Invalid SHA-256 digest.")]
    public void Verify_rejects_bad_entry(string files, string message)
    {
        // Only the quoted token "D" is swapped for the digest, so "0123" and the run of z's reach
        // Verify unchanged. The z run has the right length but is not hex, which gives the
        // separate digest message.
        byte[] payload = Manifest(files.Replace("\"D\"", $"\"{Digest}\""));

        // The duplicate rows show that names are compared after folding: X.DLL collides with x.dll
        // and lib\x.dll with lib/x.dll, and either collision rejects the whole manifest.
        Rejects(message, () => SignedReleaseManifest.Verify(payload, Sign(payload, Key), Pem(Key)));
    }

    [Theory]
    [InlineData(0, 0, "Invalid release manifest size.")]
    [InlineData(10001, 0, "Invalid release manifest size.")]
    [InlineData(1, 1024 * 1024, "Manifest is too large.")]
    public void Verify_rejects_empty_or_oversized_manifest(int entries, int padding, string message)
    {
        // Builds entries f0, f1 and so on. Zero entries gives {} and 10001 entries must also be
        // refused, both with the size message.
        string files = "{" + string.Join(",", Enumerable.Range(0, entries).Select(i => $"\"f{i}\":\"{Digest}\"")) + "}";
        // Padding is trailing spaces after the JSON and is signed along with it. One entry plus
        // 1024 * 1024 spaces passes 1048576 bytes, which must give the byte-size message rather
        // than the entry-count one.
        byte[] payload = Encoding.UTF8.GetBytes($$"""{"schema":1,"files":{{files}}}""" + new string(' ', padding));

        Rejects(message, () => SignedReleaseManifest.Verify(payload, Sign(payload, Key), Pem(Key)));
    }

    // ---- SignedReleaseManifest.VerifyFile ----

    [Fact]
    public void VerifyFile_accepts_matching_digest_and_rejects_changed_file()
    {
        // Creates app/lib and keeps app as root: Parent of the returned lib directory is the app
        // folder.
        string root = Directory.CreateDirectory(Path.Combine(_temp, "app", "lib")).Parent!.FullName;
        // The expected digest is the hash of the file as written, so the first VerifyFile call
        // must pass.
        var files = Files(("lib/core.dll", Write(Path.Combine(root, "lib", "core.dll"), "original")));

        // A backslash name is checked against a forward-slash key, so VerifyFile has to fold the
        // name before the lookup.
        SignedReleaseManifest.VerifyFile(root, "lib\\core.dll", files);
        // Same length, with only one letter's case changed, so only the hash can reveal the
        // change.
        File.WriteAllText(Path.Combine(root, "lib", "core.dll"), "originaL");

        Rejects("Release file integrity check failed: lib/core.dll", () => SignedReleaseManifest.VerifyFile(root, "lib/core.dll", files));
    }

    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("../app-old/x.dll")]
    public void VerifyFile_rejects_path_escaping_the_directory(string name)
    {
        // app-old starts with the same characters as app. The second row therefore needs a check
        // at directory boundaries, because a plain string-prefix test on full paths would not
        // catch it.
        string root = Directory.CreateDirectory(Path.Combine(_temp, "app")).FullName;
        Directory.CreateDirectory(Path.Combine(_temp, "app-old"));
        // GetFullPath resolves the "..", so the file really exists outside root and its true
        // digest is listed. That leaves the escape as the only fault.
        var files = Files((name, Write(Path.GetFullPath(Path.Combine(root, name)), "payload")));

        Rejects("Release file escapes installation directory.", () => SignedReleaseManifest.VerifyFile(root, name, files));
    }

    [Fact]
    public void VerifyFile_rejects_file_not_in_manifest()
    {
        string root = Directory.CreateDirectory(Path.Combine(_temp, "app")).FullName;
        var files = Files(("a.dll", Write(Path.Combine(root, "a.dll"), "a")));
        // b.dll exists on disk but only a.dll is listed, so the rejection comes from the lookup,
        // not from a hash.
        Write(Path.Combine(root, "b.dll"), "b");

        Rejects("File is missing from signed manifest.", () => SignedReleaseManifest.VerifyFile(root, "b.dll", files));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void VerifyFile_rejects_symbolic_link_to_file_or_parent_directory(bool linkDirectory)
    {
        string root = Directory.CreateDirectory(Path.Combine(_temp, "app")).FullName;
        string real = Directory.CreateDirectory(Path.Combine(_temp, "real")).FullName;
        // The listed digest is the real file's, so following the link would pass the hash; only
        // the link check can refuse it.
        string digest = Write(Path.Combine(real, "x.dll"), "payload");
        if (linkDirectory)
        {
            // Here the link is the parent folder lib, not the file itself, so the check must look
            // at the directories on the path as well as the final file.
            Directory.CreateSymbolicLink(Path.Combine(root, "lib"), real);
        }
        else
        {
            Directory.CreateDirectory(Path.Combine(root, "lib"));
            File.CreateSymbolicLink(Path.Combine(root, "lib", "x.dll"), Path.Combine(real, "x.dll"));
        }

        Rejects("Release file cannot be a symbolic link.", () => SignedReleaseManifest.VerifyFile(root, "lib/x.dll", Files(("lib/x.dll", digest))));
    }

    // ---- ReleaseKeyRing.Verify ----

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeyRing_accepts_only_pss_signed_envelope(bool pss)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // Envelope signs with PSS by default, so the padding is passed in both rows to get a
        // PKCS#1 signature in the second.
        string envelope = Envelope(payload, Key, padding: pss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);

        if (pss)
        {
            // After the envelope and policy checks pass, Verify returns the manifest's file map.
            Assert.Equal(Digest, ReleaseKeyRing.Verify(payload, envelope, Policy(Entry(Key)), Now)["a.dll"]);
        }
        else
        {
            // A PKCS#1 envelope from a trusted key is refused with the same message as a bad
            // signature.
            Rejects("Release manifest signature is invalid.", () => ReleaseKeyRing.Verify(payload, envelope, Policy(Entry(Key)), Now));
        }
    }

    [Theory]
    [InlineData(1, "RSA-PSS-SHA256", 1, 64, "Unsupported signing algorithm or policy.")]
    [InlineData(2, "RSA-PKCS1-SHA256", 1, 64, "Unsupported signing algorithm or policy.")]
    [InlineData(2, "RSA-PSS-SHA256", 2, 64, "Unsupported signing algorithm or policy.")]
    [InlineData(2, "RSA-PSS-SHA256", 1, 63, "Invalid signing key identifier.")]
    public void KeyRing_rejects_unsupported_envelope_or_policy(int schema, string algorithm, int policySchema, int keyIdLength, string message)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // Each row changes one value away from the accepted set: envelope schema 2,
        // RSA-PSS-SHA256, policy schema 1, and a 64-character key id. Cutting the id to 63
        // characters gives the identifier message instead.
        string envelope = Envelope(payload, Key, ReleaseKeyRing.KeyId(Key)[..keyIdLength], schema, algorithm);

        Rejects(message, () => ReleaseKeyRing.Verify(payload, envelope, Policy(policySchema, Entry(Key)), Now));
    }

    [Theory]
    [InlineData("unknown", "Signing key is not trusted.")]
    [InlineData("revoked", "Signing key has been revoked or retired.")]
    [InlineData("fingerprint", "Trust key fingerprint mismatch.")]
    public void KeyRing_rejects_untrusted_key(string fault, string message)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // "unknown" lists only OtherKey; "revoked" lists Key with status "revoked", which gets the
        // revoked-or-retired message.
        var policy = fault switch
        {
            "unknown" => Policy(Entry(OtherKey)),
            "revoked" => Policy(Entry(Key, "revoked")),
            // The listed id is Key's, but the PEM is OtherKey's, which also made the signature.
            _ => Policy(Entry(OtherKey, id: ReleaseKeyRing.KeyId(Key))),
        };
        // In the fingerprint case the envelope claims Key's id but is signed by OtherKey, the same
        // key as the listed PEM. Only comparing the id with the listed key can then fail.
        string envelope = Envelope(payload, fault == "fingerprint" ? OtherKey : Key, ReleaseKeyRing.KeyId(Key));

        Rejects(message, () => ReleaseKeyRing.Verify(payload, envelope, policy, Now));
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    [InlineData(365, false)]
    public void KeyRing_checks_validity_window_from_not_before_inclusive_to_not_after_exclusive(int days, bool valid)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // 2030-01-01 plus 365 days is NotAfter, which is already outside the window.
        var at = NotBefore.AddDays(days);

        // Day 0 is exactly NotBefore and passes, and day -1 is just before it. The at value
        // replaces Now as the check time.
        if (valid)
        {
            Assert.Single(ReleaseKeyRing.Verify(payload, Envelope(payload, Key), Policy(Entry(Key)), at));
        }
        else
        {
            Rejects("Signing key is outside its validity period.", () => ReleaseKeyRing.Verify(payload, Envelope(payload, Key), Policy(Entry(Key)), at));
        }
    }

    [Theory]
    [InlineData("envelope", 16384, true)]
    [InlineData("envelope", 16385, false)]
    [InlineData("policy", 1024 * 1024, true)]
    [InlineData("policy", 1024 * 1024 + 1, false)]
    public void KeyRing_caps_envelope_and_policy_size(string which, int length, bool accepted)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // Both strings start well under their caps and are padded with trailing spaces, which JSON
        // allows. Only the length decides the outcome.
        string envelope = Envelope(payload, Key), policy = Policy(Entry(Key));
        if (which == "envelope")
        {
            // 16384 characters is accepted and 16385 refused. The policy cap works the same way at
            // 1048576, and both report the policy size message.
            envelope = envelope.PadRight(length);
        }
        else
        {
            policy = policy.PadRight(length);
        }

        if (accepted)
        {
            Assert.Single(ReleaseKeyRing.Verify(payload, envelope, policy, Now));
        }
        else
        {
            Rejects("Signing policy exceeds size limit.", () => ReleaseKeyRing.Verify(payload, envelope, policy, Now));
        }
    }

    [Theory]
    [InlineData(0, 0, false)]
    [InlineData(0, 2, false)]
    [InlineData(32, 1, false)]
    [InlineData(31, 1, true)]
    public void KeyRing_requires_one_to_32_unique_trust_keys(int others, int copiesOfKey, bool accepted)
    {
        byte[] payload = Manifest($$"""{"a.dll":"{{Digest}}"}""");
        // Filler entries carry OtherKey's PEM under distinct 64-digit hex ids counted from 0, so
        // they differ from each other and from Key's id. Key is then appended copiesOfKey times.
        var keys = Enumerable.Range(0, others).Select(i => Entry(OtherKey, id: i.ToString("x64")))
            .Concat(Enumerable.Repeat(Entry(Key), copiesOfKey)).ToArray();

        // The rows are no keys, Key listed twice, 33 keys, and 32 keys; only the last passes.
        if (accepted)
        {
            Assert.Single(ReleaseKeyRing.Verify(payload, Envelope(payload, Key), Policy(keys), Now));
        }
        else
        {
            Rejects("Invalid or duplicated trust keys.", () => ReleaseKeyRing.Verify(payload, Envelope(payload, Key), Policy(keys), Now));
        }
    }

    // ---- helpers ----

    private static void Rejects(string message, Action action) =>
        Assert.Equal(message, Assert.Throws<CryptographicException>(action).Message);

    /// <summary>
    /// The files text is inserted as raw JSON without escaping, so callers must pass a valid JSON
    /// object.
    /// </summary>
    private static byte[] Manifest(string files) => Encoding.UTF8.GetBytes($$"""{"schema":1,"files":{{files}}}""");

    /// <summary>
    /// PKCS#1 v1.5 is the default, matching what SignedReleaseManifest.Verify checks when no
    /// padding is passed.
    /// </summary>
    private static byte[] Sign(byte[] payload, RSA key, RSASignaturePadding? padding = null) =>
        key.SignData(payload, HashAlgorithmName.SHA256, padding ?? RSASignaturePadding.Pkcs1);

    /// <summary>
    /// SubjectPublicKeyInfo PEM, the key form both Verify entry points receive here.
    /// </summary>
    private static string Pem(RSA key) => key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// With the defaults this builds an envelope ReleaseKeyRing.Verify accepts; each parameter lets
    /// a test change one field. The JSON property names come from the anonymous members as written.
    /// </summary>
    private static string Envelope(byte[] payload, RSA signer, string? keyId = null, int schema = 2, string algorithm = "RSA-PSS-SHA256", RSASignaturePadding? padding = null) =>
        JsonSerializer.Serialize(new
        {
            schema,
            algorithm,
            keyId = keyId ?? ReleaseKeyRing.KeyId(signer),
            signature = Convert.ToBase64String(Sign(payload, signer, padding ?? RSASignaturePadding.Pss)),
        });

    /// <summary>
    /// The id defaults to KeyId of the same key, so passing an id separates the listed id from the
    /// PEM.
    /// </summary>
    private static object Entry(RSA key, string status = "active", string? id = null) =>
        new { id = id ?? ReleaseKeyRing.KeyId(key), status, notBefore = NotBefore, notAfter = NotAfter, publicKeyPem = Pem(key) };

    /// <summary>
    /// Schema 1 is the policy version every accepted case uses.
    /// </summary>
    private static string Policy(params object[] keys) => Policy(1, keys);

    private static string Policy(int schema, params object[] keys) => JsonSerializer.Serialize(new { schema, keys });

    /// <summary>
    /// Case-insensitive keys, like the folded manifest names; a repeated name would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> Files(params (string Name, string Digest)[] entries) =>
        entries.ToDictionary(e => e.Name, e => e.Digest, StringComparer.OrdinalIgnoreCase);

    /// <summary>Writes the file and returns its lowercase hex SHA-256.</summary>
    private static string Write(string path, string content)
    {
        File.WriteAllText(path, content);
        // The digest is computed from the bytes read back from disk, the same bytes VerifyFile
        // will hash.
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
    }
}
