using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// The .jar files in a profile's mods folder.
/// </summary>
public class ModsPageViewModel(IScreen screen, string modsFolder, ILocalizationService? localizationService = null)
    : PageViewModelBase(screen, localizationService)
{
    /// <summary>
    /// The list is read once, when the page is built. A missing folder gives an empty list. Names
    /// are sorted with the default string comparer.
    /// </summary>
    public IReadOnlyList<string> Mods { get; } = Directory.Exists(modsFolder)
        ? Directory.EnumerateFiles(modsFolder, "*.jar").Select(Path.GetFileName).OfType<string>().Order().ToList()
        : [];
}
