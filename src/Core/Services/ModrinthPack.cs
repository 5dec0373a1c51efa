/*
 * Immutable pack entry: id, title, description, icon URL and banner URL.
 */
namespace Gml.Launcher.Core.Services;

public record ModrinthPack(string Id, string Title, string Description, string IconUrl, string BannerUrl);
