/*
 * Reads typed values and account traits from either a search result or a directory entry. Each
 * query has both overloads, so callers can pass whichever object they hold. The classification
 * methods report object kind, whether the object is a user or a group, and account states such as
 * active, deleted, normal, compatible user or health mailbox.
 */
using System.Collections.Generic;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Abstract.EntitySearch
{
    public interface IAdSearchQueryProvider
    {
        /// <summary>
        /// The bool and int getters take an optional caller default, which is false or 0 when
        /// omitted. The string getters take no default, and the multi-string getters return
        /// sequences.
        /// </summary>
        bool GetSingleBoolPropertyValue(ISearchResult searchResult, string name, bool defaultValue = false);
        bool GetSingleBoolPropertyValue(IDirectoryEntry entry, string name, bool defaultValue = false);
        int GetSingleIntPropertyValue(IDirectoryEntry entry, string name, int defaultValue = 0);
        int GetSingleIntPropertyValue(ISearchResult searchResult, string name, int defaultValue = 0);
        string GetSingleStringPropertyValue(ISearchResult searchResult, string name);
        string GetSingleStringPropertyValue(IDirectoryEntry entry, string name);
        IEnumerable<string> GetMultiStringPropertyValues(ISearchResult searchResult, string name);
        IEnumerable<string> GetMultiStringPropertyValues(IDirectoryEntry entry, string name);
        bool ObjectIsUser(ISearchResult result);
        bool ObjectIsUser(IDirectoryEntry entry);
        bool ObjectIsGroup(ISearchResult result);
        bool ObjectIsGroup(IDirectoryEntry entry);
        ObjectKind GetObjectKind(ISearchResult result);
        ObjectKind GetObjectKind(IDirectoryEntry entry);
        bool AccountIsCompatibleUser(ISearchResult searchResult);
        bool AccountIsCompatibleUser(IDirectoryEntry entry);
        bool AccountIsHealthMailbox(ISearchResult searchResult);
        bool AccountIsHealthMailbox(IDirectoryEntry entry);
        bool AccountIsActive(ISearchResult searchResult);
        bool AccountIsActive(IDirectoryEntry entry);
        bool AccountIsNormalUser(ISearchResult searchResult);
        bool AccountIsNormalUser(IDirectoryEntry entry);
        bool AccountIsDeleted(ISearchResult searchResult);
        bool AccountIsDeleted(IDirectoryEntry entry);
        /// <summary>
        /// The returned ID is an int, as is the group RID that
        /// IGroupPrimaryMemberEnumerator.GetPrimaryGroupMembers takes. Here the caller must supply
        /// the default.
        /// </summary>
        int GetPrimaryGroupId(ISearchResult searchResult, int defaultValue);
        int GetPrimaryGroupId(IDirectoryEntry entry, int defaultValue);
        IEnumerable<string> GetMemberGroups(ISearchResult searchResult);
        IEnumerable<string> GetMemberGroups(IDirectoryEntry entry);
    }
}
