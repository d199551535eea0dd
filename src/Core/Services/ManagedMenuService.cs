/*
 * Installs four embedded menu resources under config/fancymenu in the game directory and makes
 * sure the registration file lists two screen entries. Each resource is compared byte for byte
 * with the file on disk and written atomically only when it differs, after a one-time backup of
 * the prior file. Backups go to a folder beside the game directory and are never overwritten, so
 * the first copy taken is the one kept.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services;

// Installs the managed FancyMenu layouts into the game directory.
public sealed class ManagedMenuService
{
    /// <summary>
    /// Pairs of embedded resource name suffix and the path relative to the fancymenu folder where
    /// that resource is installed.
    /// </summary>
    private static readonly (string Resource, string Installed)[] Files =
    [
        ("pause.txt", "customization/pause_screen_layout.txt"),
        ("title.txt", "customization/title_screen_layout.txt"),
        ("background.png", "assets/background.png"),
        ("logo.png", "assets/minecraft_title_mini.png")
    ];

    public async Task PrepareAsync(string gameDirectory, CancellationToken cancellationToken = default)
    {
        var menuDirectory = Path.Combine(gameDirectory, "config", "fancymenu");
        foreach (var (resource, installed) in Files)
        {
            var path = Path.Combine(menuDirectory, installed);
            await using var input = typeof(ManagedMenuService).Assembly.GetManifestResourceStream("BraneVia.ManagedClient." + resource)
                ?? throw new InvalidOperationException("Missing managed Minecraft menu: " + resource);
            await using var buffer = new MemoryStream();
            await input.CopyToAsync(buffer, cancellationToken);
            var expected = buffer.ToArray();
            var existing = File.Exists(path) ? await File.ReadAllBytesAsync(path, cancellationToken) : null;
            // Unchanged files are skipped entirely, so neither a backup nor a write happens for
            // them.
            if (existing is not null && expected.AsSpan().SequenceEqual(existing)) continue;
            // The installed paths sit in subfolders such as customization or assets that may not
            // exist yet in a fresh game directory.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await BackupExistingAsync(gameDirectory, path, cancellationToken);
            await AtomicFileWriter.WriteBytesAsync(path, expected, cancellationToken);
        }

        var registrationPath = Path.Combine(menuDirectory, "customizablemenus.txt");
        // A missing registration file starts from the header line alone, and an existing file that
        // lacks the header gets it prepended.
        var registration = File.Exists(registrationPath) ? await File.ReadAllTextAsync(registrationPath, cancellationToken) : "type = customizablemenus\n";
        var updated = registration.Contains("type = customizablemenus", StringComparison.Ordinal) ? registration : "type = customizablemenus\n" + registration;
        foreach (var name in new[] { "net.minecraft.class_442", "net.minecraft.class_433" })
        {
            // The multiline pattern matches a line that starts with the name, after optional
            // whitespace, followed by an opening brace, so an entry such as "
            // net.minecraft.class_433 {" counts as present and is not appended twice.
            if (!Regex.IsMatch(updated, @"(?m)^\s*" + Regex.Escape(name) + @"\s*\{"))
                updated += "\n" + name + " {\n}\n";
        }

        if (updated != registration || !File.Exists(registrationPath))
        {
            await BackupExistingAsync(gameDirectory, registrationPath, cancellationToken);
            await AtomicFileWriter.WriteTextAsync(registrationPath, updated, cancellationToken);
        }
    }

    private static async Task BackupExistingAsync(string gameDirectory, string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return;
        var parent = Path.GetDirectoryName(gameDirectory)!;
        var name = Path.GetFileName(gameDirectory);
        var relative = Path.GetRelativePath(gameDirectory, path);
        var backup = Path.Combine(parent, ".hw-launcher-backups", name, "menus-before-1.2.0.1", relative);
        if (File.Exists(backup)) return;
        var content = await File.ReadAllBytesAsync(path, cancellationToken);
        await AtomicFileWriter.WriteBytesAsync(backup, content, cancellationToken);
    }
}
