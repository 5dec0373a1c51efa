/*
 * Lets the user browse a paged Modrinth catalog of resource packs or shader packs for one
 * profile's Minecraft version, and install a chosen pack into a folder. The host supplies a
 * callback that turns the shader flag into the target folder path. Loads and installs share one
 * busy flag set through SetBusy, so a request made while another is running is dropped, not
 * queued. Closing the window cancels a shared token, and cancellations caused by it are swallowed
 * without touching the status text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Gml.Dto.Profile;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Views;

public partial class ResourcePacksWindow : Window
{
    /// <summary>
    /// Cancelled on Closed. Searches and installs both take this token, so work still running after
    /// the window closes stops quietly.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _version = "";
    private readonly string _target = "";
    /// <summary>
    /// Takes the current shader flag and returns the folder to install into. It stays null with the
    /// parameterless constructor, which disables category switching and installs.
    /// </summary>
    private readonly Func<bool, Task<string>> _resolveFolder;
    private bool _shaders;
    private string _query = "";
    /// <summary>
    /// _offset is the index of the first shown item. _total comes from the last loaded page and
    /// decides whether Next is enabled.
    /// </summary>
    private int _offset, _total;
    private bool _busy;

    public ResourcePacksWindow() { InitializeComponent(); Closed += (_, _) => _lifetime.Cancel(); }

    public ResourcePacksWindow(ProfileReadDto profile, Func<bool, Task<string>> resolveFolder) : this()
    {
        _version = profile.GameVersion ?? "";
        _target = profile.DisplayName + " · Minecraft " + _version;
        _resolveFolder = resolveFolder;
        TargetLabel.Text = _target + " · " + FolderName;
        SetBusy(false);
        Opened += async (_, _) => await Load(0);
    }

    private async Task Load(int offset)
    {
        if (_busy) return;
        // Without a version, no request is made and the result list stays as it is.
        if (string.IsNullOrWhiteSpace(_version)) { Status.Text = "У выбранной сборки не указана версия Minecraft."; return; }
        SetBusy(true); Status.Text = "Загружаем каталог Modrinth…";
        try
        {
            var page = await ModrinthResourcePacks.Search(_query, _version, _shaders, offset, _lifetime.Token);
            // Offset and total are stored only after a page arrives; on failure the catch resets
            // both to zero, which disables paging.
            _offset = offset; _total = page.Total;
            Results.ItemsSource = page.Packs;
            ResultsScroll.Offset = new Avalonia.Vector(0, 0);
            // For example, offset 20 with 20 packs out of 55 shows "Показано 21–40 из 55".
            Status.Text = page.Packs.Length == 0 ? "Для этой версии Minecraft ничего не найдено." : $"Показано {offset + 1}–{offset + page.Packs.Length} из {page.Total}";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception) { Results.ItemsSource = null; _offset = _total = 0; Status.Text = "Не удалось загрузить каталог Modrinth. Попробуйте ещё раз."; }
        finally { SetBusy(false); }
    }

    private Task Search() { if (_busy) return Task.CompletedTask; _query = Query.Text?.Trim() ?? ""; return Load(0); }
    private async void SearchClicked(object? s, RoutedEventArgs e) => await Search();
    /// <summary>
    /// Clamped so the requested offset never goes below zero.
    /// </summary>
    private async void PreviousClicked(object? s, RoutedEventArgs e) => await Load(Math.Max(0, _offset - ModrinthResourcePacks.PageSize));
    private async void NextClicked(object? s, RoutedEventArgs e) => await Load(_offset + ModrinthResourcePacks.PageSize);
    /// <summary>
    /// Index 1 means shaders and any other index means resource packs. A negative index (no
    /// selection) is ignored.
    /// </summary>
    private async void CategoryChanged(object? s, SelectionChangedEventArgs e) { if (_resolveFolder != null && Categories.SelectedIndex >= 0) await SwitchCategory(Categories.SelectedIndex == 1); }

    private async Task SwitchCategory(bool shaders)
    {
        if (_busy || shaders == _shaders) return;
        _shaders = shaders; ShaderHint.IsVisible = shaders;
        TargetLabel.Text = _target + " · " + FolderName;
        // Clears the list and paging first, then calls SetBusy(false) so the buttons match the
        // zeroed offset. Search re-reads the query box.
        Results.ItemsSource = null; _offset = _total = 0; SetBusy(false); await Search();
    }
    private string FolderName => _shaders ? "shaderpacks" : "resourcepacks";
    private async void SearchKeyDown(object? s, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await Search(); } }

    private async void InstallClicked(object? s, RoutedEventArgs e)
    {
        // The pack is taken from the clicked button's DataContext, which is the row the button
        // sits in.
        if (_busy || _resolveFolder == null || (s as Button)?.DataContext is not ModrinthPack pack) return;
        SetBusy(true); Status.Text = "Устанавливаем " + pack.Title + "…";
        try
        {
            var folder = await _resolveFolder(_shaders);
            // The folder callback gets no token, so closing is checked again before the download
            // starts.
            _lifetime.Token.ThrowIfCancellationRequested();
            var file = await ModrinthResourcePacks.Install(pack, _version, _shaders, folder, _lifetime.Token);
            Status.Text = "Установлено в " + FolderName + ": " + file;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { Status.Text = ex is InvalidOperationException or System.IO.IOException or System.IO.InvalidDataException ? ex.Message : "Не удалось скачать файл с Modrinth."; }
        finally { SetBusy(false); }
    }
    private void SetBusy(bool value)
    {
        _busy = value;
        Results.IsEnabled = SearchButton.IsEnabled = !value;
        Categories.IsEnabled = !value;
        Previous.IsEnabled = !value && _offset > 0;
        // PageSize is the step of Previous and Next. Offset 32 with a total of 40 gives 48, so
        // Next is disabled.
        Next.IsEnabled = !value && _offset + ModrinthResourcePacks.PageSize < _total;
    }
}
