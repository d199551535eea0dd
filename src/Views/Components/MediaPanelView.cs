/*
 * Shows one button in the top-right corner that opens the media settings dialog. The button is
 * visible only while the DataContext, read as an IMediaPanelContext, has media enabled and is not
 * processing. Connect re-subscribes to the context's PropertyChanged on every DataContext change
 * and on attach, and the detach handler unsubscribes and closes any open dialog. While the view is
 * attached, a 30-second timer refreshes media access, and opening the dialog refreshes access once
 * more first.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Views.Components;

public sealed class MediaPanelView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private IMediaPanelContext? _viewModel;
    private MediaSettingsWindow? _window;
    /// <summary>
    /// Set while a timer-driven refresh is awaited, so a tick that fires before the previous
    /// refresh finishes is skipped instead of overlapping it.
    /// </summary>
    private bool _refreshing;

    public MediaPanelView()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 24, 24, 0);
        ZIndex = 5; IsVisible = false;
        var button = new Button
        { Content = "МЕДИА", Foreground = Brushes.White, Background = new SolidColorBrush(Color.Parse("#16191F")), BorderBrush = new SolidColorBrush(Color.Parse("#D9272D")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(22, 12), FontSize = 15, FontWeight = FontWeight.Bold };
        button.Click += async (_, _) => { button.IsEnabled = false; try { await OpenAsync(); } finally { button.IsEnabled = true; } };
        Content = button; DataContextChanged += (_, _) => Connect();
        AttachedToVisualTree += (_, _) => { Connect(); _timer.Start(); };
        DetachedFromVisualTree += (_, _) => { _timer.Stop(); if (_viewModel is not null) _viewModel.PropertyChanged -= Changed; _window?.Close(); _window = null; _viewModel = null; };
        _timer.Tick += async (_, _) => { if (_refreshing || _viewModel is null) return; _refreshing = true; try { await _viewModel.RefreshMediaAccessAsync(); } finally { _refreshing = false; } };
    }
    /// <summary>
    /// Unsubscribing before resubscribing keeps one handler per context even though both attach and
    /// DataContextChanged call this; a dialog built for the old context is closed.
    /// </summary>
    private void Connect() { if (_viewModel is not null) _viewModel.PropertyChanged -= Changed; _window?.Close(); _window = null; _viewModel = DataContext as IMediaPanelContext; if (_viewModel is not null) _viewModel.PropertyChanged += Changed; UpdateVisibility(); }
    private void Changed(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is nameof(IMediaPanelContext.IsMediaEnabled) or nameof(IMediaPanelContext.IsProcessing)) UpdateVisibility(); }
    /// <summary>
    /// Only disabling media closes the dialog; processing alone just hides the button, so an open
    /// dialog survives it.
    /// </summary>
    private void UpdateVisibility() { IsVisible = _viewModel?.IsMediaEnabled == true && _viewModel.IsProcessing == false; if (_viewModel?.IsMediaEnabled != true) { _window?.Close(); _window = null; } }
    private async Task OpenAsync()
    {
        // _window being non-null blocks a second dialog even while the button is re-enabled during
        // an earlier await.
        var vm = _viewModel; if (vm is null || vm.IsProcessing || _window is not null) return;
        // The context is captured before the await; if the DataContext changed meanwhile, vm is
        // stale and no dialog opens.
        if (!await vm.RefreshMediaAccessAsync() || !ReferenceEquals(vm, _viewModel)) return;
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var window = new MediaSettingsWindow(vm.MediaSettings, vm.MediaAccountUuid, vm.MediaForbiddenRoot, () => vm.RefreshMediaAccessAsync());
        _window = window;
        // The finally clears _window only if it still refers to this dialog, so a newer dialog
        // opened after Connect or detach nulled the field is kept.
        try { await window.ShowDialog(owner); }
        finally { if (ReferenceEquals(_window, window)) _window = null; }
    }
}
