using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System.CodeDom.Compiler;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Gml.Launcher.Views.Components;

public class ServerPickerCard : UserControl
{
    internal Border CardFrame;
    internal TextBlock CardNumber;
    internal StackPanel LiveStatus;
    internal TextBlock LiveStatusText;
    internal TextBlock LiveStatusValues;
    internal Button ChooseButton;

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

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.3.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2006:RequiresUnreferencedCode", Justification = "Requires redesign")]bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        CardFrame = this.FindNameScope()?.Find<Avalonia.Controls.Border>("CardFrame");
        CardNumber = this.FindNameScope()?.Find<Avalonia.Controls.TextBlock>("CardNumber");
        LiveStatus = this.FindNameScope()?.Find<Avalonia.Controls.StackPanel>("LiveStatus");
        LiveStatusText = this.FindNameScope()?.Find<Avalonia.Controls.TextBlock>("LiveStatusText");
        LiveStatusValues = this.FindNameScope()?.Find<Avalonia.Controls.TextBlock>("LiveStatusValues");
        ChooseButton = this.FindNameScope()?.Find<Avalonia.Controls.Button>("ChooseButton");
    }
}
