using System.Collections.ObjectModel;
using Gml.Dto.Profile;
using Gml.Launcher.ViewModels.Base;

namespace Gml.Launcher.ViewModels.Components;

/// <summary>
/// The servers (game profiles) the player can choose from, and the chosen one.
/// </summary>
public class ListViewModel : ViewModelBase
{
    public ObservableCollection<ProfileReadDto> Profiles { get; } = new();

    [Reactive] public ProfileReadDto? SelectedProfile { get; set; }
}
