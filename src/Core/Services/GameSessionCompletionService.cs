/*
 * Restores the launcher first, then waits for the presence update, three seconds by default, and
 * logs instead of throwing if it fails or times out.
 */
namespace Gml.Launcher.Core.Services;

public static class GameSessionCompletionService
{
    public static async Task CompleteAsync(
        Action restoreLauncher,
        Func<Task> updatePresence,
        TimeSpan? presenceTimeout = null)
    {
        restoreLauncher();
        try { await updatePresence().WaitAsync(presenceTimeout ?? TimeSpan.FromSeconds(3)); }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning("Game presence cleanup failed ({0}).", exception.GetType().Name);
        }
    }
}
