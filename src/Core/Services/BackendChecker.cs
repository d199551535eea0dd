/*
 * Probes the backend API at the client manager's host and records the outcome in a process-wide
 * flag, which IsOffline reads back.
 */
using Gml.Client.Interfaces;
using Gml.Launcher.Core.Exceptions;
using Sentry;
using Splat;
using System;
using System.Threading.Tasks;

namespace Gml.Launcher.Core.Services
{
    public class BackendChecker: IBackendChecker
    {

        private readonly IGmlClientManager _manager;

        public IGmlClientManager Manager => _manager;

        public bool IsOffline => GlobalVariables.BackendInactive;

        public BackendChecker(IGmlClientManager? manager = null)
        {
            // Falls back to the Splat service locator when no manager is passed, and fails
            // construction rather than keep a null manager.
            _manager = manager ?? Locator.Current.GetService<IGmlClientManager>()
                       ?? throw new ServiceNotFoundException(typeof(IGmlClientManager));
        }

        public async Task UpdateBackendStatus()
        {
            // Stores the inverse of the probe, so a failed or timed-out check marks the backend
            // inactive.
            GlobalVariables.BackendInactive = !(await BackendIsActive());
        }

        public async Task<bool> BackendIsActive()
        {
            try
            {
                return await Gml.Client.GmlClientManager.CheckApiAsync(_manager.HostUri.ToString());
            }
            catch (TaskCanceledException e)
            {
                // Timeouts and transport failures are sent to Sentry and the console and count as
                // inactive; any other exception propagates to the caller.
                SentrySdk.CaptureException(e);
                Console.WriteLine(e);
                return false;
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                SentrySdk.CaptureException(e);
                Console.WriteLine(e);
                return false;
            }
            
        }
    }
}
