using Avalonia.Controls;
using Avalonia.Metadata;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// A framed border that stacks its children vertically with Spacing between them.
/// </summary>
public class StackFrameBorder : Border
{
    private readonly StackPanel _panel = new();

    public StackFrameBorder() => Child = _panel;

    [Content]
    public Avalonia.Controls.Controls Children => _panel.Children;

    public double Spacing
    {
        get => _panel.Spacing;
        set => _panel.Spacing = value;
    }
}
