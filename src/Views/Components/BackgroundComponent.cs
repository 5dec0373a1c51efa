namespace Gml.Launcher.Views.Components;

/// <summary>
/// Page background decoration; a blank placeholder until the artwork is made.
/// </summary>
public class BackgroundComponent : Panel;
