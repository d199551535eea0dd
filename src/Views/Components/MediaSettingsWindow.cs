/*
 * Modal dialog where the user picks, saves and opens a per-account folder for Flashback
 * recordings, backed by a MediaSettingsStore keyed by the account UUID. The layout is built in
 * code, and the folder box is filled from the store, falling back to
 * MediaSettingsStore.DefaultFolder with a prompt if loading throws. Every action first awaits the
 * access callback and closes the window when it reports false, so revoked access ends the dialog
 * on the next click. Exceptions from any action are caught by the button wrapper and shown as a
 * red message.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Views.Components;

public sealed class MediaSettingsWindow : Window
{
    private readonly MediaSettingsStore _store;
    /// <summary>
    /// _managedRoot is passed alongside the chosen folder to both SaveAsync and ValidateFolder.
    /// </summary>
    private readonly string _user, _managedRoot;
    /// <summary>
    /// Reports whether media access still holds; MediaPanelView passes a call to the context's
    /// RefreshMediaAccessAsync.
    /// </summary>
    private readonly Func<Task<bool>> _access;
    private readonly TextBox _folder;
    private readonly TextBlock _message;

    public MediaSettingsWindow(MediaSettingsStore store, string userUuid, string managedRoot, Func<Task<bool>> access)
    {
        _store = store; _user = userUuid; _managedRoot = managedRoot; _access = access;
        Title = "Медиа LorriNo"; Width = 640; Height = 560; MinWidth = 380; MinHeight = 480; CanResize = true;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#111318"));
        _folder = new TextBox { MinHeight = 46, Watermark = "Выберите папку на компьютере" };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.Parse("#F49DA0")), MinHeight = 24 };
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "МЕДИА LORRINO", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse("#FF5055")) });
        panel.Children.Add(new TextBlock { Text = "Записи Flashback", FontSize = 26, FontWeight = FontWeight.Bold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = "Записи сохраняются только на этом компьютере. При отключении Медиа записи этого аккаунта будут удалены лаунчером при следующей проверке доступа.", TextWrapping = TextWrapping.Wrap, FontSize = 15, Foreground = new SolidColorBrush(Color.Parse("#B9C1CD")) });
        panel.Children.Add(new TextBlock { Text = "Папка для данных Flashback", FontSize = 14, Foreground = Brushes.White });
        panel.Children.Add(_folder);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(ActionButton("Выбрать папку", BrowseAsync));
        row.Children.Add(ActionButton("Открыть записи", OpenFolderAsync));
        panel.Children.Add(row);
        panel.Children.Add(new TextBlock { Text = "Для аккаунта создается отдельная папка. Запись включается кнопками Flashback в меню паузы Minecraft. Изменения пути применятся после перезапуска игры.", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#939FAE")) });
        panel.Children.Add(_message);
        panel.Children.Add(ActionButton("Сохранить папку", SaveAsync));
        Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // A load failure does not stop the dialog: the default folder and a prompt to save are
        // shown instead.
        try { _folder.Text = _store.Load(_user); }
        catch { _folder.Text = MediaSettingsStore.DefaultFolder(); _message.Text = "Выберите папку и сохраните настройки."; }
    }
    private Button ActionButton(string caption, Func<Task> action)
    {
        var button = new Button { Content = caption, Foreground = Brushes.White, Background = new SolidColorBrush(Color.Parse("#A91F25")), CornerRadius = new CornerRadius(8), Padding = new Thickness(15, 10) };
        // Disabling the button while its action runs stops overlapping runs from double clicks.
        // The error path resets the colour because the save success message switches it to green.
        button.Click += async (_, _) => { button.IsEnabled = false; try { await action(); } catch { _message.Foreground = new SolidColorBrush(Color.Parse("#F49DA0")); _message.Text = "Не удалось открыть или сохранить папку. Проверьте путь и права доступа."; } finally { button.IsEnabled = true; } };
        return button;
    }
    /// <summary>
    /// When this returns false the window is already closing, so callers return at once.
    /// </summary>
    private async Task<bool> AllowedAsync() { if (await _access()) return true; Close(); return false; }
    private async Task BrowseAsync()
    {
        if (!await AllowedAsync()) return;
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Папка для записей Flashback", AllowMultiple = false });
        // A cancelled picker yields an empty list and leaves the text unchanged; when
        // TryGetLocalPath gives null, the URI's LocalPath is used.
        if (picked.Count == 1) _folder.Text = picked[0].TryGetLocalPath() ?? picked[0].Path.LocalPath;
    }
    private async Task SaveAsync()
    {
        if (!await AllowedAsync()) return;
        // Null text is saved as an empty string. The following reload shows what the store
        // actually kept rather than the raw input.
        await _store.SaveAsync(_user, _folder.Text ?? "", _managedRoot);
        _folder.Text = _store.Load(_user);
        _message.Foreground = new SolidColorBrush(Color.Parse("#73D69A"));
        _message.Text = "Сохранено. При отзыве Медиа записи этого аккаунта будут удалены.";
    }
    private async Task OpenFolderAsync()
    {
        if (!await AllowedAsync()) return;
        // The stored folder is validated against the managed root before the per-account
        // recordings path is derived from it.
        var folder = _store.RecordingsFolder(_user, MediaSettingsStore.ValidateFolder(_store.Load(_user), _managedRoot));
        // The folder is created first so the shell open below has an existing target.
        System.IO.Directory.CreateDirectory(folder);
        // UseShellExecute hands the folder to the system's default handler; the returned Process,
        // which may be null, is disposed straight away without waiting on it.
        using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
    }
}
