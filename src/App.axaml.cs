/*
 * Starts the Avalonia app. It registers the launcher's services in Splat's locator, then, on a
 * classic desktop, shows a splash screen first. When the splash window opens, its view model is
 * initialized with the registered storage service and backend checker. The main window taken from
 * the splash then becomes the desktop's main window and is shown, and the splash closes.
 * Registration must come first, since the splash handler reads its services from Locator.Current.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Gml.Client;
using Gml.Client.Interfaces;
using Gml.Launcher.Configs;
using Gml.Launcher.Core.Helpers;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using ReactiveUI;
using Splat;

namespace Gml.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Runs before any window or view model exists, so each view model built later can resolve
        // its services from the locator.
        RegisterServices();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var splashViewModel = new SplashScreenViewModel();
            var splash = new Views.SplashScreen.SplashScreen { DataContext = splashViewModel };
            desktop.MainWindow = splash;
            // The switch waits for Opened so the splash is on screen while initialization runs;
            // the main window is shown before the splash is closed, so a window stays open
            // throughout.
            splash.Opened += async (_, _) =>
            {
                // The null-forgiving operators rely on RegisterServices having registered both
                // services.
                await splashViewModel.InitializeAsync(Locator.Current.GetService<IStorageService>()!,
                    Locator.Current.GetService<IBackendChecker>()!);
                var mainWindow = splash.GetMainWindow();
                desktop.MainWindow = mainWindow;
                mainWindow.Show();
                splash.Close();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The launcher's services; a test hands in its own HTTP client and data folder.
    /// </summary>
    internal static void RegisterServices(HttpClient? httpClient = null, string? dataFolder = null)
    {
        // Each service is registered as one constant instance that every resolver shares; a given
        // httpClient is passed to the game client manager and the four site services, while a null
        // one lets each fall back to its own client.
        var services = Locator.CurrentMutable;
        services.RegisterConstant<IViewLocator>(new AppViewLocator());
        // A null dataFolder falls back to the launcher's application-data folder, which then holds
        // both the storage file and the media settings file.
        dataFolder ??= LauncherConfig.DataFolder;
        services.RegisterConstant<IStorageService>(new LocalStorageService(dataFolder));
        services.RegisterConstant(new MediaSettingsStore(Path.Combine(dataFolder, "media-settings.json")));
        services.RegisterConstant<ILocalizationService>(new LocalizationService());
        services.RegisterConstant<IGmlClientManager>(new GmlClientManager(LauncherConfig.Host, httpClient));
        services.RegisterConstant<IBackendChecker>(new BackendChecker());
        services.RegisterConstant(new SiteProfileService(httpClient));
        services.RegisterConstant(new LauncherTwoFactorStepService(httpClient));
        services.RegisterConstant(new ServerQueueService(httpClient));
        services.RegisterConstant(new MediaAccessService(httpClient));
    }
}
