namespace Gml.Launcher.Core.Services;

/// <summary>
/// The device proof that sign-in sends: a random id made once and kept in the launcher's data
/// folder, so the backend can tell a known device from a new one that must be approved on the site.
/// </summary>
public static class DeviceProofTransport
{
    public static string DeviceId { get; private set; } = string.Empty;

    public static void ConfigureDeviceId()
    {
        var path = Path.Combine(LauncherDiagnostics.DataDirectory, "device.id");
        if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: 32 } stored)
        {
            DeviceId = stored;
            return;
        }

        Directory.CreateDirectory(LauncherDiagnostics.DataDirectory);
        DeviceId = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, DeviceId);
    }
}
