namespace Gml.Launcher.Models;

/// <summary>
/// A language of the launcher; Code is the culture name that the resources and the game options use.
/// </summary>
public sealed record Language(string Name, string IconPath, string Code);
