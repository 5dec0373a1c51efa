/// <summary>
/// Process-wide mutable flag for backend inactivity, false until set.
/// </summary>
public static class GlobalVariables
{
    public static bool BackendInactive { get; set; } = false;
}
