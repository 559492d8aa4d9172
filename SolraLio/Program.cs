/*
 * Entry point of a console tool that runs one command chosen by flags in its arguments. Main sets
 * app-wide constants, builds the container, then checks flags in a fixed order and runs the first
 * match: config import or export, which skip loading settings, then map, build, policy import or
 * export and the two tests, which follow a settings load. The inner catch prints and logs command
 * failures; the outer one reports failures outside it, such as container setup, through
 * FatalErrorLogger. When nothing matches, usage text is printed.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using SolraLio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.Logging;

namespace SolraLio
{
	class Program
	{
		public static void Main(string[] args)
		{
			void Done()
			{
			}

			// These static values are assigned before the container is built or any service
			// resolved.
			Constants.CurrentAppTitle = "Garsavia for Active Directory";
			Constants.CurrentAppName = "SolraLio";

			Constants.LocalStorage.CurrentRegistryRoot = @"SOFTWARE\WOW6432Node\Garsavia\Garsavia for Active Directory\";
			Constants.LocalStorage.CurrentAppDataFolder = Constants.LocalStorage.CommonDataFolder;

			try
			{
				// Disposing via using releases the container on every return path below.
				using (var container = ContainerRegistration.RegisterServices())
				{
					var logging = container.Resolve<ILoggerService>();

					try
					{
						// Flags are found anywhere in args, ignoring case; because each branch
						// returns, "--map --build x.json" runs only the map.
						if (args.Contains("--import-config", StringComparer.CurrentCultureIgnoreCase))
						{
							var importer = container.Resolve<IConfigImporter>();
							// The file name is always the last argument, so "--import-config
							// c:\cfg.json" imports "c:\cfg.json"; with the flag alone, Last
							// returns the flag itself.
							importer.ImportConfig(args.Last());
							Done();
							return;
						}
						
						if (args.Contains("--export-config", StringComparer.CurrentCultureIgnoreCase))
						{
							var exporter = container.Resolve<IConfigExporter>();
							exporter.ExportConfig(args.Last());
							Done();
							return;
						}
						
						// Only commands below this point load settings, and Load may yield null,
						// so each branch handles a missing SharedSettings itself.
						var settingsProvider = container.Resolve<ICompositeSettingsProvider>();
						Console.WriteLine("Attempting to load settings from Active Directory...");
						var settings = settingsProvider.Load();

						if (args.Contains("--map", StringComparer.CurrentCultureIgnoreCase))
						{
							var mapBuilder = container.Resolve<IOrgMapBuilder>();
							// When no settings load, the map is built from default shared
							// settings.
							mapBuilder.Build(settings?.SharedSettings ?? new SelmeRioSharedSettings());
							Done();
							return;
						}

						if (args.Contains("--build", StringComparer.CurrentCultureIgnoreCase))
						{
							var mapBuilder = container.Resolve<IOrgBuilder>();
							mapBuilder.Build(args.Last());
							Done();
							return;
						}

						if (args.Contains("--import-policies", StringComparer.CurrentCultureIgnoreCase))
						{
							var importer = container.Resolve<IPolicyImporter>();
							importer.ImportPolicies(args.Last());
							Done();
							return;
						}

						if (args.Contains("--export-policies", StringComparer.CurrentCultureIgnoreCase))
						{
							var exporter = container.Resolve<IPolicyExporter>();
							exporter.ExportPolicies(args.Last());
							Done();
							return;
						}

						// Unlike the other flags, this one uses the default comparison, so it
						// matches only in exact case.
						if (args.Contains("--test-user-policy-ident"))
						{
							// Both tests need shared settings from the directory; without them a
							// message is printed and the tool exits without running a test.
							if (settings?.SharedSettings == null)
							{
								Console.WriteLine("Fatal: Unable to load Garsavia settings from Active Directory.");
								Done();
								return;
							}

							// Only the in-memory settings object gets this single plan feature
							// before the test; nothing here saves it.
							settings.SharedSettings.SubscriptionDetails.PlanFeatures = new[] { AdFeatureTypes.EntitySearchUserCredentialsMonitoring };
							var username = (string)null;
							int argIndex;
							// IndexOf gives -1 when the flag is absent, and the "> 0" test also
							// ignores index 0; for "--test-user-policy-ident --username DOM\bob"
							// the index is 1 and username becomes "DOM\bob".
							argIndex = args.ToList().IndexOf("--username");
							if (argIndex > 0)
							{
								username = args[argIndex + 1];
							}
							// With no usable username this block is skipped and control goes on to
							// the --test-enum check and then the usage text.
							if (!String.IsNullOrWhiteSpace(username))
							{
								var wmiHelper = container.Resolve<IWmiQueryProvider>();
								var defaultDomain = wmiHelper.GetJoinedDomainName();

								// A domain prefix overrides the joined domain: "DOM\bob" gives
								// domain "DOM" and username "bob"; parts after a second backslash
								// are dropped.
								if (username.Contains("\\"))
								{
									var components = username.Split('\\');
									defaultDomain = components[0];
									username = components[1];
								}

								var iterations = 1;
								argIndex = args.ToList().IndexOf("--iter");
								if (argIndex > 0)
								{
									// A failed TryParse sets iterations to 0, so "--iter abc"
									// fails the range check below and throws.
									Int32.TryParse(args[argIndex + 1], out iterations);
								}

								// Iterations must be 1 to 1000; the exception is caught by the
								// inner handler, which prints and logs it.
								if (iterations < 1 || iterations > 1000)
								{
									throw new InvalidOperationException($"Seriously? {iterations} iterations?");
								}

								var threads = 1;
								argIndex = args.ToList().IndexOf("--threads");
								if (argIndex > 0)
								{
									// Parsed like --iter: a non-number yields 0, which the 1 to 5
									// check rejects.
									Int32.TryParse(args[argIndex + 1], out threads);
								}

								if (threads < 1 || threads > 5)
								{
									throw new InvalidOperationException("Thread count must be between 1 and 5, inclusive.");
								}

								var showStats = args.Contains("--stats", StringComparer.CurrentCultureIgnoreCase);
								var disableThrottle = args.Contains("--no-throttle", StringComparer.CurrentCultureIgnoreCase);

								var tester = container.Resolve<IUserPolicyIdentifierTester>();
								// Arguments go in the tester's order: settings, domain, user,
								// throttle switch, stats switch, iterations, threads.
								tester.RunTest(settings.SharedSettings, defaultDomain, username, disableThrottle, showStats, iterations, threads);

								Done();
								return;
							}
						}

						if (args.Contains("--test-enum", StringComparer.CurrentCultureIgnoreCase))
						{
							if (settings?.SharedSettings == null)
							{
								Console.WriteLine("Fatal: Unable to load Garsavia settings from Active Directory.");
								Done();
								return;
							}
							
							settings.SharedSettings.SubscriptionDetails.PlanFeatures = new[] { AdFeatureTypes.EntitySearchUserCredentialsMonitoring };
							var iterations = 1;
							// Same --iter parsing and 1 to 1000 range as the user policy test;
							// this test takes no thread count.
							var argIndex = args.ToList().IndexOf("--iter");
							if (argIndex > 0)
							{
								Int32.TryParse(args[argIndex + 1], out iterations);
							}

							if (iterations < 1 || iterations > 1000)
							{
								throw new InvalidOperationException($"Seriously? {iterations} iterations?");
							}

							var showStats = args.Contains("--stats", StringComparer.CurrentCultureIgnoreCase);
							var disableThrottle = args.Contains("--no-throttle", StringComparer.CurrentCultureIgnoreCase);

							// The enumerator is resolved here and passed in, so the tester runs
							// whichever implementation the container supplies.
							var enumerator = container.Resolve<IMonitoredUserEnumerator>();
							var tester = container.Resolve<IUserEnumerationTester>();
							tester.RunTest(settings.SharedSettings, enumerator, disableThrottle, showStats, iterations);

							Done();
							return;
						}
					}
					catch (Exception ex)
					{
						// Returning from this handler keeps a failed command from also printing
						// the usage text.
						Console.WriteLine("Fatal Error: " + ex.Message);
						logging.Fatal(LogEventCategory.Automation, LogEventFunctionalArea.Service, ex, ex.Message);
						Done();
						return;
					}

					// If we got here, then show the usage instructions, and exit
					Console.WriteLine("Usage:");
					// Reached only when no command flag matched or the user policy test lacked a
					// username.
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --import-config [FILENAME]");
					Console.WriteLine("\t\tOverwrites the E4AD current schema global settings with those in the specified JSON file.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --export-config [FILENAME]");
					Console.WriteLine("\t\tSaves the E4AD current schema global settings to the specified file in JSON format.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --map");
					Console.WriteLine("\t\tGenerates a JSON file that represents the complete structure of the entire domain.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --build [FILENAME]");
					Console.WriteLine("\t\tCreates AD Organizational Units, Groups, and Users as defined by a previously generated JSON map file.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --import-policies [FILENAME]");
					Console.WriteLine("\t\tModifies/creates E4AD settings with the policies and monitored users defined in the specified YAML file.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --export-policies [FILENAME]");
					Console.WriteLine("\t\tExtracts the monitored entity portion of the Garsavia policies and writes them to the specified YAML file.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --test-enum --iter [NUMBER_OF_ITERATIONS] --stats --no-throttle");
					Console.WriteLine("\t\tRuns the user enumeration test. All arguments after --test-enum are optional to adjust behavior.");
					Console.WriteLine("\t\t\t--iter [VALUE]  Optional - The number of times to execute the test - Valid range is 1-1000. Default is 1.");
					Console.WriteLine("\t\t\t--stats  Optional - Enables checking for expensive, inefficient, and long running LDAP queries. Outputs additional logging.");
					Console.WriteLine("\t\t\t--no-throttle  Optional - Used by impatient engineers during development to make the test run as fast as possible. Do not use for testing.");
					Console.WriteLine();
					Console.WriteLine("\t\tNOTE: This command will output two files to your desktop. One file will be a count and list of all discovered users.\n\t\tThe other is a list of all policies enumerated, and the users protected by each policy.\n\t\tThe files are named according to the algorithm used, and are overwritten on each run.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --test-user-policy-ident --username [DOMAIN\\user] --iter [NUMBER_OF_ITERATIONS] --threads [NUMBER_OF_THREADS] --stats --no-throttle");
					Console.WriteLine("\t\tRuns the user effective policy test for the specified user. It will output the name of the policy the user is covered by, if any.");
					Console.WriteLine("\t\t\t--username [DOMAIN\\user]  Required - The NetBios domain name, and SAM Account Name combination for the user.");
					Console.WriteLine("\t\t\t--iter [VALUE]  Optional - The number of times to execute the test - Valid range is 1-1000. Default is 1.");
					Console.WriteLine("\t\t\t--threads [VALUE]  Optional - The number of concurrent test loops to execute - Valid range is 1-5. Default is 1.");
					Console.WriteLine("\t\t\t--stats  Optional - Enables checking for expensive, inefficient, and long running LDAP queries. Outputs additional logging.");
					Console.WriteLine("\t\t\t--no-throttle  Optional - Used to simulate an incoming password filter call, where the user's policy must be identified as quickly as possible.");
					Console.WriteLine();
					Console.WriteLine("Examples:");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --test-enum --mode group --iter 2 --stats");
					Console.WriteLine("\t\tRuns the user enumeration test two times, using the group map algorithm. Enables LDAP query analysis and reporting.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --test-enum");
					Console.WriteLine("\t\tRuns the user enumeration test once, using the user-first enumeration algorithm.");
					Console.WriteLine();
					Console.WriteLine("\tSolraLio.exe --test-user-policy-ident --username MYDOMAIN\\MyUsername --no-throttle");
					Console.WriteLine("\t\tRuns the user policy identification test for MYDOMAIN\\MyUsername one time. Throttling is disabled for the test, to simulate responding to a password filter call.");
					Console.WriteLine();
				}
			}
			catch (Exception ex)
			{
				// Failures here happen outside the inner handler, such as container or logging
				// setup, so they are reported without the container's logger.
				FatalErrorLogger.Fatal(Constants.CurrentAppTitle, Constants.CurrentAppName, ex);

				Console.WriteLine("Fatal Error: " + ex.Message);
				Done();
			}
		}
	}
}
