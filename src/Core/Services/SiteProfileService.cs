/*
 * Reads the player's site profile and uploads a new skin, both as bearer-authorized requests to
 * the site that share one reply handler. The handler maps a 401 to a response flagged
 * AuthenticationExpired and keeps only the message from any other non-200 reply. It returns a 200
 * reply only when that reply parses as ok with a user, and throws InvalidDataException for a
 * malformed one. Callers thus get a result object for expected failures and an exception for a
 * broken successful reply.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Gml.Launcher.Models;

namespace Gml.Launcher.Core.Services;

public sealed class SiteProfileService
{
    /// <summary>
    /// Redirects are not followed, so the bearer token is not sent to another address.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Web defaults match property names case-insensitively, so the site's camelCase JSON maps onto
    /// the model's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _client;

    public SiteProfileService(HttpClient? client = null) => _client = client ?? SharedClient;

    public Task<SiteProfileResponse?> GetProfileAsync(string accessToken, CancellationToken cancellationToken = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, "https://site.example/launcher-profile.php"), accessToken,
            cancellationToken);

    public async Task<SiteProfileResponse?> UploadSkinAsync(string accessToken, string filePath,
        CancellationToken cancellationToken = default)
    {
        // The whole file is read into memory and sent as a PNG form part named skin, carrying the
        // file's own name.
        var skin = new ByteArrayContent(await File.ReadAllBytesAsync(filePath, cancellationToken));
        skin.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var form = new MultipartFormDataContent { { skin, "skin", Path.GetFileName(filePath) } };
        return await SendAsync(new HttpRequestMessage(HttpMethod.Post, "https://site.example/launcher-skin.php")
            { Content = form }, accessToken, cancellationToken);
    }

    /// <summary>
    /// 401 means the session expired; a 200 reply must be ok and carry the user; any other reply gives its message.
    /// </summary>
    private async Task<SiteProfileResponse?> SendAsync(HttpRequestMessage request, string accessToken,
        CancellationToken cancellationToken)
    {
        // Disposing the request after sending also disposes its content, such as the skin form.
        using (request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await _client.SendAsync(request, cancellationToken);
            // Checked before the body is read, so a 401 reply's body is never looked at.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new SiteProfileResponse { AuthenticationExpired = true };
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            SiteProfileResponse? reply;
            try
            {
                // A body over 65536 characters, or one that is not valid JSON, gives no reply
                // object instead of throwing.
                reply = json.Length <= 65536 ? JsonSerializer.Deserialize<SiteProfileResponse>(json, JsonOptions) : null;
            }
            catch (JsonException)
            {
                reply = null;
            }

            // For a non-200 status only the reply's message is kept, or null if the body could not
            // be read; for example, a 500 with {"message":"Busy"} gives a response whose Message
            // is "Busy".
            if (response.StatusCode != HttpStatusCode.OK)
                return new SiteProfileResponse { Message = reply?.Message };
            // A 200 reply counts only when Ok is true and a User is present; anything else throws.
            return reply is { Ok: true, User: not null }
                ? reply
                : throw new InvalidDataException("Invalid site profile response.");
        }
    }
}
