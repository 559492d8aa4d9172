/*
 * Applies directory changes by running the ldifde command-line tool. Each public method builds a
 * small LDIF document with the target DN base64-encoded and hands it to ExecuteLdifde.
 * ExecuteLdifde writes the document to op.ldf in a fresh, uniquely named folder, runs ldifde on
 * it, and then deletes the folder. Process output is collected and logged at trace level on exit
 * code 0 and as errors otherwise. ExecuteLdifde returns false instead of throwing, and each public
 * method turns that false into an exception pointing to the log.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract;
using System.IO;
using ValdaTec.Abstract.DotNetFramework;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    public class LdifdeProvider : ILdifdeProvider
    {
        /// <summary>
        /// Invoked once per ldifde run, so each run gets its own runner with its own event
        /// handlers.
        /// </summary>
        private readonly Func<IExternalProcessRunner> processRunnerFactory;
        private readonly IFileOperations fileOperations;
        private readonly IUniqueIdGenerator uniqueIdGenerator;
        private readonly ILoggerService loggerService;

        public LdifdeProvider(Func<IExternalProcessRunner> processRunnerFactory, IFileOperations fileOperations, IUniqueIdGenerator uniqueIdGenerator, ILoggerService loggerService)
        {
            this.processRunnerFactory = processRunnerFactory;
            this.fileOperations = fileOperations;
            this.uniqueIdGenerator = uniqueIdGenerator;
            this.loggerService = loggerService;
        }

        #region Public methods

        /// <summary>
        /// Creates a dynamic-object container
        /// </summary>
        /// <param name="dn">Distinguished name of container to create</param>
        /// <param name="entryTtl">Soft time-to-live delta</param>
        public void CreateDynamicContainer(string dn, TimeSpan entryTtl)
        {
            // The DN goes out as a base64 "dn::" value, so commas, escapes and non-ASCII
            // characters pass through the LDIF unchanged.
            var b64DnEncoded = CleanDnAndBase64Encode(dn);
            var ldifContent = new StringBuilder();
            ldifContent.AppendLine("dn:: " + b64DnEncoded);
            ldifContent.AppendLine("changetype: add");
            ldifContent.AppendLine("objectClass: container");
            ldifContent.AppendLine("objectClass: dynamicObject");
            // The TTL is written as whole seconds: the 30 days used by AdStorageWriter gives
            // 2592000. Convert.ToInt32 rounds fractional seconds and throws OverflowException
            // beyond int.MaxValue seconds.
            ldifContent.AppendLine($"entryTTL: {Convert.ToInt32(entryTtl.TotalSeconds)}");

            if (!ExecuteLdifde(ldifContent.ToString()))
                throw new Exception($"Failed to create dynamic container: {dn} - See log for details.");
        }

        /// <summary>
        /// Deletes a dynamic-object container
        /// </summary>
        /// <param name="dn">Distinguished name of container to delete</param>
        public void DeleteDynamicContainer(string dn)
        {
            var b64DnEncoded = CleanDnAndBase64Encode(dn);
            var ldifContent = new StringBuilder();
            ldifContent.AppendLine("dn:: " + b64DnEncoded);
            // Removes only this single entry; AdStorageWriter.Delete removes the children before
            // it reaches this call.
            ldifContent.AppendLine("changetype: delete");

            if (!ExecuteLdifde(ldifContent.ToString()))
                throw new Exception($"Failed to delete dynamic container: {dn} - See log for details.");
        }

        /// <summary>
        /// Updates TTL for specified dynamic-object container
        /// </summary>
        /// <param name="dn">Distinguished name of container</param>
        /// <param name="newEntryTtl">Updated soft TTL delta</param>
        public void UpdateEntryTtl(string dn, TimeSpan newEntryTtl)
        {
            var b64DnEncoded = CleanDnAndBase64Encode(dn);
            var ldifContent = new StringBuilder();
            ldifContent.AppendLine("dn:: " + b64DnEncoded);
            ldifContent.AppendLine("changetype: modify");
            // A replace swaps the current entryTTL for the new value rather than adding a second
            // one.
            ldifContent.AppendLine("replace: entryTTL");
            ldifContent.AppendLine($"entryTTL: {Convert.ToInt32(newEntryTtl.TotalSeconds)}");

            if (!ExecuteLdifde(ldifContent.ToString()))
                throw new Exception($"Failed to update entryTTL on dynamic container: {dn} - See log for details.");
        }

        /// <summary>
        /// Changes relative distinguished name on specified object. Useful for freeing up locked objects.
        /// </summary>
        /// <param name="dn">Full distinguished name of target object</param>
        /// <param name="newRdn">New relative distinguished name</param>
        public void ChangeRelativeDistinguishedName(string dn, string newRdn)
        {
            var b64DnEncoded = CleanDnAndBase64Encode(dn);
            var b64RndEncoded = CleanRdnAndBase64Encode(newRdn);
            var ldifContent = new StringBuilder();
            ldifContent.AppendLine("dn:: " + b64DnEncoded);
            ldifContent.AppendLine("changetype: modrdn");
            // The new RDN is base64-encoded after its name prefix is ensured, mirroring how the DN
            // is handled.
            ldifContent.AppendLine("newrdn:: " + b64RndEncoded);
            // A value of 1 drops the old RDN value from the entry instead of keeping it as an
            // attribute.
            ldifContent.AppendLine("deleteoldrdn: 1");

            if (!ExecuteLdifde(ldifContent.ToString()))
                throw new Exception($"Failed to update RDN on: {dn} to {newRdn} - See log for details.");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Cleans the RDN and Base 64-encodes it
        /// </summary>
        /// <param name="rdn">Relative Distinguished Name</param>
        /// <returns>The base64-encoded string of the cleaned RDN</returns>
        private string CleanRdnAndBase64Encode(string rdn)
        {
            // Only the name prefix is ensured here; unlike CleanDnAndBase64Encode, no protocol
            // prefix is stripped.
            var nameWithPrefix = Utilities.EnsureNamePrefixed(rdn);
            var rdnBytes = Encoding.UTF8.GetBytes(nameWithPrefix);
            return Convert.ToBase64String(rdnBytes);
        }

        /// <summary>
        /// Cleans the DN and Base 64-encodes it
        /// </summary>
        /// <param name="dn">Distinguished Name</param>
        /// <returns>The base64-encoded string of the cleaned DN</returns>
        private string CleanDnAndBase64Encode(string dn)
        {
            // LDIF expects a bare DN, so any protocol prefix is removed before encoding.
            var cleanDn = Utilities.EnsureNoProtocolPrefix(dn);
            var dnBytes = Encoding.UTF8.GetBytes(cleanDn);
            return Convert.ToBase64String(dnBytes);
        }

        /// <summary>
        /// Creates execution directory
        /// </summary>
        /// <returns>Path to the execution directory</returns>
        private string CreateExecutionDir()
        {
            // Runs share a fixed temp root under the machine-wide application data folder, and
            // each run gets its own subfolder named by uniqueIdGenerator.
            var tempDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Garsavia\Garsavia for Active Directory\Temp");
            var execDir = Path.Combine(
                tempDir,
                uniqueIdGenerator.NewId());

            fileOperations.CreateDirectory(execDir);
            return execDir;
        }

        /// <summary>
        /// Executes the Microsoft Ldifde command line utility
        /// </summary>
        /// <param name="inputDoc">LDIF document containing operations to be performed</param>
        /// <returns>True if ldifde completed successfully</returns>
        private bool ExecuteLdifde(string inputDoc)
        {
            // Shared by both output handlers and the local GetOutputText function.
            var output = new StringBuilder();

            try
            {

                // Created outside the inner try, so a failure here skips cleanup and goes straight
                // to the outer catch, which returns false.
                var executionDirPath = CreateExecutionDir();

                try
                {
                    string opDocPath = Path.Combine(executionDirPath, "op.ldf");

                    fileOperations.WriteAllText(opDocPath, inputDoc);

                    var processRunner = processRunnerFactory();

                    // Blank lines are dropped and each kept line is trimmed and tab-indented;
                    // output and error lines go into the same buffer in the order they arrive.
                    processRunner.OnOutputData += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) output.AppendLine("\t" + e.Data.Trim()); };
                    processRunner.OnErrorData += (sender, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) output.AppendLine("\t" + e.Data.Trim()); };

                    loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"Executing ldifde...");

                    // -i imports the file, -v turns on verbose output and -j sets ldifde's log
                    // location to "."; no cancellation is possible.
                    var exitCode = processRunner.Execute("ldifde.exe", $"-v -i -f \"{opDocPath}\" -j \".\"", CancellationToken.None);

                    if (exitCode == 0)
                    {
                        loggerService.Trace(ValdaTec.Models.TraceLoggingCategory.AdAccessTracing, $"ldifde process output: {Environment.NewLine}{GetOutputText()}");
                        return true;
                    }
                    else
                    {
                        // The non-zero exit code is logged in hexadecimal, followed by the
                        // captured output.
                        loggerService.Error($"ldifde returned non-zero: 0x{exitCode:X}");
                        loggerService.Error($"ldifde process output: {Environment.NewLine}{GetOutputText()}");
                        return false;
                    }
                }
                finally
                {
                    // Runs on success, failure and exceptions alike; if deletion still fails after
                    // its retries, the exception reaches the outer catch and the method returns
                    // false even after a successful ldifde run.
                    RemoveExecutionDir(executionDirPath);
                }
            }
            catch (Exception ex)
            {
                loggerService.Error(ex, $"Failed to execute ldifde: {ex.Message}");
                return false;
            }

            // Local function over the captured buffer; it returns an empty string when nothing was
            // captured.
            string GetOutputText()
            {
                try
                {
                    if (output.Length > 0)
                        return output.ToString();
                }
                catch (Exception e)
                {
                    return $"Error fetching process output: {e.Message}";
                }

                return string.Empty;
            }
        }

        private void RemoveExecutionDir(string path)
        {
            // Makes up to 10 attempts with a one-second pause between them, about 9 seconds of
            // waiting at most; the tenth failure is rethrown to the caller.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    fileOperations.DeleteDirectory(path, true);
                    break;
                }
                catch (Exception)
                {
                    if (i == 10)
                        throw;
                    else
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
        }

        #endregion
    }
}
