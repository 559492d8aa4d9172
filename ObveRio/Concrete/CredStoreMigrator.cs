/*
 * Copies credential files from an older isolated-storage layout into the local data store, but
 * only when that store holds no user credential yet. It scans each directory named "user" under
 * the machine-wide IsolatedStorage folder. A directory is kept only if every file name in it
 * passes the name check and the directory is not empty. The kept directory with the newest file
 * timestamp is copied into the store under new nested names, and its source files are then
 * deleted. While this runs, a "U/.skip" marker sits in the store and is removed in a finally
 * block, and any exception is logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Concrete
{
	public class CredStoreMigrator : ICredStoreMigrator
	{
		/// <summary>
		/// A matching directory, the files it held and the newest creation or write time among
		/// them; the timestamp starts at DateTime.MinValue, so any real file time raises it.
		/// </summary>
		private class TargetCandidate
		{
			public TargetCandidate(string storePath)
			{
				StorePath = storePath;
				Filenames = new List<string>();
			}

			public string StorePath { get; }

			public List<string> Filenames { get; }

			public DateTime LatestFileTimestamp { get; set; }
		}

		private const bool EnableDebugMessages = true;

		private readonly ILoggerService loggerService;
		private readonly ILocalDataStore store;
		private readonly IFileOperations fileOperations;

		public CredStoreMigrator(ILoggerService loggerService, IFileOperations fileOperations, ILocalDataStore store)
		{
			this.loggerService = loggerService;
			this.fileOperations = fileOperations;
			this.store = store;
		}

		public void Migrate(CancellationToken cancelToken)
		{
			try
			{
				LogDebug("Checking for cred store migration...");

				// Once anything has been migrated or saved, later calls skip the whole scan.
				if (!store.HasAtLeastOneUserCredential())
				{
					loggerService.Info(LogEventCategory.Credential, LogEventFunctionalArea.CredentialMigration, "Local cred store is empty");

					var root = FindIsolatedStorageRoot();

					if (fileOperations.DirectoryExists(root))
					{
						LogDebug("IS root found...");

						// Materialised so that Any, Count and the loop do not enumerate the
						// directory search again.
						var storePaths = FindUserStorePaths(root).ToList();

                        if (storePaths.Any())
						{
							// we are gonna claim a skip file so the old service no longer uses the store while we are performing the migration
							using (store.OpenFile("U/.skip", FileMode.Create, FileAccess.Write)) { }

							try
							{
								// now that we have blocked the expiring service we can go through everything and pick the right one

								var targetCandidateStorPaths = new List<TargetCandidate>();
								LogDebug($"Found {storePaths.Count} target candidate(s)...");

								foreach (var candidatePath in storePaths)
								{
									if (cancelToken.IsCancellationRequested)
									{
										return;
									}

									if (!string.IsNullOrWhiteSpace(candidatePath) && fileOperations.DirectoryExists(candidatePath))
									{
										var targetStore = new TargetCandidate(candidatePath);

										LogDebug($"Analyzing {candidatePath}...");

										// One failing file rejects the whole directory, and the
										// break stops checking its remaining files.
										var matchedAllFilenames = true;

										// we are assuming the presence of one or more old files formatted a certain way is a pretty good signature

										var filenames = fileOperations.GetFiles(candidatePath).ToList();

										if (filenames.Any())
										{
											foreach (var filename in filenames)
											{
												if (cancelToken.IsCancellationRequested)
												{
													return;
												}

												var name = Path.GetFileName(filename) ?? string.Empty;

												if (string.Equals(name, ".skip"))
												{
													LogDebug("NO match (new store). Skipping...");
													matchedAllFilenames = false;	
													break;
												}

												// Example: 64 hex characters decode to 32 bytes.
												// After inversion these must give 32 letters or
												// digits, so any byte that UTF-8 does not read as
												// one single character changes the count and fails
												// the check.
												if (name.Length != 64)
												{
													LogDebug("NO match (length). Skipping...");
													matchedAllFilenames = false;
													break;
												}

												if (name.Count(char.IsLetterOrDigit) != 64)
												{
													LogDebug("NO match (content). Skipping...");
													matchedAllFilenames = false;
													break;
												}

												var xformContents = InvertStringFromHexOld(name);

												if (xformContents.Count(char.IsLetterOrDigit) != 32)
												{
													LogDebug("NO match (xform content). Skipping...");
													matchedAllFilenames = false;
													break;
												}

												// Both creation and last write times feed the
												// maximum, so a file rewritten after creation still
												// dates its directory by the later time.
												var checkTime = fileOperations.GetCreationTimeOfFile(filename);

												if (checkTime > targetStore.LatestFileTimestamp)
												{
													targetStore.LatestFileTimestamp = checkTime;
												}

												checkTime = fileOperations.GetLastWriteTimeOfFile(filename);

												if (checkTime > targetStore.LatestFileTimestamp)
												{
													targetStore.LatestFileTimestamp = checkTime;
												}
											}

											if (matchedAllFilenames)
											{
												if (cancelToken.IsCancellationRequested)
												{
													return;
												}

												LogDebug("Probable match...");

												targetStore.Filenames.AddRange(filenames);
												targetCandidateStorPaths.Add(targetStore);
											}
										}
										else
										{
											LogDebug("Possible match, but empty. Skipping...");
										}
									}
								}

                                if (targetCandidateStorPaths.Any())
								{
									LogDebug($"Down to {targetCandidateStorPaths.Count} target candidate(s)...");

									// SORT in desc order to grab the most recent to fit the use case of an updated upgrade that needs refreshing
									targetCandidateStorPaths.Sort((l, r) => DateTime.Compare(r.LatestFileTimestamp, l.LatestFileTimestamp));

									LogDebug("Found Store Path: " + targetCandidateStorPaths[0].StorePath);

									loggerService.Info(
										LogEventCategory.Credential,
										LogEventFunctionalArea.CredentialMigration,
										"Migrating store...");

									// Only the newest candidate is migrated; the other candidates
									// stay untouched.
									PerformMigration(targetCandidateStorPaths[0].Filenames, cancelToken);

									loggerService.Info(
										LogEventCategory.Credential,
										LogEventFunctionalArea.CredentialMigration,
										"Done migrating store.");
                                }
                                else
								{
                                    LogDebug("No match was found.");
								}
							}
							finally
							{
								// clear skip file lock
								if (store.FileExists("U/.skip"))
								{
									store.DeleteFile("U/.skip");
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Migrate never throws to its caller; failures only appear in the log.
				loggerService.Error(
					LogEventCategory.Credential,
					LogEventFunctionalArea.CredentialMigration,
					e,
					"Failed to migrate data store: "+e.Message);
			}
		}

		/// <summary>
		/// All copies finish before any source is deleted. A cancel mid-way clears the new store
		/// and returns before deletion. A failed copy, such as CreateNew hitting an existing
		/// target, reaches Migrate's catch with the sources still in place.
		/// </summary>
		private void PerformMigration(List<string> fileNames, CancellationToken cancelToken)
		{
			foreach (var path in fileNames)
			{
				if (cancelToken.IsCancellationRequested)
				{
					ClearOutNewStore();
					return;
				}

				// With no backslash, LastIndexOf gives -1, so the substring starts at 0 and keeps
				// the whole string.
				var oldFilename = path.Substring(path.LastIndexOf('\\') + 1);
				var newFilename = ConvertFilename(oldFilename);

				using (var toStream = store.OpenFile(newFilename, FileMode.CreateNew, FileAccess.Write))
				using (var fromStream = fileOperations.OpenFile(path, FileMode.Open, FileAccess.Read))
				{
					fromStream.CopyTo(toStream);
				}
			}

			foreach (var path in fileNames)
			{
				File.Delete(path);
			}
		}

		/// <summary>
		/// The new name must have at least 12 characters or the Substring calls throw. Example:
		/// "a1b2c3d4e5f6…" becomes "U/a1/b2/c3/d4/e5/f6/a1b2c3d4e5f6…".
		/// </summary>
		private string ConvertFilename(string oldFilename)
		{
			var contents = InvertStringFromHexOld(oldFilename);

			var newFilename = Utilities.InvertStringToHex(contents);
			/*
			 * To keep our filesystem tidy, break up our files into sub-folders
			 * based on the first 12 characters of the filename.
			 */
			var dir1 = newFilename.Substring(0, 2);
			var dir2 = newFilename.Substring(2, 2);
			var dir3 = newFilename.Substring(4, 2);
			var dir4 = newFilename.Substring(6, 2);
			var dir5 = newFilename.Substring(8, 2);
			var dir6 = newFilename.Substring(10, 2);

			return "U/" + dir1 + "/" + dir2 + "/" + dir3 + "/" + dir4 + "/" + dir5 + "/" + dir6 + "/" + newFilename;
		}

		/// <summary>
		/// Each byte has all its bits flipped before UTF-8 decoding; for example 0x9E becomes 0x61,
		/// which reads as "a".
		/// </summary>
		private string InvertStringFromHexOld(string value)
		{
			var resultBytes = new List<byte>();
			var valueBytes = Utilities.FromHexString(value);

			foreach (var valueByte in valueBytes)
			{
				resultBytes.Add((byte)(valueByte ^ (byte)0xff));
			}

			return Encoding.UTF8.GetString(resultBytes.ToArray());
		}

		private void ClearOutNewStore()
		{
			var filenames = store.GetFileNames("U/*");

			foreach (var filename in filenames)
			{
                store.DeleteFile(filename);
			}
		}

		/// <summary>
		/// CommonApplicationData is shared by all users of the machine, not the current user's
		/// profile.
		/// </summary>
		private string FindIsolatedStorageRoot()
		{
			return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"IsolatedStorage");
		}

		private IEnumerable<string> FindUserStorePaths(string path)
		{
			// Matches directories named "user" at any depth below the root.
			return fileOperations.GetDirectories(path, "user", SearchOption.AllDirectories);
		}

		/// <summary>
		/// Every debug message shares the Credential category and CredentialMigration area used by
		/// the info and error logs.
		/// </summary>
		private void LogDebug(string message)
		{
			loggerService.Debug(LogEventCategory.Credential, LogEventFunctionalArea.CredentialMigration, message);
		}
	}
}
