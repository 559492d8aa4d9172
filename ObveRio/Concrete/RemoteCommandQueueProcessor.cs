/*
 * Fetches remote commands queued for this machine from the API and runs each through an executor
 * chosen by its kind. It first resumes any command left in the local file by a run that was
 * interrupted. For each pending command it reports InProgress to the API, writes the command to
 * the local file, executes it, and deletes the file afterwards. The file is kept when cancellation
 * has been requested, so a command cut off by shutdown is retried on the next start. Failures are
 * reported back to the API as Failed along with a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using static ValdaTec.Constants;
using ValdaTec.Models;
using ValdaTec.Models.RemoteCommands;
using Newtonsoft.Json;

namespace ObveRio.Concrete
{
    public class RemoteCommandQueueProcessor : IRemoteCommandQueueProcessor
    {
        private readonly ILoggerService logger;
        private readonly IMachinePersistentSettings persistentSettings;
        private readonly IGarsaviaApiClient apiClient;
        private readonly IFileOperations fileOperations;
        private readonly Func<RemoteCommandKind, IRemoteCommandExecutor> executorFactory;

        /// <summary>
        /// Filled lazily from persisted settings. A blank value makes the getter read the settings
        /// again on the next access.
        /// </summary>
        private string machineId;
        public RemoteCommandQueueProcessor(
            ILoggerService logger,
            IMachinePersistentSettings persistentSettings,
            IGarsaviaApiClient apiClient,
            IFileOperations fileOperations,
            Func<RemoteCommandKind, IRemoteCommandExecutor> executorFactory)
        {
            this.logger = logger;
            this.persistentSettings = persistentSettings;
            this.apiClient = apiClient;
            this.fileOperations = fileOperations;
            this.executorFactory = executorFactory;
        }

        private string MachineId
        {
            get
            {
                if (string.IsNullOrWhiteSpace(machineId))
                {
                    machineId = persistentSettings.MachineId;
                }
                return machineId;
            }
        }

        /// <summary>
        /// Any exception escaping the steps below is logged as critical here, so ProcessQueue
        /// itself does not throw.
        /// </summary>
        public void ProcessQueue(CancellationToken cancelToken)
        {
            try
            {
                // A resumed command runs before the API is polled and is not marked InProgress
                // again.
                var inProgressCommand = TryLoadAlreadyInProgressCommand();
                if (inProgressCommand != null)
                {
                    TryExecuteCommand(inProgressCommand, cancelToken);
                }
                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                var pendingCommands = GetPendingCommandsFromApi();
                foreach (var command in pendingCommands)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // A command whose InProgress update fails is neither persisted nor executed in
                    // this pass.
                    if (!TryMarkInProgress(command.Id))
                    {
                        continue;
                    }

                    // The command is persisted before it runs, so an interruption mid-execution
                    // leaves the file for TryLoadAlreadyInProgressCommand to pick up.
                    PersistCommandLocally(command);
                    TryExecuteCommand(command, cancelToken);
                }
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.Cleanup, LogEventFunctionalArea.ServiceExecutionManagement, ex, $"Failed to process command queue: {ex.Message}");
            }
        }

        private void PersistCommandLocally(RemoteCommand command)
        {
            var json = JsonConvert.SerializeObject(command, Formatting.Indented);
            // Creates the target directory first so that WriteAllText has a place to write.
            fileOperations.CreateDirectory(Path.GetDirectoryName(LocalStorage.CurrentRemoteCommandFilename));
            fileOperations.WriteAllText(LocalStorage.CurrentRemoteCommandFilename, json);
        }

        private void RemoveInProgressCommand()
        {
            fileOperations.TryDeleteFile(LocalStorage.CurrentRemoteCommandFilename);
        }

        /// <summary>
        /// A factory that throws is treated as an unsupported command kind. The command is marked
        /// Failed with its numeric kind and id, and the finally block still removes the local file.
        /// </summary>
        private void TryExecuteCommand(RemoteCommand command, CancellationToken cancelToken)
        {
            try
            {
                IRemoteCommandExecutor executor;
                try
                {
                    executor = executorFactory(command.Kind);
                }
                catch (Exception)
                {
                    TryMarkFailed(command.Id, $"The requested command is not supported by this version. (Type={(int) command.Kind}, ID={command.Id})");
                    return;
                }

                executor.Execute(command, cancelToken);
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.Cleanup, LogEventFunctionalArea.ServiceExecutionManagement, ex, $"Failed to process command ID {command.Id} (Kind {command.Kind}) : {ex.Message}");
                // When cancellation has been requested, the error is logged but not reported as
                // Failed, so the command can be retried later.
                if (cancelToken.IsCancellationRequested)
                {
                    // Leave the file, so we can retry when we restart
                    return;
                }

                // The full exception text, including its stack trace, is sent as the failure
                // result.
                TryMarkFailed(command.Id, ex.ToString());
            }
            finally
            {
                if (!cancelToken.IsCancellationRequested)
                {
                    // If the user is trying to restart we leave the unfinished file to try again
                    RemoveInProgressCommand();
                }
            }
        }

        /// <summary>
        /// Returns null when no file exists. A file that cannot be read or parsed is logged and
        /// deleted so it does not block later runs, and null is returned.
        /// </summary>
        private RemoteCommand TryLoadAlreadyInProgressCommand()
        {
            if (fileOperations.FileExists(LocalStorage.CurrentRemoteCommandFilename))
            {
                try
                {
                    var json = fileOperations.ReadAllText(LocalStorage.CurrentRemoteCommandFilename);
                    // JSON that holds only null deserializes to null and is treated as if no
                    // command were in progress.
                    var command = JsonConvert.DeserializeObject<RemoteCommand>(json);
                    return command;
                }
                catch (Exception ex)
                {
                    logger.Critical(LogEventCategory.Cleanup, LogEventFunctionalArea.ServiceExecutionManagement, ex, $"Failed to load in progress command: {ex.Message}");
                    RemoveInProgressCommand();
                }
            }

            return null;
        }

        private IReadOnlyList<RemoteCommand> GetPendingCommandsFromApi()
        {
            var commands = apiClient.GetPendingRemoteCommands(MachineId);
            DumpQueueToLog(commands);
            return commands;
        }

        private void DumpQueueToLog(IReadOnlyList<RemoteCommand> commands)
        {
            // The whole fetched queue is serialized into one debug entry.
            var json = JsonConvert.SerializeObject(commands);
            logger.Debug(LogEventCategory.Cleanup, LogEventFunctionalArea.ServiceExecutionManagement, json);
        }

        private bool TryMarkInProgress(string id)
        {
            return TryUpdateStatus(id, RemoteCommandState.InProgress);
        }

        private void TryMarkFailed(string id, string error)
        {
            TryUpdateStatus(id, RemoteCommandState.Failed, error);
        }

        /// <summary>
        /// Returns false on any exception instead of throwing. TryMarkInProgress uses the result,
        /// while TryMarkFailed ignores it.
        /// </summary>
        private bool TryUpdateStatus(string id, RemoteCommandState newStatus, string results = null)
        {
            try
            {
                logger.Info(LogEventCategory.Cleanup, LogEventFunctionalArea.ServiceExecutionManagement, $"Updating command status - id={id} status={newStatus}");
                apiClient.UpdateRemoteCommand(id, newStatus, results);
                return true;
            }
            catch (Exception ex)
            {
                logger.Critical(LogEventCategory.Cleanup, LogEventFunctionalArea.ServiceExecutionManagement, ex, $"Failed to update status of command ID {id}: {ex.Message}");
                return false;
            }
        }

    }

}
