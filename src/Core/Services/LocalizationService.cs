using Gml.Launcher.Assets.Resources;

namespace Gml.Launcher.Core.Services;

public interface ILocalizationService
{
    string GetString(string key);
}

public sealed class LocalizationService : ILocalizationService
{
    /// <summary>
    /// The text of the key in the launcher's current language; a key without a text is returned as it is.
    /// </summary>
    public string GetString(string key) => Resources.ResourceManager.GetString(key, Resources.Culture) ?? key;
}
