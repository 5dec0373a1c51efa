using System.Reactive.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Gml.Client;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using static RenviRen.Tests.Session;

namespace RenviRen.Tests;

public class SeasonTests
{
    [AvaloniaFact]
    public async Task Season_page_from_the_overview_shows_wallet_and_quests_refresh_reloads_and_back_returns()
    {
        // Signs in with the default account and waits until the overview has loaded its lists.
        var (window, overview) = await OpenOverview();

        await Execute(overview.OpenSeasonCommand);
        // The command navigates the window's router, so the page is read back from the router
        // rather than from the command.
        var season = Assert.IsType<SeasonPageViewModel>(window.Router.GetCurrentViewModel());
        await Loaded(season);

        // The expected value is formatted with N0 instead of written as a literal, so the check
        // holds for any group separator in the machine's culture.
        Assert.Equal(12450.ToString("N0"), season.BalanceText);
        Assert.Equal("Монеты сервера RenviRen Выживание", season.WalletDescription);
        // The backend sends a time with an offset and the page shows it converted to local time,
        // so the expectation does the same conversion.
        Assert.Equal($"Последняя синхронизация: {DateTimeOffset.Parse("2025-03-05T20:15:00+03:00").ToLocalTime():dd.MM HH:mm}",
            season.UpdatedText);
        Assert.Equal("Наград ожидают места в инвентаре: 2", season.PendingText);
        Assert.Equal(["Алмазная лихорадка", "Свой угол", "Торговец", "Конец начала"], season.Quests.Select(q => q.Title));
        Assert.Equal("7 / 10", season.Quests[0].ProgressText);
        Assert.True(season.Quests[2].Completed);

        // Refresh asks the backend again: what was on screen is replaced by its answer.
        season.BalanceText = "?";
        // Blanking the balance and emptying the quests first proves that the values checked after
        // the refresh come from the new answer.
        season.Quests.Clear();
        await Execute(season.RefreshCommand);
        Assert.Equal(12450.ToString("N0"), season.BalanceText);
        Assert.Equal(4, season.Quests.Count);

        // GoBackCommand returns IRoutableViewModel rather than Unit, so the Execute helper's cast
        // would fail here.
        await ((ReactiveCommand<System.Reactive.Unit, IRoutableViewModel>)season.GoBackCommand).Execute();
        // The same instance comes back, which shows the router popped the stack instead of
        // building a new overview.
        Assert.Same(overview, window.Router.GetCurrentViewModel());
    }

    [AvaloniaFact]
    public async Task Season_answer_without_data_keeps_the_screen_and_an_unparsable_sync_time_clears_its_line()
    {
        // The first answer serves the constructor's load and each refresh takes the next one; the
        // 503 body carries no season data.
        var answers = new Queue<(int Status, string Body)>([
            (200, Season(900, "2025-03-05T20:15:00+03:00", 3)),
            (503, """{"message":"Сервис недоступен"}"""),
            (200, Season(950, "вчера вечером", 0))
        ]);
        // Any other path gets a 404, so a stray request cannot dequeue an answer meant for the
        // season endpoint.
        using var server = new ScriptedBackend(path => path == "/api/v1/season" ? answers.Dequeue() : (404, "{}"));
        var season = new SeasonPageViewModel(new Screen(),
            new AuthLauncherUser { Name = "steve", AccessToken = "t", IsAuth = true }, server.Manager, "survival");
        await Loaded(season);
        Assert.Equal(900.ToString("N0"), season.BalanceText);
        Assert.StartsWith("Последняя синхронизация: ", season.UpdatedText);
        // Snapshot of the texts, compared after the failed refresh.
        var shown = (season.WalletDescription, season.UpdatedText, season.PendingText);

        // No data: the previous balance, texts and quests stay.
        await Execute(season.RefreshCommand);
        Assert.Equal("Не удалось получить данные. Нажми «Обновить».", season.StatusMessage);
        Assert.Equal(900.ToString("N0"), season.BalanceText);
        Assert.Equal(shown, (season.WalletDescription, season.UpdatedText, season.PendingText));
        // The scripted body holds one quest, so exactly one means the earlier list survived.
        Assert.Single(season.Quests);

        // An unparsable sync time clears the line instead of keeping the earlier time.
        await Execute(season.RefreshCommand);
        Assert.Equal(950.ToString("N0"), season.BalanceText);
        Assert.Equal(string.Empty, season.UpdatedText);
        // A pending count of 0 selects the all-delivered text instead of the count line.
        Assert.Equal("Все полученные награды доставлены", season.PendingText);
        // An empty queue shows that exactly three season requests were made.
        Assert.Empty(answers);
    }

    [AvaloniaFact]
    public async Task Player_without_a_wallet_sees_a_dash_and_the_hint_but_still_the_quests()
    {
        var kai = await SignIn("kai", "kai123");
        var season = new SeasonPageViewModel(new Screen(), kai, Manager, "survival");
        await Loaded(season);

        Assert.Equal("—", season.BalanceText);
        Assert.Equal("Зайди на сервер с модом RenviRen Cases. Баланс появится после синхронизации.", season.WalletDescription);
        Assert.Equal(string.Empty, season.UpdatedText);
        Assert.Equal(4, season.Quests.Count);
        Assert.All(season.Quests, quest => Assert.Equal(0, quest.Progress));
    }

    /// <summary>The page starts its first load in the constructor; it is done once IsBusy drops.</summary>
    private static async Task Loaded(SeasonPageViewModel season)
    {
        // Polls 200 times at 50 ms, about ten seconds, before the assertion below reports a load
        // that never finished.
        for (var i = 0; season.IsBusy && i < 200; i++)
            await Task.Delay(50);
        Assert.False(season.IsBusy);
    }

    /// <summary>
    /// Builds a season body from an anonymous object whose camelCase names serialize as written;
    /// only the coins, sync time and pending count vary, and every body has one half-done quest.
    /// </summary>
    private static string Season(long coins, string updatedAt, int pending) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            coinsAvailable = true, coins, walletServerName = "Тест", walletUpdatedAt = updatedAt,
            pendingRewards = pending,
            quests = new[] { new { id = "q", title = "Задание", description = "", progress = 1, target = 2, reward = 5, completed = false } }
        });
}

/// <summary>A bare ReactiveUI host for a page opened on its own.</summary>
public sealed class Screen : IScreen
{
    public RoutingState Router { get; } = new();
}

/// <summary>
/// A loopback HTTP server whose answers the test chooses, with the program's own client pointed at it.
/// </summary>
public sealed class ScriptedBackend : IDisposable
{
    private readonly HttpListener _listener = new();

    public ScriptedBackend(Func<string, (int Status, string Body)> answer)
    {
        // Port 0 makes the OS choose a free loopback port; the probe is stopped so that
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Each server gets its own client manager with a fresh temporary folder, so nothing is
        // shared with the registered client.
        Manager = new GmlClientManager(new Uri(Url), Directory.CreateTempSubdirectory("renviren-scripted-").FullName);
        // Serves one request at a time in the background; the answer function sees only the path,
        // not the method or body.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var (status, body) = answer(context.Request.Url!.AbsolutePath);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and releases the context before the next request
                // is awaited.
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public IGmlClientManager Manager { get; }

    public void Dispose() => _listener.Close();
}
