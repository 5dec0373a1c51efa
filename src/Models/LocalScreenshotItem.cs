using System;

namespace Gml.Launcher.Models;

/// <summary>
/// Скриншот в локальной папке snaps профиля.
/// </summary>
public sealed class LocalScreenshotItem
{
    public required string FilePath { get; init; }

    public required string FileName { get; init; }

    public required string CreatedAtDisplay { get; init; }

    public required string SizeDisplay { get; init; }

    /// <summary>
    /// Gives a sortable value, unlike the formatted CreatedAtDisplay text.
    /// </summary>
    public DateTime CreatedAt { get; init; }
}
