namespace Gml.Launcher.Models;

/// <summary>
/// The player's account on the site, as the site's profile endpoint sends it and as the launcher caches it.
/// </summary>
public sealed class SiteProfile
{
    public string? Name { get; set; }
    public bool HasSkin { get; set; }
    public decimal Balance { get; set; }
    /// <summary>Whole hours.</summary>
    public int Playtime { get; set; }
    public string? Role { get; set; }
    public string? RoleLabel { get; set; }
    public string? Rank { get; set; }
    public string? Uuid { get; set; }
    public string? RegisteredAt { get; set; }
    public string? LastLogin { get; set; }
    public string? SkinUrl { get; set; }
}
