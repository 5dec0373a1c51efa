using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace Gml.Launcher.Views.Components;

public partial class ServerPickerCard : UserControl
{
    public Action Choose { get; set; }

    public ServerPickerCard()
    {
        InitializeComponent();
    }

    public void SetPositionState(int index, bool active, bool immediateSelection = false)
    {
        CardNumber.Text = (index + 1).ToString("00");
        CardFrame.BorderBrush = new SolidColorBrush(Color.Parse(active ? "#4ADE9C" : "#38FFFFFF"), 1);
        ChooseButton.Content = immediateSelection && active ? Assets.Resources.LauncherUiText.LauncherSelected : Assets.Resources.LauncherUiText.LauncherSelect;
        ChooseButton.IsEnabled = immediateSelection ? !active : active;
        ChooseButton.IsTabStop = ChooseButton.IsEnabled;
    }

    private void ChooseClicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        Choose?.Invoke();
    }

    public void SetLiveStatus(string status, string players, string ping)
    {
        LiveStatus.IsVisible = !string.IsNullOrWhiteSpace(status);
        LiveStatusText.Text = status;
        LiveStatusValues.Text = $"{players} · {ping}";
    }
}
