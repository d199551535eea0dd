/*
 * A client for a server join queue on the launcher API. Joining posts the server name, reading the
 * state sends a GET, and leaving sends a DELETE, each to the same address with the account's
 * bearer token. Join and state replies go through one strict parser that turns a 200 JSON reply
 * into a State record or throws InvalidDataException, while any other status throws
 * HttpRequestException. A blank token throws UnauthorizedAccessException before anything is sent.
 * The client is either one passed in or a static one shared by every instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// The launcher API's server queue: join a server's queue, read where the player stands, leave.
/// </summary>
public sealed class ServerQueueService
{
    private const string QueueAddress = "https://launcher-api.example/api/v1/launcher/queue";

    /// <summary>
    /// Redirects are not followed, so the bearer token is not sent to another address.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly HttpClient _client;

    /// <summary>
    /// Admitted is true for the "admitted" state and false for "waiting"; Position is at least 1
    /// while waiting and at least 0 once admitted, and EtaSeconds is never negative.
    /// </summary>
    public sealed record State(bool Admitted, int Position, string Lane, int EtaSeconds, string Server);

    /// <summary>
    /// A test can pass its own client; otherwise every instance uses the static client with its
    /// 15-second timeout.
    /// </summary>
    public ServerQueueService(HttpClient? client = null) => _client = client ?? SharedClient;

    /// <summary>
    /// The body is a JSON object with a single server property, for example {"server":"lobby"}.
    /// </summary>
    public Task<State> JoinAsync(string accessToken, string server, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, accessToken, JsonContent.Create(new { server }), cancellationToken);

    public Task<State> GetStateAsync(string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, accessToken, null, cancellationToken);

    public async Task LeaveAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        using var response = await _client.SendAsync(Request(HttpMethod.Delete, accessToken, null), cancellationToken);
        // Both 204 and 200 count as having left; any other status, a redirect included, throws.
        if (response.StatusCode is not (HttpStatusCode.NoContent or HttpStatusCode.OK))
            throw new HttpRequestException("The queue could not be left.");
    }

    /// <summary>
    /// Only a 200 reply of at most 4096 characters counts, with a known state, a position (at least 1 while
    /// waiting), a lane, a wait in seconds and the server, each of its JSON kind.
    /// </summary>
    private async Task<State> SendAsync(HttpMethod method, string accessToken, HttpContent? content,
        CancellationToken cancellationToken)
    {
        using var response = await _client.SendAsync(Request(method, accessToken, content), cancellationToken);
        // With the shared client, a redirect arrives here as its own 3xx status and is refused
        // like any other non-200 reply.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException("The queue state could not be read.");
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // The whole body is read first, and then its length in characters is checked before any
        // parsing.
        if (json.Length > 4096) throw new InvalidDataException("Invalid queue response.");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Each check runs only if the previous one passed, so every out variable used in the
            // return is assigned. For example, "waiting" with position 0 fails, while "admitted"
            // with position 0 passes. GetString on a state that is not a string throws
            // InvalidOperationException, which the catch turns into the same invalid-response
            // error.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("state", out var state) && state.GetString() is "waiting" or "admitted"
                && root.TryGetProperty("position", out var position) && position.ValueKind == JsonValueKind.Number
                && position.TryGetInt32(out var place) && place >= (state.GetString() == "waiting" ? 1 : 0)
                && root.TryGetProperty("lane", out var lane) && lane.ValueKind == JsonValueKind.String
                && root.TryGetProperty("etaSeconds", out var eta) && eta.ValueKind == JsonValueKind.Number
                && eta.TryGetInt32(out var seconds) && seconds >= 0
                && root.TryGetProperty("server", out var server) && server.ValueKind == JsonValueKind.String)
                return new State(state.GetString() == "admitted", place, lane.GetString()!, seconds, server.GetString()!);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
        }

        // Reached for any reply that fails a check or cannot be parsed as JSON.
        throw new InvalidDataException("Invalid queue response.");
    }

    private static HttpRequestMessage Request(HttpMethod method, string accessToken, HttpContent? content)
    {
        // Checked while building the request, so a blank token fails before any network call is
        // made.
        if (string.IsNullOrWhiteSpace(accessToken)) throw new UnauthorizedAccessException("Account token is missing.");
        var request = new HttpRequestMessage(method, QueueAddress) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }
}
