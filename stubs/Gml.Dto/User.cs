// Replacement for the maker's Gml.Dto user types (not served): the skin of a player.
namespace Gml.Dto.User;

public class PlayerTexturesDto
{
    public string? FullSkinUrl { get; set; }
}
