using System.Reactive;
using Avalonia.ReactiveUI;
using Gml.Launcher.ViewModels;

namespace Gml.Launcher.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow() => InitializeComponent();

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        ViewModel?.OnClosed.OnNext(Unit.Default);
    }
}
