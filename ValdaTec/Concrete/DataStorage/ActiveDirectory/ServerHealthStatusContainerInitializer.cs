/*
 * Makes sure the per-machine health status container exists in Active Directory in a usable form.
 * Run builds the container's distinguished name and checks whether the container exists. If it
 * does, Run looks at the children's cn values and deletes the whole container when any child's cn
 * is not an integer. A second existence check then re-creates the container if it is absent,
 * whether it never existed or was just deleted. Every step is written to the injected logger, and
 * most provider failures are logged rather than thrown.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;
using System;
using System.Linq;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Holds only the two injected dependencies and keeps no state between calls, so Run can be
    /// called again for the same or another machine id.
    /// </summary>
    public class ServerHealthStatusContainerInitializer : IServerHealthStatusContainerInitializer
    {
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ILoggerService logger;

        public ServerHealthStatusContainerInitializer(
            IAdDataAccessProvider adDataAccessProvider,
            ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.logger = logger;
        }
        /// <summary>
        /// The two existence checks are outside any try block, so their exceptions reach the
        /// caller. Failures while reading children, deleting or creating are logged and swallowed,
        /// so Run returns normally even when the container is left unchanged.
        /// </summary>
        public void Run(string machineId)
        {
            // ************************ NOTE ************************ 
            // If you alter this code YOU MUST keep GarsaviaServer.SyncManagerService.HealthStatusContainerInitializer 
            // in line with this version.
            // ****************************************************** 

            AdContainerId healthStatusAdContainerId = AdContainerId.GarsaviaServerHealthStatus(machineId);
            // This string is the key passed to every provider call below, so the checks, the
            // delete and the create all target the same object.
            string healthStatusContainerName = healthStatusAdContainerId.DistinguishedName.ToString();

            logger.Debug(
                LogEventCategory.LDAP,
                LogEventFunctionalArea.SystemHealth,
                $"{this.GetType().Name}.{nameof(Run)} - Checking for HealthStatus container: {healthStatusContainerName}");
            if (adDataAccessProvider.ObjectExists(healthStatusContainerName))
            {
                logger.Debug(
                    LogEventCategory.LDAP,
                    LogEventFunctionalArea.SystemHealth,
                    $"{this.GetType().Name}.{nameof(Run)} - The HealthStatus container: {healthStatusContainerName} exists. Checking child containers.");

                try
                {
                    // Check for units other than the "root" unit that helped clean
                    // some of the performance issues and then put in some better logic to
                    // delete the container once none of the other units need it. 
                    var childObjects = adDataAccessProvider.GetChildObjects(healthStatusContainerName, new[] { "cn" });
                    // A child is flagged when its cn does not parse to an integer. For example, cn
                    // values "0" and "17" pass, while "abc", "1.5" or a missing cn (null, so
                    // TryParse returns false) flag the child. A null or empty child list gives
                    // null here, so the container is kept.
                    var baddad = childObjects?.FirstOrDefault(c => !int.TryParse(c.Attributes["cn"]?.Value?.AsString(), out _));
                    if (baddad != null)
                    {
                        logger.Debug(
                            LogEventCategory.LDAP,
                            LogEventFunctionalArea.SystemHealth,
                            $"{this.GetType().Name}.{nameof(Run)} - Found at least one child of the HealthStatus container whose cn does not parse to an integer: {baddad.DistinguishedName}. Removing the HealthStatus container to clean things up.");
                        try
                        {
                            // After a successful delete, the later existence check finds nothing
                            // and re-creates the container with no children. If this call throws,
                            // the container remains, and the later check skips re-creation.
                            adDataAccessProvider.DeleteObject(healthStatusContainerName, true);
                            logger.Debug(
                                LogEventCategory.LDAP,
                                LogEventFunctionalArea.SystemHealth,
                                $"{this.GetType().Name}.{nameof(Run)} - The HealthStatus container: {healthStatusContainerName} is now deleted.");
                        }
                        catch (Exception ex)
                        {
                            // A delete failure is handled here and does not reach the outer catch,
                            // so it is the only failure in Run logged at error level.
                            logger.Error(
                                LogEventCategory.LDAP,
                                LogEventFunctionalArea.SystemHealth,
                                ex,
                                $"Failed to delete health status container {healthStatusContainerName} - {ex.Message}");

                        }
                    }
                    else
                    {
                        logger.Debug(
                            LogEventCategory.LDAP,
                            LogEventFunctionalArea.SystemHealth,
                            $"{this.GetType().Name}.{nameof(Run)} - There are either no child containers or all are in the expected naming format for the HealthStatus container: {healthStatusContainerName}. No need to clean the container up.");
                    }
                }
                catch (Exception ex)
                {
                    // Reached mainly when reading the child objects fails; in that case the
                    // container is left as it is and the existence check below still runs.
                    logger.Debug(
                        LogEventCategory.LDAP,
                        LogEventFunctionalArea.SystemHealth,
                        $"{this.GetType().Name}.{nameof(Run)} - Unable to delete existing HealthStatus container: {healthStatusContainerName} With error: {ex.Message}");
                }
            }
            else
            {
                logger.Debug(
                   LogEventCategory.LDAP,
                   LogEventFunctionalArea.SystemHealth,
                   $"{this.GetType().Name}.{nameof(Run)} - The HealthStatus container: {healthStatusContainerName} does not exist.");
            }

            // this would be the same for any "unit" so this replaced the inline code
            if (!adDataAccessProvider.ObjectExists(healthStatusContainerName))
            {

                try
                {
                    logger.Debug(
                       LogEventCategory.LDAP,
                       LogEventFunctionalArea.SystemHealth,
                       $"{this.GetType().Name}.{nameof(Run)} - Re-creating the HealthStatus container: {healthStatusContainerName}");
                    // The missing container is created by writing a "url" attribute with an empty
                    // value array; the surrounding log messages treat this call as the create.
                    this.adDataAccessProvider.SetObjectAttributes(
                        healthStatusContainerName,
                        new LdapDirectoryObjectAttribute("url", new ILdapDirectoryObjectAttributeValue[0]));
                    logger.Debug(
                       LogEventCategory.LDAP,
                       LogEventFunctionalArea.SystemHealth,
                       $"{this.GetType().Name}.{nameof(Run)} - Done creating the HealthStatus container: {healthStatusContainerName}");
                }
                catch (Exception ex)
                {
                    // Logs the full exception text, not just its message, at debug level and does
                    // not rethrow.
                    logger.Debug(
                        LogEventCategory.LDAP,
                        LogEventFunctionalArea.SystemHealth,
                         $"{this.GetType().Name}.{nameof(Run)} - Unable to Re-create HealthStatus container: {healthStatusContainerName} With error: {ex}");
                }
            }
            else
            {
                logger.Debug(
                   LogEventCategory.LDAP,
                   LogEventFunctionalArea.SystemHealth,
                   $"{this.GetType().Name}.{nameof(Run)} - The HealthStatus container: {healthStatusContainerName} exists. No further action taken.");
            }
            // Logged on every path that returns normally, whichever branches were taken.
            logger.Debug(
                   LogEventCategory.LDAP,
                   LogEventFunctionalArea.SystemHealth,
                   $"{this.GetType().Name}.{nameof(Run)} - Done checking for HealthStatus container.");
        }
    }
}
