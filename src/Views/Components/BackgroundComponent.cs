/*
 * Templated control that exposes a background image in two forms, as an IImage and as a nullable
 * stream, both as styled properties its template can bind. Neither property is given a default, so
 * both start as null.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Gml.Launcher.Views.Components;

public class BackgroundComponent : TemplatedControl
{
    public static readonly StyledProperty<IImage> SourceProperty =
        AvaloniaProperty.Register<BackgroundComponent, IImage>(nameof(Source));

    public IImage Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }
    /// <summary>
    /// Independent of Source: setting one property does not change the other.
    /// </summary>
    public static readonly StyledProperty<System.IO.Stream?> SourceStreamProperty =
        AvaloniaProperty.Register<BackgroundComponent, System.IO.Stream?>(nameof(SourceStream));

    public System.IO.Stream? SourceStream
    {
        get => GetValue(SourceStreamProperty);
        set => SetValue(SourceStreamProperty, value);
    }
}
