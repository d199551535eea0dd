// Replacement for ReactiveUI.Fody's [Reactive] marker (the package is not served). It does nothing by itself:
// PropertyChanged.Fody weaves the view models' properties and raises ReactiveObject's change notification.
using System;

namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}
