/*
 * Exercises the launcher's startup through a headless Avalonia app. The window and backend tests
 * first build a Launcher, so the app's services point at the in-memory backend and a fresh folder.
 * They check which page the main window opens on, offline detection, and how the two view locators
 * handle view models. The window test pumps the UI dispatcher itself, because the page appears
 * only after queued work runs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Gml.Client;
using Gml.Launcher.Core.Helpers;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.Views.Pages;
using Gml.Launcher.Views.SplashScreen;

namespace Gml.Launcher.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task MainWindowOpensOnTheLoginPage()
    {
        using var launcher = new Launcher();
        var window = new SplashScreen().GetMainWindow();
        window.Show();
        var host = window.GetVisualDescendants().OfType<RoutedViewHost>().Single();
        // Polls up to 200 times with 10 ms pauses, about two seconds, running queued UI jobs on
        // each pass so navigation to the first page can finish.
        for (var i = 0; i < 200 && host.Content is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }

        Assert.IsType<LoginPageView>(host.Content);
        ((PageViewModelBase)((LoginPageView)host.Content).ViewModel!).ShowError("Error", "Проверка");
        // The error text only reaches the visual tree once the dispatcher has run the work that
        // ShowError queued.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == "Проверка");
        window.Close();
    }

    [Fact]
    public async Task AnUnreachableBackendLeavesTheLauncherOffline()
    {
        using var launcher = new Launcher();
        // The test expects a status check against localhost port 1 to get no answer and to leave
        // the checker offline.
        var checker = new BackendChecker(new GmlClientManager("https://localhost:1"));
        await checker.UpdateBackendStatus();
        Assert.True(checker.IsOffline);
    }

    private class ThingViewModel : ViewModelBase;

    [AvaloniaFact]
    public void ViewLocatorMapsViewModelNamesToViews()
    {
        var locator = new ViewLocator();
        Assert.True(locator.Match(new ThingViewModel()));
        Assert.False(locator.Match("text"));
        Assert.Equal("Data is null", Assert.IsType<TextBlock>(locator.Build(null)).Text);
        // The expected name shows how the locator derives a view: it takes the view model's full
        // type name, nested-type marker included, and replaces ViewModel with View.
        Assert.Equal("Not Found: Gml.Launcher.Tests.StartTests+ThingView",
            Assert.IsType<TextBlock>(locator.Build(new ThingViewModel())).Text);
    }

    [Fact]
    public void AppViewLocatorRefusesAnUnmappedViewModel()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new AppViewLocator().ResolveView(new ThingViewModel()));
    }
}
