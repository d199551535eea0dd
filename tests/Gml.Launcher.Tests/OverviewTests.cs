/*
 * Checks that the overview's profile list shows the backend's two profiles in order and starts
 * loaded with nothing selected, and that the home command clears a selection made on the list.
 */
using System.Reactive.Linq;
using Avalonia.Headless.XUnit;

namespace Gml.Launcher.Tests;

public class OverviewTests
{
    [AvaloniaFact]
    public async Task ProfilesOfTheBackendReachTheListAndCanBeSelected()
    {
        using var launcher = new Launcher();
        var overview = await SignInTests.SignInAsync();
        await overview.Loading;
        var list = overview.ListViewModel;
        Assert.Equal(["Survival", "Creative"], list.Profiles.Select(profile => profile.Name));
        Assert.True(list.HasItems && !list.IsNotLoaded && !list.HasSelectedItem);
        list.SelectedProfile = list.Profiles[1];
        Assert.True(list.HasSelectedItem);
        await overview.HomeCommand.Execute();
        Assert.False(list.HasSelectedItem);
    }
}
