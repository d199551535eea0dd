/*
 * Copies an embedded guard jar into the game's mods folder, rewriting it only when the bytes on
 * disk differ, then removes the disconnect-notification marker file from the game directory.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services;

// Installs the managed client guard jar into the game directory.
public sealed class ManagedClientGuardService
{
    public async Task PrepareAsync(string gameDirectory, CancellationToken cancellationToken = default)
    {
        var modsPath = Path.Combine(gameDirectory, "mods", "hw-client-guard.jar");
        await using var resource = typeof(ManagedClientGuardService).Assembly.GetManifestResourceStream("BraneVia.ManagedClient.client-guard.jar")
            ?? throw new InvalidOperationException("Missing managed Minecraft guard");
        await using var buffer = new MemoryStream();
        await resource.CopyToAsync(buffer, cancellationToken);
        var expected = buffer.ToArray();
        // A missing jar yields null, so either an absent file or any byte difference triggers the
        // atomic rewrite; identical content is left untouched.
        var existing = File.Exists(modsPath) ? await File.ReadAllBytesAsync(modsPath, cancellationToken) : null;
        if (existing is null || !expected.AsSpan().SequenceEqual(existing))
        {
            await AtomicFileWriter.WriteBytesAsync(modsPath, expected, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Runs even when the jar was already current, and the cancellation check before it keeps a
        // cancelled call from removing the marker; File.Delete does not fail when the marker file
        // is simply absent.
        File.Delete(Path.Combine(gameDirectory, GameDisconnectNotificationService.MarkerName));
    }
}
