using Gml.Launcher.Configs;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Models;

/// <summary>
/// The settings page's values, kept through IStorageService under StorageKey and used by Play.
/// </summary>
public sealed class SettingsInfo
{
    public const string StorageKey = "Settings";

    public int RamValue { get; set; } = 4096;
    public bool IsDynamicMemory { get; set; }
    public bool FullScreen { get; set; }
    public int WindowWidth { get; set; } = 1280;
    public int WindowHeight { get; set; } = 720;
    public string InstallationFolder { get; set; } = Path.Combine(LauncherConfig.DataFolder, "Games");
    public string LanguageCode { get; set; } = "ru-RU";

    /// <summary>The kept settings, or the defaults when none are kept.</summary>
    public static async Task<SettingsInfo> LoadAsync(IStorageService storageService) =>
        await storageService.GetAsync<SettingsInfo>(StorageKey) ?? new SettingsInfo();
}
