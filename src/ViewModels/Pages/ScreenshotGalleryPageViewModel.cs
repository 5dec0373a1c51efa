/*
 * Scans the disk for screenshot images and loads a community gallery from the server through the
 * client manager, so the user can publish a local image or comment on a community one. The
 * constructor wires the commands and two WhenAnyValue subscriptions that recompute CanUpload and
 * CanComment, then starts RefreshAsync. RefreshAsync, UploadAsync and AddCommentAsync share the
 * IsBusy flag: each returns early while it is set, sets it for its own work and clears it in
 * finally. Upload and comment call RefreshAsync only after clearing it. SelectLocal and
 * SelectCommunity keep the Has* flags and the Comments collection in step with the chosen item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// Управляет галереей скриншотов лаунчера, поиском локальных снимков и взаимодействием с сообществом.
/// </summary>
public sealed class ScreenshotGalleryPageViewModel : PageViewModelBase
{
    /// <summary>
    /// Compared case-insensitively, so a file ending in ".PNG" matches ".png"; Path.GetExtension
    /// includes the leading dot, which is why the entries have one.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp"
    };

    /// <summary>
    /// Source of the installation directory used for the disk scan and of every server call on this
    /// page.
    /// </summary>
    private readonly IGmlClientManager _manager;

    private bool _isPublishSection;
    private LocalScreenshotItem? _selectedLocal;
    private LauncherScreenshotInfo? _selectedCommunity;
    private string _uploadTitle;
    private string _uploadDescription;
    private string _commentBody;
    private string _statusMessage;
    private bool _isBusy;
    private bool _hasLocalScreenshots;
    private bool _hasCommunityScreenshots;
    private bool _hasMyScreenshots;
    private bool _hasComments;
    private bool _hasSelectedLocal;
    private bool _hasSelectedCommunity;
    private bool _canUpload;
    private bool _canComment;

    public ScreenshotGalleryPageViewModel(IScreen screen, ILauncherUser user, IGmlClientManager manager) : base(screen)
    {
        User = user;
        _manager = manager;

        LocalScreenshots = new ObservableCollection<LocalScreenshotItem>();
        CommunityScreenshots = new ObservableCollection<LauncherScreenshotInfo>();
        MyScreenshots = new ObservableCollection<LauncherScreenshotInfo>();
        Comments = new ObservableCollection<LauncherScreenshotCommentInfo>();
        _uploadTitle = string.Empty;
        _uploadDescription = string.Empty;
        _commentBody = string.Empty;
        _statusMessage = string.Empty;

        // These two commands only flip IsPublishSection; they load nothing.
        ShowGalleryCommand = ReactiveCommand.Create(() => IsPublishSection = false);
        ShowPublishCommand = ReactiveCommand.Create(() => IsPublishSection = true);
        // The commands get no canExecute observable; the busy and input checks live inside the
        // methods, while CanUpload and CanComment are separate flags for the view.
        RefreshCommand = ReactiveCommand.CreateFromTask(RefreshAsync);
        SelectLocalCommand = ReactiveCommand.Create<LocalScreenshotItem>(SelectLocal);
        SelectCommunityCommand = ReactiveCommand.Create<LauncherScreenshotInfo>(SelectCommunity);
        UploadCommand = ReactiveCommand.CreateFromTask(UploadAsync);
        AddCommentCommand = ReactiveCommand.CreateFromTask(AddCommentAsync);
        OpenScreenshotsFolderCommand = ReactiveCommand.Create(OpenScreenshotsFolder);

        // WhenAnyValue emits once on subscription and again whenever any of the three values
        // changes, so CanUpload is correct from the start.
        this.WhenAnyValue(
                x => x.SelectedLocal,
                x => x.UploadTitle,
                x => x.IsBusy)
            .Subscribe(values =>
            {
                // Example: a selected file with title "   " gives false, because
                // IsNullOrWhiteSpace rejects the title.
                CanUpload = values.Item1 is not null
                    && !string.IsNullOrWhiteSpace(values.Item2)
                    && !values.Item3;
            });

        this.WhenAnyValue(
                x => x.SelectedCommunity,
                x => x.CommentBody,
                x => x.IsBusy)
            .Subscribe(values =>
            {
                // A null selection makes Item1?.Id null, so CanComment is false until a community
                // screenshot with a non-empty Id is chosen.
                CanComment = !string.IsNullOrEmpty(values.Item1?.Id)
                    && !string.IsNullOrWhiteSpace(values.Item2)
                    && !values.Item3;
            });

        // The returned Task is not awaited: the constructor returns while the scan and the server
        // request continue, and RefreshAsync reports its own failures through StatusMessage.
        RefreshAsync();
    }

    /// <summary>
    /// Текущий пользователь лаунчера.
    /// </summary>
    public ILauncherUser User { get; }

    /// <summary>
    /// Показывает галерею сообщества.
    /// </summary>
    public ICommand ShowGalleryCommand { get; }

    /// <summary>
    /// Показывает раздел публикации локального скриншота.
    /// </summary>
    public ICommand ShowPublishCommand { get; }

    /// <summary>
    /// Переключает режим галереи или публикации.
    /// </summary>
    [Reactive]
    public bool IsPublishSection
    {
        get => _isPublishSection;
        set => this.RaiseAndSetIfChanged(ref _isPublishSection, value);
    }

    /// <summary>
    /// Локальные скриншоты, найденные на компьютере пользователя.
    /// </summary>
    public ObservableCollection<LocalScreenshotItem> LocalScreenshots { get; }

    /// <summary>
    /// Скриншоты, опубликованные сообществом.
    /// </summary>
    public ObservableCollection<LauncherScreenshotInfo> CommunityScreenshots { get; }

    /// <summary>
    /// Скриншоты текущего пользователя.
    /// </summary>
    public ObservableCollection<LauncherScreenshotInfo> MyScreenshots { get; }

    /// <summary>
    /// Комментарии выбранного скриншота.
    /// </summary>
    public ObservableCollection<LauncherScreenshotCommentInfo> Comments { get; }

    /// <summary>
    /// Обновляет локальные и серверные данные.
    /// </summary>
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Выбирает локальный файл для публикации.
    /// </summary>
    public ICommand SelectLocalCommand { get; }

    /// <summary>
    /// Выбирает скриншот сообщества.
    /// </summary>
    public ICommand SelectCommunityCommand { get; }

    /// <summary>
    /// Публикует выбранный локальный файл.
    /// </summary>
    public ICommand UploadCommand { get; }

    /// <summary>
    /// Отправляет комментарий к выбранному скриншоту.
    /// </summary>
    public ICommand AddCommentCommand { get; }

    /// <summary>
    /// Открывает папку, где игра сохраняет скриншоты.
    /// </summary>
    public ICommand OpenScreenshotsFolderCommand { get; }

    /// <summary>
    /// Выбранный локально файл.
    /// </summary>
    [Reactive]
    public LocalScreenshotItem? SelectedLocal
    {
        get => _selectedLocal;
        set => this.RaiseAndSetIfChanged(ref _selectedLocal, value);
    }

    /// <summary>
    /// Выбранный общий скриншот.
    /// </summary>
    [Reactive]
    public LauncherScreenshotInfo? SelectedCommunity
    {
        get => _selectedCommunity;
        set => this.RaiseAndSetIfChanged(ref _selectedCommunity, value);
    }

    /// <summary>
    /// Название публикации.
    /// </summary>
    [Reactive]
    public string UploadTitle
    {
        get => _uploadTitle;
        set => this.RaiseAndSetIfChanged(ref _uploadTitle, value);
    }

    /// <summary>
    /// Описание публикации.
    /// </summary>
    [Reactive]
    public string UploadDescription
    {
        get => _uploadDescription;
        set => this.RaiseAndSetIfChanged(ref _uploadDescription, value);
    }

    /// <summary>
    /// Текст нового комментария.
    /// </summary>
    [Reactive]
    public string CommentBody
    {
        get => _commentBody;
        set => this.RaiseAndSetIfChanged(ref _commentBody, value);
    }

    /// <summary>
    /// Сообщение о состоянии экрана.
    /// </summary>
    [Reactive]
    public string StatusMessage
    {
        get => _statusMessage;
        set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    /// <summary>
    /// Есть активная сетевая операция.
    /// </summary>
    [Reactive]
    public bool IsBusy
    {
        get => _isBusy;
        set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    /// <summary>
    /// These flags are not derived automatically; RefreshAsync, SelectLocal and SelectCommunity
    /// assign them each time the matching collection or selection changes.
    /// </summary>
    [Reactive] public bool HasLocalScreenshots { get => _hasLocalScreenshots; set => this.RaiseAndSetIfChanged(ref _hasLocalScreenshots, value); }
    [Reactive] public bool HasCommunityScreenshots { get => _hasCommunityScreenshots; set => this.RaiseAndSetIfChanged(ref _hasCommunityScreenshots, value); }
    [Reactive] public bool HasMyScreenshots { get => _hasMyScreenshots; set => this.RaiseAndSetIfChanged(ref _hasMyScreenshots, value); }
    [Reactive] public bool HasComments { get => _hasComments; set => this.RaiseAndSetIfChanged(ref _hasComments, value); }
    [Reactive] public bool HasSelectedLocal { get => _hasSelectedLocal; set => this.RaiseAndSetIfChanged(ref _hasSelectedLocal, value); }
    [Reactive] public bool HasSelectedCommunity { get => _hasSelectedCommunity; set => this.RaiseAndSetIfChanged(ref _hasSelectedCommunity, value); }
    [Reactive] public bool CanUpload { get => _canUpload; set => this.RaiseAndSetIfChanged(ref _canUpload, value); }
    [Reactive] public bool CanComment { get => _canComment; set => this.RaiseAndSetIfChanged(ref _canComment, value); }

    private async Task RefreshAsync()
    {
        // Re-entrancy guard: a refresh requested while any operation is running is dropped without
        // a message.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Обновляем галерею…";

        try
        {
            // The directory scan runs on the thread pool; the collections are filled only after
            // the await, on the continuation.
            var localItems = await Task.Run(FindLocalScreenshots);
            LocalScreenshots.Clear();
            foreach (var item in localItems)
            {
                LocalScreenshots.Add(item);
            }

            HasLocalScreenshots = LocalScreenshots.Count > 0;

            // The previous local selection is kept only while its file still exists; otherwise the
            // first item is chosen, which is the newest because the scan sorts descending, or null
            // when nothing was found, which clears HasSelectedLocal.
            if (SelectedLocal is null || !File.Exists(SelectedLocal.FilePath))
            {
                SelectLocal(LocalScreenshots.FirstOrDefault());
            }

            // The Id is captured before the lists are cleared so the same screenshot can be
            // selected again among the freshly loaded objects, which are matched by Id.
            var selectedId = SelectedCommunity?.Id;
            // A response with null Data leaves both server lists empty instead of failing.
            var gallery = (await _manager.GetScreenshotGallery(User.AccessToken)).Data;

            CommunityScreenshots.Clear();
            MyScreenshots.Clear();

            if (gallery is not null)
            {
                foreach (var screenshot in gallery.Community)
                {
                    CommunityScreenshots.Add(screenshot);
                }

                foreach (var screenshot in gallery.Mine)
                {
                    MyScreenshots.Add(screenshot);
                }
            }

            HasCommunityScreenshots = CommunityScreenshots.Count > 0;
            HasMyScreenshots = MyScreenshots.Count > 0;

            // Example: if the screenshot with the saved Id is gone, the first community item is
            // selected; with an empty list SelectCommunity receives null and clears Comments.
            var nextSelected = CommunityScreenshots.FirstOrDefault(x => x.Id == selectedId) ?? CommunityScreenshots.FirstOrDefault();
            SelectCommunity(nextSelected);

            // The final message reports only the local count, even when the server lists changed.
            StatusMessage = LocalScreenshots.Count == 0
                ? "Скриншоты не найдены. Сделайте снимок в игре клавишей F2."
                : $"Найдено локальных снимков: {LocalScreenshots.Count}";
        }
        catch (Exception ex)
        {
            // Any failure in the scan or the server call ends here; collections already cleared
            // before the failure stay empty.
            StatusMessage = "Не удалось обновить галерею: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private List<LocalScreenshotItem> FindLocalScreenshots()
    {
        // A blank installation directory falls back to the launcher's own base directory.
        var installationDirectory = string.IsNullOrWhiteSpace(_manager.InstallationDirectory)
            ? AppContext.BaseDirectory
            : _manager.InstallationDirectory;
        if (!Directory.Exists(installationDirectory))
        {
            return [];
        }

        var candidates = new List<string>();
        var currentName = Path.GetFileName(installationDirectory);
        // EnumerateDirectories returns only descendants, so a root that is itself named
        // "screenshots" has to be added by hand.
        if (string.Equals(currentName, "screenshots", StringComparison.OrdinalIgnoreCase))
        {
            candidates.Add(installationDirectory);
        }

        try
        {
            // Recursive search for every folder named "screenshots"; an error such as a denied
            // subfolder stops the whole search, and any folder already in the list is still
            // scanned.
            candidates.AddRange(Directory.EnumerateDirectories(installationDirectory, "screenshots", SearchOption.AllDirectories));
        }
        catch
        {
            // Нет доступа к папке файла, но обычная папка лаунчера всё ещё может дать результат.
        }

        var files = new List<FileInfo>();
        // Paths that differ only in letter case are scanned once.
        foreach (var directory in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Only the top level of each folder is read, filtered by extension; an unreadable
                // folder is skipped without affecting the others.
                files.AddRange(Directory.EnumerateFiles(directory)
                    .Where(path => SupportedExtensions.Contains(Path.GetExtension(path)))
                    .Select(path => new FileInfo(path)));
            }
            catch
            {
                // Пропускаем закрытые пути.
            }
        }

        // Keeps the 80 newest files by UTC write time; the shown date uses local time, for example
        // "05.03.2023 14:07".
        return files
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .Take(80)
            .Select(file => new LocalScreenshotItem
            {
                FilePath = file.FullName,
                FileName = file.Name,
                CreatedAt = file.LastWriteTime,
                CreatedAtDisplay = file.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                SizeDisplay = FormatBytes(file.Length)
            })
            .ToList();
    }

    private void SelectLocal(LocalScreenshotItem? item)
    {
        SelectedLocal = item;
        HasSelectedLocal = item is not null;
        if (item is not null && string.IsNullOrWhiteSpace(UploadTitle))
        {
            // Fills the title only when it is blank, so text the user typed is not overwritten;
            // "my_base_build.png" becomes "my base build".
            UploadTitle = Path.GetFileNameWithoutExtension(item.FileName).Replace('_', ' ');
        }
    }

    private void SelectCommunity(LauncherScreenshotInfo? item)
    {
        SelectedCommunity = item;
        HasSelectedCommunity = item is not null;
        // Comments are copied from the comments carried by the gallery item itself, so new ones
        // appear only after the gallery is reloaded.
        Comments.Clear();
        if (item is null)
        {
            HasComments = false;
            return;
        }

        foreach (var comment in item.Comments)
        {
            Comments.Add(comment);
        }

        HasComments = Comments.Count > 0;
    }

    private void OpenScreenshotsFolder()
    {
        // Folder choice in order: the selected file's directory, then the first listed file's
        // directory, then the installation directory; GetDirectoryName returns null for a null
        // path, which triggers the last fallback.
        var folder = SelectedLocal is not null
            ? Path.GetDirectoryName(SelectedLocal.FilePath)
            : Path.GetDirectoryName(LocalScreenshots.FirstOrDefault()?.FilePath) ?? _manager.InstallationDirectory;

        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            StatusMessage = "Папка со скриншотами пока не найдена.";
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the folder with its default file
            // manager rather than running it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusMessage = "Не удалось открыть папку: " + ex.Message;
        }
    }

    private async Task UploadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Re-checks the file because it may have been deleted since the last scan.
        if (SelectedLocal is null || !File.Exists(SelectedLocal.FilePath))
        {
            StatusMessage = "Сначала выберите локальный скриншот.";
            return;
        }

        if (string.IsNullOrWhiteSpace(UploadTitle))
        {
            StatusMessage = "Укажите название скриншота.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Загружаем скриншот…";

        try
        {
            // The title is trimmed and a blank description is sent as null rather than an empty
            // string.
            var response = await _manager.UploadScreenshot(
                User.AccessToken,
                SelectedLocal.FilePath,
                UploadTitle.Trim(),
                string.IsNullOrWhiteSpace(UploadDescription) ? null : UploadDescription.Trim());

            // Null Data counts as a rejection; the title and description are kept for a retry, and
            // returning inside try skips the refresh below.
            if (response.Data is null)
            {
                StatusMessage = "Сервер отклонил загрузку. Проверьте формат, размер файла и подключение.";
                return;
            }

            UploadTitle = string.Empty;
            UploadDescription = string.Empty;
            StatusMessage = "Скриншот отправлен на модерацию.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка загрузки: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // Placed after finally so IsBusy is already false; otherwise RefreshAsync's guard would
        // drop the call. It runs after success and after an exception, but not after a rejection.
        await RefreshAsync();
    }

    private async Task AddCommentAsync()
    {
        // Returns silently, without a status message, when busy or when no community screenshot
        // with an Id is selected.
        if (IsBusy || string.IsNullOrEmpty(SelectedCommunity?.Id))
        {
            return;
        }

        // Trimming turns whitespace-only input into length 0, which is rejected below.
        var body = CommentBody.Trim();
        if (body.Length == 0)
        {
            StatusMessage = "Введите текст комментария.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Отправляем комментарий…";

        try
        {
            // The Id is read before the await, so the comment goes to the screenshot selected when
            // sending began.
            var response = await _manager.AddScreenshotComment(User.AccessToken, SelectedCommunity.Id, body);
            if (response.Data is null)
            {
                // Rejection keeps the typed text and skips the refresh, as in UploadAsync.
                StatusMessage = "Комментарий не отправлен. Возможно, снимок ещё не опубликован.";
                return;
            }

            CommentBody = string.Empty;
            StatusMessage = "Комментарий опубликован.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Ошибка отправки: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }

        // The refresh reselects the same screenshot by Id, so Comments is rebuilt from the
        // server's updated list.
        await RefreshAsync();
    }

    /// <summary>
    /// Uses 1024-based units and one decimal formatted with the current culture: 1023 gives "1023
    /// Б", 1536 gives "1.5 КБ" (or "1,5" under a comma-decimal culture), 5242880 gives "5.0 МБ".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes + " Б";
        }

        if (bytes < 1024 * 1024)
        {
            return (bytes / 1024d).ToString("F1") + " КБ";
        }

        return (bytes / 1024d / 1024d).ToString("F1") + " МБ";
    }
}
