/*
 * Rewrites the game's options.txt before launch so that a fixed set of keys holds launcher-chosen
 * values and every other line stays in its order. A managed key is replaced at its first
 * occurrence, and later duplicates are dropped. Managed keys missing from the file are appended at
 * the end, and the result is saved through AtomicFileWriter.
 */
using System.Globalization;

namespace Gml.Launcher.Core.Services;

public sealed class GameOptionsService
{
    /// <summary>
    /// This version is written when the file has no valid version line, for example on a first
    /// launch.
    /// </summary>
    private const int Minecraft1214DataVersion = 4189;

    public async Task PrepareAsync(
        string gameDirectory,
        string languageCode,
        CancellationToken cancellationToken = default)
    {
        var optionsPath = Path.Combine(gameDirectory, "options.txt");
        var current = File.Exists(optionsPath)
            ? await File.ReadAllLinesAsync(optionsPath, cancellationToken)
            : [];
        var version = ReadOptionsVersion(current);
        // Any other code, including an empty one, falls back to ru_ru.
        var language = languageCode switch
        {
            "en-US" => "en_us",
            "zh-CN" => "zh_cn",
            _ => "ru_ru"
        };

        var managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["version"] = version,
            ["lang"] = language,
            ["onboardAccessibility"] = "false",
            ["tutorialStep"] = "none",
            ["skipMultiplayerWarning"] = "true",
            ["key_key.socialInteractions"] = "key.keyboard.unknown",
            ["key_key.voice_chat_group"] = "key.keyboard.unknown",
            ["key_key.firstperson.toggle"] = "key.keyboard.unknown"
        };

        var lines = new List<string>(current.Length + managed.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in current)
        {
            var separator = line.IndexOf(':');
            // A line without a colon gets an empty key, which is not managed, so it passes through
            // unchanged.
            var key = separator < 0 ? string.Empty : line[..separator];
            if (!managed.TryGetValue(key, out var value))
            {
                lines.Add(line);
                continue;
            }

            if (!seen.Add(key)) continue;
            // Keys match case-insensitively and keep the file's casing, except version, which is
            // normalised, so Version:3955 becomes version:3955.
            lines.Add((key.Equals("version", StringComparison.OrdinalIgnoreCase) ? "version" : key) + ":" + value);
        }

        foreach (var pair in managed)
        {
            if (seen.Add(pair.Key)) lines.Add(pair.Key + ":" + pair.Value);
        }

        Directory.CreateDirectory(gameDirectory);
        await AtomicFileWriter.WriteTextAsync(
            optionsPath,
            string.Join(Environment.NewLine, lines) + Environment.NewLine,
            cancellationToken);
    }

    private static string ReadOptionsVersion(string[] lines)
    {
        // The last valid line wins. NumberStyles.None rejects signs and spaces, so "version:
        // 3955", "version:-1" and "version:0" are ignored, and 4189 stays if nothing parses.
        var version = Minecraft1214DataVersion;
        foreach (var line in lines)
        {
            var separator = line.IndexOf(':');
            if (separator > 0 && line[..separator].Equals("version", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line[(separator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
                && parsed > 0)
            {
                version = parsed;
            }
        }

        return version.ToString(CultureInfo.InvariantCulture);
    }
}
