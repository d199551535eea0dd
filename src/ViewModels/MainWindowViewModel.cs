/*
 * The main window's routing screen. It owns the router, the notification manager and a subject
 * that signals the window closing, and it picks the first page on construction. Start-up reads the
 * stored user and, only when the backend is not offline, asks the backend for a session with that
 * token. Any failure is reported to Sentry and leads to the login page, which also opens when no
 * session is found.
 */
using System.Reactive;
using System.Reactive.Subjects;
using GamerVII.Notification.Avalonia;
using Gml.Client;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Sentry;

namespace Gml.Launcher.ViewModels;

public class MainWindowViewModel : ViewModelBase, IScreen
{
    private readonly IStorageService _storageService;
    private readonly IGmlClientManager _manager;
    private readonly IBackendChecker _backendChecker;

    public MainWindowViewModel(IStorageService? storageService, IGmlClientManager? manager, IBackendChecker? backendChecker)
    {
        _storageService = GetService(storageService);
        _manager = GetService(manager);
        _backendChecker = GetService(backendChecker);
        // Started in the constructor and exposed as Starting, so callers can await the first
        // navigation.
        Starting = OpenStartPageAsync();
    }

    public RoutingState Router { get; } = new();

    public INotificationMessageManager Manager { get; } = new NotificationMessageManager();

    /// <summary>
    /// Fires when the main window closes.
    /// </summary>
    public Subject<Unit> OnClosed { get; } = new();

    internal Task Starting { get; }

    /// <summary>
    /// A stored user whose token the backend still accepts opens the overview; otherwise the login page opens.
    /// </summary>
    private async Task OpenStartPageAsync()
    {
        ILauncherUser? user = null;
        try
        {
            // A failure to read storage or to reach the backend is caught below, so start-up
            // always reaches one of the two pages.
            var stored = await _storageService.GetAsync<LauncherUser>("UserInfo");
            if (stored is not null && !_backendChecker.IsOffline)
                user = await _manager.GetSession(stored.AccessToken);
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
        }

        // Subscribe is what runs the command; NavigateAndReset also clears the navigation stack,
        // so the first page has nothing to go back to.
        Router.NavigateAndReset.Execute(user is null
            ? new LoginPageViewModel(this, OnClosed)
            : new OverviewPageViewModel(this, user, OnClosed)).Subscribe();
    }
}
