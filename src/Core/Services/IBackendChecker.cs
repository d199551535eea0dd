/*
 * Backend reachability status, plus a settable global flag marking the backend inactive.
 */
namespace Gml.Launcher.Core.Services;

public interface IBackendChecker
{
    bool IsOffline { get; }

    Task UpdateBackendStatus();
}

public static class GlobalVariables
{
    public static bool BackendInactive { get; set; }
}
