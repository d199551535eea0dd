/*
 * Asks the site which sign-in step an account needs by posting the login and password as JSON and
 * mapping the reply to a LauncherAuthStep. A 401 means bad credentials. Any other non-200 status,
 * malformed JSON or unknown State value yields Unavailable, while network exceptions propagate.
 * IsValidCode checks only the format of a second-factor code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gml.Launcher.Core.Services;

public sealed class LauncherTwoFactorStepService
{
    /// <summary>
    /// Redirects are not followed, so a redirect reply is a non-200 status and maps to Unavailable.
    /// This client is used whenever none is injected.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    private readonly HttpClient _client;

    public LauncherTwoFactorStepService(HttpClient? client = null)
    {
        _client = client ?? SharedClient;
    }

    public async Task<LauncherAuthStep> CheckAsync(string login, string password, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(
            "https://site.example/launcher-auth-step.php",
            new { login, password },
            cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return LauncherAuthStep.InvalidCredentials;
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            return LauncherAuthStep.Unavailable;

        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("State", out var value) ||
                value.ValueKind != JsonValueKind.String)
            {
                return LauncherAuthStep.Unavailable;
            }

            return value.GetString() switch
            {
                "code_required" => LauncherAuthStep.CodeRequired,
                "password_only" => LauncherAuthStep.PasswordOnly,
                "setup_required" => LauncherAuthStep.SetupRequired,
                _ => LauncherAuthStep.Unavailable
            };
        }
        catch (JsonException)
        {
            return LauncherAuthStep.Unavailable;
        }
    }

    /// <summary>
    /// Accepts exactly six digits or twenty hex characters; \z rejects a trailing newline that $
    /// would let through.
    /// </summary>
    public static bool IsValidCode(string code) => Regex.IsMatch(
        code,
        @"^(?:[0-9]{6}|[a-fA-F0-9]{20})\z",
        RegexOptions.CultureInvariant);
}
