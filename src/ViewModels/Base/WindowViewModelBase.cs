namespace Gml.Launcher.ViewModels.Base;

/// <summary>
/// Базовый класс для вьюмоделей окон и модальных окон.
/// </summary>
public class WindowViewModelBase : ViewModelBase
{
}
