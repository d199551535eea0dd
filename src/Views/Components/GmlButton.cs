using Avalonia;
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// A button with an icon and a text; the classes Icon, Text and TextIcon choose what shows, Primary, Additional
/// and Secondary its colours.
/// </summary>
public class GmlButton : Button
{
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<GmlButton, string?>(nameof(Text));

    public static readonly StyledProperty<string?> IconPathProperty =
        AvaloniaProperty.Register<GmlButton, string?>(nameof(IconPath));

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<GmlButton, double>(nameof(IconSize), 20);

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string? IconPath
    {
        get => GetValue(IconPathProperty);
        set => SetValue(IconPathProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }
}
