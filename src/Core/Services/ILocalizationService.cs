/*
 * Looks up user-facing text by a string key.
 */
namespace Gml.Launcher.Core.Services;

public interface ILocalizationService
{
    string GetString(string key);
}
