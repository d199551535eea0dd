using System.Diagnostics;
using System.Text.RegularExpressions;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Tests;

/// <summary>
/// Each test works in its own temporary root, and disposing deletes the root with everything under
/// it, so files written by one test never reach another.
/// </summary>
public sealed class GameServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("game-test-").FullName;
    private string Game => Path.Combine(_root, "game");
    /// <summary>
    /// The marker sits directly in the game folder under the name the notification service uses, so
    /// the tests check the same path the service reads.
    /// </summary>
    private string Marker => Path.Combine(Game, GameDisconnectNotificationService.MarkerName);

    public void Dispose() => Directory.Delete(_root, true);

    private static byte[] Asset(string name) =>
        File.ReadAllBytes(Path.Combine(Launcher.RepositoryRoot, "src", "Assets", "ManagedClient", name));

    /// <summary>
    /// options.txt is written only when lines are given; with none, the service must create the
    /// file itself. The null-forgiving operator lets a null language reach the service so its
    /// fallback can be checked.
    /// </summary>
    private async Task<string[]> Options(string? language, params string[] lines)
    {
        var path = Path.Combine(Game, "options.txt");
        if (lines.Length > 0)
        {
            Directory.CreateDirectory(Game);
            File.WriteAllLines(path, lines);
        }

        await new GameOptionsService().PrepareAsync(Game, language!);
        return File.ReadAllLines(path);
    }

    [Fact]
    public async Task OptionsKeepUnmanagedLinesAndRewriteEachManagedKeyOnce()
    {
        // The first lang line keeps its place and its key spelling with the new value, and the
        // later one is dropped. tutorialStep is rewritten in place, lines with no colon or an
        // empty key stay, and managed keys missing from the input are appended in a fixed order.
        Assert.Equal(
        [
            "LANG:ru_ru", "fov:0.5", "no colon", ":x", "tutorialStep:none", "version:4189",
            "onboardAccessibility:false", "skipMultiplayerWarning:true",
            "key_key.socialInteractions:key.keyboard.unknown", "key_key.voice_chat_group:key.keyboard.unknown",
            "key_key.firstperson.toggle:key.keyboard.unknown"
        ], await Options("ru-RU", "LANG:xx", "fov:0.5", "no colon", ":x", "lang:yy", "tutorialStep:movement"));
    }

    [Fact]
    public async Task OptionsMapTheLanguageCode()
    {
        // Only en-US and zh-CN map to their own codes; any other language, and null, falls back to
        // ru_ru.
        foreach (var (code, language) in new[] { ("en-US", "en_us"), ("zh-CN", "zh_cn"), ("de-DE", "ru_ru"), (null, "ru_ru") })
            Assert.Contains("lang:" + language, await Options(code));
    }

    [Fact]
    public async Task OptionsKeepTheLastValidVersionOrFallBack()
    {
        // Negative, padded, zero and non-numeric versions are all rejected, so the fallback 4189
        // is written at the top and exactly one version line remains in any spelling.
        var lines = await Options("en-US", "VERSION:-1", "version: 5", "Version:0", "version:x");
        Assert.Equal("version:4189", lines[0]);
        Assert.Single(lines, l => l.StartsWith("version", StringComparison.OrdinalIgnoreCase));
        // Of two valid values the last one, 4000, is kept, and it beats the fallback 4189 even
        // though it is lower.
        Assert.Equal("version:4000", (await Options("en-US", "version:3955", "VERSION:4000", "version:x"))[0]);
    }

    [Fact]
    public async Task ClientGuardInstallsTheJarOnlyWhenChangedAndClearsTheMarker()
    {
        var jar = Path.Combine(Game, "mods", "hw-client-guard.jar");
        var guard = new ManagedClientGuardService();
        Directory.CreateDirectory(Game);
        File.WriteAllText(Marker, "server-disconnected");
        // The first run copies the bundled jar into mods and deletes a pending disconnect marker.
        await guard.PrepareAsync(Game);
        Assert.Equal(Asset("client-guard.jar"), File.ReadAllBytes(jar));
        Assert.False(File.Exists(Marker));

        // An unchanged jar must not be rewritten, and the old timestamp proves the second run left
        // it alone.
        var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(jar, old);
        await guard.PrepareAsync(Game);
        Assert.Equal(old, File.GetLastWriteTimeUtc(jar));

        // Changed content is replaced, so the check compares contents and not just whether the
        // file exists.
        File.WriteAllText(jar, "changed");
        await guard.PrepareAsync(Game);
        Assert.Equal(Asset("client-guard.jar"), File.ReadAllBytes(jar));

        File.WriteAllText(Marker, "server-disconnected");
        // A token that is already cancelled aborts before any work, so the marker from the last
        // session survives.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => guard.PrepareAsync(Game, new CancellationToken(true)));
        Assert.True(File.Exists(Marker));
    }

    [Fact]
    public async Task MenuInstallsLayoutsAndKeepsTheFirstBackup()
    {
        var menu = Path.Combine(Game, "config", "fancymenu");
        var pause = Path.Combine(menu, "customization", "pause_screen_layout.txt");
        // Backups go beside the game folder, under the game's name and a version tag, not inside
        // the game folder.
        var backups = Path.Combine(_root, ".hw-launcher-backups", "game", "menus-before-1.2.0.1");
        Directory.CreateDirectory(Path.GetDirectoryName(pause)!);
        File.WriteAllText(pause, "first");
        var service = new ManagedMenuService();
        // The first run copies the existing layout aside before overwriting it.
        await service.PrepareAsync(Game);
        foreach (var (asset, file) in new[]
                 {
                     ("pause.txt", "customization/pause_screen_layout.txt"), ("title.txt", "customization/title_screen_layout.txt"),
                     ("background.png", "assets/background.png"), ("logo.png", "assets/minecraft_title_mini.png")
                 })
            Assert.Equal(Asset(asset), File.ReadAllBytes(Path.Combine(menu, file)));
        Assert.True(File.Exists(Path.Combine(menu, "customizablemenus.txt")));
        var backup = Path.Combine(backups, "config", "fancymenu", "customization", "pause_screen_layout.txt");
        Assert.Equal("first", File.ReadAllText(backup));

        // A later run still overwrites the changed layout but keeps the first backup, and the
        // backup folder holds exactly one file.
        File.WriteAllText(pause, "second");
        await service.PrepareAsync(Game);
        Assert.Equal("first", File.ReadAllText(backup));
        Assert.Equal(Asset("pause.txt"), File.ReadAllBytes(pause));
        Assert.Single(Directory.GetFiles(backups, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task MenuRegistrationGetsTheHeaderAndEachClassBlockOnce()
    {
        var path = Path.Combine(Game, "config", "fancymenu", "customizablemenus.txt");
        var service = new ManagedMenuService();
        await service.PrepareAsync(Game);
        await service.PrepareAsync(Game);
        // Two runs on a fresh folder give the header and one block per menu class exactly once,
        // with "\n" line ends.
        Assert.Equal("type = customizablemenus\n\nnet.minecraft.class_442 {\n}\n\nnet.minecraft.class_433 {\n}\n",
            File.ReadAllText(path));

        // The header goes in front of a file that lacks it, an existing indented block keeps its
        // body, and only the missing class is added, each once even over two runs.
        File.WriteAllText(path, "  net.minecraft.class_442 {\n  x = 1\n}\n");
        await service.PrepareAsync(Game);
        await service.PrepareAsync(Game);
        var text = File.ReadAllText(path);
        Assert.StartsWith("type = customizablemenus\n  net.minecraft.class_442 {\n  x = 1\n}\n", text);
        Assert.Equal(1, Regex.Count(text, "class_442"));
        Assert.Equal(1, Regex.Count(text, "class_433"));
    }

    [Fact]
    public void TryConsumeReadsAMarkerOnce()
    {
        Directory.CreateDirectory(Game);
        // Only "server-disconnected", with or without a trailing newline, counts. The marker is
        // deleted on read even when its content does not match.
        File.WriteAllText(Marker, "server-disconnected\n");
        Assert.True(GameDisconnectNotificationService.TryConsume(Game));
        Assert.False(File.Exists(Marker));
        Assert.False(GameDisconnectNotificationService.TryConsume(Game));
        File.WriteAllText(Marker, "other");
        Assert.False(GameDisconnectNotificationService.TryConsume(Game));
        Assert.False(File.Exists(Marker));
    }

    [Fact]
    public async Task TrackReportsTheExitThenTheDisconnect()
    {
        Directory.CreateDirectory(Game);
        File.WriteAllText(Marker, "server-disconnected");
        var calls = new List<string>();
        // Continuations run asynchronously, so TrySetResult does not run the test's continuation
        // inline on the exit handler's thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The process exits at once; the exit callback must fire before the disconnect callback.
        using var process = Process.Start("sh", ["-c", "exit 0"]);
        using var registration = new GameDisconnectNotificationService().Track(process, Game,
            () => { calls.Add("disconnected"); done.TrySetResult(); }, () => calls.Add("exited"));
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(["exited", "disconnected"], calls);
    }

    [Fact]
    public async Task DisposedTrackIgnoresTheExit()
    {
        Directory.CreateDirectory(Game);
        File.WriteAllText(Marker, "server-disconnected");
        var called = false;
        using var process = Process.Start("sleep", "5");
        // Disposing the registration before the exit means neither callback fires and the marker
        // is left unread.
        new GameDisconnectNotificationService().Track(process, Game, () => called = true, () => called = true).Dispose();
        process.Kill();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(called);
        Assert.True(File.Exists(Marker));
    }

    [Fact]
    public async Task StopKillsOnlyARunningOtherProcess()
    {
        var manager = new GameProcessManager();
        // Stop returns false for null, for the current process and for a process that has already
        // exited; only a running other process is killed and gives true.
        Assert.False(manager.Stop(null));
        using var self = Process.GetCurrentProcess();
        Assert.False(manager.Stop(self));
        using var process = Process.Start("sleep", "30");
        Assert.True(manager.Stop(process));
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(manager.Stop(process));
    }

    [Fact]
    public async Task TrackKillsOnCancellationUntilDisposed()
    {
        var manager = new GameProcessManager();
        using var first = Process.Start("sleep", "30");
        using var cancellation = new CancellationTokenSource();
        // Cancelling while the registration is still held kills the process.
        using (manager.Track(first, cancellation.Token)) cancellation.Cancel();
        await first.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));

        using var second = Process.Start("sleep", "30");
        using var later = new CancellationTokenSource();
        // After the registration is disposed a cancellation no longer kills. The 200 ms wait shows
        // the process is still running, then CancelAndStop ends it.
        manager.Track(second, later.Token).Dispose();
        later.Cancel();
        Assert.False(second.WaitForExit(200));
        manager.CancelAndStop(null, second);
        await second.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task CompletionRestoresFirstAndSurvivesASlowOrFailingPresence()
    {
        var calls = new List<string>();
        // The restore callback must run before the presence callback.
        await GameSessionCompletionService.CompleteAsync(() => calls.Add("restore"),
            () => { calls.Add("presence"); return Task.CompletedTask; });
        Assert.Equal(["restore", "presence"], calls);

        var watch = Stopwatch.StartNew();
        // A presence task that never finishes is dropped after the 100 ms timeout; the range
        // allows for slow machines while still catching a hang.
        await GameSessionCompletionService.CompleteAsync(() => { }, () => new TaskCompletionSource().Task,
            TimeSpan.FromMilliseconds(100));
        Assert.InRange(watch.ElapsedMilliseconds, 50, 2000);
        // A presence callback that throws must not fail the completion.
        await GameSessionCompletionService.CompleteAsync(() => { }, () => throw new InvalidOperationException());
    }

    [Fact]
    public void MediaProfileNeedsAllThreeJarsOrNone()
    {
        // Matching is by file name, so both separator styles and a full path count, and unrelated
        // jars are ignored.
        Assert.True(MediaProfilePolicy.ContainsMedia([@"mods\" + MediaProfilePolicy.Flashback,
            @"C:\game\mods\" + MediaProfilePolicy.Addon, "mods/" + MediaProfilePolicy.Companion, "mods/other.jar"]));
        Assert.False(MediaProfilePolicy.ContainsMedia(["mods/other.jar"]));
        // A partial set is an error rather than false.
        Assert.Throws<InvalidDataException>(() => MediaProfilePolicy.ContainsMedia([@"mods\" + MediaProfilePolicy.Addon]));
    }

    [Fact]
    public void InstalledMediaExistsWithAnyOneJar()
    {
        var mods = Directory.CreateDirectory(Path.Combine(Game, "mods")).FullName;
        File.WriteAllText(Path.Combine(mods, "other.jar"), "");
        // Unlike ContainsMedia, this is true as soon as any single media jar is present.
        Assert.False(MediaProfilePolicy.InstalledMediaExists(Game));
        File.WriteAllText(Path.Combine(mods, MediaProfilePolicy.Companion), "");
        Assert.True(MediaProfilePolicy.InstalledMediaExists(Game));
    }
}
