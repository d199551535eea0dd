/*
 * A named profile detail for display; its Value may be absent.
 */
namespace Gml.Launcher.Models;

public sealed record ProfileInfoItem(string Name, string? Value);
