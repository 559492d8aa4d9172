/*
 * Reads an organization map from a JSON file and rebuilds its groups, users, containers,
 * organizational units and memberships in the current Active Directory domain, then writes the
 * map's monitoring policies into the loaded settings. Build runs a fixed pipeline over one OrgMap
 * instance, and each step changes it in place. First every distinguished name is rewritten to the
 * live naming context. Then groups are created and their new RIDs are stored on the map, users are
 * created with those RIDs as primary groups, and only after that are group and user memberships
 * added. Missing parent OUs and containers are created on demand, and most per-object failures are
 * printed and logged while the run goes on.
 */
using SolraLio.Abstract;
using SolraLio.Models;
using Newtonsoft.Json;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;
using ValdaTec.Models.DataStorage.Settings;
using ValdaTec.Models.Ldap;

namespace SolraLio.Concrete
{
    /// <summary>
    /// Keeps no state of its own beyond the injected services, so each Build call reads the map
    /// again and works on the directory from scratch.
    /// </summary>
    public class OrgBuilder : IOrgBuilder
    {
        private readonly IFileOperations fileOperations;
        /// <summary>
        /// Used for the naming context, existence checks, objectGUID reads and the primaryGroupID
        /// write; creation and membership changes go through System.DirectoryServices instead.
        /// </summary>
        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ICompositeSettingsProvider settingsProvider;
        private readonly ILoggerService logger;

        public OrgBuilder(IFileOperations fileOperations, IAdDataAccessProvider adDataAccessProvider, ICompositeSettingsProvider settingsProvider, ILoggerService logger)
        {
            this.fileOperations = fileOperations;
            this.adDataAccessProvider = adDataAccessProvider;
            this.settingsProvider = settingsProvider;
            this.logger = logger;
        }

        /// <summary>
        /// The order matters: groups must carry CreatedRid before CreateUsers reads it, and both
        /// groups and users must exist before links are added. Settings sync comes last because it
        /// resolves each DN to an objectGUID. Exceptions from reading the map or rewriting names
        /// are not caught here and end the run.
        /// </summary>
        public void Build(string mapFilename)
        {
            Console.WriteLine("Reading map file...");
            var map = ReadMapFromFile(mapFilename);

            Console.WriteLine("De-anonymize distinguished names...");
            var defaultNamingContext = adDataAccessProvider.GetDomainNamingContexts().DefaultNamingContext;
            DeAnonymizeDistinguishedNames(map, defaultNamingContext);

            CreateGroups(map);
            CreateUsers(map);

            LinkGroups(map);
            AddUsersToGroups(map);

            SyncSettingsFromMap(map);

            Console.WriteLine("Done.");
        }

        /// <summary>
        /// Opens the file read-only, still allowing other readers, decodes it as UTF-8 and
        /// deserializes a single OrgMap; null JSON values are skipped, so model defaults remain.
        /// </summary>
        private OrgMap ReadMapFromFile(string filename)
        {
            using (var f = fileOperations.OpenFile(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var s = new StreamReader(f, Encoding.UTF8))
            {
                var serializer = JsonSerializer.Create(new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore
                });

                using (var jsonReader = new JsonTextReader(s))
                {
                    var data = serializer.Deserialize<OrgMap>(jsonReader);
                    return data;
                }
            }
        }

        /// <summary>
        /// Replaces the exact, case-sensitive suffix DC=domain,DC=test with the domain's default
        /// naming context. With context DC=corp,DC=example, CN=Ann,OU=Sales,DC=domain,DC=test
        /// becomes CN=Ann,OU=Sales,DC=corp,DC=example. A suffix in other letter case stays as it
        /// is. Every DN and list touched here must be non-null.
        /// </summary>
        private void DeAnonymizeDistinguishedNames(OrgMap map, string defaultNamingContext)
        {
            foreach (var user in map.Users)
            {
                user.DistinguishedName = user.DistinguishedName.Replace("DC=domain,DC=test", defaultNamingContext);
                user.ParentDistinguishedName = user.ParentDistinguishedName.Replace("DC=domain,DC=test", defaultNamingContext);
                user.MemberOf = user.MemberOf.Select(x => x.Replace("DC=domain,DC=test", defaultNamingContext)).ToList();
            }

            foreach (var p in map.Policies)
            {
                p.MonitoredOrgUnits = p.MonitoredOrgUnits.Select(x => x.Replace("DC=domain,DC=test", defaultNamingContext)).ToList();
                p.MonitoredGroups = p.MonitoredGroups.Select(x => x.Replace("DC=domain,DC=test", defaultNamingContext)).ToList();
                p.MonitoredUsers = p.MonitoredUsers.Select(x => x.Replace("DC=domain,DC=test", defaultNamingContext)).ToList();
            }

            foreach (var group in map.Groups)
            {
                group.DistinguishedName = group.DistinguishedName.Replace("DC=domain,DC=test", defaultNamingContext);
                group.ParentDistinguishedName = group.ParentDistinguishedName.Replace("DC=domain,DC=test", defaultNamingContext);
                group.Members = group.Members.Select(x => x.Replace("DC=domain,DC=test", defaultNamingContext)).ToList();
                group.MemberOf = group.MemberOf.Select(x => x.Replace("DC=domain,DC=test", defaultNamingContext)).ToList();
            }

            // These entries are only renamed here; containers and OUs get created later, only as
            // parents of the groups and users that need them.
            foreach (var x in map.ContainersAndOrgUnits)
            {
                x.DistinguishedName = x.DistinguishedName.Replace("DC=domain,DC=test", defaultNamingContext);
            }
        }

        /// <summary>
        /// Each group is named after the value of its own RDN. CreatedRid is set only when
        /// CreateGroup returns a positive RID, so groups that already existed or failed keep the
        /// CreatedRid they had.
        /// </summary>
        private void CreateGroups(OrgMap map)
        {
            foreach (var g in map.Groups)
            {
                var groupDn = DistinguishedName.Create(g.DistinguishedName);

                var createdRid = CreateGroup(groupDn.Name, g.ParentDistinguishedName);
                if (createdRid > 0)
                {
                    g.CreatedRid = createdRid;
                }
            }
        }

        private void CreateUsers(OrgMap map)
        {
            foreach (var user in map.Users)
            {
                // Finds the map group whose original Rid equals the user's PrimaryGroupId and
                // takes the RID that group got in this domain; if no group matches, 513 is used.
                var userPrimaryGroupId = map.Groups.FirstOrDefault(x => x.Rid == user.PrimaryGroupId)?.CreatedRid ?? 513;
                // A matched group that was not created in this run also falls back to 513. For
                // example, PrimaryGroupId 1105 pointing at a group newly created with RID 1342
                // gives 1342, while one pointing at a group that already existed gives 513.
                if(userPrimaryGroupId <= 0)
                {
                    userPrimaryGroupId = 513;
                }

                CreateUser(user.Name, user.ParentDistinguishedName, userPrimaryGroupId);
            }
        }

        private void LinkGroups(OrgMap map)
        {
            foreach (var g in map.Groups)
            {
                foreach (var groupDn in g.MemberOf)
                {
                    // The member is always the group g itself, named by the value of its own RDN;
                    // groupDn is the group it joins.
                    var memberGroupDn = DistinguishedName.Create(g.DistinguishedName);
                    AddGroupToGroup(memberGroupDn.Name, groupDn);
                }
            }
        }

        /// <summary>
        /// Each user is added to every group listed in its MemberOf; AddUserToGroup returns early
        /// for the group whose RID is 513.
        /// </summary>
        private void AddUsersToGroups(OrgMap map)
        {
            foreach (var user in map.Users)
            {
                foreach (var groupDn in user.MemberOf)
                {
                    AddUserToGroup(user.Name, groupDn);
                }
            }
        }

        /// <summary>
        /// Returns the new group's RID, or 0 when a group with that SAM account name is already
        /// found under the parent or when anything fails. CreateGroups reads 0 as not created.
        /// </summary>
        private int CreateGroup(string groupName, string parentDn)
        {
            try
            {
                // The parent chain is built first so that the PrincipalContext below can bind to
                // the parent DN as its container.
                CreateOrganizationalUnitRecursive(parentDn);

                // The context is scoped to the parent DN with its LDAP prefix removed. The
                // existence check searches only under this parent, and the new group is created
                // directly in it.
                using (var context = new PrincipalContext(ContextType.Domain, null, parentDn.EnsureDnDoesNotHaveProtocol()))
                {
                    using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName))
                    {
                        if (group != null)
                        {
                            return 0;
                        }
                    }

                    Console.WriteLine("Creating group: " + groupName + " under " + parentDn);

                    using (var group = new GroupPrincipal(context))
                    {
                        group.Name = groupName;
                        group.SamAccountName = groupName;
                        // Always created as a global security group, whatever the original group
                        // in the map was.
                        group.IsSecurityGroup = true;
                        group.GroupScope = GroupScope.Global;

                        // The SID is read after Save. Its last dash-separated part is the RID, so
                        // S-1-5-21-1-2-3-1105 gives 1105.
                        group.Save();

                        //see https://stackoverflow.com/questions/1768010/how-to-get-active-directory-user-group-rid-relative-identifier
                        var rid = int.Parse(group.Sid.ToString().Split('-').Last());
                        return rid;
                    }
                }
            }
            catch (Exception ex)
            {
                var logMessage = $"Failed to create AD group {groupName} under {parentDn}: {ex.Message}";
                Console.WriteLine(logMessage);
                logger.Error(LogEventCategory.Information, LogEventFunctionalArea.None, ex, logMessage);
                return 0;
            }
        }

        /// <summary>
        /// Creates an enabled user whose name equals its SAM account name, then may set
        /// primaryGroupID. A user already found under the parent is left untouched, and its primary
        /// group is not changed.
        /// </summary>
        private void CreateUser(string samAccountName, string parentDn, int userPrimaryGroupId)
        {
            try
            {
                CreateOrganizationalUnitRecursive(parentDn);

                string userDistinguishedName;

                using (var context = new PrincipalContext(ContextType.Domain, null, parentDn.EnsureDnDoesNotHaveProtocol()))
                {
                    using (var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, samAccountName))
                    {
                        if (user != null)
                        {
                            return;
                        }
                    }

                    Console.WriteLine("Creating user: " + samAccountName + " under " + parentDn);

                    using (var user = new UserPrincipal(context))
                    {
                        user.SamAccountName = samAccountName;
                        user.Name = samAccountName;
                        user.PasswordNotRequired = true;
                        user.PasswordNeverExpires = true;
                        user.Enabled = true;

                        user.Save();

                        // The DN is captured while the principal is still open, because the
                        // attribute write below addresses the user by it.
                        userDistinguishedName = user.DistinguishedName;
                    }
                }

                // 513 is the fallback value and is never written, so only a RID produced by
                // CreateGroups gets applied. A failure here is logged on its own, and the newly
                // created user stays.
                if (userPrimaryGroupId != 513 && !string.IsNullOrWhiteSpace(userDistinguishedName))
                {
                    Console.WriteLine($"Attempting to set user: {samAccountName} primaryGroupID to {userPrimaryGroupId}");
                    try
                    {
                        // Writes primaryGroupID as a number-kind LDAP value through the data
                        // access provider.
                        adDataAccessProvider.SetObjectAttributes(userDistinguishedName, new LdapDirectoryObjectAttribute("primaryGroupID", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.Number, (object)userPrimaryGroupId) }));
                    }
                    catch (Exception ex)
                    {
                        var logMessage = $"Failed to set primaryGroupID for AD user {samAccountName}: {ex.Message}";
                        Console.WriteLine(logMessage);
                        logger.Error(LogEventCategory.Information, LogEventFunctionalArea.None, ex, logMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                var logMessage = "Failed to create AD user " + samAccountName + " under " + parentDn + ": " + ex.Message;
                Console.WriteLine(logMessage);
                logger.Error(LogEventCategory.Information, LogEventFunctionalArea.None, ex, logMessage);
            }
        }

        /// <summary>
        /// The LDAP-prefixed DN is built only to test whether the OU exists. The child is then
        /// added under the parent entry with RDN OU=name and class organizationalUnit, and
        /// committed.
        /// </summary>
        private void CreateOrganizationalUnit(string name, string parentDn)
        {
            var ouDn = LdapStringUtils.EnsureDnHasLdapProtocol($"{LdapStringUtils.EnsureRdnHasNameType(name, "OU")},{parentDn.EnsureDnDoesNotHaveProtocol()}");
            if (!DirectoryEntry.Exists(ouDn))
            {
                Console.WriteLine("Creating organizational unit: " + name + " under " + parentDn);

                using (var parentDirectoryEntry = new DirectoryEntry(LdapStringUtils.EnsureDnHasLdapProtocol(parentDn)))
                {
                    using (var dirEntry = parentDirectoryEntry.Children.Add($"OU={name}", "organizationalUnit"))
                    {
                        dirEntry.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Works like CreateOrganizationalUnit, except that it uses a CN RDN and the container
        /// class.
        /// </summary>
        private void CreateContainer(string name, string parentDn)
        {
            var containerdDn = LdapStringUtils.EnsureDnHasLdapProtocol($"{LdapStringUtils.EnsureRdnHasNameType(name, "CN")},{parentDn.EnsureDnDoesNotHaveProtocol()}");
            if (!DirectoryEntry.Exists(containerdDn))
            {
                Console.WriteLine("Creating container: " + name + " under " + parentDn);

                using (var parentDirectoryEntry = new DirectoryEntry(LdapStringUtils.EnsureDnHasLdapProtocol(parentDn)))
                {
                    using (var dirEntry = parentDirectoryEntry.Children.Add($"CN={name}", "container"))
                    {
                        dirEntry.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the DN until it reaches an ancestor that exists, then creates each missing
        /// level on the way back down. For OU=B,OU=A,DC=x where only DC=x exists, it creates OU=A
        /// first and then OU=B.
        /// </summary>
        private void CreateOrganizationalUnitRecursive(string dn)
        {
            var dno = DistinguishedName.Create(dn);
            var parentDn = dno.GetParentDnString();

            if (!adDataAccessProvider.ObjectExists(parentDn))
            {
                CreateOrganizationalUnitRecursive(parentDn);
            }

            if (!adDataAccessProvider.ObjectExists(dn))
            {
                // The type of the first RDN picks the class: OU gives an organizational unit, and
                // any other type, such as CN, gives a plain container.
                if (dno[0].NameType.ToUpper() == "OU")
                {
                    CreateOrganizationalUnit(dno.Name, parentDn);
                }
                else
                {
                    CreateContainer(dno.Name, parentDn);
                }
            }
        }

        /// <summary>
        /// Both groups are looked up by SAM account name across the whole domain, the target by the
        /// value of its DN's RDN. A missing group is only printed to the console, not logged.
        /// </summary>
        private void AddGroupToGroup(string groupName, string memberOfGroupDn)
        {
            try
            {
                Console.WriteLine("Adding group: " + groupName + " to " + memberOfGroupDn);

                var dn = DistinguishedName.Create(memberOfGroupDn);
                // Unlike creation, this context is not scoped to a container, so a group is found
                // wherever it sits in the domain.
                using (var context = new PrincipalContext(ContextType.Domain))
                {
                    using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, dn.Name))
                    {
                        if (group != null)
                        {
                            var groupToAdd = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, groupName);
                            if (groupToAdd != null)
                            {
                                // Save writes the added membership to the directory; any exception
                                // from it is caught and logged below.
                                group.Members.Add(groupToAdd);
                                group.Save();
                            }
                            else
                            {
                                Console.WriteLine("Group " + groupName + " not found");
                            }
                        }
                        else
                        {
                            Console.WriteLine("Group " + dn.Name + " not found");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var logMessage = "Failed to add group " + groupName + " as member of " + memberOfGroupDn + ": " + ex.Message;
                Console.WriteLine(logMessage);
                logger.Error(LogEventCategory.Information, LogEventFunctionalArea.None, ex, logMessage);
            }
        }

        /// <summary>
        /// Uses the same lookup rules as AddGroupToGroup, with the user found by SAM account name
        /// across the domain.
        /// </summary>
        private void AddUserToGroup(string userName, string memberOfGroupDn)
        {
            try
            {
                Console.WriteLine("Adding user: " + userName + " to " + memberOfGroupDn);

                var dn = DistinguishedName.Create(memberOfGroupDn);
                using (var context = new PrincipalContext(ContextType.Domain))
                {
                    using (var group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, dn.Name))
                    {
                        if (group != null)
                        {
                            //primary group, skip
                            var rid = int.Parse(group.Sid.ToString().Split('-').Last());
                            // The RID is parsed from the SID as in CreateGroup; for 513 the method
                            // returns before looking up the user.
                            if (rid == 513)
                            {
                                return;
                            }

                            var userToAdd = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName);
                            if (userToAdd != null)
                            {
                                group.Members.Add(userToAdd);
                                group.Save();
                            }
                            else
                            {
                                Console.WriteLine("User " + userName + " not found");
                            }
                        }
                        else
                        {
                            Console.WriteLine("Group " + dn.Name + " not found");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var logMessage = "Failed to add user " + userName + " as member of " + memberOfGroupDn + ": " + ex.Message;
                Console.WriteLine(logMessage);
                logger.Error(LogEventCategory.Information, LogEventFunctionalArea.None, ex, logMessage);
            }
        }

        /// <summary>
        /// Turns each policy's monitored DNs into objectGUID-based paths and drops the DNs that
        /// cannot be resolved. It then hands every configured policy to the loaded settings and
        /// saves them. An exception anywhere in the sync is logged and ends it.
        /// </summary>
        private void SyncSettingsFromMap(OrgMap map)
        {
            // Returns null when the object or its objectGUID cannot be read; CreateAdPath treats
            // that as unresolved.
            string GetObjectNativeGuid(string dn)
            {
                var obj = adDataAccessProvider.GetObjectByDn(dn, new[] { "objectGUID" });
                return obj?.Attributes["objectGUID"]?.Value?.AsNativeGuid();
            }

            // DisplayName is the value of the RDN, so OU=Sales,DC=x gives Sales.
            ActiveDirectoryPath CreateAdPath(string dn)
            {
                var nativeGuid = GetObjectNativeGuid(dn);

                if (!string.IsNullOrWhiteSpace(nativeGuid))
                {
                    return new ActiveDirectoryPath
                    {
                        NativeGuid = nativeGuid,
                        DisplayName = DistinguishedName.Create(dn).Name
                    };
                }

                return null;
            }

            try
            {
                Console.WriteLine("Updating Garsavia shared settings in AD...");

                foreach (var p in map.Policies)
                {
                    // Each DN costs one directory read, and the null filter keeps only objects
                    // that exist at this point.
                    p.ConfiguredPolicy.MonitoredUsers.Users = p.MonitoredUsers.Select(x => CreateAdPath(x)).Where(x => x != null).ToArray();
                    p.ConfiguredPolicy.MonitoredUsers.Groups = p.MonitoredGroups.Select(x => CreateAdPath(x)).Where(x => x != null).ToArray();
                    p.ConfiguredPolicy.MonitoredUsers.ContainersOUs = p.MonitoredOrgUnits.Select(x => CreateAdPath(x)).Where(x => x != null).ToArray();
                }

                // Settings are loaded fresh, given all configured policies from the map, and saved
                // back in a single call.
                var settings = settingsProvider.Load();
                settings.SharedSettings.SetAllMonitoringPoliciesForConversionOperations(map.Policies.Select(x => x.ConfiguredPolicy));                
                settingsProvider.Save(settings);
            }
            catch (Exception ex)
            {
                var logMessage = "Failed to update settings with policies from the org map: " + ex.Message;
                Console.WriteLine(logMessage);
                logger.Error(LogEventCategory.Information, LogEventFunctionalArea.None, ex, logMessage);
            }
        }
    }
}
