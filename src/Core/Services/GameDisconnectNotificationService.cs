/*
 * Watches a game process for exit and then looks in the game directory for a marker file whose
 * trimmed content signals a server disconnect. Track subscribes to the process Exited event. On
 * exit, the optional exit callback runs first. The marker is then read and deleted, and the
 * disconnect callback runs only if the content matched. Disposing the returned handle before the
 * exit detaches the observer.
 */
using System.Diagnostics;

namespace Gml.Launcher.Core.Services;

public sealed class GameDisconnectNotificationService
{
    public const string MarkerName = ".hw-server-disconnected";

    public IDisposable Track(Process process, string gameDirectory, Action onDisconnected, Action? onExited = null)
    {
        var registration = new ExitRegistration(process, gameDirectory, onDisconnected, onExited);
        registration.Start();
        return registration;
    }

    public static bool TryConsume(string gameDirectory)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory)) return false;
        var markerPath = Path.Combine(gameDirectory, MarkerName);
        try
        {
            if (!File.Exists(markerPath)) return false;
            var content = File.ReadAllText(markerPath).Trim();
            // The marker is deleted once it has been read, even if its content is unexpected, so
            // one marker is reported at most once.
            File.Delete(markerPath);
            return content == "server-disconnected";
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }

    private sealed class ExitRegistration(
        Process process,
        string gameDirectory,
        Action onDisconnected,
        Action? onExited) : IDisposable
    {
        private int _completed;

        public void Start()
        {
            try
            {
                process.Exited += OnExited;
                process.EnableRaisingEvents = true;
                // Covers a process that ended before the handler was attached; the completed flag
                // stops a second run if the event also fires.
                if (process.HasExited) OnExited(process, EventArgs.Empty);
            }
            catch (InvalidOperationException)
            {
                // HasExited throws this when no process is associated with the object, so the
                // process is treated as already exited.
                OnExited(process, EventArgs.Empty);
            }
        }

        private void OnExited(object? sender, EventArgs args)
        {
            // The exchange lets the first of OnExited or Dispose win, so the callbacks run at most
            // once and never after disposal.
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            Detach();
            InvokeSafely(onExited);
            if (TryConsume(gameDirectory))
            {
                InvokeSafely(onDisconnected);
            }
        }

        private static void InvokeSafely(Action? callback)
        {
            try { callback?.Invoke(); }
            catch (Exception exception)
            {
                Trace.TraceWarning("Game exit observer failed ({0}).", exception.GetType().Name);
            }
        }

        private void Detach()
        {
            try { process.Exited -= OnExited; }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _completed, 1) == 0) Detach();
        }
    }
}
