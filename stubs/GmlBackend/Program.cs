// A stand-in for the RenviRen launcher's backend (the real one cannot be had). It serves what the
// Gml.Client stand-in calls: sign-in with two-factor codes and device approval, textures, profiles
// and their game files, news, the season wallet, the screenshot gallery and launcher settings.
// State lives in memory, loaded at start from the data folder beside this file; uploads go to a
// runtime folder. Every answer is computed from that state.
//
// Options (any order): --port 5055 (binds http://127.0.0.1:PORT, the default) or --urls URL,
// --data DIR (the shipped data folder), --game-file PATH (the game stand-in, default ../Game/RenviRenGame.java),
// --runtime-dir DIR (uploads; default a temp folder removed at exit),
// --state-dir DIR (sessions and approved devices kept in DIR/state.json across restarts; default memory only).
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using GmlBackend;

var builder = WebApplication.CreateBuilder(args);
// Own options come from the command line only, so a stray PORT or DATA environment variable cannot redirect them.
var config = new ConfigurationBuilder().AddCommandLine(args).Build();
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
    builder.WebHost.UseUrls($"http://127.0.0.1:{config["port"] ?? "5055"}");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var dataDir = Path.GetFullPath(config["data"] ?? FindDataFolder());
var gameFile = Path.GetFullPath(config["game-file"] ?? Path.Combine(dataDir, "..", "..", "Game", "RenviRenGame.java"));
if (!File.Exists(gameFile))
    throw new FileNotFoundException($"Game stand-in not found at {gameFile}; pass --game-file PATH.");
var ownRuntimeDir = string.IsNullOrWhiteSpace(config["runtime-dir"]);
var runtimeDir = Path.GetFullPath(config["runtime-dir"]
    ?? Path.Combine(Path.GetTempPath(), "renviren-backend", Environment.ProcessId.ToString()));
Directory.CreateDirectory(Path.Combine(runtimeDir, "screenshots"));

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
T Load<T>(string file) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dataDir, file)), json)
                          ?? throw new InvalidDataException($"{file} is empty");

var users = Load<List<UserRecord>>("users.json");
var profiles = Load<List<ProfileRecord>>("profiles.json");
var news = Load<List<NewsRecord>>("news.json");
var season = Load<SeasonData>("seasons.json");
var shots = Load<List<ShotRecord>>("screenshots.json");
foreach (var profile in profiles)
{
    // The file list is fixed at start: whatever lies in data/profiles/<name>/ plus the game stand-in.
    var folder = Path.Combine(dataDir, "profiles", profile.Name);
    if (Directory.Exists(folder))
        profile.Files.AddRange(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order()
            .Select(f => GameFile.Of(Path.GetRelativePath(folder, f).Replace('\\', '/'), f)));
    profile.Files.Add(GameFile.Of("client/RenviRenGame.java", gameFile));
}

var sessions = new Dictionary<string, Session>();
var pendingDevices = new Dictionary<string, PendingDevice>();
var gate = new object(); // one lock for every mutable collection; traffic here is tiny
var sessionLifetime = TimeSpan.FromDays(30);
const long maxUpload = 8 * 1024 * 1024;

// A real backend keeps sign-ins and approved devices across its restarts; with --state-dir so does this one.
var stateFile = string.IsNullOrWhiteSpace(config["state-dir"]) ? null : Path.GetFullPath(Path.Combine(config["state-dir"]!, "state.json"));
if (stateFile is not null && File.Exists(stateFile))
{
    var state = JsonSerializer.Deserialize<BackendState>(File.ReadAllText(stateFile), json)!;
    foreach (var (token, session) in state.Sessions) sessions[token] = session;
    foreach (var (name, devices) in state.Devices)
        if (FindUser(name) is { } user) user.Devices = user.Devices.Union(devices).ToList();
}
// Called under the gate after a change to sessions or devices.
void SaveState()
{
    if (stateFile is null) return;
    Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
    File.WriteAllText(stateFile, JsonSerializer.Serialize(new BackendState(sessions, users.ToDictionary(u => u.Name, u => u.Devices)), json));
}

var app = builder.Build();
if (ownRuntimeDir)
    app.Lifetime.ApplicationStopping.Register(() => { try { Directory.Delete(runtimeDir, true); } catch (IOException) { } });
app.Logger.LogInformation("Data {Data}, game file {Game}, uploads {Runtime}", dataDir, gameFile, runtimeDir);

// ---------- helpers ----------
string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
string Abs(HttpRequest r, string? pathOrUrl) => string.IsNullOrWhiteSpace(pathOrUrl) ? ""
    : Uri.IsWellFormedUriString(pathOrUrl, UriKind.Absolute) ? pathOrUrl : Base(r) + "/" + pathOrUrl.TrimStart('/');
UserRecord? FindUser(string? name) => users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

// The signed-in user behind "Authorization: Bearer TOKEN", or null when the token is unknown or expired.
UserRecord? Caller(HttpRequest r)
{
    var header = r.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
    lock (gate)
    {
        if (!sessions.TryGetValue(token, out var s)) return null;
        if (s.ExpiresAt > DateTimeOffset.UtcNow) return FindUser(s.User);
        sessions.Remove(token);
        return null;
    }
}

object UserJson(HttpRequest r, UserRecord u, string token, DateTimeOffset expiresAt) => new
{
    name = u.Name, uuid = u.Uuid, accessToken = token, expiresAt,
    textureUrl = u.Skin is null ? "" : $"{Base(r)}/skins/{u.Name}.png",
    capeUrl = u.Cape is null ? "" : $"{Base(r)}/capes/{u.Name}.png",
    has2Fa = u.TotpSecret is not null, twitchLinked = u.TwitchLinked, discordLinked = u.DiscordLinked
};

object ShotJson(HttpRequest r, ShotRecord s) => new
{
    id = s.Id, title = s.Title, description = s.Description, authorName = s.Author,
    imageUrl = $"{Base(r)}/screenshots/{s.Id}/image", createdAt = s.CreatedAt, status = s.Status,
    statusText = s.Status switch { "approved" => "Опубликован", "rejected" => "Отклонён", _ => "На модерации" },
    statusBrush = s.Status switch { "approved" => "#36C98F", "rejected" => "#E5534B", _ => "#F1A84B" },
    comments = s.Comments.Select(CommentJson).ToList()
};

object CommentJson(CommentRecord c) => new { id = c.Id, authorName = c.Author, body = c.Body, createdAt = c.CreatedAt };

IResult Html(string title, string body, int status = 200) => Results.Content(
    $"<!doctype html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>" +
    $"<body style=\"font-family:sans-serif;max-width:40em;margin:3em auto\"><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>",
    "text/html; charset=utf-8", statusCode: status);

// ---------- sign-in ----------
// Order of checks: password, then the two-factor code, then the device; only then a session is issued.
app.MapPost("/api/v1/auth/signin", (HttpRequest r, SignInRequest body) =>
{
    var user = FindUser(body.Login?.Trim());
    if (user is null || user.Password != body.Password)
        return Error(401, "Неверный логин или пароль");
    if (user.TotpSecret is not null)
    {
        if (string.IsNullOrWhiteSpace(body.TwoFactorCode))
            return Results.Json(new { message = "Введите код двухфакторной аутентификации", twoFactorRequired = true }, statusCode: 401);
        if (!Totp.Verify(user.TotpSecret, body.TwoFactorCode, DateTimeOffset.UtcNow))
            return Results.Json(new { message = "Неверный код двухфакторной аутентификации", twoFactorRequired = true }, statusCode: 401);
    }
    if (string.IsNullOrWhiteSpace(body.Hwid))
        return Error(400, "Не передан идентификатор устройства");

    lock (gate)
    {
        if (!user.Devices.Contains(body.Hwid))
        {
            var approval = NewToken();
            pendingDevices[approval] = new PendingDevice(user.Name, body.Hwid, DateTimeOffset.UtcNow.AddMinutes(30));
            return Results.Json(new
            {
                message = "Подтвердите новое устройство на сайте",
                deviceApprovalUrl = $"{Base(r)}/devices/approve?token={approval}"
            }, statusCode: 403);
        }
        var token = NewToken();
        var expiresAt = DateTimeOffset.UtcNow.Add(sessionLifetime);
        sessions[token] = new Session(user.Name, expiresAt);
        SaveState();
        return Results.Ok(UserJson(r, user, token, expiresAt));
    }
});

// Checks a saved token: the same user answer as sign-in, with the session's own expiry.
app.MapGet("/api/v1/auth/session", (HttpRequest r) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Сессия истекла, войдите снова");
    var token = r.Headers.Authorization.ToString()[7..].Trim();
    lock (gate)
        return sessions.TryGetValue(token, out var session)
            ? Results.Ok(UserJson(r, user, token, session.ExpiresAt))
            : Error(401, "Сессия истекла, войдите снова");
});

// The link a new device's sign-in hands out; opening it (as a browser would) approves the device.
app.MapGet("/devices/approve", (string? token) =>
{
    lock (gate)
    {
        if (token is null || !pendingDevices.Remove(token, out var pending) || pending.ExpiresAt < DateTimeOffset.UtcNow)
            return Html("Ссылка недействительна", "<p>Ссылка устарела или уже использована. Войдите в лаунчер ещё раз.</p>", 404);
        var user = FindUser(pending.User)!;
        if (!user.Devices.Contains(pending.Hwid)) user.Devices.Add(pending.Hwid);
        SaveState();
        return Html("Устройство подтверждено",
            $"<p>Новое устройство добавлено в аккаунт <b>{WebUtility.HtmlEncode(user.Name)}</b>. Вернитесь в лаунчер и войдите снова.</p>");
    }
});

// ---------- textures ----------
app.MapGet("/api/v1/textures/{name}", (HttpRequest r, string name) =>
{
    var user = FindUser(name);
    if (user is null) return Error(404, "Игрок не найден");
    return Results.Ok(new
    {
        fullSkinUrl = user.Skin is null ? "" : $"{Base(r)}/skins/{user.Name}.png",
        fullCapeUrl = user.Cape is null ? "" : $"{Base(r)}/capes/{user.Name}.png"
    });
});

IResult DataFile(string? relative, string contentType)
    => relative is null ? Results.NotFound() : Results.File(Path.Combine(dataDir, relative), contentType);

app.MapGet("/skins/{name}.png", (string name) => DataFile(FindUser(name)?.Skin, "image/png"));
app.MapGet("/capes/{name}.png", (string name) => DataFile(FindUser(name)?.Cape, "image/png"));
app.MapGet("/capes/anim/{name}.gif", (string name) => DataFile(FindUser(name)?.AnimatedCape, "image/gif"));
app.MapGet("/backgrounds/{file}", (string file) =>
    profiles.FirstOrDefault(p => Path.GetFileName(p.Background) == file) is { } p ? DataFile(p.Background, "image/png")
    : news.FirstOrDefault(n => Path.GetFileName(n.Image) == file) is { } n ? DataFile(n.Image, "image/png") : Results.NotFound());

// What the profile page asks to decide between an animated and a static cape preview.
app.MapGet("/api/minecraft/cape/animation", (string? cape) =>
{
    var user = FindUser(cape);
    if (user?.Cape is null && user?.AnimatedCape is null) return Error(404, "У игрока нет плаща");
    return user.AnimatedCape is not null
        ? Results.Json(new Dictionary<string, object> { ["animated"] = true, ["animated_url"] = $"/capes/anim/{user.Name}.gif", ["static_url"] = $"/capes/{user.Name}.png" })
        : Results.Json(new Dictionary<string, object> { ["animated"] = false, ["static_url"] = $"/capes/{user.Name}.png" });
});

app.MapGet("/profile", (HttpRequest r) => Html("Профиль RenviRen",
    "<p>Здесь на настоящем сайте игрок меняет скин, плащ и защиту аккаунта.</p><ul>" +
    string.Concat(users.Select(u => $"<li><img src=\"/skins/{u.Name}.png\" width=\"64\" height=\"64\" style=\"image-rendering:pixelated\"> " +
                                    $"{WebUtility.HtmlEncode(u.Name)}{(u.TotpSecret is null ? "" : " · 2FA")}</li>")) + "</ul>"));

// ---------- profiles and their files ----------
app.MapGet("/api/v1/profiles", (HttpRequest r) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    return Results.Ok(profiles.Where(p => p.VisibleTo(user.Name)).Select(p => new
    {
        name = p.Name, displayName = p.DisplayName, description = p.Description, gameVersion = p.GameVersion,
        backgroundUrl = p.Background is null ? "" : $"{Base(r)}/backgrounds/{Path.GetFileName(p.Background)}",
        address = p.Address
    }));
});

app.MapGet("/api/v1/profiles/{name}/files", (HttpRequest r, string name) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    var profile = profiles.FirstOrDefault(p => p.Name == name && p.VisibleTo(user.Name));
    if (profile is null) return Error(404, "Сборка не найдена");
    return Results.Ok(profile.Files.Select(f => new
    {
        path = f.Path, size = f.Size, sha256 = f.Sha256,
        url = $"{Base(r)}/files/{Uri.EscapeDataString(profile.Name)}/{string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString))}"
    }));
});

// Only paths from the profile's list are served, so a crafted path cannot reach other files.
app.MapGet("/files/{profile}/{**path}", (HttpRequest r, string profile, string path) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    var file = profiles.FirstOrDefault(p => p.Name == profile && p.VisibleTo(user.Name))?.Files.FirstOrDefault(f => f.Path == path);
    return file is null ? Results.NotFound() : Results.File(file.Source, "application/octet-stream");
});

// ---------- news ----------
app.MapGet("/api/v1/news", (HttpRequest r) => news.OrderByDescending(n => n.CreatedAt).Select(n => new
{
    title = n.Title, content = n.Content, createdAt = n.CreatedAt,
    imageUrl = n.Image is null ? "" : $"{Base(r)}/backgrounds/{Path.GetFileName(n.Image)}",
    url = Abs(r, n.Url)
}));

app.MapGet("/news/{slug}", (string slug) => news.FirstOrDefault(n => n.Url == "/news/" + slug) is { } n
    ? Html(n.Title, $"<p><i>{n.CreatedAt:dd.MM.yyyy}</i></p><p>{WebUtility.HtmlEncode(n.Content)}</p>")
    : Html("Новость не найдена", "", 404));

// ---------- season ----------
app.MapGet("/api/v1/season", (HttpRequest r) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    var player = season.Players.GetValueOrDefault(user.Name) ?? new PlayerSeason();
    var wallet = player.Wallet;
    return Results.Ok(new
    {
        coinsAvailable = wallet is not null,
        coins = wallet?.Coins ?? 0,
        walletServerName = wallet is null ? null : season.WalletServerName,
        walletUpdatedAt = wallet?.UpdatedAt.ToString("o"),
        pendingRewards = wallet?.PendingRewards ?? 0,
        quests = season.Quests.Select(q =>
        {
            var progress = player.Progress.GetValueOrDefault(q.Id);
            return new { id = q.Id, title = q.Title, description = q.Description, progress, target = q.Target, reward = q.Reward, completed = progress >= q.Target };
        })
    });
});

// ---------- screenshots ----------
app.MapGet("/api/v1/screenshots", (HttpRequest r) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    lock (gate)
    {
        var newestFirst = shots.OrderByDescending(s => s.CreatedAt).ToList();
        return Results.Ok(new
        {
            community = newestFirst.Where(s => s.Status == "approved").Select(s => ShotJson(r, s)).ToList(),
            mine = newestFirst.Where(s => s.Author == user.Name).Select(s => ShotJson(r, s)).ToList()
        });
    }
});

app.MapPost("/api/v1/screenshots", async (HttpRequest r) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    if (!r.HasFormContentType) return Error(400, "Ожидается multipart/form-data");
    var form = await r.ReadFormAsync();
    var file = form.Files.GetFile("file");
    var title = form["title"].ToString().Trim();
    if (file is null || file.Length == 0) return Error(400, "Файл пуст");
    if (file.Length > maxUpload) return Error(400, "Файл больше 8 МБ");
    if (title.Length == 0) return Error(400, "Укажите название скриншота");
    if (title.Length > 100) return Error(400, "Название длиннее 100 символов");

    // The type is taken from the content, not the name, so a renamed file is still refused.
    var head = new byte[12];
    await using (var s = file.OpenReadStream()) await s.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false);
    var ext = head switch
    {
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, ..] => ".png",
        [0xFF, 0xD8, 0xFF, ..] => ".jpg",
        [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P'] => ".webp",
        _ => null
    };
    if (ext is null) return Error(400, "Поддерживаются только PNG, JPEG и WebP");

    var shot = new ShotRecord
    {
        Id = Guid.NewGuid().ToString("N"), Author = user.Name, Title = title,
        Description = form["description"].ToString().Trim(), CreatedAt = DateTimeOffset.UtcNow, Status = "pending"
    };
    shot.File = Path.Combine(runtimeDir, "screenshots", shot.Id + ext);
    await using (var target = File.Create(shot.File)) await file.CopyToAsync(target);
    lock (gate) shots.Add(shot);
    return Results.Json(ShotJson(r, shot), statusCode: 201);
});

app.MapPost("/api/v1/screenshots/{id}/comments", (HttpRequest r, string id, CommentRequest body) =>
{
    var user = Caller(r);
    if (user is null) return Error(401, "Требуется вход");
    var text = body.Body?.Trim() ?? "";
    if (text.Length == 0) return Error(400, "Комментарий пуст");
    if (text.Length > 500) return Error(400, "Комментарий длиннее 500 символов");
    lock (gate)
    {
        var shot = shots.FirstOrDefault(s => s.Id == id);
        if (shot is null) return Error(404, "Скриншот не найден");
        if (shot.Status != "approved") return Error(409, "Комментировать можно только опубликованные скриншоты");
        var comment = new CommentRecord { Id = Guid.NewGuid().ToString("N"), Author = user.Name, Body = text, CreatedAt = DateTimeOffset.UtcNow };
        shot.Comments.Add(comment);
        return Results.Json(CommentJson(comment), statusCode: 201);
    }
});

app.MapGet("/screenshots/{id}/image", (string id) =>
{
    ShotRecord? shot;
    lock (gate) shot = shots.FirstOrDefault(s => s.Id == id);
    if (shot is null) return Results.NotFound();
    var path = Path.IsPathRooted(shot.File) ? shot.File : Path.Combine(dataDir, shot.File);
    var type = Path.GetExtension(path) switch { ".jpg" => "image/jpeg", ".webp" => "image/webp", _ => "image/png" };
    return Results.File(path, type);
});

// Moderation for demos and tests; the real site has an admin panel instead. No auth: loopback only.
app.MapPost("/api/admin/screenshots/{id}/{action:regex(^(approve|reject)$)}", (HttpRequest r, string id, string action) =>
{
    lock (gate)
    {
        var shot = shots.FirstOrDefault(s => s.Id == id);
        if (shot is null) return Error(404, "Скриншот не найден");
        shot.Status = action == "approve" ? "approved" : "rejected";
        return Results.Ok(ShotJson(r, shot));
    }
});

// ---------- launcher settings ----------
app.MapGet("/api/v1/settings", () => new { projectName = "RenviRen", serverTime = DateTimeOffset.UtcNow.ToString("o") });

app.MapGet("/", () => Html("RenviRen backend stand-in", "<p>См. README.md рядом с Program.cs.</p>"));

app.Run();

// From bin/<config>/<tfm>/ the shipped data folder is a few levels up, beside the project file.
static string FindDataFolder()
{
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "data", "users.json")))
            return Path.Combine(dir.FullName, "data");
    throw new DirectoryNotFoundException("No data/users.json above the binary; pass --data DIR.");
}
