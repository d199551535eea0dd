/*
 * Stops a launched game by killing its whole process tree, either directly or when a cancellation
 * token fires. A missing, exited or own process is treated as nothing to stop.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Gml.Launcher.Core.Services;

public sealed class GameProcessManager
{
    public IDisposable Track(Process process, CancellationToken cancellationToken) =>
        cancellationToken.Register(() => Stop(process));

    public void CancelAndStop(CancellationTokenSource? cancellation, Process? process)
    {
        // Cancel runs registered callbacks such as Track's, so their failures, or a disposed
        // source, must not prevent the direct stop below.
        try { cancellation?.Cancel(); }
        catch (AggregateException exception)
        {
            Trace.TraceWarning("Game cancellation callback failed ({0}).", exception.GetType().Name);
        }
        catch (ObjectDisposedException) { }

        Stop(process);
    }

    public bool Stop(Process? process)
    {
        if (process is null) return false;

        try
        {
            // Refuses to kill the launcher itself; Stop returns true only when Kill was issued.
            if (process.Id == Environment.ProcessId || process.HasExited) return false;
            process.Kill(entireProcessTree: true);
            return true;
        }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception exception)
        {
            Trace.TraceWarning("Game process stop failed ({0}).", exception.GetType().Name);
            return false;
        }
    }
}
