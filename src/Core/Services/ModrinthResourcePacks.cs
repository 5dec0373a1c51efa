/*
 * Searches the Modrinth v2 API for resource packs or shaders that match one Minecraft version, and
 * installs a chosen project's ZIP file into a folder. Search builds facet filters, turns the hits
 * into ModrinthPack records and returns them with the server's total count, one PageSize page at a
 * time. Install lists the project's versions and picks one ZIP file. It checks the file's name,
 * host, hash and size metadata, then streams it into a temporary .part file while hashing it. The
 * part file is moved to its final name only after the size, SHA-512 and archive layout match, and
 * a finally block tries to delete it. Both methods share one static HttpClient with a 25-second
 * timeout.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services
{
    /// <summary>
    /// Клиент Modrinth: поиск и прямая установка ресурспаков/шейдеров. Файл берётся только из CDN Modrinth, SHA-512 проверяется до переноса.
    /// </summary>
    internal static class ModrinthResourcePacks
    {
        public const int PageSize = 16;
        /// <summary>
        /// This caps the size declared in the metadata at 512 MiB, and a larger file is rejected
        /// before any byte is downloaded.
        /// </summary>
        private const long MaxBytes = 512L * 1024 * 1024;
        private const string Api = "https://api.modrinth.com/v2/";
        private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(25) };

        static ModrinthResourcePacks() => Client.DefaultRequestHeaders.UserAgent.ParseAdd("RenviRen-Launcher/1.1 (https://game-launcher.example)");

        /// <summary>
        /// A missing or non-string property yields "", so callers test Length instead of null.
        /// </summary>
        private static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        private static string Encode(string value) => Uri.EscapeDataString(value);
        /// <summary>
        /// Only absolute https URLs are kept, so http or relative image links become "" and are
        /// treated as absent.
        /// </summary>
        private static string Image(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? value : "";

        public static async Task<(ModrinthPack[] Packs, int Total)> Search(string query, string version, bool shaders, int offset, CancellationToken token)
        {
            // Facets сериализуются вложенным массивом JSON, а не строкой URL.
            var facets = JsonSerializer.Serialize(new[] { new[] { shaders ? "project_type:shader" : "project_type:resourcepack" }, new[] { "versions:" + version } });
            // An empty query sorts by downloads and any other query by relevance. For example,
            // offset 32 with PageSize 16 asks for the third page.
            var response = await Client.GetStringAsync(Api + $"search?query={Encode(query)}&facets={Encode(facets)}&offset={offset}&limit={PageSize}&index={(query.Length == 0 ? "downloads" : "relevance")}", token);
            using var document = JsonDocument.Parse(response);
            var root = document.RootElement;
            var packs = root.GetProperty("hits").EnumerateArray().Select(hit =>
            {
                var icon = Image(Text(hit, "icon_url")); var banner = Image(Text(hit, "featured_gallery"));
                if (banner.Length == 0 && hit.TryGetProperty("gallery", out var gallery) && gallery.ValueKind == JsonValueKind.Array)
                    banner = gallery.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => Image(x.GetString() ?? "")).FirstOrDefault(x => x.Length > 0) ?? "";
                // Hits with no project_id are built and then filtered out after the Select.
                return new ModrinthPack(Text(hit, "project_id"), Text(hit, "title"), Text(hit, "description"), icon, banner.Length > 0 ? banner : icon);
            }).Where(pack => pack.Id.Length > 0).ToArray();
            // total_hits is the server's count across all pages, so it can differ from
            // packs.Length.
            return (packs, root.GetProperty("total_hits").GetInt32());
        }

        public static async Task<string> Install(ModrinthPack pack, string version, bool shaders, string folder, CancellationToken token)
        {
            // Ограничиваем время установки пятью минутами.
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(token);
            timer.CancelAfter(TimeSpan.FromMinutes(5));
            // Replacing token makes every later await honour both the caller's cancellation and
            // the five-minute limit.
            token = timer.Token;
            var releasesJson = await Client.GetStringAsync(Api + $"project/{Encode(pack.Id)}/version?game_versions={Encode(JsonSerializer.Serialize(new[] { version }))}", token);
            using var releases = JsonDocument.Parse(releasesJson);
            // Releases whose game_versions list the exact version are ordered with type "release"
            // first, then by date_published compared as ordinal strings, newest first. Within each
            // release, primary files come first, and the first file whose name ends in .zip wins.
            var file = releases.RootElement.EnumerateArray()
                .Where(release => release.GetProperty("game_versions").EnumerateArray().Any(v => v.GetString() == version))
                .OrderByDescending(release => Text(release, "version_type") == "release")
                .ThenByDescending(release => Text(release, "date_published"), StringComparer.Ordinal)
                .SelectMany(release => release.GetProperty("files").EnumerateArray()
                    .OrderByDescending(file => file.TryGetProperty("primary", out var primary) && primary.ValueKind == JsonValueKind.True))
                .FirstOrDefault(file => Text(file, "filename").EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            // If no file matches, FirstOrDefault returns a default JsonElement, whose ValueKind is
            // Undefined.
            if (file.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException("Для выбранной версии Minecraft нет подходящего ZIP-архива.");
            var name = Text(file, "filename");
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\') || name.Contains(':')) throw new InvalidDataException("Недопустимое имя файла Modrinth.");
            if (!Uri.TryCreate(Text(file, "url"), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "cdn.modrinth.com") throw new InvalidDataException("Недопустимый адрес файла Modrinth.");
            // Non-hex text throws FormatException. A missing hash gives an empty array, which
            // fails the 64-byte length check on the next lines.
            var expected = Convert.FromHexString(Text(file.GetProperty("hashes"), "sha512"));
            var size = file.GetProperty("size").GetInt64();
            if (expected.Length != SHA512.HashSizeInBytes || size <= 0 || size > MaxBytes) throw new InvalidDataException("Размер файла превышает 512 МБ или отсутствует контрольная сумма.");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, name);
            if (File.Exists(target))
            {
                // A reparse point, such as a symlink, is refused rather than read or replaced.
                if (new FileInfo(target).Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Файл назначения перенаправлен.");
                await using (var existing = File.OpenRead(target))
                {
                    // A same-named file with a matching size and hash counts as already installed.
                    // Any other file with that name ends in the exception below.
                    if (existing.Length == size && CryptographicOperations.FixedTimeEquals(await SHA512.HashDataAsync(existing, token), expected))
                        return name;
                }
                throw new IOException("Файл с таким именем уже есть в resourcepacks. Сначала переименуйте его.");
            }
            var part = Path.Combine(folder, ".modrinth-" + Guid.NewGuid().ToString("N") + ".part");
            try
            {
                // ResponseHeadersRead streams the body instead of buffering it all in memory.
                using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
                long total = 0;
                await using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) != 0)
                    {
                        total += read;
                        // Stopping as soon as total passes the declared size caps disk writes at
                        // size bytes.
                        if (total > size) throw new InvalidDataException("Размер файла не совпадает с метаданными Modrinth.");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                    }
                }
                // A short download is caught by total != size, and altered content by the hash
                // comparison.
                if (total != size || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expected)) throw new InvalidDataException("Не совпала контрольная сумма ресурспака.");
                // Минимальная проверка формата: ресурспак должен содержать pack.mcmeta, шейдер - каталог shaders.
                using (var archive = System.IO.Compression.ZipFile.OpenRead(part))
                {
                    // A shader pack needs at least one file, meaning an entry with a non-empty
                    // Name, under shaders/. A resource pack needs pack.mcmeta at the archive root.
                    var valid = shaders ? archive.Entries.Any(entry => entry.FullName.StartsWith("shaders/", StringComparison.Ordinal) && entry.Name.Length > 0) : archive.GetEntry("pack.mcmeta") != null;
                    if (!valid) throw new InvalidDataException(shaders ? "В архиве нет папки shaders с файлами." : "В корне архива нет pack.mcmeta.");
                }
                // This is the last cancellation check, so a cancelled install never produces the
                // target file.
                token.ThrowIfCancellationRequested();
                // File.Move does not overwrite, so it throws if the target appeared during the
                // download.
                File.Move(part, target);
                return name;
            }
            finally { try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
