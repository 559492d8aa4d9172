/*
 * Reads shared settings and current delegate data stored as URL payloads on Active Directory
 * containers, through an injected data access provider. Both public settings loaders go through
 * one private method, differing only in whether the caching policy's interval is passed as the
 * cache lifetime. A successful settings read raises SettingsLoaded before returning. Exceptions
 * are logged and turned into a null result rather than rethrown.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.Events;
using System;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings
{
    public class ReadOnlySharedSettingsProvider : IReadOnlySharedSettingsProvider
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IDataCachingPolicy cachingPolicy;
        private readonly ILoggerService logger;

        public ReadOnlySharedSettingsProvider(IAdDataAccessProvider adDataAccessProvider, IDataCachingPolicy cachingPolicy, ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.cachingPolicy = cachingPolicy;
            this.logger = logger;
        }

        public event EventHandler<SharedSettingsLoadedEventArgs> SettingsLoaded;

        /// <summary>
        /// Asks the provider for domain attributes on every access; nothing is stored here.
        /// </summary>
        public string CurrentDomainDnsName => adDataAccessProvider.GetDomainAttributes().DomainDnsName;

        public GarsaviaAdCurrentDelegate LoadCurrentDelegateData()
        {
            try
            {
                AdContainerId id = AdContainerId.GarsaviaCurrentDelegate();
                // A missing payload gives an empty delegate object, while an exception gives null,
                // so callers can tell absent data from a failed read.
                return adDataAccessProvider.ReadUrlPayload<GarsaviaAdCurrentDelegate>(id.DistinguishedName.ToString()) ?? new GarsaviaAdCurrentDelegate();
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, ex, $"Failed to read current delegate data from AD: {ex.Message}");
                return null;
            }
        }

        public virtual SelmeRioSharedSettings Load(string domain = null)
        {
            return LoadInternal(domain, noCache: false);
        }

        public SelmeRioSharedSettings LoadForDomainWithoutCache(string domain = null)
        {
            return LoadInternal(domain, noCache: true);
        }

        private SelmeRioSharedSettings LoadInternal(string domain, bool noCache)
        {
            try
            {
                AdContainerId id = AdContainerId.GarsaviaGlobalSettingsVersion(domain);
                // A null lifetime bypasses caching; otherwise the ReadGarsaviaSettingsFromAd
                // interval applies. The TimeSpan? cast gives both branches of the conditional one
                // type.
                SelmeRioSharedSettings data = adDataAccessProvider.ReadUrlPayload<SelmeRioSharedSettings>(id.DistinguishedName.ToString(), noCache ? null : (TimeSpan?)cachingPolicy.ReadGarsaviaSettingsFromAd);
                // Handlers get the data as read, which may be null, and run before the caller sees
                // it; an exception thrown by a handler lands in the catch and makes this method
                // return null.
                SettingsLoaded?.Invoke(this, new SharedSettingsLoadedEventArgs(data));
                return data;
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.Persistence, LogEventFunctionalArea.Settings, ex, $"Failed to read settings from AD: {ex.Message}");
                return null;
            }
        }
    }
}
