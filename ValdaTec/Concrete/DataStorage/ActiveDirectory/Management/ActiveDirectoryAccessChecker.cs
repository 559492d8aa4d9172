/*
 * Probes Active Directory health in stages and reports the outcome. CheckInternal stops at the
 * first stage that fails. First the parent container must exist, then the test container. Then a
 * temporary child container is allocated under the test container for this machine, written with a
 * known string, read back, compared and released. A null message means every stage passed, and any
 * other value is a readable failure reason that Check stores in LastCheckResult and forwards to
 * the health status reporter.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using System;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
    /// <summary>
    /// Implementation for checking Active Directory access 
    /// </summary>
    public class ActiveDirectoryAccessChecker : IActiveDirectoryAccessChecker
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
        private readonly IServiceHealthStatusReporter healthStatusReporter;
        private readonly ILoggerService loggerService;
        private readonly IMachinePersistentSettings persistentSettings;

        /// <summary>
        /// DI Ctor
        /// </summary>
        /// <param name="adDataAccessProvider"></param>
        /// <param name="temporaryStorageProvider"></param>
        /// <param name="healthStatusReporter"></param>
        /// <param name="loggerService"></param>
        /// <param name="persistentSettings"></param>
        public ActiveDirectoryAccessChecker(
            IAdDataAccessProvider adDataAccessProvider, 
            IAdTemporaryStorageProvider temporaryStorageProvider,
            IServiceHealthStatusReporter healthStatusReporter,
            ILoggerService loggerService,
            IMachinePersistentSettings persistentSettings)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.temporaryStorageProvider = temporaryStorageProvider;
            this.healthStatusReporter = healthStatusReporter;
            this.loggerService = loggerService;
            this.persistentSettings = persistentSettings;
        }

        /// <inheritdoc/>
        public string LastCheckResult { get; private set; }

        /// <inheritdoc/>
        public Exception LastCheckException { get; private set; }

        /// <inheritdoc/>
        public string Check()
        {
            // Assigned before reporting, so a caller reading LastCheckResult sees the outcome of
            // this run.
            LastCheckResult = CheckInternal();

            // Null is the only success signal: even an empty string would be reported as down.
            if (LastCheckResult == null)
            {
                this.healthStatusReporter.ReportActiveDirectoryUp();
            }
            else
            {
                this.healthStatusReporter.ReportActiveDirectoryDown(
                    LastCheckResult,
                    LastCheckException);
            }

            return LastCheckResult;
        }

        private string CheckInternal()
        {
            try
            {
                string result = null;

                // Check access to parent container

                var parentId = AdContainerId.GarsaviaParent();

                this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SystemHealth, $"Checking existence of: {parentId.DistinguishedName}");

                // A false result covers both a missing container and one that cannot be read. An
                // exception from ObjectExists goes instead to the outer catch, which also keeps
                // the exception object.
                if (!this.adDataAccessProvider.ObjectExists(parentId.DistinguishedName.ToString()))
                {
                    return $"Container {parentId.DistinguishedName} does not exist or cannot be accessed.";
                }

                // Check access to Test container (dynamic data tests live here)

                var testId = AdContainerId.GarsaviaTest();

                this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SystemHealth, $"Checking existence of: {testId.DistinguishedName}");

                if (!this.adDataAccessProvider.ObjectExists(testId.DistinguishedName.ToString()))
                {
                    return $"Container {testId.DistinguishedName} does not exist or cannot be accessed.";
                }

                // Test dynamic container access - Allocate and release a child container

                this.loggerService.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SystemHealth, $"Checking full access to: {testId.DistinguishedName}");

                // Declared outside the try so the finally block below can release it. Every
                // allocation failure returns first, so tempId is always assigned when the next try
                // runs.
                AdContainerId tempId;

                try
                {
                    // Allocated under the test container with this machine's id. The returned
                    // value is wrapped in AdContainerId so its DistinguishedName can be used for
                    // the write, the read and the release.
                    tempId = new AdContainerId(this.temporaryStorageProvider.AllocateContainer(
                        testId.DistinguishedName.ToString(),
                        this.persistentSettings.MachineId));
                }
                catch (Exception ex)
                {
                    // Only the message is returned here; the exception object is not stored in
                    // LastCheckException.
                    return "Failed to allocate test child container - " + ex.Message;
                }

                try
                {
                    // Test write access

                    var testPayload = new TestDataClass
                    {
                        Payload = "Test data string"
                    };
  
                    try
                    {
                        this.adDataAccessProvider.WriteUrlPayload(tempId.DistinguishedName.ToString(), testPayload);
                    }
                    catch (Exception ex)
                    {
                        return "Failed to write to test child container - " + ex.Message;
                    }

                    // Test read access

                    try
                    {
                        // If ReadUrlPayload returns null, the Payload access below throws and the
                        // catch reports it as a read failure.
                        var readPayload = this.adDataAccessProvider.ReadUrlPayload<TestDataClass>(tempId.DistinguishedName.ToString());

                        // Ordinal comparison against the string written above. Any difference,
                        // including a null Payload, counts as a mismatch.
                        if (!string.Equals(readPayload.Payload, testPayload.Payload))
                        {
                            return "Test data did not match when read back.";
                        }
                    }
                    catch (Exception ex)
                    {
                        return "Failed to read from test child container - " + ex.Message;
                    }
                }
                finally
                {
                    try
                    {
                        // Runs after every path through the write and read steps, including their
                        // early returns. If one of those steps has already returned a message,
                        // that message is kept and a release failure assigned to result is not
                        // reported. Result reaches the caller only when write and read both
                        // passed.
                        this.temporaryStorageProvider.ReleaseContainer(tempId.DistinguishedName.ToString());
                    }
                    catch (Exception ex)
                    {
                        result = "Failed to release test child container - " + ex.Message;
                    }
                }

                // Reached only when all stages passed. Result is null unless releasing the probe
                // container failed.
                LastCheckException = null;
                return result;
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-step handlers, such as an exception from
                // ObjectExists or from building the container ids, and keeps the exception for the
                // health report.
                LastCheckException = ex;
                return ex.Message;
            }
        }
    }

    /// <summary>
    /// Class for testing JSON web payload access
    /// </summary>
    public class TestDataClass
    {
        /// <summary>Test payload</summary>
        public string Payload { get; set; }
    }
}
