/*
 * Drives the login page of a freshly started main window model. A password-only account signs in,
 * stays signed in across a restart and returns to login after logout. Sign-in errors and the
 * two-factor setup and code paths show their messages. The other test classes reuse StartAsync and
 * SignInAsync to reach the overview.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using Gml.Client;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.Tests;

public class SignInTests
{
    internal static async Task<MainWindowViewModel> StartAsync()
    {
        // All three constructor arguments are null here, and Starting is awaited before the router
        // is read.
        var main = new MainWindowViewModel(null, null, null);
        await main.Starting;
        return main;
    }

    internal static async Task<OverviewPageViewModel> SignInAsync(string login = "player", string password = "player123")
    {
        var page = Assert.IsType<LoginPageViewModel>((await StartAsync()).Router.GetCurrentViewModel());
        page.Login = login;
        page.Password = password;
        // Only a successful sign-in leaves the overview on the router; otherwise the type check
        // fails the caller.
        await page.LoginCommand.Execute();
        return Assert.IsType<OverviewPageViewModel>(page.HostScreen.Router.GetCurrentViewModel());
    }

    [AvaloniaFact]
    public async Task PasswordOnlyUserSignsInAndStaysSignedInUntilLogout()
    {
        using var launcher = new Launcher();
        var overview = await SignInAsync();
        var storage = Locator.Current.GetService<IStorageService>()!;
        Assert.Equal("player", (await storage.GetAsync<LauncherUser>("UserInfo"))!.Name);

        // A second main model started against the same storage opens straight to the overview
        // because the user was kept.
        var restarted = await StartAsync();
        Assert.IsType<OverviewPageViewModel>(restarted.Router.GetCurrentViewModel());

        await overview.LogoutCommand.Execute();
        Assert.IsType<LoginPageViewModel>(overview.HostScreen.Router.GetCurrentViewModel());
        Assert.Null(await storage.GetAsync<LauncherUser>("UserInfo"));
        // After logout, a new start lands on the login page again.
        Assert.IsType<LoginPageViewModel>((await StartAsync()).Router.GetCurrentViewModel());
    }

    [AvaloniaFact]
    public async Task SignInErrorsAndTheSecondFactor()
    {
        using var launcher = new Launcher();
        var page = (LoginPageViewModel)(await StartAsync()).Router.GetCurrentViewModel()!;
        // An empty login and password give exactly one error.
        await page.LoginCommand.Execute();
        Assert.Equal(["Введите логин и пароль"], page.Errors);

        page.Login = "player";
        page.Password = "wrong";
        await page.LoginCommand.Execute();
        Assert.Equal(["Неверный логин или пароль"], page.Errors);

        page.Login = "newcomer";
        page.Password = "new123";
        await page.LoginCommand.Execute();
        // newcomer must set up a second factor, so the setup prompt shows without a code field,
        // and cancelling hides it.
        Assert.True(page.Is2FaVisible && page.IsSetupRequired && !page.IsCodeEntryVisible);
        await page.CancelTwoFactorCommand.Execute();
        Assert.False(page.Is2FaVisible || page.IsSetupRequired);

        page.Login = "guardian";
        page.Password = "guard123";
        await page.LoginCommand.Execute();
        Assert.True(page.Is2FaVisible && page.IsCodeEntryVisible && page.IsCodeSubmitVisible);
        // Five digits fail the format check with a hint, and a well-formed wrong code keeps the
        // user on the login page. The 20-character upper-case hex code succeeds.
        page.TwoFactorCode = "12345";
        await page.Verify2FaCommand.Execute();
        Assert.StartsWith("Код - это", page.TwoFactorError);
        page.TwoFactorCode = "999999";
        await page.Verify2FaCommand.Execute();
        Assert.Equal("Неверный код подтверждения", page.TwoFactorError);
        Assert.Same(page, page.HostScreen.Router.GetCurrentViewModel());
        page.TwoFactorCode = "0123456789ABCDEF0123";
        await page.Verify2FaCommand.Execute();
        Assert.IsType<OverviewPageViewModel>(page.HostScreen.Router.GetCurrentViewModel());
    }
}
