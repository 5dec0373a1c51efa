using System.Reactive.Subjects;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.Base;

/// <summary>
/// Базовый класс для всех View Models.
/// </summary>
public class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// Subscribers receive only the values pushed by callers of OnNext.
    /// </summary>
    protected internal readonly Subject<bool> OnClosed = new();
}
