// Replacement for the maker's Gml.Client interfaces (not served): only the members that the launcher calls.
using System.Diagnostics;
using Gml.Dto.Messages;
using Gml.Dto.News;
using Gml.Dto.Profile;
using Gml.Dto.User;
using GmlCore.Interfaces.User;

namespace Gml.Client.Interfaces;

public interface ILauncherUser : IUser
{
    string AccessToken { get; }
    string? TextureUrl { get; }
}

public interface IGmlClientManager
{
    Uri HostUri { get; }

    Task<PlayerTexturesDto?> GetTexturesByName(string userName);

    Task<ResponseMessage<List<NewsReadDto>>> GetNews();

    /// <summary>Signs in; a refused sign-in gives no user and the backend's message.</summary>
    Task<(ILauncherUser? User, string? Message)> Authorize(string login, string password, string? twoFactorCode);

    /// <summary>The user of a token that the backend still accepts, else null.</summary>
    Task<ILauncherUser?> GetSession(string accessToken);

    Task<List<ProfileReadDto>> GetProfiles(string accessToken);

    Task<ProfileFilesReadDto> GetProfileFiles(string profileName, string accessToken, CancellationToken cancellationToken);

    /// <summary>Downloads the files that are missing or whose hash differs.</summary>
    Task DownloadFiles(string gameDirectory, string profileName, ProfileFilesReadDto files, string accessToken,
        IProgress<DownloadProgress>? progress, CancellationToken cancellationToken);

    Process StartGame(string gameDirectory, ProfileFilesReadDto files, ILauncherUser user, GameStartOptions options);
}

public record DownloadProgress(double Percentage, long BytesPerSecond, string FileName, int FileNumber, int FileCount);

public record GameStartOptions(int MemoryMb, bool FullScreen, int WindowWidth, int WindowHeight,
    IReadOnlyList<string> JvmArguments);
