namespace Gml.Launcher.Views.SplashScreen;

/// <summary>
/// Splash screen skyline decoration; a blank placeholder until the artwork is made.
/// </summary>
public class SunsetCity : Panel;
