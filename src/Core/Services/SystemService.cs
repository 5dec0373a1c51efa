namespace Gml.Launcher.Core.Services;

public class SystemService : ISystemService
{
    // The GC reports the machine's physical memory (or the container's limit), which is what the
    // game can be given.
    public ulong GetMaxRam() => (ulong)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024);
}
