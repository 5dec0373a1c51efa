using System.Text.Json;

namespace Gml.Launcher.Core;

/// <summary>
/// The launcher's settings: launcher.settings.json beside the executable, overridden by
/// "--host URL" and "--update-feed URL" on the command line, so no address is written in code.
/// </summary>
public sealed record LauncherOptions(Uri Host, string UpdateFeed)
{
    public static LauncherOptions Load(string[] args)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher.settings.json");
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new Dictionary<string, string>();

        for (var index = 0; index + 1 < args.Length; index++)
        {
            if (args[index] == "--host") settings["Host"] = args[index + 1];
            if (args[index] == "--update-feed") settings["UpdateFeed"] = args[index + 1];
        }

        return new LauncherOptions(
            new Uri(settings.GetValueOrDefault("Host") ?? throw new InvalidOperationException("Launcher setting Host is missing.")),
            settings.GetValueOrDefault("UpdateFeed") ?? string.Empty);
    }
}
