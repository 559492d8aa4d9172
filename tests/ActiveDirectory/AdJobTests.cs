using System;
using System.Collections.Concurrent;
using System.Linq;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Autofac;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete.DataStorage.ActiveDirectory;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.Events;
using Xunit;

namespace Garsavia.Tests.ActiveDirectory
{
    /// <summary>
    /// The product's work on the domain, against the AD stand-in CI starts (stubs/ad): its AdDataAccessProvider over
    /// LdapApiProvider, the ADSI (System.DirectoryServices) paths, and AccountManagement's group principals.
    /// </summary>
    [Collection("Registry")]
    public class AdJobTests
    {
        [Fact]
        public void DataAccessReadsTheDomainItsUsersAndGroups()
        {
            using (var ad = new AdContext())
            {
                Assert.Equal(AdContext.Domain, ad.Ad.GetDomainNamingContexts().DefaultNamingContext);

                var alice = ad.Ad.GetChildObjects("OU=Finance,OU=Staff," + AdContext.Domain, "(sAMAccountName=alice)", new[] { "objectGUID", "objectSid", "userPrincipalName" }).Single();
                Assert.Equal("alice@garsavia.test", alice.Attributes["userPrincipalName"].Value.AsString());
                Assert.Equal(16, alice.Attributes["objectGUID"].Value.AsBytes().Length);

                var finance = ad.Ad.GetObjectBySid("garsavia.test", new SecurityIdentifier(ad.Ad.GetDomainAttributes().DomainSid + "-1107"), new[] { "cn", "member" });
                Assert.Equal("Finance", finance.Attributes["cn"].Value.AsString());
                Assert.Contains(finance.Attributes["member"].Values, v => v.AsString().StartsWith("CN=Alice Archer,", StringComparison.OrdinalIgnoreCase));

                // PrincipalIdentifier finds the account of a UPN through the same provider.
                Assert.Equal(new[] { "GARSAVIA", "alice" }, ad.Container.Resolve<IPrincipalIdentifier>().SplitFqun("alice@garsavia.test"));
            }
        }

        [Fact]
        public void DataAccessCreatesModifiesRenamesAndDeletesProductContainers()
        {
            using (var ad = new AdContext())
            {
                var machineId = "test-" + Guid.NewGuid().ToString("N");
                var dn = AdContainerId.GarsaviaServer(machineId).DistinguishedName.ToString();
                foreach (var parent in new[] { AdContainerId.GarsaviaServers(), AdContainerId.Garsavia() }.Select(x => x.DistinguishedName.ToString()))
                {
                    if (!ad.Ad.ObjectExists(parent)) ad.Created(parent);
                }

                ad.Created(dn);
                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { MachineId = machineId, ServerName = "DC01" });
                Assert.Equal("DC01", ad.Ad.ReadUrlPayload<GarsaviaAdServer>(dn).ServerName);

                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { MachineId = machineId, ServerName = "DC02", SchemaCompatibility = 5 });
                var stored = ad.Ad.ReadUrlPayload<GarsaviaAdServer>(dn);
                Assert.Equal(("DC02", 5), (stored.ServerName, stored.SchemaCompatibility));

                var guid = new Guid(ad.Ad.GetObjectByDn(dn, new[] { "objectGUID" }).Attributes["objectGUID"].Value.AsBytes());
                var renamed = ad.Created(ad.Ad.MoveOrRename(dn, "CN=" + machineId + "-renamed", AdContainerId.GarsaviaServers().DistinguishedName.ToString()));
                Assert.False(ad.Ad.ObjectExists(dn));
                Assert.Equal("DC02", ad.Ad.ReadUrlPayload<GarsaviaAdServer>(renamed).ServerName);
                Assert.True(ad.Ad.ObjectExists("garsavia.test", guid));

                ad.Ad.DeleteObject(renamed, true);
                Assert.False(ad.Ad.ObjectExists(renamed));
            }
        }

        [Fact]
        public void ChangeNotificationPassesOnEachNewPayloadOfAWatchedContainer()
        {
            using (var ad = new AdContext())
            {
                var dn = ad.Created("CN=notify-test-" + Guid.NewGuid().ToString("N") + ",CN=System," + AdContext.Domain);
                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { ServerName = "DC01" });
                var changes = new BlockingCollection<AdObjectChangedEventArgs>();
                var notifier = ad.Container.Resolve<IAdObjectChangeNotifier>();
                notifier.ListenForContainerDataChangesBaseScope(dn, "test", changes.Add);

                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { ServerName = "DC01" });
                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { ServerName = "DC02" });
                Assert.True(changes.TryTake(out var change, TimeSpan.FromSeconds(20)));
                Assert.Equal(("DC01", "DC02"), (change.TryParsePreviousJsonData<GarsaviaAdServer>().ServerName, change.TryParseCurrentJsonData<GarsaviaAdServer>().ServerName));
                Assert.Equal(dn, change.DistinguishedName, StringComparer.OrdinalIgnoreCase);

                // the same payload written again is no change, and nothing reaches a handler that is gone
                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { ServerName = "DC02" });
                Assert.False(changes.TryTake(out _, TimeSpan.FromSeconds(2)));
                notifier.UnregisterChangeEventHandler(dn, "test");
                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { ServerName = "DC03" });
                Assert.False(changes.TryTake(out _, TimeSpan.FromSeconds(2)));
            }
        }

        [Fact]
        public void ContainersTheProductAddsKeepOnlyLocalSystemsExplicitAccess()
        {
            using (var ad = new AdContext())
            {
                var dn = ad.Created("CN=acl-test-" + Guid.NewGuid().ToString("N") + ",CN=System," + AdContext.Domain);
                ad.Ad.WriteUrlPayload(dn, new GarsaviaAdServer { ServerName = "DC01" });
                var security = ad.Container.Resolve<IAdObjectSecurity>();
                foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    security.AddAccessRule(dn, new SecurityIdentifier(sid, null), ActiveDirectoryRights.GenericAll, AccessControlType.Allow, ActiveDirectorySecurityInheritance.All);
                Assert.Equal(new[] { "S-1-5-18", "S-1-5-32-544" }, ExplicitAccess(ad, dn));

                ad.Container.Resolve<IGarsaviaApplicationDataSecurer>().SecureApplicationDataSubContainers(dn);
                Assert.Equal(new[] { "S-1-5-18" }, ExplicitAccess(ad, dn));
            }
        }

        private static string[] ExplicitAccess(AdContext ad, string dn)
        {
            var descriptor = ad.Ad.GetObjectByDn(dn, new[] { "nTSecurityDescriptor" }).Attributes["nTSecurityDescriptor"].Value.AsBytes();
            return new RawSecurityDescriptor(descriptor, 0).DiscretionaryAcl.Cast<QualifiedAce>().Where(a => !a.IsInherited)
                .Select(a => a.SecurityIdentifier.Value).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void DirectoryServicesPathsReachTheSameDomain()
        {
            using (var ad = new AdContext())
            {
                Assert.Equal(AdContext.Domain, new ActiveDirectoryContainerInformationProvider().GetDefaultNamingContext());

                var financeDn = "CN=Finance,CN=Users," + AdContext.Domain;
                var viaLdapApi = ad.Ad.GetObjectByDn(financeDn, new[] { "objectGUID" });
                var guid = new Guid(viaLdapApi.Attributes["objectGUID"].Value.AsBytes());
                using (var finance = Adsi(ad, "LDAP://" + financeDn))
                {
                    Assert.Equal(guid, finance.Guid);
                    Assert.Equal(string.Concat(guid.ToByteArray().Select(b => b.ToString("x2"))), finance.NativeGuid);
                    Assert.Equal(ad.Ad.GetDomainAttributes().DomainSid + "-1107", finance.GetSid().Value);
                    Assert.Equal(1107, finance.GetRid());
                }

                using (var users = Adsi(ad, "LDAP://CN=Users," + AdContext.Domain))
                using (var searcher = users.NewSearch())
                {
                    searcher.Filter = "(&(objectCategory=group)(sAMAccountName=Finance))";
                    Assert.Equal(guid, searcher.FindOne().ObjectGuid);

                    var name = "ad-test-" + Guid.NewGuid().ToString("N");
                    using (var child = users.AddChildContainer(name))
                    {
                        child.CommitChanges();
                        var childDn = ad.Created("CN=" + name + ",CN=Users," + AdContext.Domain);
                        var stored = ad.Ad.GetObjectByDn(childDn, new[] { "objectClass", "objectGUID" });
                        Assert.Contains("container", stored.Attributes["objectClass"].Values.Select(v => v.AsString()));
                        using (var again = Adsi(ad, "LDAP://" + childDn))
                        {
                            Assert.Equal(new Guid(stored.Attributes["objectGUID"].Value.AsBytes()), again.Guid);
                        }

                        Assert.True(users.Children.Remove(child.Name));
                        Assert.False(ad.Ad.ObjectExists(childDn));
                    }
                }
            }
        }

        [Fact]
        public void GroupPrincipalsAreFoundAndCreatedInTheDomain()
        {
            using (var ad = new AdContext())
            {
                var factory = ad.Container.Resolve<IGroupPrincipalFactory>();
                using (var domainAdmins = factory.GetDomainAdminsGroup())
                {
                    Assert.Equal("CN=Domain Admins,CN=Users," + AdContext.Domain, domainAdmins.DistinguishedName);
                    Assert.EndsWith("-512", domainAdmins.Sid.Value);
                }

                // a domain without the group yet (the service's set-up makes it): it is made
                using (var existing = factory.GetGarsaviaAdminsGroup())
                {
                    if (existing.DistinguishedName != null) ad.Ad.DeleteObject(existing.DistinguishedName, false);
                }

                using (var admins = factory.GetGarsaviaAdminsGroup())
                {
                    Assert.Null(admins.DistinguishedName);
                    admins.Description = "Administers Garsavia";
                    admins.Save();
                    ad.Created(admins.DistinguishedName);

                    var stored = ad.Ad.GetObjectBySid("garsavia.test", admins.Sid, new[] { "sAMAccountName", "groupType", "description" });
                    Assert.Equal(GroupPrincipalFactory.GarsaviaAdminsGroupName, stored.Attributes["sAMAccountName"].Value.AsString());
                    Assert.Equal(unchecked((int)0x80000002).ToString(), stored.Attributes["groupType"].Value.AsString());
                    Assert.Equal("Administers Garsavia", stored.Attributes["description"].Value.AsString());
                }
            }
        }

        internal static IDirectoryEntry Adsi(AdContext ad, string path)
        {
            var entryType = typeof(IDirectoryEntryHelper).GetProperty("WrappedObject").PropertyType;
            return new DirectoryEntryWrapperFactory(entryType, ad.Container.Resolve<ILoggerService>()).Create(path);
        }

        /// <summary>Makes DirectoryEntryWrappers over System.DirectoryServices entries of the given paths.</summary>
        private sealed class DirectoryEntryWrapperFactory
        {
            private readonly Type entryType;
            private readonly ILoggerService logger;

            public DirectoryEntryWrapperFactory(Type entryType, ILoggerService logger)
            {
                this.entryType = entryType;
                this.logger = logger;
            }

            public IDirectoryEntry Create(string path)
            {
                return (IDirectoryEntry)Activator.CreateInstance(typeof(DirectoryEntryWrapper), Activator.CreateInstance(entryType, path), logger);
            }
        }
    }
}
