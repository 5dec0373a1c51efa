/*
 * Looks up localized strings in the generated resource class using its current culture, and throws
 * when no Avalonia application is running or when the key has no value.
 */
using Avalonia.Data;

namespace Gml.Launcher.Core.Services;

public class ResourceLocalizationService : ILocalizationService
{
    public string GetString(string key)
    {
        if (Avalonia.Application.Current is null)
        {
            throw new ArgumentException($"Key '{key}' not found in resources");
        }

        return TryGetLocalizedString(key)
            ?? throw new Exception($"Resource \"{key}\" not found");
    }

    private static string? TryGetLocalizedString(string key)
    {
        return Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture);
    }
}
