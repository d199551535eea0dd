using System.Globalization;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI.Fody.Helpers;

namespace Gml.Launcher.ViewModels;

public class SplashScreenViewModel : ViewModelBase
{
    [Reactive] public bool InfinityLoading { get; set; } = true;
    [Reactive] public double Progress { get; set; }
    [Reactive] public string StatusText { get; set; } = "Запуск…";

    /// <summary>
    /// The start work: the saved language, then the backend check. A backend that does not answer only leaves
    /// the launcher offline.
    /// </summary>
    public async Task InitializeAsync(IStorageService storageService, IBackendChecker backendChecker)
    {
        StatusText = "Загружаем настройки…";
        var settings = await SettingsInfo.LoadAsync(storageService);
        Resources.Culture = new CultureInfo(settings.LanguageCode);
        Progress = 30;
        StatusText = "Проверяем соединение с сервером…";
        await backendChecker.UpdateBackendStatus();
        InfinityLoading = false;
        Progress = 100;
        StatusText = backendChecker.IsOffline ? "Сервер недоступен" : "Готово";
    }
}
