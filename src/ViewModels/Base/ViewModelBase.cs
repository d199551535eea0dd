using Gml.Launcher.Core.Exceptions;
using ReactiveUI;
using Splat;

[assembly: PropertyChanged.FilterType("Gml.Launcher.ViewModels.")]

namespace Gml.Launcher.ViewModels.Base;

public class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// Called by the properties that PropertyChanged.Fody weaves, so a [Reactive] property's change reaches
    /// bindings and WhenAnyValue.
    /// </summary>
    protected void OnPropertyChanged(string propertyName) => this.RaisePropertyChanged(propertyName);

    /// <summary>
    /// The given service, else the one registered in Splat; a missing one fails at construction.
    /// </summary>
    protected static T GetService<T>(T? given = null) where T : class =>
        given ?? Locator.Current.GetService<T>() ?? throw new ServiceNotFoundException(typeof(T));
}
