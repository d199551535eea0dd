using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Gml.Launcher.Views.Components;
using Sentry;

namespace Gml.Launcher.Core.Converters;

/// <summary>
/// Attached Source: loads the image at the URL and sets it as the background's Source. A failed load, or no URL,
/// leaves the background empty.
/// </summary>
public sealed class AsyncStreamToImageLoader
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<AsyncStreamToImageLoader, BackgroundComponent, string?>("Source");

    static AsyncStreamToImageLoader()
    {
        SourceProperty.Changed.AddClassHandler<BackgroundComponent>((background, args) =>
            _ = LoadAsync(background, args.NewValue as string));
    }

    public static string? GetSource(BackgroundComponent element) => element.GetValue(SourceProperty);

    public static void SetSource(BackgroundComponent element, string? value) => element.SetValue(SourceProperty, value);

    private static async Task LoadAsync(BackgroundComponent background, string? url)
    {
        background.Source = null!;
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            var bytes = await Client.GetByteArrayAsync(url);
            var bitmap = new Bitmap(new MemoryStream(bytes));
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A later selection may have replaced the URL while this one was loading.
                if (GetSource(background) == url) background.Source = bitmap;
            });
        }
        catch (Exception exception)
        {
            SentrySdk.CaptureException(exception);
        }
    }
}
