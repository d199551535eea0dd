using System.Reactive;
using System.Reactive.Subjects;
using GamerVII.Notification.Avalonia;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels;

public class MainWindowViewModel : ViewModelBase, IScreen
{
    private readonly IStorageService _storageService;
    private readonly IGmlClientManager _manager;

    public MainWindowViewModel(IStorageService? storageService, IGmlClientManager? manager, IBackendChecker? backendChecker)
    {
        _storageService = storageService ?? Locator.Current.GetService<IStorageService>()
            ?? throw new ServiceNotFoundException(typeof(IStorageService));
        _manager = manager ?? Locator.Current.GetService<IGmlClientManager>()
            ?? throw new ServiceNotFoundException(typeof(IGmlClientManager));
        Router.Navigate.Execute(new LoginPageViewModel(this, OnClosed));
    }

    public RoutingState Router { get; } = new();

    public INotificationMessageManager Manager { get; } = new NotificationMessageManager();

    /// <summary>
    /// Fires when the main window closes.
    /// </summary>
    public Subject<Unit> OnClosed { get; } = new();
}
