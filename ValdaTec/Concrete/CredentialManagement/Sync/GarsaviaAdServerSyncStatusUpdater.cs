using System;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.CredentialManagement.Sync
{
    /// <summary>
    /// Records this server's credential synchronization state in its server record in Active Directory.
    /// </summary>
    public class GarsaviaAdServerSyncStatusUpdater : IGarsaviaAdServerSyncStatusUpdater
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly IDateTimeProvider dateTimeProvider;

        public GarsaviaAdServerSyncStatusUpdater(IAdDataAccessProvider adDataAccessProvider, IMachinePersistentSettings persistentSettings, IDateTimeProvider dateTimeProvider)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.persistentSettings = persistentSettings;
            this.dateTimeProvider = dateTimeProvider;
        }

        /// <summary>Marks that this server has just read the data other servers shared with it.</summary>
        public void UpdateLastSeen()
        {
            Update(server => server.LastSeen = dateTimeProvider.Now);
        }

        /// <summary>Marks that this server received a full data set, so it no longer needs a resync.</summary>
        public void ResyncCompleted()
        {
            Update(server =>
            {
                server.NeedResync = false;
                server.LastSeen = dateTimeProvider.Now;
            });
        }

        private void Update(Action<GarsaviaAdServer> change)
        {
            var dn = AdContainerId.GarsaviaServer(persistentSettings.MachineId).DistinguishedName.ToString();
            var server = adDataAccessProvider.ReadUrlPayload<GarsaviaAdServer>(dn);
            if (server == null)
            {
                throw new InvalidOperationException("The server record " + dn + " does not exist yet; it is written by the service heartbeat.");
            }

            change(server);
            adDataAccessProvider.WriteUrlPayload(dn, server);
        }
    }
}
