using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Gml.Launcher.Core.Services;
using Gml.Launcher.Models;
using Gml.Launcher.ViewModels.Pages;
using Splat;

namespace Gml.Launcher.Tests;

public class LaunchTests
{
    /// <summary>
    /// The installation folder is saved only when no settings exist yet, so settings a test saved
    /// itself are kept. The method then signs in, waits for the profiles and selects the one at the
    /// given index.
    /// </summary>
    internal static async Task<OverviewPageViewModel> SelectAsync(Launcher launcher, int profile,
        string login = "player", string password = "player123")
    {
        var storage = Locator.Current.GetService<IStorageService>()!;
        if (await storage.GetAsync<SettingsInfo>(SettingsInfo.StorageKey) is null)
            await storage.SetAsync(SettingsInfo.StorageKey, new SettingsInfo { InstallationFolder = Games(launcher) });
        var overview = await SignInTests.SignInAsync(login, password);
        await overview.Loading;
        overview.ListViewModel.SelectedProfile = overview.ListViewModel.Profiles[profile];
        return overview;
    }

    internal static string Games(Launcher launcher) => Path.Combine(launcher.Folder, "games");

    /// <summary>Waits for the stand-in game to record its arguments, and gives them.</summary>
    internal static async Task<string[]> GameArgumentsAsync(string gameDirectory)
    {
        var path = Path.Combine(gameDirectory, "launch-arguments.txt");
        // The file can exist before anything is written to it, so the wait also needs a non-empty
        // length.
        await Launcher.UntilAsync(() => File.Exists(path) && new FileInfo(path).Length > 0);
        return await File.ReadAllLinesAsync(path);
    }

    [AvaloniaFact]
    public async Task PlayLandsTheFilesPreparesTheGameAndStartsIt()
    {
        using var launcher = new Launcher();
        var overview = await SelectAsync(launcher, 0);
        // Play is started but not awaited, because it runs until the queue is cancelled below.
        var play = overview.PlayCommand.Execute().ToTask();
        var game = Path.Combine(Games(launcher), "Survival");
        try
        {
            var arguments = await GameArgumentsAsync(game);
            Assert.Equal(["-Xmx4096M", "--username", "player"], arguments[..3]);
            Assert.Contains("lang:ru_ru", await File.ReadAllLinesAsync(Path.Combine(game, "options.txt")));
            Assert.True(File.Exists(Path.Combine(game, "mods", "sodium-0.6.5.jar")));
            Assert.True(File.Exists(Path.Combine(game, "mods", "hw-client-guard.jar")));
            Assert.True(File.Exists(Path.Combine(game, "config", "fancymenu", "customizablemenus.txt")));
            Assert.True(overview.IsProcessing);
        }
        finally
        {
            // Cancelling in finally lets the launch task end even when an assertion fails;
            // otherwise awaiting play would hang.
            await overview.CancelQueueCommand.Execute();
            await play;
        }

        Assert.False(overview.IsProcessing);
        // Once the session ends the mods button shows, and removing the profile deletes its game
        // folder.
        Assert.True(overview.IsModsButtonVisible);
        await overview.RemoveCommand.Execute();
        Assert.False(Directory.Exists(game));
    }
}
