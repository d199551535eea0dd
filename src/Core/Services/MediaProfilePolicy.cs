/*
 * Recognizes the three jar file names that make up the media profile, either in the game's mods
 * folder or in a list of paths, and treats a partial set in a list as an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gml.Launcher.Core.Services;

public static class MediaProfilePolicy
{
    public const string Flashback = "Flashback-0.39.10-for-MC1.21.4.jar";
    public const string Addon = "emotecraft-flashback-addon-1.0.1.jar";
    public const string Companion = "lorrino-media-1.0.0.jar";

    public static bool InstalledMediaExists(string gameDirectory)
        => new[] { Flashback, Addon, Companion }
            .Any(name => File.Exists(Path.Combine(gameDirectory, "mods", name)));

    public static bool ContainsMedia(IEnumerable<string> paths)
    {
        // Backslashes become slashes so that Windows-style paths yield their file name on any OS,
        // and matching is exact and case-sensitive.
        var present = paths.Select(p => Path.GetFileName(p.Replace('\\', '/'))).ToHashSet(StringComparer.Ordinal);
        var count = new[] { Flashback, Addon, Companion }.Count(present.Contains);
        // Zero names returns false and all three returns true, while one or two throws, e.g. a
        // list holding only the companion jar.
        return count is 0 or 3
            ? count == 3
            : throw new InvalidDataException("Медиа-профиль получен не полностью. Обновите файлы игры.");
    }
}
