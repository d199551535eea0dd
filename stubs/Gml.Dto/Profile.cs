// Replacement for the maker's Gml.Dto profile types (not served): a game profile, its servers and its files as
// the backend sends them.
namespace Gml.Dto.Profile;

public class ProfileReadDto
{
    public string Name { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? GameVersion { get; set; }
    public string? LaunchVersion { get; set; }
    public string? State { get; set; }
    public DateTime CreateDate { get; set; }
    public string? IconBase64 { get; set; }
    public string? Background { get; set; }
    public List<ProfileServerReadDto> Servers { get; set; } = [];
}

public class ProfileServerReadDto
{
    public string Name { get; set; } = string.Empty;
    public int Online { get; set; }
}

public class ProfileFileReadDto
{
    public string Path { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public long Size { get; set; }
}

public class ProfileFilesReadDto
{
    /// <summary>The profile file that starts the game.</summary>
    public string Launch { get; set; } = string.Empty;
    public List<ProfileFileReadDto> Files { get; set; } = [];
}
