// Stand-in for the Modrinth API (api.modrinth.com/v2) and CDN (cdn.modrinth.com), which cannot be
// reached here. It serves only what src/Core/Services/ModrinthResourcePacks.cs calls: search,
// project/{id}/version and the CDN files, over HTTPS on 127.0.0.1:443 with the certificate that
// start.sh makes for both host names. The zips are built at start from data/catalogue.json, so
// sizes and hashes are always those of the bytes served (except where a case asks otherwise).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

const string ApiHost = "api.modrinth.com", CdnHost = "cdn.modrinth.com";

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
string Local(string key, string fallback) => Path.GetFullPath(config[key] ?? Path.Combine(builder.Environment.ContentRootPath, fallback));
var certFile = Local("cert", ".certs/server.crt");
var keyFile = Local("key", ".certs/server.key");
var catalogueFile = Local("catalogue", "data/catalogue.json");
var filesRoot = Path.Combine(Local("runtime", ".runtime"), "files");
// The server writes its own pid: launchers such as setsid may fork, so $! in start.sh is not it.
if (config["pidfile"] is { } pidFile) File.WriteAllText(pidFile, Environment.ProcessId + "\n");

var catalogue = JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(catalogueFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var built = Cdn.Build(catalogue, filesRoot);

builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Parse(config["address"] ?? "127.0.0.1"), int.Parse(config["port"] ?? "443"),
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certFile, keyFile))));
var app = builder.Build();

// One line per request, so a launcher session can be followed in .runtime/server.log.
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {context.Request.Host} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

IResult Error(int status, string error, string description) => Results.Json(new { error, description }, statusCode: status);

// The real API answers its root with a short description; start.sh polls it to know we are up.
app.MapGet("/", () => Results.Json(new { about = "Modrinth API stand-in", documentation = "stubs/Modrinth/README.md", projects = catalogue.Projects.Count })).RequireHost(ApiHost);

app.MapGet("/v2/search", (string? query, string? facets, int? offset, int? limit, string? index) =>
{
    string[][] groups;
    try { groups = JsonSerializer.Deserialize<string[][]>(string.IsNullOrEmpty(facets) ? "[]" : facets) ?? []; }
    catch (JsonException e) { return Error(400, "invalid_input", "Error while parsing facets: " + e.Message); }
    // Outer array is AND, each inner array is OR, as Modrinth documents; only the keys the
    // launcher (and a person poking with curl) needs are known, anything else is refused loudly.
    var known = new[] { "project_type", "versions", "project_id" };
    if (groups.SelectMany(g => g).FirstOrDefault(f => !known.Contains(f.Split(':', 2)[0]) || !f.Contains(':')) is { } bad)
        return Error(400, "invalid_input", $"Unsupported facet '{bad}' in this stand-in.");
    var (from, count) = (offset ?? 0, limit ?? 10);
    if (from < 0 || count < 0 || count > 100) return Error(400, "invalid_input", "offset must be >= 0 and limit 0..100.");
    var text = query?.Trim() ?? "";
    var matches = catalogue.Projects.Where(p => groups.All(g => g.Any(f => p.Matches(f)))
        && (text.Length == 0 || p.Title.Contains(text, StringComparison.OrdinalIgnoreCase) || p.Description.Contains(text, StringComparison.OrdinalIgnoreCase)));
    IOrderedEnumerable<Project>? ordered = (index ?? "relevance") switch
    {
        // Relevance: title hits before description-only hits, then popularity.
        "relevance" => matches.OrderByDescending(p => text.Length > 0 && p.Title.Contains(text, StringComparison.OrdinalIgnoreCase)).ThenByDescending(p => p.Downloads),
        "downloads" or "follows" => matches.OrderByDescending(p => p.Downloads),
        "newest" => matches.OrderByDescending(p => p.Created, StringComparer.Ordinal),
        "updated" => matches.OrderByDescending(p => p.Updated, StringComparer.Ordinal),
        _ => null,
    };
    if (ordered is null) return Error(400, "invalid_input", $"Invalid index '{index}'.");
    var all = ordered.ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
    var hits = all.Skip(from).Take(count).Select(p => p.Hit());
    return Results.Json(new { hits, offset = from, limit = count, total_hits = all.Count });
}).RequireHost(ApiHost);

app.MapGet("/v2/project/{id}/version", (string id, string? game_versions, string? loaders) =>
{
    var project = catalogue.Projects.FirstOrDefault(p => p.Id == id || p.Slug == id);
    if (project is null) return Results.NotFound();  // the real API answers an unknown project with a bare 404
    string[]? wanted;
    try { wanted = string.IsNullOrEmpty(game_versions) ? null : JsonSerializer.Deserialize<string[]>(game_versions); }
    catch (JsonException) { return Error(400, "invalid_input", "game_versions must be a JSON array of strings."); }
    var releases = project.Versions.Where(v => wanted is null || v.GameVersions.Intersect(wanted).Any())
        .OrderByDescending(v => v.Published, StringComparer.Ordinal)
        .Select(v => new
        {
            id = v.Id, project_id = project.Id, author_id = "StandIn0", name = $"{project.Title} {v.Number}", version_number = v.Number,
            changelog = "", dependencies = Array.Empty<object>(), game_versions = v.GameVersions, version_type = v.Type,
            loaders = project.Type == "shader" ? new[] { "iris", "optifine" } : ["minecraft"], featured = false, status = "listed",
            date_published = v.Published, downloads = project.Downloads / Math.Max(1, project.Versions.Count),
            files = v.Files.Select((f, i) =>
            {
                var file = built[(project.Id, v.Id, f.Name)];
                // Without an explicit primary the first file is primary, as on Modrinth.
                var primary = v.Files.Any(x => x.Primary) ? f.Primary : i == 0;
                return new { hashes = new { sha512 = file.Sha512, sha1 = file.Sha1 }, url = file.Url, filename = f.Name, primary, size = file.Size, file_type = (string?)null };
            }),
        });
    return Results.Json(releases);
}).RequireHost(ApiHost);

// CDN: everything under data/ was written by Cdn.Build, so the path maps straight onto it.
app.MapGet("/data/{**rest}", (string rest) =>
{
    var path = Path.GetFullPath(Path.Combine(filesRoot, "data", rest));
    if (!path.StartsWith(filesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path)) return Results.NotFound();
    var type = Path.GetExtension(path) switch { ".png" => "image/png", ".jar" => "application/java-archive", _ => "application/zip" };
    return Results.File(path, type);
}).RequireHost(CdnHost);

app.MapFallback(() => Error(404, "not_found", "Not served by the Modrinth stand-in."));
Console.WriteLine($"Modrinth stand-in: {catalogue.Projects.Count} projects, {built.Count} files in {filesRoot}");
app.Run();

record Catalogue(List<Project> Projects);

record FileSpec(string Name, bool Primary = false);

record Release(string Id, string Number, List<string> GameVersions, string Published, List<FileSpec> Files, string Type = "release");

// Banner: "featured" gives featured_gallery, "gallery" only a gallery entry (the launcher's
// fallback path), null neither. The three Omit/Corrupt flags are the launcher's error cases.
record Project(string Id, string Slug, string Title, string Description, string Type, long Downloads, List<Release> Versions,
    bool Icon = true, string? Banner = null, bool CorruptChecksum = false, bool OmitPackMcmeta = false, bool OmitShadersFolder = false)
{
    public string Created => Versions.Min(v => v.Published) ?? "";
    public string Updated => Versions.Max(v => v.Published) ?? "";
    public IEnumerable<string> GameVersions => Versions.SelectMany(v => v.GameVersions).Distinct();
    string Cdn(string file) => $"https://cdn.modrinth.com/data/{Id}/{file}";

    public bool Matches(string facet)
    {
        var (key, value) = (facet.Split(':', 2)[0], facet.Split(':', 2)[1]);
        return key switch { "project_type" => Type == value, "versions" => GameVersions.Contains(value), "project_id" => Id == value, _ => false };
    }

    public object Hit()
    {
        var gallery = Banner is null ? Array.Empty<string>() : [Cdn("images/banner.png")];
        return new
        {
            project_id = Id, project_type = Type, slug = Slug, author = "stand-in", title = Title, description = Description,
            categories = Array.Empty<string>(), display_categories = Array.Empty<string>(), versions = GameVersions, downloads = Downloads,
            follows = Downloads / 10, icon_url = Icon ? Cdn("icon.png") : "", date_created = Created, date_modified = Updated,
            latest_version = Versions.MaxBy(v => v.Published)?.Id, license = "MIT", client_side = "required", server_side = "unsupported",
            gallery, featured_gallery = Banner == "featured" ? gallery[0] : null, color = Colour.Of(Id),
        };
    }
}

record Built(long Size, string Sha512, string Sha1, string Url);

static class Cdn
{
    // Pack formats of the game versions in the catalogue; a version not listed gets the newest.
    static readonly Dictionary<string, int> PackFormats = new() { ["1.20.1"] = 15, ["1.20.4"] = 22, ["1.21.1"] = 34 };
    // Fixed entry time so a restart rebuilds byte-identical zips: an installed pack must still
    // match its SHA-512 after the stand-in is restarted.
    static readonly DateTimeOffset Stamp = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static Dictionary<(string Project, string Version, string File), Built> Build(Catalogue catalogue, string root)
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
        var result = new Dictionary<(string, string, string), Built>();
        foreach (var project in catalogue.Projects)
        {
            var folder = Path.Combine(root, "data", project.Id);
            Directory.CreateDirectory(folder);
            if (project.Icon) File.WriteAllBytes(Path.Combine(folder, "icon.png"), Png.Solid(64, 64, Colour.Of(project.Id)));
            if (project.Banner is not null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "images"));
                File.WriteAllBytes(Path.Combine(folder, "images", "banner.png"), Png.Solid(320, 160, Colour.Of(project.Slug)));
            }
            foreach (var release in project.Versions)
                foreach (var spec in release.Files)
                {
                    var path = Path.Combine(folder, "versions", release.Id, spec.Name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var bytes = Archive(project, release, spec.Name);
                    File.WriteAllBytes(path, bytes);
                    // Declared hashes of other bytes, with the true size, so only the checksum check can catch it.
                    var hashed = project.CorruptChecksum ? [.. bytes, .. "corrupt"u8.ToArray()] : bytes;
                    result[(project.Id, release.Id, spec.Name)] = new(bytes.Length, Convert.ToHexStringLower(SHA512.HashData(hashed)),
                        Convert.ToHexStringLower(SHA1.HashData(hashed)), $"https://cdn.modrinth.com/data/{project.Id}/versions/{release.Id}/{Uri.EscapeDataString(spec.Name)}");
                }
        }
        return result;
    }

    static byte[] Archive(Project project, Release release, string name)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            void Add(string entry, string text) { var e = zip.CreateEntry(entry); e.LastWriteTime = Stamp; using var s = e.Open(); s.Write(Encoding.UTF8.GetBytes(text)); }
            var note = $"{project.Title} {release.Number} ({name}), made by the Modrinth stand-in for {string.Join(", ", release.GameVersions)}";
            if (name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) Add("META-INF/MANIFEST.MF", "Manifest-Version: 1.0\r\n\r\n");
            if (project.Type == "shader")
            {
                // The launcher wants at least one file under shaders/; the broken case puts them at the root instead.
                var prefix = project.OmitShadersFolder ? "" : "shaders/";
                Add(prefix + "shaders.properties", "# " + note + "\n");
                Add(prefix + "composite.fsh", "#version 120\n// " + note + "\nvoid main() { gl_FragColor = vec4(1.0); }\n");
            }
            else
            {
                var formats = release.GameVersions.Select(v => PackFormats.GetValueOrDefault(v, PackFormats.Values.Max())).ToList();
                var range = formats.Min() == formats.Max() ? "" : $",\"supported_formats\":[{formats.Min()},{formats.Max()}]";
                if (!project.OmitPackMcmeta)
                    Add("pack.mcmeta", $"{{\"pack\":{{\"pack_format\":{formats[0]}{range},\"description\":{JsonSerializer.Serialize(project.Title + " " + release.Number)}}}}}\n");
                Add("assets/minecraft/texts/splashes.txt", note + "\n");
            }
        }
        return memory.ToArray();
    }
}

static class Colour
{
    // A stable colour per name, so icons and banners differ between projects without stored images.
    public static int Of(string name) => (int)(BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(name))) & 0xFFFFFF);
}

static class Png
{
    // Smallest useful PNG writer: one IHDR, one zlib IDAT of a solid RGB image, IEND.
    public static byte[] Solid(int width, int height, int rgb)
    {
        var raw = new byte[(width * 3 + 1) * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Slight vertical shade so the picture is visibly an image, not a flat fill.
                var shade = 0.6 + 0.4 * (height - y) / height;
                var at = y * (width * 3 + 1) + 1 + x * 3;
                raw[at] = (byte)(((rgb >> 16) & 255) * shade); raw[at + 1] = (byte)(((rgb >> 8) & 255) * shade); raw[at + 2] = (byte)((rgb & 255) * shade);
            }
        using var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;  // 8-bit truecolour
        Chunk(png, "IHDR", header); Chunk(png, "IDAT", packed.ToArray()); Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream output, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        Span<byte> number = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length); output.Write(number);
        output.Write(body);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc(body)); output.Write(number);
    }

    static uint Crc(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
