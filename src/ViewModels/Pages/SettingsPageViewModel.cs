using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Threading;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Gml.Launcher.ViewModels.Pages;

public class SettingsPageViewModel : PageViewModelBase
{
    private readonly IStorageService _storageService;
    private Task _saving = Task.CompletedTask;
    private bool _loaded;
    private string _savedFolder = new SettingsInfo().InstallationFolder;

    public SettingsPageViewModel(IScreen screen, ILocalizationService? localizationService = null,
        IStorageService? storageService = null) : base(screen, localizationService)
    {
        MainViewModel = (MainWindowViewModel)screen;
        _storageService = GetService(storageService);
        MaxRamValue = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        SetRamPresetCommand = ReactiveCommand.Create<string>(gigabytes =>
        {
            RamValue = Math.Clamp(int.Parse(gigabytes, CultureInfo.InvariantCulture) * 1024, MinRamValue, MaxRamValue);
        });
        this.WhenAnyValue(vm => vm.RamValue, vm => vm.DynamicRamValue, vm => vm.FullScreen, vm => vm.WindowWidth,
                vm => vm.WindowHeight)
            .Where(_ => _loaded)
            .Subscribe(_ => SaveAsync());
        this.WhenAnyValue(vm => vm.SelectedLanguage)
            .Where(language => _loaded && language is not null)
            .Subscribe(language => _ = ChangeLanguageAsync(language!));
        Loading = LoadAsync();
    }

    public MainWindowViewModel MainViewModel { get; }
    public int MinRamValue => 1024;
    public int MaxRamValue { get; }
    public int RamTickValue => 512;
    [Reactive] public double RamValue { get; set; }
    public string RamValueView => ((int)RamValue).ToString(CultureInfo.InvariantCulture);
    [Reactive] public bool DynamicRamValue { get; set; }
    [Reactive] public bool FullScreen { get; set; }
    [Reactive] public string WindowWidth { get; set; } = string.Empty;
    [Reactive] public string WindowHeight { get; set; } = string.Empty;
    [Reactive] public string? InstallationFolder { get; set; }
    [Reactive] public string? FolderStatus { get; set; }
    [Reactive] public Language? SelectedLanguage { get; set; }
    public ReactiveCommand<string, Unit> SetRamPresetCommand { get; }
    internal Task Loading { get; }

    public IReadOnlyList<Language> AvailableLanguages { get; } =
    [
        new("Русский", "/Assets/Images/ru.svg", "ru-RU"),
        new("English", "/Assets/Images/en.svg", "en-US"),
        new("中文", "/Assets/Images/zh.svg", "zh-CN")
    ];

    /// <summary>
    /// Takes a fully qualified folder that can be created and written to; anything else keeps the saved folder
    /// and gives false.
    /// </summary>
    public async Task<bool> ApplyInstallationFolderAsync(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new IOException(path);
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, ".write-test-" + Guid.NewGuid().ToString("N"));
            await File.WriteAllBytesAsync(probe, []);
            File.Delete(probe);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
                                              or NotSupportedException)
        {
            InstallationFolder = _savedFolder;
            return false;
        }

        _savedFolder = InstallationFolder = path;
        FolderStatus = "Игра устанавливается в " + path;
        await SaveAsync();
        return true;
    }

    private async Task LoadAsync()
    {
        var settings = await SettingsInfo.LoadAsync(_storageService);
        RamValue = Math.Clamp(settings.RamValue, MinRamValue, MaxRamValue);
        DynamicRamValue = settings.IsDynamicMemory;
        FullScreen = settings.FullScreen;
        WindowWidth = settings.WindowWidth.ToString(CultureInfo.InvariantCulture);
        WindowHeight = settings.WindowHeight.ToString(CultureInfo.InvariantCulture);
        InstallationFolder = _savedFolder = settings.InstallationFolder;
        SelectedLanguage = AvailableLanguages.FirstOrDefault(language => language.Code == settings.LanguageCode)
                           ?? AvailableLanguages[0];
        _loaded = true;
    }

    /// <summary>
    /// Saves the page's values; saves run one after another and each writes the values current when it runs.
    /// </summary>
    internal Task SaveAsync() => _saving = _saving.ContinueWith(_ => _storageService.SetAsync(SettingsInfo.StorageKey,
        new SettingsInfo
        {
            RamValue = (int)RamValue,
            IsDynamicMemory = DynamicRamValue,
            FullScreen = FullScreen,
            WindowWidth = int.TryParse(WindowWidth, out var width) && width > 0 ? width : new SettingsInfo().WindowWidth,
            WindowHeight = int.TryParse(WindowHeight, out var height) && height > 0 ? height : new SettingsInfo().WindowHeight,
            InstallationFolder = _savedFolder,
            LanguageCode = SelectedLanguage?.Code ?? new SettingsInfo().LanguageCode
        })).Unwrap();

    /// <summary>
    /// Switches the launcher's texts and opens the page again, so that its texts are read in the new language.
    /// </summary>
    private async Task ChangeLanguageAsync(Language language)
    {
        if (Resources.Culture?.Name == language.Code) return;
        Resources.Culture = new CultureInfo(language.Code);
        await SaveAsync();
        Dispatcher.UIThread.Post(() =>
        {
            HostScreen.Router.NavigateBack.Execute().Subscribe();
            HostScreen.Router.Navigate.Execute(new SettingsPageViewModel(HostScreen, LocalizationService, _storageService)).Subscribe();
        });
    }
}
