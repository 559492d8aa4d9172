using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    public class DynamicAdObjectHelper : IDynamicAdObjectHelper
    {
        /// <summary>
        /// Invoked once per ldifde run, so each execution gets its own runner and its own event
        /// subscriptions.
        /// </summary>
        private readonly Func<IExternalProcessRunner> processRunnerFactory;
        private readonly IFileOperations fileOperations;
        private readonly IUniqueIdGenerator uniqueIdGenerator;
        private readonly ILoggerService loggerService;

        public DynamicAdObjectHelper(Func<IExternalProcessRunner> processRunnerFactory, IFileOperations fileOperations, IUniqueIdGenerator uniqueIdGenerator, ILoggerService loggerService)
        {
            this.processRunnerFactory = processRunnerFactory;
            this.fileOperations = fileOperations;
            this.uniqueIdGenerator = uniqueIdGenerator;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// Adds a container carrying the dynamicObject class and an entryTTL, so the directory
        /// expires the object when the TTL runs out unless UpdateEntryTtl extends it.
        /// </summary>
        public void CreateDynamicContainer(string dn, TimeSpan entryTtl) {
            string cleanedDn = CleanDn(dn);

            StringBuilder opBuilder = new StringBuilder();
            opBuilder.AppendLine("dn: " + cleanedDn);
            opBuilder.AppendLine("changetype: add");
            opBuilder.AppendLine("objectClass: container");
            opBuilder.AppendLine("objectClass: dynamicObject");
            // TTL is sent as whole seconds: TimeSpan.FromMinutes(15) gives "entryTTL: 900".
            // Convert.ToInt32 rounds fractional seconds to the nearest integer, with ties going to
            // even. It throws OverflowException above int.MaxValue seconds, before ExecuteLdifde
            // is reached.
            opBuilder.AppendLine($"entryTTL: {Convert.ToInt32(entryTtl.TotalSeconds)}");

            if (ExecuteLdifde(opBuilder.ToString()) == false) {
                throw new Exception("Failed to create dynamic container: " + cleanedDn + " - See log for details.");
            }
        }

        /// <summary>
        /// A delete record needs only the DN and the changetype, and a failure surfaces as the same
        /// generic Exception as the other operations.
        /// </summary>
        public void DeleteDynamicContainer(string dn) {
            string cleanedDn = CleanDn(dn);

            StringBuilder opBuilder = new StringBuilder();
            opBuilder.AppendLine("dn: " + cleanedDn);
            opBuilder.AppendLine("changetype: delete");

            if (ExecuteLdifde(opBuilder.ToString()) == false) {
                throw new Exception("Failed to delete dynamic container: " + cleanedDn + " - See log for details.");
            }
        }

        public void UpdateEntryTtl(string dn, TimeSpan newEntryTtl)
        {
            string cleanedDn = CleanDn(dn);

            StringBuilder opBuilder = new StringBuilder();
            opBuilder.AppendLine("dn: " + cleanedDn);
            opBuilder.AppendLine("changetype: modify");
            // replace swaps the current entryTTL value for the new one, using the same seconds
            // conversion as CreateDynamicContainer.
            opBuilder.AppendLine("replace: entryTTL");
            opBuilder.AppendLine($"entryTTL: {Convert.ToInt32(newEntryTtl.TotalSeconds)}");

            if (ExecuteLdifde(opBuilder.ToString()) == false) {
                throw new Exception("Failed to update entryTTL on dynamic container: " + cleanedDn + " - See log for details.");
            }
        }

        private string CleanDn(string dn) => dn.Replace("LDAP://", string.Empty);

        private string CreateExecutionDir() {
            string executionDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Garsavia", "Garsavia for Active Directory", "Temp");
            // The subdirectory is named by the id generator, so each run writes its op.ldf in its
            // own folder.
            string specificExecutionDir = Path.Combine(executionDirectory, uniqueIdGenerator.NewId());

            fileOperations.CreateDirectory(specificExecutionDir);

            return specificExecutionDir;
        }

        //NOTE: This executes on the local ADAM instance
        private bool ExecuteLdifde(string inputDoc) {
            // Every failure ends in the outer catch and yields false. This includes directory
            // creation, file writing, the process runner and the cleanup in the finally block.
            try {
                StringBuilder output = new StringBuilder();

                string executionDir = CreateExecutionDir();
                try {
                    string ldifFile = Path.Combine(executionDir, "op.ldf");

                    fileOperations.WriteAllText(ldifFile, inputDoc);

                    // Serves both standard output and standard error. It skips blank lines and
                    // merges the rest, in arrival order, into one tab-indented text that is logged
                    // after the process exits.
                    void OnOutputOrError(object sender, DataReceivedEventArgs e) 
                    {
                        if (!string.IsNullOrWhiteSpace(e.Data)) {
                            output.AppendLine("\t" + e.Data);
                        }
                    }

                    var processRunner = processRunnerFactory();
                    // Handlers are attached before Execute, so lines the process prints early are
                    // captured.
                    processRunner.OnOutputData += OnOutputOrError;
                    processRunner.OnErrorData += OnOutputOrError;

                    //NOTE:  Args - v outputs data - and because we are working with the local instance of ADAM do not need to specify args such as - s <server
                    loggerService.Trace(TraceLoggingCategory.AdAccessTracing, @"Executing ldifde...");
                    // -i imports the LDIF file, -f names it (quoted for paths with spaces), -v
                    // makes the tool verbose and -j sets the directory for its log files.
                    int result = processRunner.Execute("ldifde.exe", "-v -i -f \"" + ldifFile + "\" -j \".\"", CancellationToken.None);

                    if (result == 0) {
                        loggerService.Trace(TraceLoggingCategory.AdAccessTracing, "ldifde process output: " + Environment.NewLine + output);
                        return true;
                    }
                    else {
                        // The exit code is logged in hex, so 1 logs as 0x1 and -1 as 0xFFFFFFFF.
                        loggerService.Error("ldifde returned non-zero: 0x" + result.ToString("X"));
                        loggerService.Error("ldifde process output: " + Environment.NewLine + output);
                        return false;
                    }
                }
                finally {
                    // Runs on success, on a non-zero exit and on an exception alike. If cleanup
                    // still throws after its retries, the outer catch turns even a successful
                    // import into false.
                    RemoveExecutionDir(executionDir);
                }
            }
            catch (Exception exc) {
                loggerService.Error(exc, "Failed to execute ldifde: " + exc.Message);
                return false;
            }
        }

        /// <summary>
        /// Makes up to ten recursive delete attempts one second apart. Failures on attempts 1 to 9
        /// are swallowed and followed by a sleep, and the tenth failure is rethrown, so a lasting
        /// failure costs about nine seconds of waiting.
        /// </summary>
        private void RemoveExecutionDir(string path) {
            int retryCount = 1;

            while (retryCount <= 10) {
                try {
                    fileOperations.DeleteDirectory(path, true);

                    //No exception - continue out of the while loop
                    break;
                }
                catch (Exception) {
                    if (retryCount == 10) {
                        throw;
                    }
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));

                retryCount++;
            }
        }
    }
}
