/*
 * Walks a directory object recursively and records the DN and RID of every group, organizational
 * unit and container it reaches into a shared set. It can also mirror the walk into a
 * ContainerTreeNode tree. Groups are followed through their member values, and other results are
 * expanded by their own DN. The shared set stops repeat visits, and cancellation is checked before
 * each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch
{
	public class GroupExpander : IGroupExpander
	{
		#region constructors
		public GroupExpander(IDirectoryEntryFactory directoryEntryFactory, ILoggerService loggerService, IAdObjectNotFoundExceptionHandler notFoundHandler)
		{
			this.directoryEntryFactory = directoryEntryFactory;
			this.loggerService = loggerService;
			this.notFoundHandler = notFoundHandler;
		}
		#endregion

		#region public functions
		public void ExpandGroup(string targetDn, HashSet<AdGroupSearchData> uniqueContainers, ContainerTreeNode parent,
			IManualResetEvent cancelEvent)
		{
			// Equality uses the DN only, so a probe with RID 0 finds an entry that has any RID.
			// This stops cycles in nested membership from recursing forever.
			if (uniqueContainers.Contains(new AdGroupSearchData(targetDn, 0)))
			{
				return;
			}

			var parentListingNode = parent?.AddChild(targetDn);

			var directorySearchPath = "LDAP://" + targetDn;
			using (var directoryEntry = directoryEntryFactory.Create(directorySearchPath))
				using (var directorySearcher = directoryEntry.NewSearch())
				{
					directorySearcher.Filter = "(|(objectClass=group)(objectClass=organizationalUnit)(objectClass=container))";
					// A subtree search returns the target itself as well as the groups, OUs and
					// containers below it.
					directorySearcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
					directorySearcher.AddPropertyToLoad("member");
					try
					{
						using (var searchResultCollection = directorySearcher.FindAll())
						{
							var searchData = new AdGroupSearchData(targetDn, GetGroupRid(directoryEntry));
							// The target is recorded only after FindAll succeeds, so a target that
							// fails to load can be visited again later.
							uniqueContainers.Add(searchData);

							foreach (ISearchResult searchResult in searchResultCollection)
							{
								// A zero timeout makes this a non-blocking cancellation poll.
								if (cancelEvent.WaitOne(TimeSpan.Zero))
								{
									return;
								}

								var containerDn = searchResult.Path.Replace("LDAP://", string.Empty);
								var listingNode = parentListingNode?.AddChild(containerDn);

								if (searchResult.ContainsProperty("member"))
								{
									var directEntryResults = searchResult.GetPropertyValues("member");
									for (var i = 0; i < directEntryResults.Count; i++)
									{
										if (cancelEvent.WaitOne(TimeSpan.Zero))
										{
											return;
										}

										ExpandGroup(directEntryResults[i].ToString(), uniqueContainers, listingNode, cancelEvent);
									}
								}
								else
								{
									// For the target's own result, this call returns at once
									// because the target is already in the set.
									ExpandGroup(containerDn, uniqueContainers, parentListingNode, cancelEvent);
								}
							}
						}
					}
					catch (Exception ex)
					{
						// The not-found handler gets the first chance to handle the error. Other
						// errors are logged, and in both cases the exception is not rethrown.
						if (!notFoundHandler.HandleException(targetDn, ex))
						{
							loggerService.Error(ex, $"Error expanding \"{targetDn}\" : {ex}");
						}
					}
				}
		}

		public int GetGroupRid(string targetDn)
		{
			using (var directoryEntry = directoryEntryFactory.Create("LDAP://" + targetDn))
			{
				return GetGroupRid(directoryEntry);
			}
		}

		/// <summary>
		/// Non-group objects such as OUs and containers get RID 0.
		/// </summary>
		private int GetGroupRid(IDirectoryEntry directoryEntry)
		{
			if (directoryEntry.GetObjectClasses().Contains("group"))
			{
				return directoryEntry.GetRid();
			}

			return 0;
		}
		#endregion

		#region private fields
		private readonly IDirectoryEntryFactory directoryEntryFactory;
		private readonly ILoggerService loggerService;
		private readonly IAdObjectNotFoundExceptionHandler notFoundHandler;
		#endregion
	}
}
