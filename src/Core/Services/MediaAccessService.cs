/*
 * Asks a launcher API endpoint, using the account token as a bearer credential, whether media is
 * enabled and for which epoch, and returns that as a State. A response is accepted only with
 * status 200, a body of at most 4096 characters, a boolean enabled field and a non-negative
 * integer epoch; anything else throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services;

public sealed class MediaAccessService
{
    /// <summary>
    /// Redirects are disabled, so a 3xx reply is not followed and fails the 200 status check; the
    /// 15-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly HttpClient _client;

    public sealed record State(bool Enabled, long Epoch);

    /// <summary>
    /// Passing null uses the shared client, while a supplied client keeps whatever redirect and
    /// timeout settings it was built with.
    /// </summary>
    public MediaAccessService(HttpClient? client = null) => _client = client ?? SharedClient;

    /// <summary>
    /// A blank token returns false without any request, but network, status and parsing failures
    /// propagate as exceptions rather than becoming false.
    /// </summary>
    public async Task<bool> IsEnabledAsync(string accessToken, CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace(accessToken) && (await GetStateAsync(accessToken, cancellationToken)).Enabled;

    public async Task<State> GetStateAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) throw new UnauthorizedAccessException("Account token is missing.");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "https://launcher-api.example/api/v1/launcher/media");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _client.SendAsync(request, cancellationToken);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("Media access could not be verified.");
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        if (json.Length > 4096) throw new InvalidDataException("Invalid media response.");
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("enabled", out var enabled)
            || (enabled.ValueKind != JsonValueKind.True && enabled.ValueKind != JsonValueKind.False))
            throw new InvalidDataException("Invalid media response.");
        // TryGetInt64 refuses fractional or out-of-range numbers, so an epoch of 1.5 is rejected
        // just like a negative one.
        if (!document.RootElement.TryGetProperty("epoch", out var epochValue)
            || !epochValue.TryGetInt64(out var epoch) || epoch < 0)
            throw new InvalidDataException("Invalid media generation.");
        return new State(enabled.GetBoolean(), epoch);
    }
}
