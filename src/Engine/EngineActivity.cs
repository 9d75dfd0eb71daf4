/*
 * Counts the engine requests that are still running and whose action can change stored settings,
 * files or the machine. Begin hands out one token per counted request, and disposing that token
 * takes it off the count. ChangingCount reads the current total from any thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Engine
{
    internal static class EngineActivity
    {
        // Actions that change persistent state, plus execution paths that can touch files or the
        // machine. Only requests for these actions are counted; any other action is not.
        private static readonly HashSet<string> ChangingActions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "saveHelpFontSize", "saveScheduler", "removeScheduler", "saveSettings", "clearStoredToken",
                "saveExistingApp", "sortAppsByName", "moveAppOrder", "importAppSettings", "removeApps",
                "batchDefaultPath", "batchCustomRoot", "saveNewApp", "runUpdate", "downloadInstaller",
                "downloadInstallerStream", "installerFolderChange", "shareRegister",
                "applyExternalInstall", "setAppsInactive"
            };

        private static int _changing;

        public static int ChangingCount { get { return Volatile.Read(ref _changing); } }

        public static IDisposable Begin(EngineRequest request)
        {
            // A null request, an empty action or an action not in the set returns null, so callers
            // must accept a null token; a using block over null does nothing.
            if (request == null || string.IsNullOrEmpty(request.Action) || !ChangingActions.Contains(request.Action))
                return null;
            Interlocked.Increment(ref _changing);
            return new Ending();
        }

        private sealed class Ending : IDisposable
        {
            private int _done;
            public void Dispose()
            {
                // The exchange makes only the first Dispose decrement, so disposing a token twice
                // cannot push the count below the number of requests still running.
                if (Interlocked.Exchange(ref _done, 1) == 0)
                    Interlocked.Decrement(ref _changing);
            }
        }
    }
}
