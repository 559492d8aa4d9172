using System;
using System.IO;
using System.Linq;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Models;
using ValdaTec.Models.RemoteCommands;
using static ValdaTec.Constants;

namespace ObveRio.Concrete.RemoteCommandExecutors
{
    /// <summary>
    /// Answers the console's request for this server's logs: zips the logs folder into logs.zip and uploads it for the
    /// command, then marks the command completed.
    /// </summary>
    public class PullLogsCommandExecutor : IRemoteCommandExecutor
    {
        private const string ArchiveFilename = "logs.zip";

        private readonly ILoggerService logger;
        private readonly IFileOperations fileOperations;
        private readonly IZipArchiveProvider zipArchiveProvider;
        private readonly IGarsaviaApiClient apiClient;

        public PullLogsCommandExecutor(ILoggerService logger, IFileOperations fileOperations, IZipArchiveProvider zipArchiveProvider,
            IGarsaviaApiClient apiClient)
        {
            this.logger = logger;
            this.fileOperations = fileOperations;
            this.zipArchiveProvider = zipArchiveProvider;
            this.apiClient = apiClient;
        }

        public void Execute(RemoteCommand command, CancellationToken cancelToken)
        {
            var logsFolder = LocalStorage.LogsFolder;
            if (!fileOperations.DirectoryExists(logsFolder))
                throw new DirectoryNotFoundException("The logs folder " + logsFolder + " does not exist.");

            var stagingFolder = fileOperations.CreateTempDirectory();
            try
            {
                // The logs being written are open; copy them (sharing read/write) so the archive can be made.
                var copyFolder = Path.Combine(stagingFolder, "Logs");
                var fileCount = CopyLogs(logsFolder, copyFolder, cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return;

                var archive = Path.Combine(stagingFolder, ArchiveFilename);
                zipArchiveProvider.CompressDirectory(copyFolder, archive, false);
                logger.Info(LogEventCategory.Service, LogEventFunctionalArea.ServiceExecutionManagement,
                    $"Pull logs command {command.Id}: uploading {fileCount} log file(s).");

                apiClient.UploadLogFilesArchive(command.Id, archive, cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return;

                apiClient.UpdateRemoteCommand(command.Id, RemoteCommandState.Completed, $"Uploaded {fileCount} log file(s).");
                logger.Info(LogEventCategory.Service, LogEventFunctionalArea.ServiceExecutionManagement,
                    $"Pull logs command {command.Id} completed.");
            }
            finally
            {
                fileOperations.TryDeleteDirectory(stagingFolder, true);
            }
        }

        private int CopyLogs(string sourceFolder, string targetFolder, CancellationToken cancelToken)
        {
            fileOperations.CreateDirectory(targetFolder);
            var sourceRoot = sourceFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int count = 0;

            foreach (var file in fileOperations.GetFiles(sourceFolder, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                if (cancelToken.IsCancellationRequested)
                    break;

                var relative = file.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) ? file.Substring(sourceRoot.Length) : Path.GetFileName(file);
                var target = Path.Combine(targetFolder, relative);
                var targetDirectory = Path.GetDirectoryName(target);
                if (!fileOperations.DirectoryExists(targetDirectory))
                    fileOperations.CreateDirectory(targetDirectory);

                try
                {
                    using (var source = fileOperations.OpenFile(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var destination = fileOperations.OpenFile(target, FileMode.Create, FileAccess.Write))
                    {
                        source.CopyTo(destination);
                    }
                    count++;
                }
                catch (IOException ex)
                {
                    logger.Warn(LogEventCategory.Service, LogEventFunctionalArea.ServiceExecutionManagement,
                        "Pull logs: unable to copy " + file + ": " + ex.Message);
                }
            }

            return count;
        }
    }
}
