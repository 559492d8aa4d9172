using System;
using System.Collections.Generic;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Concrete.CredentialManagement.Sync
{
    /// <summary>
    /// Shares one password change with every other server of the domain (one delta per server).
    /// </summary>
    public class ActiveDirectoryPasswordChangeDeltaProcessor : IActiveDirectoryPasswordChangeDeltaProcessor
    {
        private readonly IActiveDirectoryPasswordChangeDeltaWriter deltaWriter;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly ILoggerService logger;

        public ActiveDirectoryPasswordChangeDeltaProcessor(IActiveDirectoryPasswordChangeDeltaWriter deltaWriter, IMachinePersistentSettings persistentSettings, ILoggerService logger)
        {
            this.deltaWriter = deltaWriter;
            this.persistentSettings = persistentSettings;
            this.logger = logger;
        }

        public void ProcessDeltas(ActiveDirectoryUserCredentials credentials, IReadOnlyList<GarsaviaAdServerInfo> otherServersInfo, CancellationToken cancelToken)
        {
            if (credentials == null || otherServersInfo == null)
            {
                return;
            }

            foreach (var serverInfo in otherServersInfo)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                var server = serverInfo?.Server;
                if (server == null || string.Equals(server.MachineId, persistentSettings.MachineId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    deltaWriter.WriteDeltaNode(credentials, server);
                    logger.Debug(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync,
                        $"Password change of {credentials.AccountName} shared with server {server.ServerName} ({server.MachineId}).");
                }
                catch (Exception ex)
                {
                    logger.Error(LogEventCategory.PasswordChange, LogEventFunctionalArea.PasswordSync, ex,
                        $"Could not share the password change of {credentials.AccountName} with server {server.ServerName} ({server.MachineId}): {ex.Message}");
                }
            }
        }
    }
}
