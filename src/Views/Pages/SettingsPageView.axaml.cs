/*
 * Code-behind for the settings page: it loads the XAML, strips non-digit characters from a text
 * box as the user types, and lets the user set the installation folder with a platform folder
 * picker or by editing the field and leaving it. Both paths pass the folder to the view model's
 * ApplyInstallationFolderAsync and call ShowFolderError when it returns false. OpenLocation
 * creates the folder if it is missing and opens it in the system file manager. Exceptions from the
 * picker and OpenLocation go to Sentry and the console and end in the same notification.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels.Pages;
using GamerVII.Notification.Avalonia;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ReactiveUI;
using Sentry;

namespace Gml.Launcher.Views.Pages;

public partial class SettingsPageView : ReactiveUserControl<SettingsPageViewModel>
{
    public SettingsPageView()
    {
        // Activation is registered with an empty block, so nothing is tied to the view's active
        // lifetime.
        this.WhenActivated(dispose =>
        {
        });
        AvaloniaXamlLoader.Load(this);
    }

    private void OnTextInput(object sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
    }

    private void OnTextInput(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        // Keeps only digits, so "12a3" becomes "123"; a null Text becomes an empty string.
        if (sender is Avalonia.Controls.TextBox textBox)
            textBox.Text = string.Concat(textBox.Text?.Where(char.IsDigit) ?? string.Empty);
    }

    private async void OpenFileDialog(object sender, RoutedEventArgs e)
    {
        try
        {
            // Получаем ссылку на окно
            if (VisualRoot is not MainWindow window)
                return;

            // Получаем провайдер хранения
            var storageProvider = window.StorageProvider;

            // Открываем диалоговое окно выбора файла (независимое от платформы)
            var folders = await storageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    AllowMultiple = false,
                    Title = "Выберите папку для игры"
                });

            // Если папку выбрали
            if (folders.Count == 1)
            {
                // Получаем путь к папке
                var path = folders[0].TryGetLocalPath() ?? folders[0].Path.LocalPath;
                // A missing view model counts as a failure, the same as a folder the view model
                // rejects.
                if (ViewModel is null || !await ViewModel.ApplyInstallationFolderAsync(path))
                    ShowFolderError();
            }
        }
        catch(Exception exception)
        {
            // Logs the failure before the user sees the generic folder error.
            SentrySdk.CaptureException(exception);
            Console.WriteLine(exception.ToString());
            ShowFolderError();
        }
    }

    private async void OnFolderLostFocus(object sender, RoutedEventArgs e)
    {
        // Applies whatever was typed into InstallationFolder once the field loses focus, so typed
        // paths are checked the same way as picked ones.
        if(ViewModel is not null && !await ViewModel.ApplyInstallationFolderAsync(ViewModel.InstallationFolder))
            ShowFolderError();
    }

    // ReSharper disable once VoidMethodAnnotatedWithAttribute
    private async void OpenLocation(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the file manager has something to open; a null path
            // throws and ends in the error notification.
            if(!Directory.Exists(ViewModel.InstallationFolder))
                Directory.CreateDirectory(ViewModel.InstallationFolder ?? throw new DirectoryNotFoundException());
            
            // Only Windows, macOS and Linux are handled; on any other system nothing is launched.
            if (OperatingSystem.IsWindows())
            {
                Process.Start("explorer.exe", new[] { ViewModel.InstallationFolder });
            }
            else if (OperatingSystem.IsMacOS())
            {
                Process.Start("open", new[] { ViewModel.InstallationFolder });
            }
            else if (OperatingSystem.IsLinux())
            {
                Process.Start("xdg-open", new[] { ViewModel.InstallationFolder });
            }
        }
        catch(Exception exception)
        {
            SentrySdk.CaptureException(exception);
            Console.WriteLine(exception.ToString());
            ShowFolderError();
        }
    }
    
    /// <summary>
    /// Показывает уведомление об ошибке папки (папка не надена или другая ошибка)
    /// </summary>
    private void ShowFolderError()
    {
        if (ViewModel == null) return;
        
        // Queues a red error message with a localized title and text that dismisses itself after
        // three seconds.
        ViewModel.MainViewModel.Manager
            .CreateMessage(true, "#D03E3E", ViewModel.LocalizationService.GetString("Error"), ViewModel.LocalizationService.GetString("InvalidFolder"))
            .Dismiss()
            .WithDelay(TimeSpan.FromSeconds(3))
            .Queue();
    }
}
