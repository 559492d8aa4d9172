/*
 * Builds ActiveDirectoryUser items from prefetched search results on a background task and keeps
 * only those that count as monitored. A user is monitored if its DN is listed, its primary group
 * RID or a container matches, or one of its groups matches. Kept users are passed to a callback in
 * batches, with roughly one flush per second and a final flush at the end. Shared input sets are
 * locked while they are copied into local lookup tables, so the loop itself reads only task-local
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Abstract.EntitySearch.Enumeration;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch.Enumeration
{
	public class ActiveDirectoryUserBatchLoader : IActiveDirectoryUserBatchLoader
	{
		#region constructors
		public ActiveDirectoryUserBatchLoader(ITaskFactory taskFactory, IDateTimeProvider dateTimeProvider, IActiveDirectoryUserLoader userLoader, IContainerMemberFinder containerMemberFinder, IGroupMemberFinder groupMemberFinder)
		{
			this.taskFactory = taskFactory;
			this.dateTimeProvider = dateTimeProvider;
			this.userLoader = userLoader;
			this.containerMemberFinder = containerMemberFinder;
			this.groupMemberFinder = groupMemberFinder;
			ThrottleMs = 5;
		}
		#endregion

		#region public functions
		public int ThrottleMs { get; set; }

		public ITask LoadUserBatchAsync(SelmeRioSharedSettings settings, IManualResetEvent cancelEvent, HashSet<string> uniqueUserDns, HashSet<AdGroupSearchData> uniqueContainers, List<AdUserSearchData> taskSearchData, Action<IEnumerable<ActiveDirectoryUser>> batchLoadedAction)
		{
			// Captured before the task starts, so changing ThrottleMs later does not affect a
			// batch already running.
			var throttle = ThrottleMs;
			return taskFactory.Run(() =>
			                       {
									   // Both flags come from EnforceForAllUsers. When it is true,
									   // no lookup tables are built and every user that is created
									   // successfully is kept.
									   var hasUserSettings = !settings.MonitoredUsers.EnforceForAllUsers;
									   var hasGroupSettings = !settings.MonitoredUsers.EnforceForAllUsers;

				                       var taskUserDns = hasUserSettings ? InitializeMonitoredDnSearch(uniqueUserDns) : null;
				                       Dictionary<string, AdGroupSearchData> groupDataByDn = null;
				                       Dictionary<int, AdGroupSearchData> groupDataByRid = null;
				                       if (hasGroupSettings)
				                       {
					                       InitializeGroupSearchData(uniqueContainers, out groupDataByDn, out groupDataByRid);
				                       }
			                       
				                       var timeStamp = dateTimeProvider.Now;
				                       var taskCacheItems = new List<ActiveDirectoryUser>(taskSearchData.Count);
				                       for (var i = 0; i < taskSearchData.Count; i++)
				                       {
					                       // The wait serves as both the per-item throttle and the
					                       // cancellation check. At 5 ms per item, at most about
					                       // 200 items are processed per second. When cancelled,
					                       // the task returns without flushing the items it has
					                       // collected.
					                       if (cancelEvent.WaitOne(TimeSpan.FromMilliseconds(throttle)))
					                       {
						                       return;
					                       }

					                       var searchResult = taskSearchData[i].SearchResultData;
					                       var cacheItem = userLoader.CreateUserItem(searchResult, settings);
					                       if (cacheItem != null)
					                       {
						                       // This reads as (!hasUserSettings &&
						                       // !hasGroupSettings) || IsUserMonitored(...), so the
						                       // lookup runs only when some enforcement applies.
						                       var isMonitored = !hasUserSettings && !hasGroupSettings || IsUserMonitored(taskUserDns, cacheItem, groupDataByRid, groupDataByDn, !settings.MonitoredUsers.DisableRecursiveChecks);
						                       if (isMonitored)
						                       {
							                       taskCacheItems.Add(cacheItem);
							                       // A batch is flushed once more than a second has
							                       // passed since the last flush. The timer is checked
							                       // only after a user has been kept.
							                       if ((dateTimeProvider.Now - timeStamp).TotalMilliseconds > 1000d)
							                       {
								                       taskCacheItems.TrimExcess();
								                       batchLoadedAction?.Invoke(taskCacheItems);
								                       // The callback receives this same list, which is
								                       // cleared right after it returns. Callers must copy
								                       // any items they need to keep.
								                       taskCacheItems.Clear();
								                       timeStamp = dateTimeProvider.Now;
							                       }
						                       }
					                       }
				                       }

				                       // Sends the remaining partial batch. An empty remainder
				                       // produces no call.
				                       if (taskCacheItems.Count > 0)
				                       {
					                       taskCacheItems.TrimExcess();
					                       batchLoadedAction?.Invoke(taskCacheItems);
				                       }
			                       });
		}

		private Dictionary<string, string> InitializeMonitoredDnSearch(HashSet<string> uniqueMonitoredDns)
		{
			Dictionary<string, string> result = null;

			// for validation by DN rather than by group or container membership
			// create a lowercase ldap path -> ldap path
			lock (uniqueMonitoredDns)
			{
				result = uniqueMonitoredDns.ToDictionary(x => ("ldap://" + x.ToLower()), y => "LDAP://" + y);
			}

			return result;
		}

		private void InitializeGroupSearchData(HashSet<AdGroupSearchData> uniqueContainers, out Dictionary<string, AdGroupSearchData> dictionaryData, out Dictionary<int, AdGroupSearchData> ridData)
		{
			// for validation by container enforcement and group enforcement
			// create dictionaries from the unique containers list for O(1) lookups
			dictionaryData = null;
			ridData = null;
			lock (uniqueContainers)
			{
				// Copies each entry under its lowercased DN. Entries with RID 0 or less are left
				// out of the RID map, so only groups with a RID can match a primary group.
				dictionaryData = uniqueContainers.ToDictionary(x => x.DistinguishedName.ToLower(), y => new AdGroupSearchData(y.DistinguishedName, y.Rid));
				
				ridData = uniqueContainers.Where(x => x.Rid > 0)
				                       .ToDictionary(x => x.Rid, y => new AdGroupSearchData(y.DistinguishedName, y.Rid));
			}
		}
		#endregion

		#region private functions
		/// <summary>
		/// The checks run from cheapest to costliest and stop at the first match: exact DN, primary
		/// group RID, container membership, then group membership. A missing lookup table counts as
		/// no match.
		/// </summary>
		private bool IsUserMonitored(Dictionary<string, string> taskUserDns, ActiveDirectoryUser item, Dictionary<int, AdGroupSearchData> taskGroupDataByRid, Dictionary<string, AdGroupSearchData> taskGroupDataByDn, bool recursive)
		{
			var searchKey = item.DistinguishedName.ToLower();
			var monitored = taskUserDns?.ContainsKey("ldap://" + searchKey) ?? false;
			if (!monitored)
			{
				monitored = taskGroupDataByRid?.ContainsKey(item.PrimaryGroupId) ?? false;
				if (!monitored)
				{
					// if not, see if user is member of any of the containers
					monitored = IsUserInAnyContainer(searchKey, taskGroupDataByDn, recursive);
					
					if (!monitored)
					{
						// check container group membership - ignores the recursive flag since group membership is always direct or child membership
						monitored = IsUserMemberOfAnyGroup(searchKey, taskGroupDataByDn, item.Groups);
					}
				}
			}

			return monitored;
		}
		
		private bool IsUserInAnyContainer(string userDn, Dictionary<string, AdGroupSearchData> searchData, bool recursive)
		{
			var isMonitored = containerMemberFinder.IsUserMemberOfAnyContainer(userDn, searchData, recursive);
			// Only the found flag is used; any other part of the finder's result is ignored.
			return isMonitored.found;
		}

		private bool IsUserMemberOfAnyGroup(string userDn, Dictionary<string, AdGroupSearchData> searchData, IEnumerable<string> memberGroups)
		{
			var isMonitored = groupMemberFinder.IsUserMemberOfAnyGroup(userDn, searchData, memberGroups);
			return isMonitored.found;
		}
		#endregion

		#region private fields
		private readonly ITaskFactory taskFactory;
		private readonly IDateTimeProvider dateTimeProvider;
		private readonly IActiveDirectoryUserLoader userLoader;
		private readonly IContainerMemberFinder containerMemberFinder;
		private readonly IGroupMemberFinder groupMemberFinder;
		#endregion
	}
}
