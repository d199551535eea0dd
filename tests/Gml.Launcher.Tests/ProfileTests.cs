/*
 * Covers the profile page reached from the overview. A fresh site profile is formatted and cached
 * under a per-login key. A cached profile survives a failed refresh, while an unauthorized reply
 * signs the user out and clears both stored entries. Skin uploads accept only PNG data. The news
 * list shows one placeholder item when empty or when the backend is marked inactive. OpenAsync
 * navigates to the page and waits for news, so every assertion sees a loaded page.
 */
using System.Net;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Gml.Client;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.Tests;

public class ProfileTests
{
    /// <summary>
    /// Resolved from the service locator on each access rather than kept in a field.
    /// </summary>
    private static IStorageService Storage => Locator.Current.GetService<IStorageService>()!;

    private static async Task<ProfilePageViewModel> OpenAsync(OverviewPageViewModel overview)
    {
        await overview.GoProfileCommand.Execute();
        var page = Assert.IsType<ProfilePageViewModel>(overview.HostScreen.Router.GetCurrentViewModel());
        // Even the empty and offline cases yield one placeholder item, so waiting for a non-empty
        // list works for every test here.
        await Launcher.UntilAsync(() => page.News.Count > 0);
        return page;
    }

    /// <summary>
    /// Builds an intercept reply only for an exact path match and returns null for any other path,
    /// so one helper serves each intercepted endpoint.
    /// </summary>
    private static HttpResponseMessage? Reply(HttpRequestMessage request, string path, HttpStatusCode status,
        string body = "") => request.RequestUri!.AbsolutePath == path
        ? new HttpResponseMessage(status) { Content = new StringContent(body) }
        : null;

    [AvaloniaFact]
    public async Task FreshSiteProfileReachesThePageAndIsCached()
    {
        using var launcher = new Launcher();
        var page = await OpenAsync(await SignInTests.SignInAsync());
        // The balance 1234.5 shows with a no-break space as the thousands separator, a comma
        // before two decimals and the ruble sign.
        Assert.Equal(("1\u00a0234,50 ₽", "2 дн 2 ч", "Странник", "6F1C2F50", "01.03.2024 12:30", "01.12.2026 21:05"),
            (page.BalanceText, page.PlaytimeText, page.StatusText, page.UserIdText, page.RegisteredText, page.LastLoginText));
        Assert.Equal(["Открытие сезона", "Записи Flashback"], page.News.Select(news => news.Title));
        Assert.Equal(1234.5m, (await Storage.GetAsync<SiteProfile>("SiteProfile:player"))!.Balance);
    }

    [AvaloniaFact]
    public async Task CachedProfileStaysOnAFailedRefreshAndExpiryReturnsToLogin()
    {
        using var launcher = new Launcher();
        // The cached entry is keyed by login, so this seed is what the page must fall back to when
        // the refresh fails with 502.
        await Storage.SetAsync("SiteProfile:player", new SiteProfile { Name = "Player", Balance = 7, Rank = "Кэш" });
        launcher.Intercept = request => Reply(request, "/launcher-profile.php", HttpStatusCode.BadGateway);
        var overview = await SignInTests.SignInAsync();
        var page = await OpenAsync(overview);
        Assert.Equal(("7,00 ₽", "Кэш", "Нет связи · показаны сохранённые данные"),
            (page.BalanceText, page.StatusText, page.ProfileStatus));

        launcher.Intercept = request => Reply(request, "/launcher-profile.php", HttpStatusCode.Unauthorized);
        // RefreshCommand is exposed under a broader type, so it is cast in order to run it and
        // await completion.
        await ((ReactiveCommand<Unit, Unit>)page.RefreshCommand).Execute();
        await Launcher.UntilAsync(() => overview.HostScreen.Router.GetCurrentViewModel() is LoginPageViewModel);
        // An unauthorized reply must drop both the stored user and this login's cached profile.
        Assert.Null(await Storage.GetAsync<LauncherUser>("UserInfo"));
        Assert.Null(await Storage.GetAsync<SiteProfile>("SiteProfile:player"));
    }

    [AvaloniaFact]
    public async Task SkinUploadIsTakenOrRefused()
    {
        using var launcher = new Launcher();
        var overview = await SignInTests.SignInAsync("builder", "build123");
        var page = await OpenAsync(overview);
        Assert.False(page.HasSkin);
        var messages = ((MainWindowViewModel)overview.HostScreen).Manager.Messages;

        // A JSON file is not PNG data, so the upload must be refused with a message and leave
        // HasSkin false.
        await page.UploadSkinAsync(Path.Combine(Launcher.RepositoryRoot, "stubs", "Backend", "data", "data.json"));
        // RunJobs drains queued UI-thread work, so the message posted by the upload is in Messages
        // before it is read.
        Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Скин должен быть PNG", messages.Last().Text);
        Assert.False(page.HasSkin);

        await page.UploadSkinAsync(Path.Combine(Launcher.RepositoryRoot, "stubs", "Backend", "data", "skins", "player.png"));
        Dispatcher.UIThread.RunJobs();
        Assert.StartsWith("Скин обновлён", messages.Last().Text);
        Assert.True(page.HasSkin);
        // The texture URL is the login's PNG followed by a v= query parameter.
        Assert.StartsWith("https://site.example/skins/builder.png?v=", page.TextureUrl);
    }

    [AvaloniaFact]
    public async Task NewsPlaceholdersForNoNewsAndNoBackend()
    {
        using var launcher = new Launcher();
        launcher.Intercept = request => Reply(request, "/api/v1/news", HttpStatusCode.OK, """{"data":[]}""");
        var overview = await SignInTests.SignInAsync();
        Assert.Equal("Новостей пока нет", Assert.Single((await OpenAsync(overview)).News).Title);

        // With this global flag set, the next opening of the page must show the offline
        // placeholder instead of the empty-news one. Navigating back first lets GoProfileCommand
        // open the page again.
        GlobalVariables.BackendInactive = true;
        await overview.HostScreen.Router.NavigateBack.Execute();
        Assert.Equal("Нет связи с сервером: новости недоступны", Assert.Single((await OpenAsync(overview)).News).Title);
    }
}
