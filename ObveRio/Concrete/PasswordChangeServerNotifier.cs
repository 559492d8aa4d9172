/*
 * Forwards a user's Active Directory credentials to the servers listed by the composite settings
 * provider. Notify reads the server containers and wraps each one in a GarsaviaAdServerInfo. It
 * hands that list to the delta processor, but stops first if the list is empty or cancellation was
 * already requested.
 */
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using System.Linq;
using System.Threading;

namespace ObveRio.Concrete
{
	public class PasswordChangeServerNotifier : IPasswordChangeServerNotifier
	{
		private readonly ICompositeSettingsProvider settingsProvider;
		private readonly IActiveDirectoryPasswordChangeDeltaProcessor deltaProcessor;
		private readonly ILoggerService loggerService;
		
		public PasswordChangeServerNotifier(ICompositeSettingsProvider settingsProvider, IActiveDirectoryPasswordChangeDeltaProcessor deltaProcessor, ILoggerService loggerService)
		{
			this.settingsProvider = settingsProvider;
			this.deltaProcessor = deltaProcessor;
			this.loggerService = loggerService;
		}

		public void Notify(ActiveDirectoryUserCredentials credentials, CancellationToken cancelToken)
		{
			var otherServersInfo = GetOtherServersInfo();
			// An empty list ends the call after an info log, so the delta processor is never
			// called with no targets.
			if (!otherServersInfo.Any())
			{
				loggerService.Info(
					ValdaTec.Models.LogEventCategory.PasswordChange,
					ValdaTec.Models.LogEventFunctionalArea.PasswordSync,
					"No other servers found to notify of password change.");

				return;
			}

			// The token is checked only once, after the server lookup; after that, the delta
			// processor decides how to honour it.
			if (cancelToken.IsCancellationRequested)
				return;

			ProcessDeltas(credentials, otherServersInfo, cancelToken);
		}

		private void ProcessDeltas(ActiveDirectoryUserCredentials credentials, System.Collections.Generic.IReadOnlyList<GarsaviaAdServerInfo> otherServersInfo, CancellationToken cancelToken)
		{
			deltaProcessor.ProcessDeltas(credentials, otherServersInfo, cancelToken);
		}

		private System.Collections.Generic.IReadOnlyList<GarsaviaAdServerInfo> GetOtherServersInfo()
		{
			// ToArray materialises the query, so the Any check and the processor see one fixed set
			// and GetServerContainers runs only once.
			var otherServersInfo = settingsProvider.GetServerContainers(false, false, false)
				.Select(x => new GarsaviaAdServerInfo { Server = x })
				.ToArray();

			return otherServersInfo;
		}
	}
}
