/*
 * Outcomes of the first sign-in check, which choose the next login step.
 */
namespace Gml.Launcher.Core.Services;

public enum LauncherAuthStep
{
    Unavailable,
    InvalidCredentials,
    PasswordOnly,
    CodeRequired,
    SetupRequired
}
