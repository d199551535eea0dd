using Avalonia;
using Avalonia.Controls.Primitives;

namespace Gml.Launcher.Views.Components;

/// <summary>
/// The progress of a launch: what is done, its detail, the percentage and the download speed.
/// </summary>
public class ProgressBar : TemplatedControl
{
    public static readonly StyledProperty<string?> HeadlineProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(Headline));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(Description));

    public static readonly StyledProperty<double> PercentageProperty =
        AvaloniaProperty.Register<ProgressBar, double>(nameof(Percentage));

    public static readonly StyledProperty<string?> SpeedProperty =
        AvaloniaProperty.Register<ProgressBar, string?>(nameof(Speed));

    public string? Headline
    {
        get => GetValue(HeadlineProperty);
        set => SetValue(HeadlineProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public double Percentage
    {
        get => GetValue(PercentageProperty);
        set => SetValue(PercentageProperty, value);
    }

    public string? Speed
    {
        get => GetValue(SpeedProperty);
        set => SetValue(SpeedProperty, value);
    }
}
