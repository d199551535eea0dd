/*
 * Templated control with one styled string property, Text, which reads "Badge" until a style or
 * binding sets it.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace Gml.Launcher.Views.Components;

public class BadgeComponent : TemplatedControl
{
    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<BadgeComponent, string>(
        nameof(Text), "Badge");

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
