/*
 * Checks that settings changed on the settings page reach the next launch: the installation
 * folder, RAM preset, full screen and language. It also checks that RAM presets clamp to the
 * page's bounds, and that blank, relative or file-nested installation folders are refused without
 * changing the saved folder.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Gml.Launcher.Assets.Resources;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;

namespace Gml.Launcher.Tests;

public class SettingsTests
{
    private static async Task<SettingsPageViewModel> OpenAsync(OverviewPageViewModel overview)
    {
        await overview.GoSettingsCommand.Execute();
        var page = Assert.IsType<SettingsPageViewModel>(overview.HostScreen.Router.GetCurrentViewModel());
        await page.Loading;
        return page;
    }

    [AvaloniaFact]
    public async Task SettingsChangedOnThePageAreWhatTheNextPlayHandsToTheGame()
    {
        using var launcher = new Launcher();
        var overview = await LaunchTests.SelectAsync(launcher, 0);
        var page = await OpenAsync(overview);
        try
        {
            // Moving the installation folder is why the game is expected under other/Survival
            // below.
            Assert.True(await page.ApplyInstallationFolderAsync(Path.Combine(launcher.Folder, "other")));
            await page.SetRamPresetCommand.Execute("2");
            page.FullScreen = true;
            // The language at index 2 is expected to write lang:zh_cn into options.txt.
            page.SelectedLanguage = page.AvailableLanguages[2];
            await page.SaveAsync();
            // Pending UI-thread work from saving runs before the test goes back to the overview.
            Dispatcher.UIThread.RunJobs();
            await overview.HostScreen.Router.NavigateBack.Execute();

            var play = overview.PlayCommand.Execute().ToTask();
            var game = Path.Combine(launcher.Folder, "other", "Survival");
            var arguments = await LaunchTests.GameArgumentsAsync(game);
            await overview.CancelQueueCommand.Execute();
            await play;
            // RAM preset 2 becomes -Xmx2048M as the first argument, and full screen adds
            // --fullscreen as the last.
            Assert.Equal("-Xmx2048M", arguments[0]);
            Assert.Equal("--fullscreen", arguments[^1]);
            Assert.Contains("lang:zh_cn", await File.ReadAllLinesAsync(Path.Combine(game, "options.txt")));
        }
        finally
        {
            // Choosing a language changes the shared resource culture. It is reset even if an
            // assertion fails, so other tests are unaffected.
            Resources.Culture = null;
        }
    }

    [AvaloniaFact]
    public async Task PresetsStayWithinTheBoundsAndBadFoldersAreRefused()
    {
        using var launcher = new Launcher();
        var page = await OpenAsync(await SignInTests.SignInAsync());
        // Preset 0 clamps up to MinRamValue, and the oversized preset 4096 clamps down to
        // MaxRamValue.
        await page.SetRamPresetCommand.Execute("0");
        Assert.Equal(page.MinRamValue, page.RamValue);
        await page.SetRamPresetCommand.Execute("4096");
        Assert.Equal(page.MaxRamValue, page.RamValue);

        var saved = page.InstallationFolder;
        var file = Path.Combine(launcher.Folder, "file");
        await File.WriteAllTextAsync(file, "");
        // A path under an existing file cannot be a folder. Each refused value must also put the
        // field back to the saved folder.
        foreach (var folder in new[] { " ", "relative/games", Path.Combine(file, "games") })
        {
            page.InstallationFolder = folder;
            Assert.False(await page.ApplyInstallationFolderAsync(folder));
            Assert.Equal(saved, page.InstallationFolder);
        }
    }
}
