/*
 * Holds the user's game profiles, loaded through the game client manager, together with the
 * selected profile and a loading flag. The flag starts true, is raised again for each load, and is
 * cleared when a load ends, whether it succeeded or failed.
 */
using System.Collections.ObjectModel;
using Gml.Client.Interfaces;
using Gml.Dto.Profile;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI.Fody.Helpers;

namespace Gml.Launcher.ViewModels.Components;

/// <summary>
/// The signed-in user's game profiles, as the sidebar's server list shows them.
/// </summary>
public class ListViewModel : ViewModelBase
{
    [Reactive] public ObservableCollection<ProfileReadDto> Profiles { get; set; } = [];
    [Reactive] public ProfileReadDto? SelectedProfile { get; set; }
    [Reactive] public bool IsNotLoaded { get; set; } = true;
    public bool HasItems => Profiles.Count > 0;
    public bool HasSelectedItem => SelectedProfile is not null;

    public async Task LoadAsync(IGmlClientManager manager, string accessToken)
    {
        IsNotLoaded = true;
        try
        {
            // The collection is replaced rather than refilled, so bindings see a new Profiles
            // value; if the request fails, the old list stays and the exception reaches the
            // caller.
            Profiles = new ObservableCollection<ProfileReadDto>(await manager.GetProfiles(accessToken));
        }
        finally
        {
            // Cleared even when loading fails, so the view does not stay in its loading state.
            IsNotLoaded = false;
        }
    }
}
