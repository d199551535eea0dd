using ReactiveUI;

[assembly: PropertyChanged.FilterType("Gml.Launcher.ViewModels.")]

namespace Gml.Launcher.ViewModels.Base;

public class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// Called by the properties that PropertyChanged.Fody weaves, so a [Reactive] property's change reaches
    /// bindings and WhenAnyValue.
    /// </summary>
    protected void OnPropertyChanged(string propertyName) => this.RaisePropertyChanged(propertyName);
}
