/*
 * Resolves a ReactiveUI view for each page view model by matching on its runtime type, creating
 * the matching page view and setting its DataContext to that view model. The contract argument is
 * ignored, and any other type, null included, throws ArgumentOutOfRangeException.
 */
using System;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Pages;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.Core.Helpers;

public class AppViewLocator : IViewLocator, IEnableLogger
{
    public IViewFor? ResolveView<T>(T? viewModel, string? contract = null) => viewModel switch
    {
        ModsPageViewModel context => new ModsPageView { DataContext = context },
        OverviewPageViewModel context => new OverviewPageView { DataContext = context },
        ProfilePageViewModel context => new ProfilePageView { DataContext = context },
        SettingsPageViewModel context => new SettingsPageView { DataContext = context },
        LoginPageViewModel context => new LoginPageView { DataContext = context },
        _ => throw new ArgumentOutOfRangeException(nameof(viewModel))
    };
}
