using System.Globalization;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Shows times in Moscow time (UTC+3), whatever the machine's zone.
/// </summary>
public static class MoscowTimeFormatter
{
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);

    public static string Format(DateTimeOffset value, string format) =>
        value.ToOffset(MoscowOffset).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a date of the site (one without a zone is UTC); blank or unreadable input gives "-".
    /// </summary>
    public static string FormatDate(string? value) =>
        !string.IsNullOrWhiteSpace(value) && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var date)
            ? Format(date, "dd.MM.yyyy HH:mm")
            : "-";
}
