using System.Collections.Concurrent;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Keeps the newest launcher log lines in memory for the diagnostics page and its support archive.
/// </summary>
public class LogHandler
{
    private const int Capacity = 500;
    private static readonly ConcurrentQueue<string> Lines = new();

    public IReadOnlyCollection<string> RecentLogs => Lines.ToArray();

    internal static void Append(string line)
    {
        Lines.Enqueue(line);
        while (Lines.Count > Capacity && Lines.TryDequeue(out _))
        {
        }
    }
}
