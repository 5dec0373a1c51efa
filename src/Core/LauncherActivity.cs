namespace Gml.Launcher.Core;

/// <summary>
/// What the player did in the launcher, kept as lines of the launcher log.
/// </summary>
public static class LauncherActivity
{
    public static void Record(string title, string detail) => LauncherDiagnostics.Write($"Activity: {title} — {detail}");
}
