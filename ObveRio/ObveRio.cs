using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Autofac;
using Microsoft.Win32;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio
{
	class ObveRio : ServiceBase
	{
		private readonly ILoggerService logger;
		private readonly IObveRioCore serviceCore;
		private readonly IMachinePersistentSettings machinePersistentSettings;
		private readonly IFileOperations fileOperations;
		private readonly Func<IExternalProcessRunner> processRunner;
		private readonly IRegistryOperations registryOperations;
		private static bool afterExecution;

		public ObveRio(Func<IExternalProcessRunner> processRunner, ILoggerService logger, IObveRioCore serviceCore,
			IMachinePersistentSettings machinePersistentSettings, IFileOperations fileOperations, IRegistryOperations registryOperations)
		{
			this.logger = logger;
			this.serviceCore = serviceCore;
			this.machinePersistentSettings = machinePersistentSettings;
			this.fileOperations = fileOperations;
			this.processRunner = processRunner;
			this.registryOperations = registryOperations;
		}

		private static int Main(string[] args)
		{
			Constants.CurrentAppTitle = "Garsavia for Active Directory";
			Constants.CurrentAppName = "ObveRio";
			Constants.LocalStorage.CurrentRegistryRoot = "SOFTWARE\\WOW6432Node\\Garsavia\\Garsavia for Active Directory\\";
			Constants.LocalStorage.CurrentAppDataFolder = Constants.LocalStorage.CommonDataFolder;

			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			try
			{
				afterExecution = false;
				using (var container = ContainerRegistration.RegisterServices())
				{
					// Increase max concurrent connections in the .NET framework to ensure parallel connections work properly
					// The framework's default value of 2 can cause blocking when connecting to a local API server, especially
					// when we allow multiple concurrent API calls during password protection checks
					Utilities.IncreaseMaxConcurrentConnections();

					if (Utilities.HasPositionalArgument(args, 0, "remove-user-store"))
					{
						var l = container.Resolve<ILoggerService>();
						l.Info(LogEventCategory.Authentication, LogEventFunctionalArea.DataUpgrade,
							"Removing Credential Store. Attempting to stop the service...");
						Utilities.StopWindowsService("ObveRio.exe", TimeSpan.FromSeconds(60), l);
						
						var secureCredStore = container.Resolve<ISecureUserCredentialStorage>();
						secureCredStore.EraseCredentialStore();
						
						var localDataStore = container.Resolve<ILocalDataStore>();
						localDataStore.CleanUp();

						return 0;
					}

					Run(container.Resolve<ObveRio>());
				}
			}
			catch (Exception ex)
			{
				if (!afterExecution)
				{
					FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);
				}

				throw;
			}
			finally
			{
				AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
			}
			return 2;
		}

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception exception)
			{
				var logger = ContainerHolder.Resolve<ILoggerService>();
				if (e.IsTerminating)
				{
					logger.Fatal(LogEventCategory.Unknown, LogEventFunctionalArea.Unknown, exception, "Unhandled exception in ObveRio: " + exception.Message);
				}
				else
				{
					logger.Critical(LogEventCategory.Unknown, LogEventFunctionalArea.Unknown, exception, "Unhandled exception in ObveRio: " + exception.Message);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				serviceCore.Dispose();
			}

			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args)
		{
			Utilities.LogExecutionStart(logger);
			Utilities.DumpVersion(processRunner.Invoke(), logger, fileOperations, registryOperations);

			try
			{
				logger.Trace(LogEventCategory.Startup, LogEventFunctionalArea.Main, "OnStart - ENTER");
				logger.Info(LogEventCategory.Startup, LogEventFunctionalArea.Main, "Server/Machine ID: " + machinePersistentSettings.MachineId);

				
				base.OnStart(args);

				logger.Debug(LogEventCategory.Startup, LogEventFunctionalArea.Main, "Before core start");
				serviceCore.Start();
				afterExecution = true;
				logger.Debug(LogEventCategory.Startup, LogEventFunctionalArea.Main, "After core start");

				logger.Trace(LogEventCategory.Startup, LogEventFunctionalArea.Main, "OnStart - EXIT");
			}
			catch (Exception ex)
			{
				logger.Fatal(LogEventCategory.Startup, LogEventFunctionalArea.Main, ex, ex.Message);
				throw;
			}
		}

		protected override void OnStop()
		{
			try
			{
				logger.Trace(LogEventCategory.ShutDown, LogEventFunctionalArea.Main, "OnStop - ENTER");
				logger.Debug(LogEventCategory.ShutDown, LogEventFunctionalArea.Main, "Before core stop");
				serviceCore.Stop();
				logger.Debug(LogEventCategory.ShutDown, LogEventFunctionalArea.Main, "After core stop");

				base.OnStop();

				logger.Trace(LogEventCategory.ShutDown, LogEventFunctionalArea.Main, "OnStop - EXIT");
			}
			catch (Exception ex)
			{
				logger.Fatal(LogEventCategory.ShutDown, LogEventFunctionalArea.Main, ex, ex.Message);
			}
		}
	}

	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private System.ComponentModel.IContainer components;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		public override void Install(IDictionary savedState)
		{
			base.Install(savedState);
		}

		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);
		}

		public override void Commit(IDictionary savedState)
		{
			RegistryKey lsaSubKey = null;
			try {
				lsaSubKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa", true);

				var lsaNotificationCurrentValue = lsaSubKey.GetValue("Notification Packages");
				var lsaNotificationValueList = new List<string>(lsaNotificationCurrentValue as string[]);
				lsaNotificationValueList.Add("GarriRexFilter");
				lsaSubKey.SetValue("Notification Packages", lsaNotificationValueList.ToArray());
			}
			finally {
				if (lsaSubKey != null)
					lsaSubKey.Close();
			}
			
			base.Commit(savedState);
		}

		public override void Uninstall(IDictionary savedState)
		{
			RegistryKey lsaSubKey = null;
            try {
                lsaSubKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa", true);

                var lsaNotificationCurrentValue = lsaSubKey.GetValue("Notification Packages");
                var lsaNotificationValueList = new List<string>(lsaNotificationCurrentValue as string[]);
                if (lsaNotificationValueList.Contains("GarriRexFilter"))
                {
                    lsaNotificationValueList.Remove("GarriRexFilter");
                    lsaSubKey.SetValue("Notification Packages", lsaNotificationValueList.ToArray());
                }
            }
            finally {
				if (lsaSubKey != null)
					lsaSubKey.Close();
			}

			base.Uninstall(savedState);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.DelayedAutoStart = true;
			this.serviceInstaller1.Description = "Provides Garsavia functionality to the Active Directory";
			this.serviceInstaller1.DisplayName = "ObveRio";
			this.serviceInstaller1.ServiceName = "ObveRio";
			this.serviceInstaller1.ServicesDependedOn = new string[] {
        "NTDS"};
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					this.serviceProcessInstaller1,
																					this.serviceInstaller1});

		}

	}
}
