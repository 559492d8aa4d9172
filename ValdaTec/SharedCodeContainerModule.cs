/*
 * Registers the program's shared services with an Autofac container builder, mapping each concrete
 * type to the interface its consumers ask for and setting its lifetime. Shared stores, caches and
 * stateless helpers get one container-wide instance. Wrappers over disposable framework objects
 * are created per dependency and marked externally owned, so whoever resolves them must dispose
 * them. Several registrations are delegate factories that capture the component context and
 * resolve keyed services later, so callers can pick a remote operation handler or a database
 * provider by enum value at run time. A build callback runs once the container exists and connects
 * the logger to the security notifier and to a static LDAP deserialization event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Net.Cache;
using System.Threading.Tasks;
using Autofac;
using Autofac.Core;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.CredentialManagement;
using ValdaTec.Abstract.CredentialManagement.Sync;
using ValdaTec.Abstract.Crypto;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Blob;
using ValdaTec.Abstract.DataStorage.Local.Database.Connection;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Abstract.Ldap;
using ILdapApiProvider = ValdaTec.Abstract.Ldap.ILdapApiProvider;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Abstract.WebComms;
using ValdaTec.Concrete;
using ValdaTec.Abstract.DCComms;
using ValdaTec.Abstract.DCComms.RequestSenders;
using ValdaTec.Concrete.DCComms;
using ValdaTec.Concrete.DCComms.RequestSenders;
using ValdaTec.Models.DCComms;
using ValdaTec.Concrete.ActiveDirectory;
using ValdaTec.Concrete.ActiveDirectory.Services;
using ValdaTec.Concrete.CredentialManagement;
using ValdaTec.Concrete.CredentialManagement.Sync;
using ValdaTec.Concrete.Crypto;
using ValdaTec.Concrete.DataStorage;
using ValdaTec.Concrete.DataStorage.ActiveDirectory;
using ValdaTec.Concrete.DataStorage.ActiveDirectory.Management;
using ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion;
using ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.Conversion.ModelConverters.SharedSettings;
using ValdaTec.Concrete.DataStorage.Local;
using ValdaTec.Concrete.DataStorage.Local.Blob;
using ValdaTec.Concrete.DataStorage.Local.Database.Connection;
using ValdaTec.Concrete.DataStorage.Local.Database.Connection.Sqlite;
using ValdaTec.Concrete.DataStorage.Local.Settings;
using ValdaTec.Concrete.EntitySearch;
using ValdaTec.Concrete.EntitySearch.Enumeration;
using ValdaTec.Concrete.Ldap;
using ValdaTec.Concrete.PolicyEnforcement;
using ValdaTec.Concrete.WebComms;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using ValdaTec.InternalLibraries.Diffing;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Local.Database;
using ValdaTec.Models.Events;
using ValdaTec.Models.Ldap;
using Polly;
using TaskFactory = ValdaTec.Concrete.Wrappers.DotNetFramework.TaskFactory;

namespace ValdaTec
{
	/// <summary>
	/// Autofac module, so a host adds all of these registrations by registering this one module on
	/// its ContainerBuilder rather than repeating them.
	/// </summary>
	public class SharedCodeContainerModule : Module
	{
		/// <summary>
		/// Autofac calls this once per container being built. Where several registrations expose
		/// the same interface, a plain resolve returns the last one registered, while resolving an
		/// IEnumerable of that interface returns all of them in registration order.
		/// </summary>
		protected override void Load( ContainerBuilder builder )
		{
			// ExternallyOwned stops the container from disposing these wrappers when its scope
			// ends. The component that resolved a wrapper must dispose it, and each resolve gives
			// a new one because of InstancePerDependency.
			builder.RegisterType<ServiceControllerWrapper>().As<IServiceController>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<MutexWrapper>().As<IMutex>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<FileSystemWatcherWrapper>().As<IFileSystemWatcher>().InstancePerDependency().ExternallyOwned();

			// SingleInstance means every consumer in the container shares the same factory object,
			// so any state it keeps is shared across threads and callers.
			builder.RegisterType<SocketFactory>().As<ISocketFactory>().SingleInstance();
			builder.RegisterType<WebProxyFactory>().As<IWebProxyFactory>().SingleInstance();
			builder.RegisterType<MutexWrapper>().As<IMutex>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<AutoResetEventWrapper>().As<IAutoResetEvent>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<WebClientWrapper>().As<IWebClient>().InstancePerDependency().ExternallyOwned();

			builder.RegisterType<ActiveDirectoryPasswordChecker>().As<IActiveDirectoryPasswordChecker>().SingleInstance();
			builder.RegisterType<JsonRestClient>().As<IJsonRestClient>().InstancePerDependency();
			// One registration exposed under two interfaces. Because it is InstancePerDependency,
			// resolving either interface still creates a separate instance each time rather than
			// sharing one.
			builder.RegisterType<GarsaviaApiClient>().As<IGarsaviaApiClient, ICheckPlainTextPasswordOrHashApiClient>().InstancePerDependency();
			builder.RegisterType<GarsaviaApiClientWithRetry>().As<IGarsaviaApiClientWithRetry>().InstancePerDependency();
			builder.RegisterType<ValdaTec.Concrete.DataStorage.ActiveDirectory.Settings.ReadOnlySharedSettingsProvider>().As<ValdaTec.Abstract.DataStorage.ActiveDirectory.Settings.IReadOnlySharedSettingsProvider>().SingleInstance();
			builder.RegisterType<ReadonlyCompositeSettingsProvider>().As<IReadonlyCompositeSettingsProvider>().SingleInstance();
			builder.RegisterType<CompositeSettingsProvider>().As<ICompositeSettingsProvider>().SingleInstance();
			builder.RegisterType<DataHasher>().As<IDataHasher>().SingleInstance();
			builder.RegisterType<WaitService>().As<IWaitService>().SingleInstance();
			builder.RegisterType<ApiKeyValidator>().As<IApiKeyValidator>().InstancePerDependency();
			builder.RegisterType<RegistryOperations>().As<IRegistryOperations>().SingleInstance();
			builder.RegisterType<StreamReaderFactory>().As<IStreamReaderFactory>().InstancePerDependency();
			builder.RegisterType<StreamWriterFactory>().As<IStreamWriterFactory>().InstancePerDependency();
			builder.RegisterType<AssemblyFileVersionExtractor>().As<IAssemblyFileVersionExtractor>().SingleInstance();
			// The raw framework BackgroundWorker is registered as itself so it can be injected
			// directly. It is externally owned, so its consumer must dispose it.
			builder.RegisterType<BackgroundWorker>().AsSelf().InstancePerDependency().ExternallyOwned();

			builder.RegisterType<BackgroundWorkerWrapper>().As<IBackgroundWorker>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<TaskFactory>().As<ITaskFactory>().SingleInstance();
			// The non-generic action wrapper and the open generic wrapper below are separate
			// registrations. Autofac closes ThreadWrapper<> on demand, so a request for
			// ITaskFunc<int> builds a ThreadWrapper<int>.
			builder.RegisterType<ThreadWrapper>().As<ITaskAction>().InstancePerDependency();
			builder.RegisterGeneric( typeof( ThreadWrapper<> ) ).As( typeof( ITaskFunc<> ) ).InstancePerDependency();
			builder.RegisterType<DateTimeProvider>().As<IDateTimeProvider>().SingleInstance();
			builder.RegisterType<EmailAddressSyntaxValidator>().As<IEmailAddressSyntaxValidator>().InstancePerDependency();

			builder.RegisterType<ActiveDirectoryUserCredentialBuilder>().As<IActiveDirectoryUserCredentialBuilder>().InstancePerDependency();
			// The DPAPI wrapper, data protection provider, isolated storage factory and secure
			// storage classes are all single instances, so every credential store in the process
			// goes through the same protection objects.
			builder.RegisterType<DpapiWrapper>().As<IDpapi>().SingleInstance();
			builder.RegisterType<DataProtectionProvider>().As<IDataProtectionProvider>().SingleInstance();
			builder.RegisterType<IsolatedFileStorageFactory>().As<IIsolatedFileStorageFactory>().SingleInstance();
			builder.RegisterType<SecureDataStorage>().As<ISecureDataStorage>().SingleInstance();
			builder.RegisterType<StorageFilenameGenerator>().As<IStorageFilenameGenerator>().SingleInstance();
			builder.RegisterType<SecureUserCredentialStorage>().As<ISecureUserCredentialStorage>().SingleInstance();
			builder.RegisterType<GarsaviaApplicationDataSecurer>().As<IGarsaviaApplicationDataSecurer>().InstancePerDependency();
			builder.RegisterType<AsymmetricEncryptionProvider>().As<IAsymmetricEncryptionProvider>().SingleInstance();
			builder.RegisterType<MachinePersistentSettings>().As<IMachinePersistentSettings>().SingleInstance();
			builder.RegisterType<UniqueIdGenerator>().As<IUniqueIdGenerator>().SingleInstance();

			builder.RegisterType<ActiveDirectoryPasswordChangeDeltaWriter>().As<IActiveDirectoryPasswordChangeDeltaWriter>().InstancePerDependency();
			builder.RegisterType<ActiveDirectoryPasswordChangeDeltaProcessor>().As<IActiveDirectoryPasswordChangeDeltaProcessor>().InstancePerDependency();
			builder.RegisterType<ActiveDirectoryPasswordChangeFullSyncProcessor>().As<IActiveDirectoryPasswordChangeFullSyncProcessor>().InstancePerDependency();

			builder.RegisterType<AdBlobSplitter>().As<IAdBlobSplitter>().SingleInstance();
			builder.RegisterType<ManualResetEventWrapper>().As<IManualResetEvent>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<ActiveDirectoryPasswordChangeDeltaReader>().As<IActiveDirectoryPasswordChangeDeltaReader>().InstancePerDependency();

			builder.RegisterType<GarsaviaAdServerSyncStatusUpdater>().As<IGarsaviaAdServerSyncStatusUpdater>().InstancePerDependency();

			builder.RegisterType<AdBlobJoiner>().As<IAdBlobJoiner>().SingleInstance();
			builder.RegisterType<DnsWrapper>().As<IDns>().SingleInstance();
			builder.RegisterType<LocalBlobStorage>().As<ILocalBlobStorage>().InstancePerDependency();
			builder.RegisterType<CustomAdContainerInitializer>().As<ICustomAdContainerInitializer>().InstancePerDependency();
			builder.RegisterType<PasswordNormalizer>().As<IPasswordNormalizer>().InstancePerDependency();
			builder.RegisterType<PasswordVariantGenerator>().As<IPasswordVariantGenerator>().InstancePerDependency();
			builder.RegisterType<SourceVariantGenerator>().As<ISourceVariantGenerator>().InstancePerDependency();
			// Four transforms share IPasswordTransform. A consumer taking
			// IEnumerable<IPasswordTransform> receives all four in this order, while a single
			// IPasswordTransform resolves to the last one registered.
			builder.RegisterType<LowercasePasswordTransform>().As<IPasswordTransform>().InstancePerDependency();
			// The leet-speak transform is also exposed under its own interface, so it can be
			// injected on its own as well as being part of the transform collection.
			builder.RegisterType<LeetSpeakPasswordTransform>().As<IPasswordTransform, ILeetSpeakPasswordTransform>().InstancePerDependency();
			builder.RegisterType<TrimPrefixAndSuffixNonAlphaPasswordTransform>().As<IPasswordTransform>().InstancePerDependency();
			builder.RegisterType<TrimPrefixAndSuffixNonAlphaWithLeetNormalizationPasswordTransform>().As<IPasswordTransform>().InstancePerDependency();
			builder.RegisterType<GarsaviaAlertSender>().As<IGarsaviaAlertSender>().InstancePerDependency();
			builder.RegisterType<TestingModeAdjustedValueProvider>().As<ITestingModeAdjustedValueProvider>().InstancePerDependency();
			builder.RegisterType<UrlOpener>().As<IUrlOpener>().InstancePerDependency();
			builder.RegisterType<NewVersionChecker>().As<INewVersionChecker>().InstancePerDependency();
			builder.RegisterType<UpgradeProvider>().As<IUpgradeProvider>().InstancePerDependency();
			// The Damerau-Levenshtein calculator counts insertions, deletions, substitutions and
			// swaps of adjacent characters. For example, "password" and "passwrod" are one swap
			// apart, so the distance is 1.
			builder.RegisterType<DamerauLevenshteinDistanceCalculator>().As<IPasswordDifferenceCalculator>().InstancePerDependency();
			builder.RegisterType<UsageRecorder>().As<IUsageRecorder>().SingleInstance();
			builder.RegisterType<MouseMover>().As<IMouseMover>().InstancePerDependency();

			builder.RegisterType<HttpMultipartFormPostProvider>().As<IHttpMultipartFormPostProvider>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<PasswordCheckNotifier>().As<IPasswordCheckNotifier>().InstancePerDependency();
			builder.RegisterType<UserPasswordCheckInclusionChecker>().As<IUserPasswordCheckInclusionChecker>().InstancePerDependency();
			builder.RegisterType<LocalCustomDictionaryLoader>().As<ILocalCustomDictionaryLoader>().InstancePerDependency();
			builder.RegisterType<PasswordSimilarityChecker>().As<IPasswordSimilarityChecker>().InstancePerDependency();

			builder.RegisterType<LocalCustomDictionaryChecker>().As<ILocalCustomDictionaryChecker>().InstancePerDependency();
			builder.RegisterType<ApiPasswordChecker>().As<IApiPasswordChecker>().InstancePerDependency();
			builder.RegisterType<RepeatingCharacterChecker>().As<IRepeatingCharacterChecker>().InstancePerDependency();
			builder.RegisterType<PasswordLengthChecker>().As<IPasswordLengthChecker>().InstancePerDependency();
			builder.RegisterType<PasswordComplexityChecker>().As<IPasswordComplexityChecker>().InstancePerDependency();
			builder.RegisterType<ActiveDirectoryStoragePostSchemaMigrationUpdater>().As<IActiveDirectoryStoragePostSchemaMigrationUpdater>().InstancePerDependency();

			builder.RegisterType<StopwatchWrapper>().As<IStopwatch>().InstancePerDependency();
			builder.RegisterType<FileOperations>().As<IFileOperations>().SingleInstance();
			builder.RegisterType<EntityFinder>().As<IEntityFinder>().InstancePerDependency();

			builder.RegisterType<ActiveDirectoryUserLoader>().As<IActiveDirectoryUserLoader>().InstancePerDependency();
			builder.RegisterType<CompromisedUserLoader>().As<ICompromisedUserLoader>().InstancePerDependency();
			builder.RegisterType<CompromisedUserLoader>().As<ICompromisedUserLoader>().InstancePerDependency();

			// The store root is computed once here, when the module loads, and passed to the
			// single LocalDataStore instance as the constructor argument named storeRoot. If the
			// constructor parameter is renamed, this binding no longer matches it.
			builder.RegisterType<LocalDataStore>()
				.As<ILocalDataStore>()
				.SingleInstance()
				.WithParameter( "storeRoot", GetStoreRoot() );

			builder.RegisterType<UserProfileAttributeChecker>().As<IUserProfileAttributeChecker>().InstancePerDependency();
			builder.RegisterType<ImageQueryProvider>().As<IImageQueryProvider>().InstancePerDependency();
			builder.RegisterType<TaskTracker>().As<ITaskTracker>().SingleInstance();
			builder.RegisterType<TerminationNotifier>().As<ITerminationNotifier>().SingleInstance();
			builder.RegisterType<DeferredApiCallProvider>().As<IDeferredApiCallProvider>().SingleInstance();
			builder.RegisterType<ErrorSignatureCalculator>().As<IErrorSignatureCalculator>().InstancePerDependency();
			builder.RegisterType<ConfigurationValidator>().As<IConfigurationValidator>().InstancePerDependency();
			builder.RegisterType<CriticalErrorMessageFormatter>().As<ICriticalErrorMessageFormatter>().SingleInstance();
			builder.RegisterType<CriticalErrorProvider>().As<ICriticalErrorProvider>().SingleInstance();
			builder.RegisterType<CriticalErrorReporter>().As<ICriticalErrorReporter>().SingleInstance();

			builder.RegisterType<ExternalNetworkAccessChecker>().As<IExternalNetworkAccessChecker>().InstancePerDependency();
			// Both health checks are registered under IExternalNetworkCheck, so a consumer
			// resolving the collection receives both of them.
			builder.RegisterType<Concrete.ExternalNetworkChecks.GarsaviaApiHealthCheck>().As<IExternalNetworkCheck>().SingleInstance();
			builder.RegisterType<Concrete.ExternalNetworkChecks.GarsaviaAdApiHealthCheck>().As<IExternalNetworkCheck>().SingleInstance();
			builder.RegisterType<ActiveDirectoryAccessChecker>().As<IActiveDirectoryAccessChecker>().InstancePerDependency();

			builder.RegisterType<ServiceHealthStatus>().As<IServiceHealthStatus>().SingleInstance();
			builder.RegisterType<ServiceHealthStatusReporter>().As<IServiceHealthStatusReporter>().SingleInstance();

			builder.RegisterType<UnexpectedErrorHandler>().As<IUnexpectedErrorHandler>().SingleInstance();
			builder.RegisterType<SettingsConverter>().As<ISettingsConverter>().SingleInstance();
			// Shared settings converters are registered in pairs, one per direction between
			// adjacent versions, under the closed generic interface. A consumer asks for an exact
			// from/to pair, such as V2 to V3, and gets that one converter.
			builder.RegisterType<SharedSettingsModelConverterV1ToV2>().As<ISettingsModelConverter<SelmeRioSharedSettingsV1, SelmeRioSharedSettingsV2>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV2ToV1>().As<ISettingsModelConverter<SelmeRioSharedSettingsV2, SelmeRioSharedSettingsV1>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV2ToV3>().As<ISettingsModelConverter<SelmeRioSharedSettingsV2, SelmeRioSharedSettingsV3>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV3ToV2>().As<ISettingsModelConverter<SelmeRioSharedSettingsV3, SelmeRioSharedSettingsV2>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV3ToV4>().As<ISettingsModelConverter<SelmeRioSharedSettingsV3, SelmeRioSharedSettingsV4>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV4ToV3>().As<ISettingsModelConverter<SelmeRioSharedSettingsV4, SelmeRioSharedSettingsV3>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV4ToV5>().As<ISettingsModelConverter<SelmeRioSharedSettingsV4, SelmeRioSharedSettings>>().InstancePerDependency();
			builder.RegisterType<SharedSettingsModelConverterV5ToV4>().As<ISettingsModelConverter<SelmeRioSharedSettings, SelmeRioSharedSettingsV4>>().InstancePerDependency();
			// Registered as a single instance, while the converters it may hand out are
			// InstancePerDependency, so each resolve creates a fresh converter.
			builder.RegisterType<SettingsModelConverterFactory>().As<ISettingsModelConverterFactory>().SingleInstance();
			builder.RegisterType<PasswordRejectionReasonTranslator>().As<IPasswordRejectionReasonTranslator>().InstancePerDependency();
			builder.RegisterType<ClientRejectionReasonAdviser>().As<IClientRejectionReasonAdviser>().InstancePerDependency();
			builder.RegisterType<SymmetricEncryptionProvider>().As<ISymmetricEncryptionProvider>().InstancePerDependency();

			builder.RegisterType<PrincipalIdentifier>().As<IPrincipalIdentifier>().SingleInstance();
			builder.RegisterType<ServerHealthDataReader>().As<IServerHealthDataReader>().SingleInstance();
			builder.RegisterType<PublicEncryptionKeySynchronizer>().As<IPublicEncryptionKeySynchronizer>().InstancePerDependency();
			builder.RegisterType<DomainPasswordPolicyProvider>().As<IDomainPasswordPolicyProvider>().InstancePerDependency();
			builder.RegisterType<CompositeSettingsImporter>().As<ICompositeSettingsImporter>().InstancePerDependency();
			builder.RegisterType<ExternalProcessRunner>().As<IExternalProcessRunner>().InstancePerDependency();
			builder.RegisterType<ImageResizeProvider>().As<IImageResizeProvider>().InstancePerDependency();
			builder.RegisterType<WebRequestCache>().As<IWebRequestCache>().SingleInstance();

			builder.RegisterType<DomainControllerFinder>().As<IDomainControllerFinder>().SingleInstance();
			builder.RegisterType<UserCredentialExtractor>().As<IUserCredentialExtractor>().InstancePerDependency();
			builder.RegisterType<RemediationProvider>().As<IRemediationProvider>().InstancePerDependency();
			builder.RegisterType<ClientMachinePersistentSettings>().As<IClientMachinePersistentSettings>().InstancePerDependency();
			builder.RegisterType<AdBlobReader>().As<IAdBlobReader>().SingleInstance();
			builder.RegisterType<AdBlobWriter>().As<IAdBlobWriter>().SingleInstance();
			builder.RegisterType<AdObjectSecurity>().As<IAdObjectSecurity>().SingleInstance();
			builder.RegisterType<AdServerVersionChecker>().As<IAdServerVersionChecker>().SingleInstance();
			builder.RegisterType<DomainNameConverter>().As<IDomainNameConverter>().SingleInstance();

			builder.RegisterType<CancellationTokenSourceWrapper>().As<ICancellationTokenSource>().InstancePerDependency();
			builder.RegisterType<AdObjectChangeNotifier>().As<IAdObjectChangeNotifier>().SingleInstance();
			builder.RegisterType<TimezoneIdConverter>().As<ITimezoneIdConverter>().SingleInstance();

			builder.RegisterType<DataCache>().As<IDataCache>().SingleInstance();
			// Cache items are created per dependency and are externally owned. The code that
			// resolves an item controls its lifetime, not the container or the singleton
			// DataCache.
			builder.RegisterType<DataCacheItem>().As<IDataCacheItem>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<LdapSearchStatsAsn1Parser>().As<ILdapSearchStatsAsn1Parser>().SingleInstance();
			builder.RegisterType<AdDataAccessProvider>().As<IAdDataAccessProvider>().SingleInstance();
			// Each data access session is a new, externally owned instance, so whoever opens a
			// session must dispose it. The session manager above is the one shared instance.
			builder.RegisterType<AdDataAccessSession>().As<IAdDataAccessSession>().InstancePerDependency().ExternallyOwned();
			builder.RegisterType<AdDataAccessSessionManager>().As<IAdDataAccessSessionManager>().SingleInstance();
			builder.RegisterType<AdTemporaryStorageProvider>().As<IAdTemporaryStorageProvider>().SingleInstance();
			builder.RegisterType<ReplicationExecutor>().As<IReplicationExecutor>().SingleInstance();
			builder.RegisterType<DomainControllerRemoteRequestReceiver>().As<IDomainControllerRemoteRequestReceiver>().SingleInstance();
			// Handlers are keyed by operation code rather than registered under a plain interface.
			// Only Ping and InvalidateCache have handlers in this module.
			builder.RegisterType<PingRemoteOperationHandler>().Keyed<IRemoteOperationHandler>(RemoteDcCommandOperationCode.Ping).InstancePerDependency();
			builder.RegisterType<InvalidateCacheRemoteOperationHandler>().Keyed<IRemoteOperationHandler>(RemoteDcCommandOperationCode.InvalidateCache).InstancePerDependency();
			// Registers a factory that turns an operation code into a new handler. Inside a
			// registration lambda, c is valid only while the lambda runs, so the lambda resolves
			// IComponentContext to get a context that the returned delegate can keep and use
			// later.
			builder.Register(c =>
				{
					var ctx = c.Resolve<IComponentContext>();
					// ResolveKeyed throws when no handler is registered for the code, unlike the
					// database factories further down, which return null. A code other than Ping
					// or InvalidateCache therefore fails with an exception at call time.
					return new Func<RemoteDcCommandOperationCode, IRemoteOperationHandler>(opCode => ctx.ResolveKeyed<IRemoteOperationHandler>(opCode));
				}
			);
			builder.RegisterType<DomainControllerPingRequestSender>().As<IDomainControllerPingRequestSender>().SingleInstance();
			builder.RegisterType<DomainControllerInvalidateCacheRequestSender>().As<IDomainControllerInvalidateCacheRequestSender>().SingleInstance();
			builder.RegisterType<FileSystemPathAccessRestrictions>().As<IFileSystemPathAccessRestrictions>().SingleInstance();
			builder.RegisterType<GroupPrincipalFactory>().As<IGroupPrincipalFactory>().SingleInstance();

			builder.RegisterType<SecurityProblemNotifier>().As<ISecurityProblemNotifier>().SingleInstance();
			builder.RegisterType<CrowdstrikeSiemReporter>().As<ICrowdstrikeSiemReporter>().SingleInstance();
			builder.RegisterType<EnzoicLicenseManager>().As<IGarsaviaLicenseManager>().SingleInstance();
			builder.RegisterType<AuditLogEntryApiReporter>().As<IAuditLogEntryApiReporter>().SingleInstance();
			builder.RegisterType<LdapTracer>().As<ILdapTracer>().SingleInstance();
			// Factory that builds an AccountKey from a string key. Each call resolves its
			// dependencies again, so every key gets a fresh symmetric encryption provider (per
			// dependency) and shares the one data hasher (single instance).
			builder.Register<Func<string, AccountKey>>( c =>
			{
				var context = c.Resolve<IComponentContext>();
				return key =>
				{
					var symmetricEncryptionProvider = context.Resolve<ISymmetricEncryptionProvider>();
					var dataHasher = context.Resolve<IDataHasher>();
					return new AccountKey( symmetricEncryptionProvider, dataHasher, key );
				};
			} );

			// Same pattern as the string factory above, but for a key that is already protected as
			// bytes. The two delegates differ only in their input type, so the AccountKey
			// constructor picks the overload from the argument.
			builder.Register<Func<byte[], AccountKey>>( c =>
			 {
				 var context = c.Resolve<IComponentContext>();
				 return protectedKey =>
				 {
					 var symmetricEncryptionProvider = context.Resolve<ISymmetricEncryptionProvider>();
					 var dataHasher = context.Resolve<IDataHasher>();
					 return new AccountKey( symmetricEncryptionProvider, dataHasher, protectedKey );
				 };
			 } );

			// The JSON differ is built by hand because its options hold comparer instances keyed
			// by type, which constructor injection cannot supply.
			builder.Register( ( c ) =>
			{
				// Arrays whose elements are of these types are compared with the given comparers.
				// Each element type maps to exactly one comparer, and other element types fall
				// back to the differ's default handling.
				var options = new Options
				{
					ArrayEqualityComparers = new Dictionary<Type, IIdentifierEqualityComparer>
					{
						[ typeof( SelmeRioSharedSettingsV5.MonitoringPolicy ) ] = new SelmeRioSharedSettings.MonitoringPolicyComparer(),
						[ typeof( ActiveDirectoryPath ) ] = new SelmeRioSharedSettings.ActiveDirectoryPathComparer()
					}
				};

				return new JsonDiffer( options );
			} ).As<IJsonDiffer>().SingleInstance();
			builder.RegisterType<PolicyUserEnumerator>().As<IPolicyUserEnumerator>().SingleInstance();
			builder.RegisterType<MonitoredUserEnumerator>().As<IMonitoredUserEnumerator>().InstancePerDependency();
			// Per dependency and externally owned, so each consumer gets its own identifier and
			// must dispose it.
			builder.RegisterType<UserEffectivePolicyIdentifier>().As<IUserEffectivePolicyIdentifier>().InstancePerDependency().ExternallyOwned();

			builder.RegisterType<LdapApiProvider>().As<ILdapApiProvider>().SingleInstance();
			builder.RegisterType<DataCacheItemInvalidator>().As<IDataCacheItemInvalidator>().SingleInstance();
			builder.RegisterType<ServerHealthStatusContainerInitializer>().As<IServerHealthStatusContainerInitializer>().SingleInstance();
			builder.RegisterType<WebHelpDocUrlCreator>().As<ICreateWebHelpDocsUrls>().SingleInstance();
			builder.RegisterType<WebHelpDocs>().As<IOpener<WebHelpDocsType>>().SingleInstance();
			builder.RegisterType<AdAccessIssueLoggingReporter>().As<IAdAccessIssueStatusReporter>().InstancePerDependency();
			builder.RegisterType<ResilientActionExecutor>().As<IResilientActionExecutor>().SingleInstance();
			builder.RegisterType<DelayIntervalDaemonScheduler>().As<IDelayIntervalDaemonScheduler>().InstancePerDependency();
			builder.RegisterType<DailyTimeDaemonScheduler>().As<IDailyTimeDaemonScheduler>().InstancePerDependency();
			builder.RegisterType<GarsaviaSettingsChangeMonitor>().As<IGarsaviaSettingsChangeMonitor>().SingleInstance();

			builder.RegisterType<DomainControllerQueryProvider>().As<IDomainControllerQueryProvider>().SingleInstance();
			builder.RegisterType<ZipArchiveProvider>().As<IZipArchiveProvider>().SingleInstance();
			builder.RegisterType<WindowsEventLogExporter>().As<IWindowsEventLogExporter>().SingleInstance();
			builder.RegisterType<ProcessOperations>().As<IProcessOperations>().SingleInstance();
			builder.RegisterType<WmiQueryProvider>().As<IWmiQueryProvider>().SingleInstance();
			builder.RegisterType<DomainMixedSelmeRioVersionsValidator>().As<IDomainMixedSelmeRioVersionsValidator>().SingleInstance();
			builder.RegisterType<RandomNumberGenerator>().As<IRandomNumberGenerator>().InstancePerDependency();

			// Runs once, right after the container is built, so it can resolve singletons that the
			// registrations above cannot easily reach at registration time.
			builder.RegisterBuildCallback( ( c ) =>
			{
				var logger = c.Resolve<ILoggerService>();
				var notifier = c.Resolve<ISecurityProblemNotifier>();

				// Property assignment rather than constructor injection. Because the notifier is a
				// single instance, setting the property once gives every consumer a notifier that
				// has a logger.
				notifier.Logger = logger;

				// Subscribes to a static event, so the handler stays attached for the life of the
				// process. Building a second container from this module adds another handler, and
				// each error is then logged once per handler.
				LdapDirectoryObject.ContainerPayloadDeserializationError += ( sender, args ) =>
				{
					// The message includes the distinguished name and the raw payload text, so the
					// payload content ends up in the log.
					logger.Error( LogEventCategory.LDAP, LogEventFunctionalArea.General, args.Exception,
						$"Error deserializing container data for {args.DistinguishedName}. Payload: [{args.Payload}]." );
				};
			} );

			// UsingConstructor forces the string constructor, so a caller must pass the connection
			// string as a parameter when resolving. Connections, commands and adapters are
			// externally owned, so callers dispose them.
			builder.RegisterType<SQLiteConnection>().As<SQLiteConnection>().UsingConstructor( typeof( string ) ).InstancePerDependency().ExternallyOwned();
			// The command requires both the command text and a connection at resolve time,
			// matching the (string, SQLiteConnection) constructor.
			builder.RegisterType<SQLiteCommand>().As<SQLiteCommand>().UsingConstructor( typeof( string ), typeof( SQLiteConnection ) ).InstancePerDependency().ExternallyOwned();
			// Type.EmptyTypes selects the parameterless constructor. The caller configures the
			// adapter after it is created.
			builder.RegisterType<SQLiteDataAdapter>().As<SQLiteDataAdapter>().UsingConstructor( Type.EmptyTypes ).InstancePerDependency().ExternallyOwned();
			builder.RegisterType<SQLiteParameter>().As<SQLiteParameter>().UsingConstructor( Type.EmptyTypes ).InstancePerDependency();

			// Provider helpers, error mappers and connection contexts are all keyed by
			// DatabaseKind. Sqlite is the only kind registered here, so the lookups below find
			// nothing for any other kind.
			builder.RegisterType<SqliteProviderDataHelper>().Keyed<IProviderDataHelper>( DatabaseKind.Sqlite ).InstancePerDependency();
			builder.RegisterType<SqliteErrorMapper>().Keyed<IDbErrorMapper>( DatabaseKind.Sqlite ).InstancePerDependency();
			// The generic connection context is closed over the four SQLite ADO.NET types and
			// keyed as Sqlite. It is externally owned, so its consumer disposes it.
			builder.RegisterType<DbConnectionContext<SQLiteConnection, SQLiteCommand, SQLiteDataAdapter, SQLiteParameter>>().Keyed<IDbConnectionContext>( DatabaseKind.Sqlite ).InstancePerDependency().ExternallyOwned();

			// Convenience factory for SQLite only. It builds a connection string from the file
			// name and the mustExist flag and passes it to the general vendor factory below.
			builder.Register<Func<string, bool, IDbConnectionContext>>( c =>
			{
				var ctx = c.Resolve<IComponentContext>();
				return ( filename, mustExist ) =>
				{
					// The vendor factory is resolved on every call rather than once, so the Func
					// is always taken from the container's current registration.
					var vendorFactory = ctx.Resolve<Func<DatabaseKind, string, IDbConnectionContext>>();
					return vendorFactory( DatabaseKind.Sqlite, SqliteConnectionStringFactory.Build( filename, mustExist ) );
				};
			} );

			// Maps a DatabaseKind to its provider data helper. TryResolveKeyed reports whether a
			// keyed registration exists, so an unregistered kind yields null instead of throwing.
			builder.Register<Func<DatabaseKind, IProviderDataHelper>>( c =>
			{
				var context = c.Resolve<IComponentContext>();

				return ( DatabaseKind kind ) =>
				{
					object providerDataHelper;
					var hasProviderDataHelper = context.TryResolveKeyed( kind, typeof( IProviderDataHelper ), out providerDataHelper );

					// Returns null for an unknown kind. Callers must check for null before using
					// the helper.
					return hasProviderDataHelper ? providerDataHelper as IProviderDataHelper : null;
				};
			} );

			// Same lookup pattern for error mappers. A kind without a mapper yields null rather
			// than an exception.
			builder.Register<Func<DatabaseKind, IDbErrorMapper>>( c =>
			{
				var context = c.Resolve<IComponentContext>();

				return ( DatabaseKind kind ) =>
				{
					object errorMapper;
					var hasProviderDataHelper = context.TryResolveKeyed( kind, typeof( IDbErrorMapper ), out errorMapper );

					return hasProviderDataHelper ? errorMapper as IDbErrorMapper : null;
				};
			} );

			// General connection-context factory. It resolves the keyed IDbConnectionContext for
			// the given kind and forwards the kind and connection string as constructor
			// parameters.
			builder.Register<Func<DatabaseKind, string, IDbConnectionContext>>( c =>
			{
				var context = c.Resolve<IComponentContext>();
				return ( kind, connString ) =>
				{
					// A KeyedService pairs the kind with the interface type, which is the same key
					// the registration for the SQLite connection context uses.
					var service = new KeyedService( kind, typeof( IDbConnectionContext ) );
					// GetCtorParams takes the service and the values [kind, connString] and
					// returns the parameters used for this one resolve.
					var parameter = context.GetCtorParams( service, new object[] { kind, connString } );

					// TryResolveService returns false when the kind has no registration, and the
					// factory then returns null. For Sqlite it returns a new externally owned
					// context that the caller must dispose.
					return context.TryResolveService( service, parameter, out object connectionContext )
						? connectionContext as IDbConnectionContext
						: null;
				};
			} );

			builder.RegisterType<DailyLicenseUsersProvider>().As<IDailyLicenseUsersProvider>().SingleInstance();
			builder.RegisterType<WebRequestEventNotifier>().As<IWebRequestEventNotifier>().SingleInstance();
		}

		/// <summary>
		/// Builds the folder passed to LocalDataStore. Environment.GetFolderPath supplies the
		/// machine-wide application data folder, and Path.Combine appends three fixed segments. If
		/// that folder were C:\ProgramData, the result would be C:\ProgramData followed by those
		/// three segments, each separated by a backslash.
		/// </summary>
		private static string GetStoreRoot()
		{
			// CommonApplicationData is shared by all users of the machine rather than being per
			// user, so every account on the machine resolves the same store root.
			var commonApplicationDataFolderPath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );
			var applicationDataSubpath = Path.Combine( commonApplicationDataFolderPath, "Garsavia", "Garsavia for Active Directory", "S" );
			return applicationDataSubpath;
		}
	}
}
