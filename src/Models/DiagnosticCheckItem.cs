namespace Gml.Launcher.Models;

/// <summary>
/// Результат локальной диагностики перед запуском Minecraft.
/// </summary>
public sealed class DiagnosticCheckItem
{
    public required string Name { get; init; }

    public required string Status { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// Hex colour used when a check does not set its own.
    /// </summary>
    public string StatusColor { get; init; } = "#10B981";
}
