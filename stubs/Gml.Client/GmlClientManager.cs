// Replacement for the maker's Gml.Client (not served): a client of the game backend's HTTP API, as the stand-in
// in stubs/Backend serves it. It signs in, lists the profiles, downloads their files and starts the game that
// the files carry.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Gml.Client.Interfaces;
using Gml.Dto.Messages;
using Gml.Dto.News;
using Gml.Dto.Profile;
using Gml.Dto.User;

namespace Gml.Client;

public class LauncherUser : ILauncherUser
{
    public string Name { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string? TextureUrl { get; set; }
}

public class GmlClientManager : IGmlClientManager
{
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly HttpClient _client;

    public GmlClientManager(string host, HttpClient? client = null)
    {
        HostUri = new Uri(host.TrimEnd('/') + "/");
        _client = client ?? SharedClient;
    }

    public Uri HostUri { get; }

    /// <summary>
    /// True when the backend answers its health check. An unreachable backend throws HttpRequestException, and no
    /// answer within five seconds throws TaskCanceledException.
    /// </summary>
    public static async Task<bool> CheckApiAsync(string host)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var response = await SharedClient.GetAsync(new Uri(new Uri(host), "api/v1/health"), timeout.Token);
        return response.IsSuccessStatusCode;
    }

    public async Task<PlayerTexturesDto?> GetTexturesByName(string userName)
    {
        using var response = await _client.GetAsync(Url("api/v1/textures/" + Uri.EscapeDataString(userName)));
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PlayerTexturesDto>();
    }

    public async Task<ResponseMessage<List<NewsReadDto>>> GetNews()
    {
        return await _client.GetFromJsonAsync<ResponseMessage<List<NewsReadDto>>>(Url("api/v1/news"))
               ?? new ResponseMessage<List<NewsReadDto>>();
    }

    public async Task<(ILauncherUser? User, string? Message)> Authorize(string login, string password, string? twoFactorCode)
    {
        using var response = await _client.PostAsJsonAsync(Url("api/v1/auth/signin"),
            new { login, password, code = twoFactorCode });
        if (response.IsSuccessStatusCode)
            return (await response.Content.ReadFromJsonAsync<LauncherUser>(), null);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return (null, (await response.Content.ReadFromJsonAsync<ResponseMessage<object>>())?.Message);
        throw new HttpRequestException("Sign-in failed: " + (int)response.StatusCode, null, response.StatusCode);
    }

    public async Task<ILauncherUser?> GetSession(string accessToken)
    {
        using var response = await _client.SendAsync(Request(HttpMethod.Get, "api/v1/auth/session", accessToken));
        if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<LauncherUser>();
    }

    public async Task<List<ProfileReadDto>> GetProfiles(string accessToken)
    {
        using var response = await _client.SendAsync(Request(HttpMethod.Get, "api/v1/profiles", accessToken));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<ProfileReadDto>>() ?? [];
    }

    public async Task<ProfileFilesReadDto> GetProfileFiles(string profileName, string accessToken,
        CancellationToken cancellationToken)
    {
        using var response = await _client.SendAsync(
            Request(HttpMethod.Get, $"api/v1/profiles/{Uri.EscapeDataString(profileName)}/files", accessToken),
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ProfileFilesReadDto>(cancellationToken)
               ?? throw new InvalidDataException("Empty file list");
    }

    public async Task DownloadFiles(string gameDirectory, string profileName, ProfileFilesReadDto files,
        string accessToken, IProgress<DownloadProgress>? progress, CancellationToken cancellationToken)
    {
        var missing = new List<ProfileFileReadDto>();
        foreach (var file in files.Files)
        {
            var path = Path.Combine(gameDirectory, file.Path);
            if (!File.Exists(path) || !string.Equals(await HashAsync(path, cancellationToken), file.Hash,
                    StringComparison.OrdinalIgnoreCase))
                missing.Add(file);
        }

        var total = Math.Max(1, missing.Sum(file => file.Size));
        long done = 0;
        var clock = Stopwatch.StartNew();
        for (var index = 0; index < missing.Count; index++)
        {
            var file = missing[index];
            var path = Path.Combine(gameDirectory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var escaped = string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
            using var response = await _client.SendAsync(
                Request(HttpMethod.Get, $"api/v1/files/{Uri.EscapeDataString(profileName)}/{escaped}", accessToken),
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var temporary = path + ".download";
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(temporary))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    progress?.Report(new DownloadProgress(Math.Min(100, done * 100.0 / total),
                        (long)(done / Math.Max(0.001, clock.Elapsed.TotalSeconds)), file.Path, index + 1,
                        missing.Count));
                }
            }

            File.Move(temporary, path, true);
        }

        progress?.Report(new DownloadProgress(100, 0, string.Empty, missing.Count, missing.Count));
    }

    public Process StartGame(string gameDirectory, ProfileFilesReadDto files, ILauncherUser user, GameStartOptions options)
    {
        var start = new ProcessStartInfo("sh") { WorkingDirectory = gameDirectory };
        start.ArgumentList.Add(Path.Combine(gameDirectory, files.Launch));
        if (options.MemoryMb > 0) start.ArgumentList.Add($"-Xmx{options.MemoryMb}M");
        foreach (var argument in options.JvmArguments) start.ArgumentList.Add(argument);
        foreach (var argument in new[]
                 {
                     "--username", user.Name, "--uuid", user.Uuid, "--accessToken", user.AccessToken,
                     "--gameDir", gameDirectory
                 })
            start.ArgumentList.Add(argument);
        if (options.FullScreen)
            start.ArgumentList.Add("--fullscreen");
        else
            foreach (var argument in new[] { "--width", options.WindowWidth.ToString(), "--height", options.WindowHeight.ToString() })
                start.ArgumentList.Add(argument);
        return Process.Start(start) ?? throw new InvalidOperationException("The game did not start");
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    private Uri Url(string relative) => new(HostUri, relative);

    private HttpRequestMessage Request(HttpMethod method, string relative, string accessToken)
    {
        var request = new HttpRequestMessage(method, Url(relative));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }
}
