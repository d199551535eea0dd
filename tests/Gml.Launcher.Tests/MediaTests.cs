/*
 * Exercises the media recordings feature end to end. Revoking access through a refreshed media
 * reply empties the saved recordings folder. Playing passes a media-folder argument and installs
 * media files only for the account with access. Folder validation accepts only full paths outside
 * the game root. The first two tests drive a headless launcher through LaunchTests.SelectAsync and
 * intercepted HTTP replies, while the last calls MediaSettingsStore.ValidateFolder directly.
 */
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Tests;

public class MediaTests
{
    [AvaloniaFact]
    public async Task SavedRecordingsFolderIsEmptiedWhenAccessIsRevoked()
    {
        using var launcher = new Launcher();
        var overview = await LaunchTests.SelectAsync(launcher, 1);
        Assert.True(overview.IsMediaEnabled);
        var store = overview.MediaSettings;
        // The recordings folder must exist before the replay file is written into it, so the
        // settings are saved and the folder resolved first.
        await store.SaveAsync(overview.MediaAccountUuid, Path.Combine(launcher.Folder, "media"), overview.MediaForbiddenRoot);
        var recordings = store.RecordingsFolder(overview.MediaAccountUuid, store.Load(overview.MediaAccountUuid));
        var replay = Path.Combine(recordings, "replay.zip");
        await File.WriteAllTextAsync(replay, "recording");

        // From here every request whose path ends in /media gets a reply saying access is
        // disabled, and the refresh below reads that reply.
        launcher.Intercept = request => request.RequestUri!.AbsolutePath.EndsWith("/media")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"enabled":false,"epoch":1}""") }
            : null;
        Assert.False(await overview.RefreshMediaAccessAsync());
        // Revocation must both turn the flag off and remove the replay file, yet the recordings
        // folder itself must remain.
        Assert.False(overview.IsMediaEnabled || File.Exists(replay));
        Assert.True(Directory.Exists(recordings));
    }

    [AvaloniaFact]
    public async Task PlayHandsTheRecordingsFolderOnlyWithAccess()
    {
        using var launcher = new Launcher();
        var game = Path.Combine(LaunchTests.Games(launcher), "Creative");
        // The two accounts differ in media access: only player is expected to get the folder
        // argument and installed media, so builder's pass checks the opposite outcome.
        foreach (var (login, password) in new[] { ("player", "player123"), ("builder", "build123") })
        {
            var overview = await LaunchTests.SelectAsync(launcher, 1, login, password);
            if (overview.IsMediaEnabled)
                await overview.MediaSettings.SaveAsync(overview.MediaAccountUuid, Path.Combine(launcher.Folder, "media"),
                    overview.MediaForbiddenRoot);
            Directory.CreateDirectory(game);
            // Removing the old argument file ensures the arguments read below come from this
            // launch rather than from the previous account's.
            File.Delete(Path.Combine(game, "launch-arguments.txt"));
            var play = overview.PlayCommand.Execute().ToTask();
            var arguments = await LaunchTests.GameArgumentsAsync(game);
            // Cancelling after the arguments are read ends the play command, so it can be awaited
            // before the next account signs in.
            await overview.CancelQueueCommand.Execute();
            await play;
            var hasMedia = login == "player";
            Assert.Equal(hasMedia, arguments.Any(argument => argument.StartsWith("-Dlorrino.media.folder=")));
            Assert.Equal(hasMedia, MediaProfilePolicy.InstalledMediaExists(game));
            await overview.LogoutCommand.Execute();
        }
    }

    [Fact]
    public void MediaFolderMustBeAFullPathOutsideTheGameFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "games");
        // A path containing .. is normalised: games/../media resolves to media beside the games
        // folder under the temp directory. Blank, relative, the root itself and a folder inside
        // the root are each refused.
        Assert.Equal(Path.Combine(Path.GetTempPath(), "media"), MediaSettingsStore.ValidateFolder(root + "/../media", root));
        foreach (var folder in new[] { " ", "media", root, Path.Combine(root, "Creative", "media") })
            Assert.Throws<ArgumentException>(() => MediaSettingsStore.ValidateFolder(folder, root));
    }
}
