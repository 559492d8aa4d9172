/*
 * Warms up Active Directory access by loading the composite settings and listing the children of
 * the global settings container once. Both steps are timed and the elapsed time is logged. A
 * failure in any of this is logged as a warning instead of being passed to the caller.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using System;
using System.Linq;

namespace ValdaTec.Concrete.ActiveDirectory
{
    public class ActiveDirectoryAccessWarmer : IActiveDirectoryAccessWarmer
    {
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly IActiveDirectoryServices adServices;
        private readonly Func<IStopwatch> stopwatchFactory;
        private readonly ILoggerService loggerService;

        public ActiveDirectoryAccessWarmer(ICompositeSettingsProvider settingsProvider,
            IActiveDirectoryServices adServices, Func<IStopwatch> stopwatchFactory, ILoggerService loggerService)
        {
            this.settingsProvider = settingsProvider;
            this.adServices = adServices;
            this.stopwatchFactory = stopwatchFactory;
            this.loggerService = loggerService;
        }

        public void Warm()
        {
            try
            {
                // A new stopwatch comes from the factory on each call, so repeated warms don't
                // share timing state.
                IStopwatch timer = stopwatchFactory();

                timer.ExecuteTimed(() =>
                {
                    var settings = settingsProvider.Load(true);

                    // ToList forces every returned child to be read inside the timed block, so the
                    // logged time includes that whole read.
                    var cnfContainers = adServices.GetChildren(AdContainerId.GarsaviaGlobalSettings().LdapQuery, null).ToList();
                });

                loggerService.Debug($"Warmed AD access: {timer.GetElapsedText()}");
            }
            catch (Exception ex)
            {
                // Only the exception type name and message are logged, without the exception
                // object itself.
                loggerService.Warn($"Failed to warm AD access: ({ex.GetType().Name}) - {ex.Message}");
            }
        }
    }
}
