namespace Gml.Launcher.Core.Services;

public interface ISystemService
{
    /// <summary>Total physical memory in MB.</summary>
    ulong GetMaxRam();
}
