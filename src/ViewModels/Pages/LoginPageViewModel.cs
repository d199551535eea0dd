/*
 * Drives the login page. It checks the entered login and password with the two-factor step
 * service, then shows an error, signs in directly, asks for a two-factor code, or tells the user
 * to enable two-factor authentication on the site. Signing in goes through the game client
 * manager, stores the user under UserInfo and opens the overview page. IsProcessing is raised
 * around each network step. Network failures and cancellations show the unavailable text instead
 * of escaping the command.
 */
using System.Reactive;
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Gml.Launcher.ViewModels.Pages;

public class LoginPageViewModel : PageViewModelBase
{
    private const string TwoFactorSetupUrl = "https://site.example/account/2fa";
    private const string UnavailableText = "Вход сейчас недоступен. Попробуйте позже.";
    private readonly MainWindowViewModel _mainViewModel;
    private readonly IObservable<Unit> _onClosed;
    private readonly IGmlClientManager _manager;
    private readonly IStorageService _storageService;
    private readonly LauncherTwoFactorStepService _twoFactorStepService;

    public LoginPageViewModel(MainWindowViewModel mainViewModel, IObservable<Unit> onClosed,
        ILocalizationService? localizationService = null) : base(mainViewModel, localizationService)
    {
        _mainViewModel = mainViewModel;
        _onClosed = onClosed;
        _manager = GetService<IGmlClientManager>();
        _storageService = GetService<IStorageService>();
        var backendChecker = GetService<IBackendChecker>();
        _twoFactorStepService = GetService<LauncherTwoFactorStepService>();
        // Read once at construction, so the page does not follow later changes in the backend's
        // status.
        BackendIsActive = !backendChecker.IsOffline;
        LoginCommand = ReactiveCommand.CreateFromTask(LoginAsync);
        Verify2FaCommand = ReactiveCommand.CreateFromTask(VerifyTwoFactorAsync);
        CancelTwoFactorCommand = ReactiveCommand.Create(CancelTwoFactor);
        // Reuses the base page's link command, so a failure to open the setup page is reported the
        // same way as any other link.
        OpenTwoFactorSetupCommand = ReactiveCommand.CreateFromObservable(() => OpenLinkCommand.Execute(TwoFactorSetupUrl));
    }

    [Reactive] public string Login { get; set; } = string.Empty;
    [Reactive] public string Password { get; set; } = string.Empty;
    [Reactive] public IReadOnlyList<string> Errors { get; set; } = [];
    [Reactive] public bool IsProcessing { get; set; }
    public bool IsNotProcessing => !IsProcessing;
    public bool BackendIsActive { get; }
    [Reactive] public bool Is2FaVisible { get; set; }
    [Reactive] public bool IsCodeEntryVisible { get; set; }
    [Reactive] public bool IsCodeSubmitVisible { get; set; }
    [Reactive] public bool IsSetupRequired { get; set; }
    [Reactive] public string TwoFactorDescription { get; set; } = string.Empty;
    [Reactive] public string TwoFactorCode { get; set; } = string.Empty;
    [Reactive] public string? TwoFactorError { get; set; }
    public ReactiveCommand<Unit, Unit> LoginCommand { get; }
    public ReactiveCommand<Unit, Unit> Verify2FaCommand { get; }
    public ReactiveCommand<Unit, Unit> CancelTwoFactorCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenTwoFactorSetupCommand { get; }

    private async Task LoginAsync()
    {
        // The login may not be blank, but the password is checked only for being empty, so a
        // password made of spaces is sent as entered.
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(Password))
        {
            Errors = ["Введите логин и пароль"];
            return;
        }

        Errors = [];
        IsProcessing = true;
        try
        {
            // For example, valid credentials on an account without two-factor give PasswordOnly
            // and sign in at once with no code; Unavailable and any unlisted value fall through to
            // the default case.
            switch (await _twoFactorStepService.CheckAsync(Login, Password, CancellationToken.None))
            {
                case LauncherAuthStep.InvalidCredentials:
                    Errors = ["Неверный логин или пароль"];
                    break;
                case LauncherAuthStep.PasswordOnly:
                    await SignInAsync(null);
                    break;
                case LauncherAuthStep.CodeRequired:
                    TwoFactorDescription = "Введите код из приложения-аутентификатора или резервный код";
                    // The chained assignment sets the panel, code entry and submit button flags
                    // all to true in one statement.
                    Is2FaVisible = IsCodeEntryVisible = IsCodeSubmitVisible = true;
                    break;
                case LauncherAuthStep.SetupRequired:
                    TwoFactorDescription = "Для входа нужна двухфакторная аутентификация. Включите её на сайте и войдите снова.";
                    // Only the setup notice is shown and code entry stays hidden, so the user has
                    // to enable two-factor authentication on the site and then log in again.
                    Is2FaVisible = IsSetupRequired = true;
                    break;
                default:
                    Errors = [UnavailableText];
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            // Only network failures and cancellations become the unavailable text; other
            // exceptions leave this method.
            Errors = [UnavailableText];
        }
        finally
        {
            // Cleared on every path, so the form becomes usable again after an error.
            IsProcessing = false;
        }
    }

    private async Task VerifyTwoFactorAsync()
    {
        // The code is checked locally before any request; an invalid code sets the error and
        // nothing is sent.
        if (!LauncherTwoFactorStepService.IsValidCode(TwoFactorCode))
        {
            TwoFactorError = "Код - это 6 цифр из приложения или резервный код из 20 символов";
            return;
        }

        TwoFactorError = null;
        IsProcessing = true;
        try
        {
            // The login and password entered in the first step are sent again, together with the
            // code.
            await SignInAsync(TwoFactorCode);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            TwoFactorError = UnavailableText;
        }
        finally
        {
            IsProcessing = false;
        }
    }

    private void CancelTwoFactor()
    {
        // Hides every two-factor panel and clears the code and its error, returning to the login
        // and password form; the entered login and password are kept.
        Is2FaVisible = IsCodeEntryVisible = IsCodeSubmitVisible = IsSetupRequired = false;
        TwoFactorCode = string.Empty;
        TwoFactorError = null;
    }

    /// <summary>
    /// Signs in through the backend, keeps the user under "UserInfo" and opens the overview.
    /// </summary>
    private async Task SignInAsync(string? twoFactorCode)
    {
        // The manager gives either a user or a message; when the message is null, a generic text
        // is shown instead, which depends on whether a code was sent.
        var (user, message) = await _manager.Authorize(Login, Password, twoFactorCode);
        if (user is null)
        {
            // Without a code the error goes to the main error list; with a code it goes under the
            // two-factor field.
            if (twoFactorCode is null)
                Errors = [message ?? "Неверный логин или пароль"];
            else
                TwoFactorError = message ?? "Неверный код";
            return;
        }

        // Stored under the same UserInfo key that the main window view model reads, so the next
        // start can restore this session.
        await _storageService.SetAsync("UserInfo", user);
        // The overview page receives the same close signal that the main window view model passed
        // to this page.
        HostScreen.Router.NavigateAndReset.Execute(new OverviewPageViewModel(_mainViewModel, user, _onClosed));
    }
}
