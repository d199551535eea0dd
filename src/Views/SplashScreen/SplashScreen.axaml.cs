using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Gml.Launcher.Configs;
using Gml.Launcher.ViewModels;

namespace  Gml.Launcher.Views.SplashScreen;

/// <summary>
/// Псевдо главное окно, по факту тут происходит крутёж прогрузки
/// чтобы не было видно действий за окном.
/// </summary>
public partial class SplashScreen : ReactiveWindow<SplashScreenViewModel>
{
    public SplashScreen()
    {
        // Loads the markup, whose compiled bindings expect a SplashScreenViewModel as DataContext.
        InitializeComponent();
    }

    /// <summary>
    /// Создает новый экран кастомной оболочки.
    /// </summary>
    public MainWindow GetMainWindow()
    {
        // Each call builds a fresh window and view model; nothing is cached, so calling twice
        // yields two separate windows.
        return new MainWindow()
            { DataContext = new MainWindowViewModel(null, null, null) };
    }
}
