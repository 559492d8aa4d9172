/*
 * Wraps a System.DirectoryServices DirectoryEntry behind IDirectoryEntry. Two nested adapters hold
 * the same underlying entry and expose its properties and children, and most calls write a trace
 * message. The constructor reads the distinguished name once, falling back to the entry's Path if
 * that read fails. GetPropertyValue does the typed reads, turning IADsLargeInteger values into
 * long, and GetPasswordAgeValue builds on it, as GetRid does on GetSid. Property edits and the Add
 * methods change only the local cache until CommitChanges runs, while Children.Remove commits at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class DirectoryEntryWrapper : IDirectoryEntry, IDirectoryEntryHelper
    {
        #region Private Fields

        /// <summary>
        /// Shared by the Properties and Children adapters and by searchers from NewSearch; Dispose
        /// disposes it last.
        /// </summary>
        private readonly DirectoryEntry innerEntry;
        private readonly ILoggerService loggerService;

        #endregion

        /// <summary>
        /// Created on first read of Parent and cached, so one wrapper builds at most one parent
        /// wrapper; Dispose disposes it too.
        /// </summary>
        private IDirectoryEntry parent;

        public DirectoryEntryWrapper(DirectoryEntry innerEntry, ILoggerService loggerService)
        {
            this.innerEntry = innerEntry;
            this.loggerService = loggerService;
            // Must run before the trace call below, which prints DistinguishedName.
            SyncDistinguishedName();
            Properties = new DirectoryEntryProperties(innerEntry);
            Children = new DirectoryEntryChildren(innerEntry);
            loggerService.Trace(TraceLoggingCategory.AdAccessTracing, GetType().Name + ".Ctor - " + DistinguishedName);
        }

        #region Implementation of IDirectoryEntry

        public IDirectoryEntryProperties Properties { get; }

        public IDirectoryEntryChildren Children { get; }

        public IDirectoryEntry Parent
        {
            get
            {
                if (parent == null)
                {
                    parent = new DirectoryEntryWrapper(innerEntry.Parent, loggerService);
                }
                return parent;
            }
        }

        /// <summary>
        /// Takes the text after the first '='. For example, "CN=Users" gives "Users".
        /// </summary>
        public string Name => innerEntry.Name.Split('=')[1];

        /// <summary>
        /// Only assigned through SyncDistinguishedName, which only the constructor calls, so it
        /// keeps the value read at construction.
        /// </summary>
        public string DistinguishedName { get; private set; }

        public Guid Guid => innerEntry.Guid;

        public string NativeGuid => innerEntry.NativeGuid;

        /// <summary>
        /// Adds a child container (name with or without "CN="); the caller commits it.
        /// </summary>
        public IDirectoryEntry AddChildContainer(string name)
        {
            // The prefix check ignores case: "Users" becomes "CN=Users" and "cn=Users" is kept as
            // given.
            var rdn = name.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? name : "CN=" + name;
            // The child exists only in the local cache until CommitChanges is called on the
            // returned wrapper.
            return new DirectoryEntryWrapper(innerEntry.Children.Add(rdn, "container"), loggerService);
        }

        /// <summary>
        /// Adds a child container that is also a dynamicObject with a time-to-live of 30 days; the caller commits it.
        /// </summary>
        public IDirectoryEntry AddChildDynamicObjectContainer(string name)
        {
            var rdn = name.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? name : "CN=" + name;
            var child = innerEntry.Children.Add(rdn, "container");
            // Adding dynamicObject next to container makes the object dynamic, which is what lets
            // entryTTL be set.
            child.Properties["objectClass"].Add("dynamicObject");
            // entryTTL is in seconds: 30 days × 86,400 = 2,592,000.
            child.Properties["entryTTL"].Value = (int)TimeSpan.FromDays(30).TotalSeconds;
            return new DirectoryEntryWrapper(child, loggerService);
        }

        /// <summary>
        /// Explicit implementation, so the raw entry is reachable only through an
        /// IDirectoryEntryHelper reference.
        /// </summary>
        DirectoryEntry IDirectoryEntryHelper.WrappedObject => innerEntry;

        public void RefreshCache(IEnumerable<string> properties)
        {
            // Materialised once so the same sequence feeds both the log text and RefreshCache.
            var propertiesArray = properties.ToArray();
            loggerService.Trace(TraceLoggingCategory.AdAccessTracing, "Enter " + GetType().Name + ".RefreshCache(" + string.Join(",",  propertiesArray) + ")");
            innerEntry.RefreshCache(propertiesArray); 
        }

        public int GetRid()
        {
            loggerService.Trace(TraceLoggingCategory.AdAccessTracing, "Enter " + GetType().Name + ".GetRid");
            var sid = GetSid();
            if (sid != null)
            {
                // The RID is the text after the last dash. For example, "S-1-5-21-10-20-30-1104"
                // gives 1104.
                var splitPoint = sid.Value.LastIndexOf("-", StringComparison.CurrentCulture);
                if (splitPoint > 0)
                {
                    var suffix = sid.Value.Substring(sid.Value.LastIndexOf("-", StringComparison.CurrentCulture) + 1);
                    //the rid is the last RDN of the SID
                    if (int.TryParse(suffix, out var rid))
                    {
                        return rid;
                    }
                }
            }
            // Reached when there is no SID, no dash, or a suffix that does not parse as int.
            return 0;
        }

        public SecurityIdentifier GetSid()
        {
            loggerService.Trace(TraceLoggingCategory.AdAccessTracing, "Enter " + GetType().Name + ".GetSid");
            // Goes through the property adapter's single Value. A null or empty array leads to the
            // warning and a null result.
            var sidbytes = (byte[])Properties["objectSID"];
            if (sidbytes != null && sidbytes.Length > 0)
            {
                return new SecurityIdentifier(sidbytes, 0);
            }
            loggerService.Warn("objectSID attribute not returned for " + DistinguishedName);
            return null;
        }

        public IEnumerable<string> GetObjectClasses()
        {
            loggerService.Trace(TraceLoggingCategory.AdAccessTracing, "Enter " + GetType().Name + ".GetObjectClasses");
            // Lowercased so callers can compare against lowercase class names.
            return new List<string>(((object[])Properties["objectClass"]).Select(x => ((string)x).ToLower()));
        }

        public IDirectorySearcher NewSearch()
        {
            return new DirectorySearcherWrapper(innerEntry, loggerService);
        }

        public void CommitChanges()
        {
            loggerService.Trace(TraceLoggingCategory.AdAccessTracing, "Enter " + GetType().Name + ".CommitChanges");
            //retry commit some number of times to handle locking errors
            for (var x = 1; x <= 10; x++)
            {
                try
                {
                    innerEntry.CommitChanges();
                    break;
                }
                catch (Exception)
                {
                    if (x == 10)
                    {
                        // A bare throw keeps the original stack trace of the final failure.
                        throw;
                    }
                    //wait before trying again 1 sec wait time
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                }
            }
        }

        public int? GetPasswordAgeValue(string propertyName)
        {
            var propertyValue = GetPropertyValue<long>(propertyName);
            if (propertyValue != null)
            {
                long longValue;
                try
                {
                    // Stored intervals are negative tick counts, so Abs makes them positive. For
                    // example, -36,288,000,000,000 ticks gives 42 days. Only long.MinValue
                    // overflows here, and it becomes 0.
                    longValue = Math.Abs(propertyValue.Value);
                }
                catch (OverflowException)
                {
                    longValue = 0;
                }
                var ts = TimeSpan.FromTicks(longValue);
                // Math.Round rounds half-days to the nearest even whole day.
                return Convert.ToInt32(Math.Round(ts.TotalDays));
            }
            // Null when the property is absent or has no value at the first index.
            return new int?();
        }

        public int GetPropertyValueCount(string propertyName)
        {
            if (Properties.Contains(propertyName))
            {
                return Properties.GetValueCount(propertyName);
            }
            return 0;
        }

        /// <summary>
        /// T must match the boxed runtime type exactly because (T)value unboxes it; an int value
        /// read as long throws InvalidCastException.
        /// </summary>
        public T? GetPropertyValue<T>(string propertyName, int index = 0) where T : struct
        {
            if (Properties.Contains(propertyName))
            {
                // An index at or past the value count falls through to the null result.
                if (Properties.GetValueCount(propertyName) > index)
                {
                    var value = Properties.GetValueAt(propertyName, index);

                    if(value != null)
                    {
                        //https://learn.microsoft.com/en-us/windows/win32/api/iads/nn-iads-iadslargeinteger
                        //https://learn.microsoft.com/en-us/windows/win32/api/iads/ns-iads-ads_large_integer-r1
                        //This interface (IADsLargeInteger) is used to support properties that take values from 0 to 2^63 - 1 decimal.
                        //Large integer attributes can come back as ActiveDs.IADsLargeInteger; convert them to a 64-bit value.
                        if (value is ActiveDs.IADsLargeInteger largeInteger)
                        {
                            // HighPart fills the upper 32 bits, and LowPart is cast to uint so a
                            // negative low half is not sign-extended. For example, HighPart 1 and
                            // LowPart -1 give 8,589,934,591.
                            long real64BitValue =  ((long)largeInteger.HighPart << 32) + (uint)largeInteger.LowPart;
                            value = real64BitValue;
                        }

                        var type = value.GetType();
                        var typeValue = value.ToString();
                        loggerService.Debug($"{propertyName} is {type.Name} - {type} - {typeValue}");
                        return (T)value;
                    }
                    
                }
            }
            // Also reached when the property exists but the index is out of range or the value is
            // null.
            loggerService.Debug($"{propertyName} is not in the directory entry properties.");
            return null;
        }

        #endregion

        public void Dispose()
        {
            // Order: cached parent wrapper, then the adapters, which only drop references, then
            // the wrapped entry.
            parent?.Dispose();
            Properties.Dispose();
            Children.Dispose();
            innerEntry.Dispose();
        }

        private void SyncDistinguishedName()
        {
            DistinguishedName = GetDistinguishedName();
        }
        private string GetDistinguishedName()
        {
            try
            {
                // A missing distinguishedName gives a null Value, so ToString throws and the catch
                // returns Path instead.
                return innerEntry.Properties["distinguishedName"].Value.ToString();
            }
            catch (Exception)
            {
                //Global catalog gives an exception. Working theory is that directory entry was not initialized.
                return innerEntry.Path;
            }

        }

        private class DirectoryEntryChildren : IDirectoryEntryChildren
        {
            private DirectoryEntry entry;

            public DirectoryEntryChildren(DirectoryEntry entry)
            {
                this.entry = entry;
            }

            public void Dispose()
            {
                this.entry = null;
            }

            public IEnumerable<string> GetNames(string schemaClass, IManualResetEvent cancelEvent = null)
            {
                // Children are enumerated live from the directory, so names are produced lazily as
                // the caller iterates.
                foreach (DirectoryEntry child in entry.Children)
                {
                    // WaitOne with a zero timeout only polls. A set event stops the loop, but
                    // names already yielded stay with the caller.
                    if (cancelEvent?.WaitOne(TimeSpan.Zero) ?? false)
                    {
                        break;
                    }
                    // A null or whitespace schemaClass means no filter. Otherwise SchemaClassName
                    // is compared ignoring case.
                    if (string.IsNullOrWhiteSpace(schemaClass) || string.Equals(child.SchemaClassName, schemaClass, StringComparison.CurrentCultureIgnoreCase))
                    {
                        yield return child.Name.Split('=')[1];
                    }
                }
            }

            public IEnumerable<string> GetNames(IManualResetEvent cancelEvent = null)
            {
                return GetNames(null, cancelEvent);
            }

            public bool Remove(string name)
            {
                DirectoryEntry toRemove = null;
                foreach (DirectoryEntry child in entry.Children)
                {
                    // Matches "CN=" plus the name, ignoring case, so children named with another
                    // prefix such as OU= never match.
                    if (string.Equals(child.Name, $"CN={name}", StringComparison.CurrentCultureIgnoreCase))
                    {
                        toRemove = child;
                        break;
                    }
                }
                if (toRemove != null)
                {
                    entry.Children.Remove(toRemove);
                    // Commits immediately, unlike the Add methods of the wrapper.
                    entry.CommitChanges();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Uses the child's Name, which is the text after '=', so it reaches only CN-named
            /// children.
            /// </summary>
            public bool Remove(IDirectoryEntry child) => Remove(child.Name);
        }

        private class DirectoryEntryProperties : IDirectoryEntryProperties
        {
            private DirectoryEntry entry;

            public DirectoryEntryProperties(DirectoryEntry entry)
            {
                this.entry = entry;
            }

            public object this[string name]
            {
                // PropertyValueCollection.Value is null for no values, the object for one value,
                // and an object array for several.
                get => entry.Properties[name].Value;
                set
                {
                    // Assigning null clears every value of the attribute rather than storing a
                    // null.
                    if (value == null)
                    {
                        entry.Properties[name].Clear();
                    }
                    else
                    {
                        entry.Properties[name].Value = value;
                    }
                }
            }
            public int Count => entry.Properties.Count;

            public void Add(string name, object value)
            {
                // Appends one more value, keeping the existing ones, for multi-valued attributes.
                entry.Properties[name].Add(value);
            }
            public int GetValueCount(string name)
            {
                return entry.Properties[name].Count;
            }
            public object GetValueAt(string name, int index)
            {
                return entry.Properties[name][index];
            }
            public bool Contains(string name)
            {
                return entry.Properties.Contains(name);
            }

            public IEnumerable<object> GetValues(string name)
            {
                var values = new List<object>();
                for (var i = 0; i < GetValueCount(name); i++)
                {
                    values.Add(GetValueAt(name,i));
                }
                return values;
            }

            public void Dispose()
            {
                // Only drops the reference; the owning wrapper disposes the entry itself.
                entry = null;
            }
        }
    }
}
