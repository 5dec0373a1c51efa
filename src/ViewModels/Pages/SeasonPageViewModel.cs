/*
 * Loads the user's season data through the client manager and turns it into display text for the
 * page: coin balance, wallet note, last sync time, pending reward count and the quest list. The
 * constructor starts one load at once, and the refresh command reruns the same method. LoadAsync
 * uses IsBusy as a guard, so a call made while a load is running returns without doing anything.
 * When the payload is missing or an exception is thrown, only StatusMessage changes and the
 * earlier values stay shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;
using Gml.Client.Interfaces;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// Страница лаунчера: монеты сервера и задания с сезонного пропуска.
/// </summary>
public sealed class SeasonPageViewModel : PageViewModelBase
{
    private readonly IGmlClientManager _manager;

    public SeasonPageViewModel(IScreen screen, ILauncherUser user, IGmlClientManager manager, string profileName)
        : base(screen)
    {
        User = user;
        _manager = manager;
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        // Started without awaiting; LoadAsync catches its own exceptions, so none escape from
        // here.
        _ = LoadAsync();
    }

    public ILauncherUser User { get; }

    [Reactive]
    public string BalanceText { get; set; } = "—";

    [Reactive]
    public string WalletDescription { get; set; } = "Зайди на сервер, чтобы получить данные кошелька.";

    [Reactive]
    public string UpdatedText { get; set; } = string.Empty;

    [Reactive]
    public string PendingText { get; set; } = string.Empty;

    public ObservableCollection<LauncherQuestInfo> Quests { get; } = new();

    public System.Windows.Input.ICommand RefreshCommand { get; }

    [Reactive]
    public string StatusMessage { get; set; } = string.Empty;

    [Reactive]
    public bool IsBusy { get; set; }

    private async Task LoadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Обновляем баланс монет…";

        try
        {
            var response = await _manager.GetLauncherSeason(User.AccessToken);
            if (response.Data == null)
            {
                StatusMessage = "Не удалось получить данные. Нажми «Обновить».";
                // The finally block still clears IsBusy, so a later refresh can run.
                return;
            }

            var details = response.Data;
            // Uses the current culture's grouping, so 12345 coins shows as "12,345" under en-US.
            BalanceText = details.CoinsAvailable ? details.Coins.ToString("N0") : "—";
            WalletDescription = details.CoinsAvailable
                ? "Монеты сервера " + (details.WalletServerName ?? "RenviRen")
                : "Зайди на сервер с модом RenviRen Cases. Баланс появится после синхронизации.";

            // A null or unparseable timestamp clears the text instead of leaving an older sync
            // time.
            if (DateTimeOffset.TryParse(details.WalletUpdatedAt, out var updated))
            {
                UpdatedText = $"Последняя синхронизация: {updated.ToLocalTime():dd.MM HH:mm}";
            }
            else
            {
                UpdatedText = string.Empty;
            }

            PendingText = details.PendingRewards > 0
                ? $"Наград ожидают места в инвентаре: {details.PendingRewards}"
                : "Все полученные награды доставлены";

            // The collection is refilled in place rather than replaced, since Quests has no
            // setter.
            Quests.Clear();
            foreach (var quest in details.Quests)
            {
                Quests.Add(quest);
            }

            StatusMessage = "Открывай кейсы в Minecraft: клавиша K или команда /cases.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Не удалось обновить баланс: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
