namespace Gml.Launcher.Views.SplashScreen;

/// <summary>
/// Splash screen loading animation; a blank placeholder until the artwork is made.
/// </summary>
public class LoadingCat : Panel;
