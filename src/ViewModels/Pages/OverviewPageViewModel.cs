using System.ComponentModel;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Gml.Client.Interfaces;
using Gml.Dto.Profile;
using Gml.Launcher.Core.Exceptions;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Base;
using Gml.Launcher.ViewModels.Components;
using Gml.Launcher.Views.Components;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Sentry;

namespace Gml.Launcher.ViewModels.Pages;

public class OverviewPageViewModel : PageViewModelBase, IMediaPanelContext
{
    private readonly MainWindowViewModel _mainViewModel;
    private readonly IObservable<Unit> _onClosed;
    private readonly IGmlClientManager _manager;
    private readonly IStorageService _storageService;
    private readonly ServerQueueService _queueService;
    private readonly MediaAccessService _mediaAccessService;
    /// <summary>
    /// _launch and _gameProcess belong to the running launch step and are null outside one.
    /// RunAsync clears both when the step ends.
    /// </summary>
    private readonly GameProcessManager _processManager = new();
    private CancellationTokenSource? _launch;
    private Process? _gameProcess;

    public OverviewPageViewModel(MainWindowViewModel mainViewModel, ILauncherUser user, IObservable<Unit> onClosed,
        ILocalizationService? localizationService = null) : base(mainViewModel, localizationService)
    {
        _mainViewModel = mainViewModel;
        _onClosed = onClosed;
        User = user;
        _manager = GetService<IGmlClientManager>();
        _storageService = GetService<IStorageService>();
        var backendChecker = GetService<IBackendChecker>();
        BackendIsActive = !backendChecker.IsOffline;
        _queueService = GetService<ServerQueueService>();
        _mediaAccessService = GetService<MediaAccessService>();
        MediaSettings = GetService<MediaSettingsStore>();

        HomeCommand = ReactiveCommand.Create(() => { ListViewModel.SelectedProfile = null; });
        GoProfileCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.Navigate.Execute(
            new ProfilePageViewModel(HostScreen, User, _manager, LocalizationService)));
        GoSettingsCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.Navigate.Execute(
            new SettingsPageViewModel(HostScreen, LocalizationService)));
        // The mods path comes from the settings current at the click. Nothing happens without a
        // selected profile.
        GoModsCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (ListViewModel.SelectedProfile is { } profile)
                await HostScreen.Router.Navigate.Execute(new ModsPageViewModel(HostScreen,
                    Path.Combine(GameDirectory(await SettingsInfo.LoadAsync(_storageService), profile), "mods"),
                    LocalizationService));
        });
        LogoutCommand = ReactiveCommand.CreateFromTask(LogoutAsync);
        PlayCommand = ReactiveCommand.CreateFromTask(() => RunAsync(LaunchAsync));
        // Reinstall deletes the whole game directory and downloads it again, with the same
        // cancellation and error handling as Play. It does not start the game.
        ReinstallCommand = ReactiveCommand.CreateFromTask(() => RunAsync(async (profile, settings, token) =>
        {
            var directory = GameDirectory(settings, profile);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            await DownloadAsync(profile, directory, token);
        }));
        // Remove runs outside RunAsync, so it sets no IsProcessing and has no cancellation.
        RemoveCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (ListViewModel.SelectedProfile is not { } profile) return;
            var directory = GameDirectory(await SettingsInfo.LoadAsync(_storageService), profile);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
            await UpdateFromSettingsAsync();
        });
        // The queue overlay's cancel stops whatever launch step or game is running.
        CancelQueueCommand = ReactiveCommand.Create(() => _processManager.CancelAndStop(_launch, _gameProcess));
        // Closing the main window cancels the launch and stops the game too.
        onClosed.Subscribe(_ => _processManager.CancelAndStop(_launch, _gameProcess));
        // The update is not awaited. It refreshes the mods button for the new selection.
        this.WhenAnyValue(vm => vm.ListViewModel.SelectedProfile).Subscribe(profile => { _ = UpdateFromSettingsAsync(); });
        // Returning to this page re-reads the settings, because they may have changed on another
        // page.
        HostScreen.Router.CurrentViewModel.Where(page => page == this).Subscribe(page => { _ = UpdateFromSettingsAsync(); });
        Loading = LoadAsync();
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
    [Reactive] public bool IsMediaEnabled { get; set; }
    public MediaSettingsStore MediaSettings { get; }
    public string MediaAccountUuid => User.Uuid;
    /// <summary>
    /// This starts at the default installation folder until the settings load.
    /// </summary>
    [Reactive] public string MediaForbiddenRoot { get; set; } = new SettingsInfo().InstallationFolder;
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

    /// <summary>How often the queue is read while the player waits.</summary>
    internal static TimeSpan QueuePollInterval { get; set; } = TimeSpan.FromSeconds(3);

    private async Task LoadAsync()
    {
        try
        {
            // A failed list load is reported, but the settings and media refresh below still run.
            await ListViewModel.LoadAsync(_manager, User.AccessToken);
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
            ShowError("Error", "Не удалось загрузить список серверов");
        }

        await UpdateFromSettingsAsync();
        await RefreshMediaAccessAsync();
    }

    /// <summary>
    /// Reads the media access again. Access that is off, or of another epoch than the saved registration, deletes
    /// the account's recordings; a failed read only counts as not enabled.
    /// </summary>
    public async Task<bool> RefreshMediaAccessAsync()
    {
        try
        {
            var state = await _mediaAccessService.GetStateAsync(User.AccessToken);
            // The epoch is stored first, so PrepareMediaAsync compares against the latest one.
            MediaSettings.AccessEpoch = state.Epoch;
            // Recordings are deleted only when a registration exists and access is off or the
            // epoch changed. For example, registration epoch 3 against server epoch 4 deletes
            // them.
            if (MediaSettings.Registration(User.Uuid) is { } registration && (!state.Enabled || registration.Epoch != state.Epoch))
                MediaOwnedDirectory.Delete(User.Uuid, registration);
            IsMediaEnabled = state.Enabled;
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
            // A failed read reports media as off and leaves the recordings in place.
            IsMediaEnabled = false;
        }

        return IsMediaEnabled;
    }

    private async Task LogoutAsync()
    {
        // Clearing the stored user makes the next start open the login page.
        await _storageService.SetAsync<GmlCore.Interfaces.User.IUser?>("UserInfo", null);
        HostScreen.Router.NavigateAndReset.Execute(new LoginPageViewModel(_mainViewModel, _onClosed)).Subscribe();
    }

    /// <summary>
    /// Each profile installs in its own folder under InstallationFolder, named after the profile's
    /// Name, not its DisplayName.
    /// </summary>
    private static string GameDirectory(SettingsInfo settings, ProfileReadDto profile) =>
        Path.Combine(settings.InstallationFolder, profile.Name);

    private async Task UpdateFromSettingsAsync()
    {
        var settings = await SettingsInfo.LoadAsync(_storageService);
        MediaForbiddenRoot = settings.InstallationFolder;
        var mods = ListViewModel.SelectedProfile is { } profile
            ? Path.Combine(GameDirectory(settings, profile), "mods")
            : null;
        // The mods button shows only when the selected profile's mods folder holds at least one
        // .jar.
        IsModsButtonVisible = mods is not null && Directory.Exists(mods) && Directory.EnumerateFiles(mods, "*.jar").Any();
    }

    /// <summary>
    /// Runs one launch step for the selected profile with its cancellation; a failure ends it with a notification.
    /// </summary>
    private async Task RunAsync(Func<ProfileReadDto, SettingsInfo, CancellationToken, Task> work)
    {
        // With no selection nothing runs, and IsProcessing is left untouched.
        if (ListViewModel.SelectedProfile is not { } profile) return;
        // _launch points at this source so the queue cancel and window close can cancel it. The
        // finally block clears _launch before the using disposes the source.
        using var cancellation = _launch = new CancellationTokenSource();
        IsProcessing = true;
        try
        {
            // Only a cancellation of this step ends quietly. Any other OperationCanceledException,
            // such as an HTTP timeout, falls to the general handler.
            await work(profile, await SettingsInfo.LoadAsync(_storageService), cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
            // MinecraftException and InvalidDataException show their own text. HTTP errors get a
            // generic no-connection text. Anything else gets a prefix.
            ShowError("Error", exception switch
            {
                MinecraftException or InvalidDataException => exception.Message,
                HttpRequestException => "Нет связи с сервером. Попробуйте позже.",
                _ => "Не удалось подготовить игру: " + exception.Message
            });
        }
        finally
        {
            _launch = null;
            _gameProcess = null;
            IsProcessing = false;
            // Settings are re-read after every step, so the mods button reflects files just
            // downloaded or deleted.
            await UpdateFromSettingsAsync();
        }
    }

    private async Task<ProfileFilesReadDto> DownloadAsync(ProfileReadDto profile, string directory, CancellationToken token)
    {
        Headline = "Проверка файлов";
        Description = profile.DisplayName;
        // Progress is reset before the file check so numbers from a previous run are not shown.
        LoadingPercentage = 0;
        LoadingSpeed = null;
        var files = await _manager.GetProfileFiles(profile.Name, User.AccessToken, token);
        // Progress<T> posts its callbacks to the context it was created on, here the UI thread
        // when the command starts there.
        await _manager.DownloadFiles(directory, profile.Name, files, User.AccessToken,
            new Progress<DownloadProgress>(progress =>
            {
                Headline = "Загрузка файлов";
                Description = $"{progress.FileName} ({progress.FileNumber}/{progress.FileCount})";
                LoadingPercentage = progress.Percentage;
                // The speed is shown in MiB. For example, 3145728 bytes per second shows as "3.0
                // МБ/с".
                LoadingSpeed = $"{progress.BytesPerSecond / 1048576.0:0.0} МБ/с";
            }), token);
        return files;
    }

    /// <summary>
    /// Files, game preparation, then the game: the launcher hides while it runs and comes back when it exits.
    /// </summary>
    private async Task LaunchAsync(ProfileReadDto profile, SettingsInfo settings, CancellationToken token)
    {
        var directory = GameDirectory(settings, profile);
        var files = await DownloadAsync(profile, directory, token);
        // Media is prepared after the download; jars deleted before it would be downloaded again.
        var media = await PrepareMediaAsync(files, directory, settings);
        Headline = "Подготовка игры";
        Description = profile.DisplayName;
        await new GameOptionsService().PrepareAsync(directory, settings.LanguageCode, token);
        await new ManagedClientGuardService().PrepareAsync(directory, token);
        await new ManagedMenuService().PrepareAsync(directory, token);
        // The queue is joined only after all preparation, just before the game starts.
        await WaitForPlaceAsync(profile, token);

        // Only the session completion callback completes this, so the step keeps running until the
        // game session ends.
        var finished = new TaskCompletionSource();
        try
        {
            // With dynamic memory, 0 is passed as the RAM value.
            _gameProcess = _manager.StartGame(directory, files, User, new GameStartOptions(
                settings.IsDynamicMemory ? 0 : settings.RamValue, settings.FullScreen, settings.WindowWidth,
                settings.WindowHeight, media));
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Start failures become MinecraftException, so RunAsync shows their message unchanged.
            throw new MinecraftException("Не удалось запустить игру: " + exception.Message);
        }

        Headline = "Игра запущена";
        // The launcher hides only after the process has started.
        SetLauncherVisible(false);
        using var tracking = _processManager.Track(_gameProcess, token);
        // When the session completes, the launcher shows again and the queue is left. ContinueWith
        // sets finished however that task ends.
        using var watch = new GameDisconnectNotificationService().Track(_gameProcess, directory,
            () => ShowError("Error", "Сервер отключил вас от игры"),
            () => GameSessionCompletionService.CompleteAsync(() => SetLauncherVisible(true),
                    () => _queueService.LeaveAsync(User.AccessToken))
                .ContinueWith(_ => finished.TrySetResult()));
        // This await is not tied to the token; cancellation ends it only through the session's
        // completion.
        await finished.Task;
    }

    /// <summary>
    /// A media profile with access gets the account's recordings folder, registered for the current epoch, as the
    /// JVM property lorrino.media.folder; without access the media jars are removed from mods.
    /// </summary>
    private async Task<List<string>> PrepareMediaAsync(ProfileFilesReadDto files, string directory, SettingsInfo settings)
    {
        // Access is read only when the profile contains media files.
        if (MediaProfilePolicy.ContainsMedia(files.Files.Select(file => file.Path)) && await RefreshMediaAccessAsync())
        {
            // The registration is saved again when its epoch differs from AccessEpoch, including
            // when there is no registration.
            if (MediaSettings.Registration(User.Uuid)?.Epoch != MediaSettings.AccessEpoch)
                await MediaSettings.SaveAsync(User.Uuid, MediaSettings.Load(User.Uuid), settings.InstallationFolder);
            // This returns a single JVM argument of the form "-Dlorrino.media.folder=" plus the
            // folder.
            return ["-Dlorrino.media.folder=" + MediaSettings.RecordingsFolder(User.Uuid, MediaSettings.Load(User.Uuid))];
        }

        // Without media files or without access, installed media jars are removed. File.Delete
        // ignores a missing file, so a partial install is fine.
        if (MediaProfilePolicy.InstalledMediaExists(directory))
            foreach (var jar in new[] { MediaProfilePolicy.Flashback, MediaProfilePolicy.Addon, MediaProfilePolicy.Companion })
                File.Delete(Path.Combine(directory, "mods", jar));
        return [];
    }

    /// <summary>
    /// Joins the queue of the profile's server and waits, with the overlay, until the player is admitted. A failed
    /// read keeps the overlay and joins again on the next try; cancelling leaves the queue.
    /// </summary>
    private async Task WaitForPlaceAsync(ProfileReadDto profile, CancellationToken token)
    {
        // Only the first server is queued for. A profile without servers skips the queue and
        // starts at once.
        if (profile.Servers.FirstOrDefault() is not { } server) return;
        var state = await _queueService.JoinAsync(User.AccessToken, server.Name, token);
        var rejoin = false;
        try
        {
            // A player admitted on joining skips the loop, and the overlay never shows.
            while (!state.Admitted)
            {
                IsQueueVisible = true;
                QueuePositionText = "#" + state.Position;
                QueueStatusText = "Сервер заполнен. Вы в очереди - вход откроется сам, как только освободится место.";
                QueueLaneText = state.Lane == "priority" ? "Приоритетная очередь" : "Обычная очередь";
                // The wait is rounded up to whole minutes, with a minimum of 1: 0 s gives 1, 61 s
                // gives 2, 120 s gives 2.
                QueueEtaText = $"Примерное ожидание: {Math.Max(1, (state.EtaSeconds + 59) / 60)} мин";
                QueueServerText = "Сервер: " + state.Server;
                QueuePositionWarning = "Если отменить очередь, место в ней будет потеряно.";
                // A cancelled delay throws here and reaches the outer catch, which leaves the
                // queue.
                await Task.Delay(QueuePollInterval, token);
                try
                {
                    // After a failed read, the next try joins again instead of only reading the
                    // state.
                    state = rejoin
                        ? await _queueService.JoinAsync(User.AccessToken, server.Name, token)
                        : await _queueService.GetStateAsync(User.AccessToken, token);
                    rejoin = false;
                    QueueConnectionText = null;
                }
                catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
                                                      or OperationCanceledException && !token.IsCancellationRequested)
                {
                    // Once the token is cancelled, none of these errors is retried here.
                    rejoin = true;
                    QueueConnectionText = "Нет связи с очередью. Восстанавливаем соединение…";
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Leaving uses no token because the launch token is already cancelled. Errors from
            // leaving are dropped so the cancellation is rethrown.
            await _queueService.LeaveAsync(User.AccessToken).ContinueWith(_ => { });
            throw;
        }
        finally
        {
            // The overlay hides however the wait ends.
            IsQueueVisible = false;
            QueueConnectionText = null;
        }
    }

    /// <summary>
    /// This is posted to the UI thread because the game callbacks may run on other threads. It does
    /// nothing without a desktop main window.
    /// </summary>
    private static void SetLauncherVisible(bool visible) => Dispatcher.UIThread.Post(() =>
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return;
        if (!visible)
        {
            window.Hide();
            return;
        }

        window.Show();
        window.Activate();
    });
}
