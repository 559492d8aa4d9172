/*
 * Permanently deletes directory objects whose cn starts with "TRASH-" anywhere in the subtree
 * under a given DN. The search asks only for objectGUID; each result is then deleted if it still
 * exists, with a cancellable 250 ms pause before each one. A failure on one object is logged and,
 * for objects whose parent is named "Servers", also reported to the status reporter, and the loop
 * continues. A failed search ends the run. The start and finish of the run are always logged.
 */
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;
using ValdaTec.Models.Ldap.Filters;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Threading;

namespace ObveRio.Concrete
{
	public class TrashedContainerDisposer : ITrashedContainerDisposer
	{
		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly ILoggerService logger;
		private readonly IServiceHealthStatusReporter statusReporter;

		public TrashedContainerDisposer(IAdDataAccessProvider adDataAccessProvider, ILoggerService logger, IServiceHealthStatusReporter statusReporter)
		{
			this.adDataAccessProvider = adDataAccessProvider;
			this.logger = logger;
			this.statusReporter = statusReporter;
		}

		public void DeleteTrashContainers(DistinguishedName searchDistinguishedName, CancellationToken cancelToken)
		{
			logger.Info(LogEventCategory.Configuration, LogEventFunctionalArea.General, "Starting permanent removal of trash containers.");

			try
			{
				// Builds a filter that matches any cn beginning with "TRASH-".
				var builder = new LdapFilterBuilder();
				builder.AddCriterion("cn", LdapFilterCriterionOperator.StartsWith,
					"TRASH-");
				IReadOnlyList<LdapDirectoryObject> objects = null;
				// The inner try gives a failed search its own message and return, and the finally
				// block still logs the finish.
				try
				{
					objects = adDataAccessProvider.GetChildObjects(
						searchDistinguishedName.ToString(),
						SearchScope.Subtree,
						builder.Build(),
						new[] { "objectGUID" },
						cancelToken);
				}
				catch (Exception ex)
				{
					logger.Error(LogEventCategory.Configuration, LogEventFunctionalArea.General, ex,
						"Failed to execute search for trash containers: " + ex.Message);
					return;
				}

				logger.Info(LogEventCategory.Configuration, LogEventFunctionalArea.General,
					$"Found {objects.Count} trash container(s) to remove.");
				foreach (var obj in objects)
				{
					// For example, 40 containers take at least ten seconds. Cancellation during a
					// wait stops the loop and leaves the remaining containers in place.
					if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250)))
					{
						logger.Info(LogEventCategory.Configuration, LogEventFunctionalArea.General,
							"Aborting trash container removal. The service is stopping.");
						return;
					}

					try
					{
						// An object found by the search may already be gone when it is reached, so
						// existence is checked first and a missing object is skipped without
						// error.
						if (adDataAccessProvider.ObjectExists(obj.DistinguishedName))
						{
							adDataAccessProvider.DeleteObject(obj.DistinguishedName, true);
						}
					}
					catch (Exception ex)
					{
						logger.Error(LogEventCategory.Configuration, LogEventFunctionalArea.General, ex,
							"Error removing trashed container " + obj.DistinguishedName + ": " + ex.Message);
						// Only after logging does it try to raise a health report, and only for
						// server containers.
						TryReportErrorIfServerContainer(obj.DistinguishedName, ex);
					}
				}
			}
			catch (Exception ex)
			{
				logger.Error(LogEventCategory.Configuration, LogEventFunctionalArea.General, ex,
					"Error finding trashed containers: " + ex.Message);
			}
			finally
			{
				logger.Info(LogEventCategory.Configuration, LogEventFunctionalArea.General, "Finish permanent removal of trash containers.");
			}
		}

		private void TryReportErrorIfServerContainer(string dn, Exception exception)
		{
			try
			{
				// The parent's name is compared with "Servers" ignoring case, using the current
				// culture.
				var parentDn = DistinguishedName.Create(dn).GetParentDn();
				if (string.Equals(parentDn.Name, "Servers", StringComparison.CurrentCultureIgnoreCase))
				{
					// The payload is read from the container that could not be deleted; a null
					// payload means nothing is reported.
					var server = adDataAccessProvider.ReadUrlPayload<ValdaTec.Models.DataStorage.ActiveDirectory.GarsaviaAdServer>(dn);
					if (server != null)
					{
						statusReporter.ReportUnableToRemoveServerRecord(server.MachineId, server.ServerName, exception);
					}
				}
			}
			catch (Exception ex)
			{
				// Errors from reporting are logged here, so they never stop the delete loop.
				logger.Error(LogEventCategory.Configuration, LogEventFunctionalArea.General, ex,
					"Failed to report error when deleting server container: " + ex.Message);
			}
		}
	}
}
