using System.Reactive;
using System.Reactive.Linq;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Components;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Sentry;
using Splat;

namespace Gml.Launcher.ViewModels.Pages;

public class OverviewPageViewModel : PageViewModelBase
{
    private readonly MainWindowViewModel _mainViewModel;
    private readonly IObservable<Unit> _onClosed;
    private readonly IGmlClientManager _manager;
    private readonly IStorageService _storageService;

    public OverviewPageViewModel(MainWindowViewModel mainViewModel, ILauncherUser user, IObservable<Unit> onClosed,
        ILocalizationService? localizationService = null) : base(mainViewModel, localizationService)
    {
        _mainViewModel = mainViewModel;
        _onClosed = onClosed;
        User = user;
        _manager = Locator.Current.GetService<IGmlClientManager>()
            ?? throw new ServiceNotFoundException(typeof(IGmlClientManager));
        _storageService = Locator.Current.GetService<IStorageService>()
            ?? throw new ServiceNotFoundException(typeof(IStorageService));
        var backendChecker = Locator.Current.GetService<IBackendChecker>()
            ?? throw new ServiceNotFoundException(typeof(IBackendChecker));
        BackendIsActive = !backendChecker.IsOffline;

        HomeCommand = ReactiveCommand.Create(() => { ListViewModel.SelectedProfile = null; });
        GoProfileCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.Navigate.Execute(
            new ProfilePageViewModel(HostScreen, User, _manager, LocalizationService)));
        GoSettingsCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.Navigate.Execute(
            new SettingsPageViewModel(HostScreen, LocalizationService)));
        LogoutCommand = ReactiveCommand.CreateFromTask(LogoutAsync);
        PlayCommand = ReactiveCommand.Create(() => { });
        ReinstallCommand = ReactiveCommand.Create(() => { });
        RemoveCommand = ReactiveCommand.Create(() => { });
        GoModsCommand = ReactiveCommand.Create(() => { });
        CancelQueueCommand = ReactiveCommand.Create(() => { });
        Loading = LoadProfilesAsync();
    }

    public ILauncherUser User { get; }
    public ListViewModel ListViewModel { get; } = new();
    public bool BackendIsActive { get; }
    [Reactive] public bool IsProcessing { get; set; }
    [Reactive] public string? Headline { get; set; }
    [Reactive] public string? Description { get; set; }
    [Reactive] public double LoadingPercentage { get; set; }
    [Reactive] public string? LoadingSpeed { get; set; }
    [Reactive] public bool IsModsButtonVisible { get; set; }
    [Reactive] public bool IsQueueVisible { get; set; }
    [Reactive] public string? QueuePositionText { get; set; }
    [Reactive] public string? QueueStatusText { get; set; }
    [Reactive] public string? QueueLaneText { get; set; }
    [Reactive] public string? QueueEtaText { get; set; }
    [Reactive] public string? QueueServerText { get; set; }
    [Reactive] public string? QueueConnectionText { get; set; }
    [Reactive] public string? QueuePositionWarning { get; set; }
    public ReactiveCommand<Unit, Unit> HomeCommand { get; }
    public ReactiveCommand<Unit, IRoutableViewModel> GoProfileCommand { get; }
    public ReactiveCommand<Unit, IRoutableViewModel> GoSettingsCommand { get; }
    public ReactiveCommand<Unit, Unit> GoModsCommand { get; }
    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }
    public ReactiveCommand<Unit, Unit> PlayCommand { get; }
    public ReactiveCommand<Unit, Unit> ReinstallCommand { get; }
    public ReactiveCommand<Unit, Unit> RemoveCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelQueueCommand { get; }
    internal Task Loading { get; }

    private async Task LoadProfilesAsync()
    {
        try
        {
            await ListViewModel.LoadAsync(_manager, User.AccessToken);
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
            ShowError("Error", "Не удалось загрузить список серверов");
        }
    }

    private async Task LogoutAsync()
    {
        await _storageService.SetAsync<GmlCore.Interfaces.User.IUser?>("UserInfo", null);
        HostScreen.Router.NavigateAndReset.Execute(new LoginPageViewModel(_mainViewModel, _onClosed)).Subscribe();
    }
}
