/*
 * Builds the overview page view and, in code, adds a media panel to the second column of its root
 * grid.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using GamerVII.Notification.Avalonia.Controls;
using Gml.Launcher.Views.Components;
using Gml.Launcher.ViewModels.Pages;
using GmlCore.Interfaces;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class OverviewPageView : ReactiveUserControl<OverviewPageViewModel>
{
    public OverviewPageView()
    {
        this.WhenActivated(disposables =>
        {
        });
        InitializeComponent();

        // Content holds the loaded XAML only after InitializeComponent. If that root is not a
        // Grid, no media panel is added.
        if (Content is Grid rootGrid)
        {
            var mediaPanel = new MediaPanelView();
            Grid.SetColumn(mediaPanel, 1);
            rootGrid.Children.Add(mediaPanel);
        }
    }
}
