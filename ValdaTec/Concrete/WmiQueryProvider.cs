namespace ValdaTec.Concrete
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Management;
    using System.Security.Principal;

    using ValdaTec.Abstract;

    /// <inheritdoc cref="IWmiQueryProvider" />
    public class WmiQueryProvider: IWmiQueryProvider
    {
        /// <summary>
        /// The local machine's root\cimv2 namespace.
        /// </summary>
        private const string WmiConnectionString = "\\\\.\\root\\cimv2";

        /// <summary>
        /// A static lock shared by every instance and every query, so only one WMI query runs in
        /// the process at a time.
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        /// These static caches are filled on first use and kept for the life of the process.
        /// Failure results are cached too.
        /// </summary>
        private static string installDate;

        private static string joinedDomainName;

        private static bool? isDomainController;

        private static bool? isDomainJoined;

        private static ulong? totalPhysicalMemory;

        private static IReadOnlyList<SecurityIdentifier> domainUsersWithLocalProfiles;

        /// <inheritdoc />
        public IReadOnlyList<SecurityIdentifier> GetDomainUsersWithLocalProfiles(SecurityIdentifier domainSid, int takeCount = -1)
        {
            // The only good way to do this is by using WMI, and WMI can cause hangs due to the underlying code,
            // so only one query runs at a time.
            lock (syncObject)
            {
                // The list is computed once. domainSid and takeCount passed on later calls are
                // ignored, and those calls get the first result.
                if (domainUsersWithLocalProfiles == null)
                {
                    // The descending comparer puts the newest profile first. A second profile with
                    // the same LastUsed makes Add throw, so the inner catch drops it.
                    var profileResults = new SortedList<DateTime, MachineUserProfileData>(new DateTimeComparer());

                    try
                    {
                        var sidInitialPart = domainSid.ToString();

                        var scope = new ManagementScope(WmiConnectionString);
                        scope.Connect();

                        var userAccountsQuery = new ObjectQuery("SELECT * FROM Win32_UserProfile");
                        var searcher = new ManagementObjectSearcher(
                            scope,
                            userAccountsQuery);

                        // Captured once, so the 30-day cutoff is the same for every profile.
                        var now = DateTime.Now;
                        foreach (ManagementObject mo in searcher.Get())
                        {
                            try
                            {
                                // The cast throws if the property is missing. The per-record catch
                                // skips that record.
                                var special = (bool)mo["Special"];

                                // We exclude special accounts
                                if (!special)
                                {
                                    var sid = (string)mo["SID"];
                                    var lastUseTimeAsString = (string)mo["LastUseTime"];

                                    // Profiles with no last-use time are skipped.
                                    if (!string.IsNullOrWhiteSpace(sid) && !string.IsNullOrWhiteSpace(lastUseTimeAsString))
                                    {
                                        if (sid.StartsWith(sidInitialPart))
                                        {
                                            try
                                            {
                                                var localProfile = new MachineUserProfileData(
                                                    ManagementDateTimeConverter.ToDateTime(lastUseTimeAsString), 
                                                    new SecurityIdentifier(sid));

                                                // 30 days is not something we generally use but this is a specification that was given so we
                                                // will abide by these rules for now.
                                                if ((now - localProfile.LastUsed).TotalDays <= 30)
                                                    profileResults.Add(localProfile.LastUsed, localProfile);
                                            }
                                            catch (Exception)
                                            {
                                                // swallow
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // swallow - don't want the exception of an individual record analysis stopping the whole thing.
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // swallow
                    }

                    // trim down to our final list and sort it such that the last to login is at the top
                    domainUsersWithLocalProfiles = profileResults.Select(x => x.Value.UserSid).ToList();

                    // Trimming happens before caching. takeCount of 0 or less keeps all entries,
                    // and the first caller's value limits every later result.
                    if (takeCount > 0) domainUsersWithLocalProfiles = domainUsersWithLocalProfiles.Take(takeCount).ToList();
                }

                return domainUsersWithLocalProfiles;
            }
        }

        /// <inheritdoc />
        public string GetApplicationInstallDate(string applicationName)
        {
            // We do not allow the process to continue until this rautine is complete because the WMI query may sometimes take a long time, and we will have
            // two threads querying WMI in parallel which could both have long waits.
            lock (syncObject)
            {
                // "UNKNOWN" is cached as well, so a failed lookup is never retried, and
                // applicationName on later calls is ignored.
                if (String.IsNullOrWhiteSpace(installDate))
                {
                    string calculatedInstallDate = null;

                    try
                    {
                        var scope = new ManagementScope(WmiConnectionString);
                        scope.Connect();

                        // Backslashes and double quotes are escaped for the WQL string literal. A
                        // null name queries for an empty name.
                        var escapedApplicationName = (applicationName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                        var wmiQuery = @"SELECT * FROM Win32_Product WHERE Name=""" + escapedApplicationName + @"""";
                        var wmiQueryObj = new ObjectQuery(wmiQuery);
                        var searcher = new ManagementObjectSearcher(
                            scope,
                            wmiQueryObj);

                        foreach (ManagementObject wmiInstance in searcher.Get())
                        {
                            var installDateMaybe = wmiInstance["InstallDate"]?.ToString();

                            // https://msdn.microsoft.com/en-us/library/aa394378(v=vs.85).aspx
                            // According to this page: 
                            // Installation date of the product. Because Windows Installer sets this property to the empty string, 
                            // the application must use a default value if it requires an install date.
                            if (!string.IsNullOrWhiteSpace(installDateMaybe))
                            {
                                // Reorders WMI's yyyyMMdd into MM/dd/yyyy, for example "20190315"
                                // becomes "03/15/2019". A shorter value throws here and ends up as
                                // "UNKNOWN".
                                calculatedInstallDate = installDateMaybe.Substring(4, 2) + "/" + installDateMaybe.Substring(6, 2) + "/" + installDateMaybe.Substring(0, 4);
                            }

                            // If there are multiple instances of the application we only want the first one.
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // swallow. This data is not super important to us.
                    }

                    installDate = string.IsNullOrWhiteSpace(calculatedInstallDate) ? "UNKNOWN" : calculatedInstallDate;
                }

                return installDate;
            }
        }

        /// <inheritdoc />
        public bool IsDomainJoined()
        {
            lock (syncObject)
            {
                if (!isDomainJoined.HasValue)
                {
                    // Stays false and is cached if the query fails.
                    var calculatedIsDomainJoined = false;

                    try
                    {
                        var scope = new ManagementScope(WmiConnectionString);
                        scope.Connect();

                        var wmiQuery = @"SELECT PartOfDomain FROM Win32_ComputerSystem";
                        var wmiQueryObj = new ObjectQuery(wmiQuery);
                        var searcher = new ManagementObjectSearcher(
                            scope,
                            wmiQueryObj);

                        foreach (ManagementObject wmiInstance in searcher.Get())
                        {
                            calculatedIsDomainJoined = (bool)wmiInstance["PartOfDomain"];
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // swallow. This data is not super important to us.
                    }

                    isDomainJoined = calculatedIsDomainJoined;
                }

                return isDomainJoined.Value;
            }
        }

        /// <inheritdoc />
        public string GetJoinedDomainName()
        {
            lock (syncObject)
            {
                // Only a found name is cached. The machine-name fallback is returned uncached, so
                // later calls try the lookup again.
                if (String.IsNullOrWhiteSpace(joinedDomainName))
                {
                    try
                    {
                        // Method 1 - maybe only works if running as a domain account, so we'll need to try other means if this fails.
                        using (var domain = Domain.GetComputerDomain())
                        {
                            joinedDomainName = domain.Name;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        // Method 2 - we can try a WMI query for this, but often this field ends up contain the actual machine name. Running as
                        // a domain account it works, but with the factory account it gives the machine name as the computed domain.
                        string domainMaybe = null;

                        try
                        {
                            var scope = new ManagementScope(WmiConnectionString);
                            scope.Connect();

                            var wmiQuery = @"SELECT Domain FROM Win32_ComputerSystem";
                            var wmiQueryObj = new ObjectQuery(wmiQuery);
                            var searcher = new ManagementObjectSearcher(
                                scope,
                                wmiQueryObj);

                            foreach (ManagementObject wmiInstance in searcher.Get())
                            {
                                domainMaybe = (string)wmiInstance["Domain"];
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // swallow. This data is not super important to us.
                        }

                        if (!string.IsNullOrWhiteSpace(domainMaybe))
                        {
                            joinedDomainName = domainMaybe;
                        }
                        else
                        {
                            // Fallback method. For machine not joined to a domain, this case, we'll just use the machine name.
                            return Environment.MachineName;
                        }
                    }
                }

                return joinedDomainName;
            }
        }

        /// <inheritdoc />
        public bool IsDomainController()
        {
            lock (syncObject)
            {
                if (!isDomainController.HasValue)
                {
                    // 0 matches no ProductType, so a failed query means "not a domain controller".
                    var computedIsDomainController = 0;

                    try
                    {
                        var scope = new ManagementScope(WmiConnectionString);
                        scope.Connect();

                        var wmiQuery = @"SELECT ProductType FROM Win32_OperatingSystem";
                        var wmiQueryObj = new ObjectQuery(wmiQuery);
                        var searcher = new ManagementObjectSearcher(
                            scope,
                            wmiQueryObj);

                        foreach (ManagementObject wmiInstance in searcher.Get())
                        {
                            // A missing ProductType throws here and is swallowed, leaving 0.
                            computedIsDomainController = int.Parse(wmiInstance["ProductType"].ToString());

                            // if multiple are returned we only take the first
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // swallow
                    }

                    // ProductType 2 is a domain controller; 1 is a workstation and 3 is a server.
                    isDomainController = computedIsDomainController == 2;
                }

                return isDomainController.Value;
            }
        }

        /// <inheritdoc />
        public ulong TotalPhysicalMemory()
        {
            lock (syncObject)
            {
                if (!totalPhysicalMemory.HasValue)
                {
                    // Stays 0 and is cached if the query fails.
                    ulong computedTotalPhysicalMemory = 0;

                    try
                    {
                        var scope = new ManagementScope(WmiConnectionString);
                        scope.Connect();

                        var wmiQuery = @"SELECT TotalPhysicalMemory FROM Win32_ComputerSystem";
                        var wmiQueryObj = new ObjectQuery(wmiQuery);

                        using (var searcher = new ManagementObjectSearcher(scope, wmiQueryObj))
                        {
                            foreach (ManagementObject wmiInstance in searcher.Get())
                            {
                                // WMI returns TotalPhysicalMemory as a boxed uint64, so it unboxes
                                // directly to ulong.
                                computedTotalPhysicalMemory = (ulong)wmiInstance["TotalPhysicalMemory"];

                                // if multiple are returned we only take the first
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // swallow
                    }

                    totalPhysicalMemory = computedTotalPhysicalMemory;
                }

                return totalPhysicalMemory.Value;
            }
        }

        /// <summary>
        /// Keeps the last-use time with the SID so profiles can be sorted by time before being
        /// reduced to SIDs.
        /// </summary>
        private class MachineUserProfileData
        {
            internal MachineUserProfileData(
                DateTime lastUsed,
                SecurityIdentifier userSid)
            {
                this.LastUsed = lastUsed;
                this.UserSid = userSid;
            }

            internal DateTime LastUsed { get; }

            internal SecurityIdentifier UserSid { get; }
        }

        /// <summary>
        /// Reverses the natural order so the most recent time sorts first.
        /// </summary>
        private class DateTimeComparer: IComparer<DateTime>
        {
            /// <inheritdoc />
            public int Compare(DateTime x, DateTime y)
            {
                return y.CompareTo(x);
            }
        }
    }
}
