/*
 * Avalonia data template that turns any ViewModelBase into a control by replacing "ViewModel" with
 * "View" in the object's full type name and creating that type through reflection. Null data or a
 * name that does not resolve yields a TextBlock showing a message instead.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Gml.Launcher.ViewModels.Base;

namespace Gml.Launcher.Core.Helpers;

public class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null)
            return new TextBlock { Text = "Data is null" };

        // Every occurrence is replaced, namespace included, so a type in a ViewModels.Pages
        // namespace named FooViewModel maps to FooView in Views.Pages.
        var name = data.GetType().FullName!.Replace("ViewModel", "View");

        var type = Type.GetType(name);

        if (type is not null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
