/*
 * Keeps the login page's focus and the credentials frame's enabled state in step with the view
 * model's two-factor, setup and processing flags, rewiring one subscription whenever the view
 * model is replaced. It also recolours the text blocks inside the factor input once its template
 * is applied.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Gml.Launcher.ViewModels.Pages;
using Gml.Launcher.Views.Components;
using ReactiveUI;

namespace Gml.Launcher.Views.Pages;

public partial class LoginPageView : ReactiveUserControl<LoginPageViewModel>
{
    public LoginPageView()
    {
        this.WhenActivated(dispose =>
        {
            // Holds the flag subscription for the current view model only; it is disposed before
            // each resubscribe so a replaced model stops driving the view.
            IDisposable? stateSubscription = null;

            void ApplyState(LoginPageViewModel? model)
            {
                stateSubscription?.Dispose();
                if (model == null) return;

                stateSubscription = model.WhenAnyValue(
                        vm => vm.Is2FaVisible,
                        vm => vm.IsSetupRequired,
                        vm => vm.IsProcessing)
                    .Subscribe(_ =>
                    {
                        // The credentials frame is locked while the two-factor step is shown or a
                        // request is in flight.
                        if (_credentialsFrame != null)
                            _credentialsFrame.IsEnabled = !model.Is2FaVisible && !model.IsProcessing;

                        // Focus runs on a later dispatcher pass; the guard then skips it if the
                        // view model was swapped or processing started in the meantime.
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (!ReferenceEquals(ViewModel, model) || model.IsProcessing) return;

                            if (model.IsCodeEntryVisible)
                                _factorInput?.Focus();
                            else if (model.IsSetupRequired && model.Is2FaVisible)
                            {
                                // Prefers the first Button inside the setup control and falls back
                                // to focusing the control itself.
                                var btn = _setupButton?.GetVisualDescendants().OfType<Button>().FirstOrDefault();
                                if (btn != null)
                                    btn.Focus();
                                else
                                    _setupButton?.Focus();
                            }
                            else if (!model.Is2FaVisible)
                            {
                                // An empty login sends focus to the login box; otherwise it goes
                                // to the password.
                                if (string.IsNullOrEmpty(model.Login))
                                    _loginInput?.Focus();
                                else
                                    _passwordInput?.Focus();
                            }
                        });
                    });
            }

            dispose(this.WhenAnyValue(view => view.ViewModel).Subscribe(ApplyState));
            // The outer dispose covers only the ViewModel observation, so the latest inner
            // subscription is released here on deactivation.
            dispose(Disposable.Create(() => stateSubscription?.Dispose()));
        });

        InitializeComponent();
    }

    private void OnFactorInputTemplateApplied(object? sender, TemplateAppliedEventArgs e)
    {
        if (sender is not TextBox input) return;

        // Deferred past the template pass; every TextBlock found afterwards gets the fixed gray
        // brush.
        Dispatcher.UIThread.Post(() =>
        {
            foreach (var block in input.GetVisualDescendants().OfType<TextBlock>())
                block.Foreground = new SolidColorBrush(Color.Parse("#94A3B8"));
        });
    }
}
