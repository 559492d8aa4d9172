/*
 * Resolves the Windows password policy that applies to a domain user, and mirrors the domain's
 * fine-grained password policies into a client cache in the directory.
 * GetEffectiveWindowsPasswordPolicySettings prefers the user's resultant PSO and falls back to the
 * domain default policy. CacheAllDomainCustomPasswordPolicies reads every custom policy through
 * the lazy LoadAllCustomPasswordPolicies and writes each one under a per-policy cache container.
 * It then releases cache containers whose names were not written in the same run. All directory
 * reads and writes go through the injected data access and temporary storage providers.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ValdaTec.Concrete.PolicyEnforcement
{
	public class DomainPasswordPolicyProvider : IDomainPasswordPolicyProvider
	{
		private readonly IEntityFinder entityFinder;
		private readonly ILoggerService logger;
		private readonly IAdTemporaryStorageProvider temporaryStorageProvider;
		private readonly IAdDataAccessProvider adDataAccessProvider;
		private readonly IDataCachingPolicy cachingPolicy;

		public DomainPasswordPolicyProvider(
			IEntityFinder entityFinder,
			IAdTemporaryStorageProvider temporaryStorageProvider,
			ILoggerService logger,
			IAdDataAccessProvider adDataAccessProvider,
			IDataCachingPolicy cachingPolicy)
		{
			this.entityFinder = entityFinder;
			this.temporaryStorageProvider = temporaryStorageProvider;
			this.logger = logger;
			this.adDataAccessProvider = adDataAccessProvider;
			this.cachingPolicy = cachingPolicy;
		}

		/// <summary>
		/// There are three kinds of result. A blank domain yields null, any exception yields a
		/// newly constructed settings object, and otherwise the PSO or the domain default is
		/// returned. Callers must handle both null and that empty object.
		/// </summary>
		public WindowsDomainPasswordPolicySettings GetEffectiveWindowsPasswordPolicySettings(string domain, string username)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(domain))
				{
					logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, "Could not load default password policy because no domain was specified.");
					return null;
				}

				// A blank username skips the PSO lookup and goes straight to the domain default.
				if (!string.IsNullOrWhiteSpace(username))
				{
					var userEntry = entityFinder.LookupUser(domain, username, true);
					var policyDn = userEntry?.ResultantPso;
					if (!string.IsNullOrWhiteSpace(policyDn))
					{
						// The resultant PSO DN is passed through DistinguishedName.CreateEscaped
						// and back to a string before it is used for the directory read.
						var policyContainerResultantPso = DistinguishedName.CreateEscaped(policyDn);
						var pso = adDataAccessProvider.GetFineGrainedPasswordPolicySettings(policyContainerResultantPso.ToString());
						if (pso != null)
						{
							return pso;
						}

						// If the user points at a PSO that cannot be read, this is only logged,
						// and execution falls through to the domain default.
						logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, $"User '{domain}\\{username}' resultant PSO '{policyContainerResultantPso}' does not exist.");
					}
				}

				var domainAttributes = adDataAccessProvider.GetDomainAttributes(domain);
				return domainAttributes.DefaultPasswordPolicy;
			}
			catch (Exception ex)
			{
				logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.PolicyEnforcement, ex, $"Unable to load Windows password policy for user '{username}': " + ex.Message);
			}

			return new WindowsDomainPasswordPolicySettings();
		}

		/// <summary>
		/// Errors are passed to errorHandler rather than thrown. Cancellation returns from inside
		/// the try, so the exit trace is not logged in that case.
		/// </summary>
		public void CacheAllDomainCustomPasswordPolicies(IUnexpectedErrorHandler errorHandler,
			CancellationToken cancelToken)
		{
			logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Enter CacheAllDomainCustomPasswordPolicies");
			try
			{
				var policies = new List<WindowsDomainPasswordPolicySettings>();

				// AddRange enumerates the lazy sequence fully, so every policy is read before any
				// cache write. A failure while reading stops the method before anything is written
				// or pruned.
				policies.AddRange(LoadAllCustomPasswordPolicies());

				var processedPolicyNames = new List<string>();
				foreach (var policy in policies)
				{
					// Checked once per policy with a 250 ms span. Returning here keeps the writes
					// already made and skips pruning.
					if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250))) return;
					var name = AdContainerId.GarsaviaClientPasswordPolicy(null, policy.PolicyName);
					if (!adDataAccessProvider.ObjectExists(name.DistinguishedName.ToString()))
					{
						// Allocation happens only when the object is missing; an existing
						// container is written to directly.
						temporaryStorageProvider.AllocateSpecifiedContainer(name.DistinguishedName.ToString());
					}
					logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Adding password policy to client cache: " + policy.PolicyName);
					adDataAccessProvider.WriteUrlPayload(name.DistinguishedName.ToString(), policy);
					processedPolicyNames.Add(policy.PolicyName);
				}

				// Pruning runs after all writes, so it compares against this run's complete list
				// of written names.
				var cacheId = AdContainerId.GarsaviaClientPasswordPolicies(null);
				var oldPolicyIds = adDataAccessProvider
					.GetChildObjects(cacheId.DistinguishedName.ToString(), new []{"cn"})
					.Select(x => new AdContainerId(x.DistinguishedName))
					.ToArray();
				foreach (var id in oldPolicyIds)
				{
					if (Utilities.TryWaitForCancel(cancelToken, TimeSpan.FromMilliseconds(250))) return;
					// A child is kept only if its DN name equals a written policy name by exact,
					// case-sensitive string equality. For example, with policies A and B written,
					// cached children A, B and C leave only C to be released.
					if (processedPolicyNames.Contains(id.DistinguishedName.Name)) continue;

					logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Removing password policy from client cache: " + id.DistinguishedName.Name);
					temporaryStorageProvider.ReleaseSpecifiedContainer(id.DistinguishedName.ToString());
				}
			}
			catch (Exception ex)
			{
				errorHandler.Handle(GetType().Name + ".CacheAllDomainCustomPasswordPolicies", ex);
			}
			logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Exit CacheAllDomainCustomPasswordPolicies");
		}

		/// <summary>
		/// A deferred iterator: nothing is read until the caller enumerates it, and each child
		/// yielded costs one fine-grained settings read.
		/// </summary>
		private IEnumerable<WindowsDomainPasswordPolicySettings> LoadAllCustomPasswordPolicies()
		{
			logger.Trace(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Enter LoadAllCustomPasswordPolicies");
			var containerId = AdContainerId.WindowsPasswordSettings();
			logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, $"Loading custom policies from: {containerId.DistinguishedName}");
			var policyContainers = adDataAccessProvider
				.GetChildObjects(containerId.DistinguishedName.ToString(), new[] { "cn" })
				.Select(x => new AdContainerId(x.DistinguishedName))
				.ToArray();
			foreach (var policyContainer in policyContainers)
			{
				Thread.Sleep(1);
				var dn = policyContainer.DistinguishedName.ToString();
				// Active Directory puts "CNF:" in the names of replication-conflict objects, so
				// such children are skipped rather than loaded.
				if (dn.Contains("CNF:"))
				{
					continue;
				}
				logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Caching, "Load custom policy: " + dn);
				yield return adDataAccessProvider.GetFineGrainedPasswordPolicySettings(dn);
			}
		}
	}
}
