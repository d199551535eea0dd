namespace Gml.Launcher.Configs;

public static class LauncherConfig
{
    /// <summary>
    /// The game backend. The .example names are mapped to this machine by stubs/run.
    /// </summary>
    public const string Host = "https://launcher-api.example";

    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "LorriNo");
}
