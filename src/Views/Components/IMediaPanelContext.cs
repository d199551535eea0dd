using System.ComponentModel;
using Gml.Launcher.Core.Services;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// What the media panel and its settings window need from the page that shows them.
/// </summary>
public interface IMediaPanelContext : INotifyPropertyChanged
{
    bool IsMediaEnabled { get; }
    bool IsProcessing { get; }
    MediaSettingsStore MediaSettings { get; }
    string MediaAccountUuid { get; }
    string MediaForbiddenRoot { get; }

    /// <summary>Reads the media access again; a failure counts as not enabled.</summary>
    Task<bool> RefreshMediaAccessAsync();
}
