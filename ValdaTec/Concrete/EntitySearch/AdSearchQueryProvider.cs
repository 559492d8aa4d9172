/*
 * Answers questions about directory objects by reading attributes from either a search result or a
 * directory entry, with each public question offered once for each source type. The single-value,
 * integer and multi-value readers are the base layer. The object-kind, account-state,
 * primary-group and group-membership checks all read attributes through them. A missing or empty
 * attribute gives a default rather than an error. The one exception is a boolean value that is not
 * stored as a bool, which fails the cast. The logger is the only state, and it receives trace
 * lines from the account checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch
{
  public class AdSearchQueryProvider : IAdSearchQueryProvider
  {
    private readonly ILoggerService loggerService;

    public AdSearchQueryProvider(ILoggerService loggerService)
    {
      this.loggerService = loggerService;
    }
    /// <summary>
    /// Returns only the first value of the attribute and casts it straight to bool, so a value
    /// stored as another type throws instead of falling back to the default.
    /// </summary>
    public bool GetSingleBoolPropertyValue(ISearchResult searchResult, string name, bool defaultValue = false)
    {
      if (searchResult.ContainsProperty(name))
      {
        var propertyValues = searchResult.GetPropertyValues(name);
        if (propertyValues.Count > 0)
        {
          return (bool)propertyValues[0];
        }
      }
      return defaultValue;
    }
    public bool GetSingleBoolPropertyValue(IDirectoryEntry entry, string name, bool defaultValue = false)
    {
      if (entry.Properties.Contains(name))
      {
        var propertyValues = entry.Properties.GetValues(name).ToList();
        if (propertyValues.Count > 0)
        {
          return (bool)propertyValues[0];
        }
      }
      return defaultValue;
    }
    /// <summary>
    /// Parses the string form of the first value, so a missing attribute (empty string) or
    /// non-numeric text yields the default, e.g. "514" gives 514 and "abc" gives defaultValue.
    /// </summary>
    public int GetSingleIntPropertyValue(ISearchResult searchResult, string name, int defaultValue = 0)
    {
      var propertyValue = GetSingleStringPropertyValue(searchResult, name);
      if (int.TryParse(propertyValue, out var intValue))
      {
        return intValue;
      }
      return defaultValue;
    }
    public int GetSingleIntPropertyValue(IDirectoryEntry entry, string name, int defaultValue = 0)
    {
      var propertyValue = GetSingleStringPropertyValue(entry, name);
      if (int.TryParse(propertyValue, out var intValue))
      {
        return intValue;
      }
      return defaultValue;
    }
    public string GetSingleStringPropertyValue(ISearchResult searchResult, string name)
    {
      if (searchResult.ContainsProperty(name))
      {
        var propertyValues = searchResult.GetPropertyValues(name);
        if (propertyValues.Count > 0)
        {
          return propertyValues[0].ToString();
        }
      }
      return string.Empty;
    }
    public string GetSingleStringPropertyValue(IDirectoryEntry entry, string name)
    {
      if (entry.Properties.Contains(name))
      {
        var propertyValues = entry.Properties.GetValues(name).ToList();
        if (propertyValues.Count > 0)
        {
          return propertyValues[0].ToString();
        }
      }
      return string.Empty;
    }
    /// <summary>
    /// Runs as an iterator, so the property check and value reads happen only when the caller
    /// enumerates the result, and each enumeration repeats them. A missing attribute yields an
    /// empty sequence.
    /// </summary>
    public IEnumerable<string> GetMultiStringPropertyValues(ISearchResult searchResult, string name)
    {
      if (searchResult.ContainsProperty(name))
      {
        var values = searchResult.GetPropertyValues(name);
        if (values.Count > 0)
        {
          foreach (var value in values)
          {
            yield return value.ToString();
          }
        }
      }
    }
    public IEnumerable<string> GetMultiStringPropertyValues(IDirectoryEntry entry, string name)
    {
      if (entry.Properties.Contains(name))
      {
        var values = entry.Properties.GetValues(name).ToList();
        if (values.Count > 0)
        {
          foreach (var value in values)
          {
            yield return value.ToString();
          }
        }
      }
    }
    /// <summary>
    /// The LINQ Contains here uses ordinary string equality, so a value differing only in letter
    /// case, e.g. "User", does not match.
    /// </summary>
    public bool ObjectIsUser(IDirectoryEntry entry)
    {
      return GetMultiStringPropertyValues(entry, "objectClass").Contains("user");
    }
    public bool ObjectIsUser(ISearchResult result)
    {
      return GetMultiStringPropertyValues(result, "objectClass").Contains("user");
    }
    public bool ObjectIsGroup(ISearchResult result)
    {
      return GetMultiStringPropertyValues(result, "objectClass").Contains("group");
    }
    public bool ObjectIsGroup(IDirectoryEntry entry)
    {
      return GetMultiStringPropertyValues(entry, "objectClass").Contains("group");
    }
    /// <summary>
    /// The class list is materialised to an array so the private overload can test it several times
    /// without re-reading the attribute.
    /// </summary>
    public ObjectKind GetObjectKind(ISearchResult result)
    {
      var classNames = GetMultiStringPropertyValues(result, "objectClass").ToArray();
      return GetObjectKind(classNames);
    }
    public ObjectKind GetObjectKind(IDirectoryEntry entry)
    {
      var classNames = GetMultiStringPropertyValues(entry, "objectClass").ToArray();
      return GetObjectKind(classNames);
    }
    /// <summary>
    /// The checks run left to right and stop at the first failure, so an account flagged as deleted
    /// is never tested for the normal-user flag. The trace line records the outcome either way.
    /// </summary>
    public bool AccountIsCompatibleUser(ISearchResult searchResult)
    {
      if (!AccountIsHealthMailbox(searchResult) && !AccountIsDeleted(searchResult) && AccountIsNormalUser(searchResult))
      {
        loggerService.Trace(TraceLoggingCategory.AdObjectEnumeration, "User is compatible: " + searchResult.Path);
        return true;
      }
      loggerService.Trace(TraceLoggingCategory.AdObjectEnumeration, "User is NOT compatible: " + searchResult.Path);
      return false;
    }
    public bool AccountIsCompatibleUser(IDirectoryEntry entry)
    {
      if (!AccountIsHealthMailbox(entry) && !AccountIsDeleted(entry) && AccountIsNormalUser(entry))
      {
        loggerService.Trace(TraceLoggingCategory.AdObjectEnumeration, "User is compatible: " + entry.DistinguishedName);
        return true;
      }
      loggerService.Trace(TraceLoggingCategory.AdObjectEnumeration, "User is NOT compatible: " + entry.DistinguishedName);
      return false;
    }
    public bool AccountIsHealthMailbox(ISearchResult searchResult)
    {
      return Utilities.IsHealthMailboxAccount(this.GetSingleStringPropertyValue(searchResult, "sAMAccountName"));
    }
    public bool AccountIsHealthMailbox(IDirectoryEntry entry)
    {
      return Utilities.IsHealthMailboxAccount(this.GetSingleStringPropertyValue(entry, "sAMAccountName"));
    }
    /// <summary>
    /// A missing or unparsable value reads as 0, which counts as active. Otherwise only the bit
    /// with value 2 is tested, e.g. 514 &amp; 2 = 2 gives false and 512 &amp; 2 = 0 gives true.
    /// </summary>
    public bool AccountIsActive(ISearchResult searchResult)
    {
      var uac = GetSingleIntPropertyValue(searchResult, "userAccountControl", 0);
      loggerService.Trace(TraceLoggingCategory.AdObjectEnumeration, $"UAC for {searchResult.Path} - {uac}");
      return (uac & 2) == 0;
    }
    public bool AccountIsActive(IDirectoryEntry entry)
    {
      var uac = GetSingleIntPropertyValue(entry, "userAccountControl", 0);
      loggerService.Trace(TraceLoggingCategory.AdObjectEnumeration, $"UAC for {entry.DistinguishedName} - {uac}");
      return (uac & 2) == 0;
    }
    /// <summary>
    /// Requires the bit with value 512 to be set, e.g. 514 &amp; 512 = 512 gives true. A missing
    /// attribute reads as 0 and gives false.
    /// </summary>
    public bool AccountIsNormalUser(ISearchResult searchResult)
    {
      return ((GetSingleIntPropertyValue(searchResult, "userAccountControl", 0) & 512) == 512);
    }
    public bool AccountIsNormalUser(IDirectoryEntry entry)
    {
      return ((GetSingleIntPropertyValue(entry, "userAccountControl", 0) & 512) == 512);
    }
    /// <summary>
    /// A missing or empty isDeleted attribute falls back to false, so only an explicit true marks
    /// the account deleted.
    /// </summary>
    public bool AccountIsDeleted(ISearchResult searchResult)
    {
      return this.GetSingleBoolPropertyValue(searchResult, "isDeleted");
    }
    public bool AccountIsDeleted(IDirectoryEntry entry)
    {
      return this.GetSingleBoolPropertyValue(entry, "isDeleted");
    }
    public int GetPrimaryGroupId(ISearchResult searchResult, int defaultValue)
    {
      return this.GetSingleIntPropertyValue(searchResult, "primaryGroupID", defaultValue);
    }
    public int GetPrimaryGroupId(IDirectoryEntry entry, int defaultValue)
    {
      return this.GetSingleIntPropertyValue(entry, "primaryGroupID", defaultValue);
    }
    /// <summary>
    /// The sequence is lazy, so the memberOf values are read when the caller enumerates it rather
    /// than when this method is called.
    /// </summary>
    public IEnumerable<string> GetMemberGroups(ISearchResult searchResult)
    {
      return GetMultiStringPropertyValues(searchResult, "memberOf");
    }
    public IEnumerable<string> GetMemberGroups(IDirectoryEntry entry)
    {
      return GetMultiStringPropertyValues(entry, "memberOf");
    }
    /// <summary>
    /// Tests run in a fixed order and the first match wins, so a class list containing both "user"
    /// and "group" gives User. A list with none of the four names, e.g. ["top"], gives Other.
    /// </summary>
    private ObjectKind GetObjectKind(string[] objectClasses)
    {
      if (objectClasses.Contains("user"))
      {
        return ObjectKind.User;
      }
      if (objectClasses.Contains("group"))
      {
        return ObjectKind.Group;
      }
      if (objectClasses.Contains("organizationalUnit"))
      {
        return ObjectKind.OrganizationalUnit;
      }
      if (objectClasses.Contains("container"))
      {
        return ObjectKind.Container;
      }
      return ObjectKind.Other;
    }

  }
}
