/*
 * A base for routed pages. It holds the hosting screen and a localization service, offers commands
 * for going back and opening links, and shows timed success or error notifications through the
 * main window's notification manager. Each page's route segment is its runtime type name.
 */
using System.Diagnostics;
using System.Reactive;
using System.Windows.Input;
using Avalonia.Threading;
using Gml.Launcher.Core.Services;
using ReactiveUI;
using Sentry;

namespace Gml.Launcher.ViewModels.Base;

public class PageViewModelBase : ViewModelBase, IRoutableViewModel
{
    protected PageViewModelBase(IScreen screen, ILocalizationService? localizationService = null)
    {
        HostScreen = screen;
        // Uses the given localization service, else the registered one; construction throws if
        // neither exists.
        LocalizationService = GetService(localizationService);
        // Runs the router's own back command, so going back follows HostScreen's navigation stack.
        GoBackCommand = ReactiveCommand.CreateFromObservable(() => HostScreen.Router.NavigateBack.Execute());
        OpenLinkCommand = ReactiveCommand.Create<string>(OpenLink);
    }

    public string? UrlPathSegment => GetType().Name;
    public IScreen HostScreen { get; }
    public ILocalizationService LocalizationService { get; }
    public ICommand GoBackCommand { get; }
    public ReactiveCommand<string, Unit> OpenLinkCommand { get; }

    public void ShowSuccess(string title, string text) => Show("#2EA043", title, text);

    public void ShowError(string title, string text) => Show("#D03E3E", title, text);

    /// <summary>
    /// The title is a localization key and the text is shown as given; nothing appears when the
    /// host screen is not the main window view model, and each message dismisses itself after 3
    /// seconds.
    /// </summary>
    private void Show(string color, string title, string text)
    {
        // Messages are made on the UI thread, so a page may show one from any thread.
        if (HostScreen is MainWindowViewModel main)
            Dispatcher.UIThread.Post(() => main.Manager
                .CreateMessage(true, color, LocalizationService.GetString(title), text)
                .Dismiss()
                .WithDelay(TimeSpan.FromSeconds(3))
                .Queue());
    }

    private void OpenLink(string url)
    {
        try
        {
            // The URL is handed to the shell to open, and the returned process handle, if any, is
            // released at once.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception exception)
        {
            // A failed start is reported to Sentry and shown as an error with the Error title key
            // and the URL as its text.
            SentrySdk.CaptureException(exception);
            ShowError("Error", url);
        }
    }
}
