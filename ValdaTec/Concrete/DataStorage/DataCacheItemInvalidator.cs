using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Models;
using ValdaTec.Models.Events;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.DataStorage
{
    /// <summary>
    /// Removes cached container payloads when their container changes in Active Directory. Every container whose
    /// payload is read with a time-to-live is watched with AD change notification.
    /// </summary>
    public class DataCacheItemInvalidator : IDataCacheItemInvalidator
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdObjectChangeNotifier objectChangeNotifier;
        private readonly IDataCache cache;
        private readonly ILoggerService logger;
        private readonly HashSet<string> monitoredDns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object syncObject = new object();
        private bool initialized;

        public DataCacheItemInvalidator(IAdDataAccessProvider adDataAccessProvider,
            IAdObjectChangeNotifier objectChangeNotifier,
            IDataCache cache,
            ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.objectChangeNotifier = objectChangeNotifier;
            this.cache = cache;
            this.logger = logger;
        }

        private string CallSite => GetType().Name;

        public void Initialize()
        {
            lock (syncObject)
            {
                if (initialized)
                {
                    return;
                }

                adDataAccessProvider.ContainerChangeMonitoringRequired += OnContainerChangeMonitoringRequired;
                initialized = true;
            }
        }

        public void InvalidateCachedContainerItem(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                return;
            }

            var key = Utilities.GetAdContainerCacheKey(DistinguishedName.Create(dn).ToString());
            if (cache.RemoveItem(key))
            {
                logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Cached container data invalidated: " + dn);
            }
        }

        public void Dispose()
        {
            lock (syncObject)
            {
                if (initialized)
                {
                    adDataAccessProvider.ContainerChangeMonitoringRequired -= OnContainerChangeMonitoringRequired;
                    initialized = false;
                }

                foreach (var dn in monitoredDns)
                {
                    try
                    {
                        objectChangeNotifier.UnregisterChangeEventHandler(dn, CallSite);
                    }
                    catch (Exception ex)
                    {
                        logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, $"Could not stop monitoring {dn}: {ex.Message}");
                    }
                }

                monitoredDns.Clear();
            }
        }

        private void OnContainerChangeMonitoringRequired(object sender, AdObjectChangeMonitoringRequiredEventArgs e)
        {
            var dn = e?.Dn;
            if (string.IsNullOrWhiteSpace(dn))
            {
                return;
            }

            lock (syncObject)
            {
                if (!monitoredDns.Add(dn))
                {
                    return;
                }
            }

            try
            {
                objectChangeNotifier.ListenForContainerDataChangesBaseScope(dn, CallSite, args => InvalidateCachedContainerItem(dn));
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.ChangeDetection, $"Could not monitor {dn} for changes; its cached data will expire by time only: {ex.Message}");
            }
        }
    }
}
