using System;
using System.Reflection;
using Autofac;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Concrete.Wrappers.DotNetFramework;
using Xunit;

namespace Garsavia.Tests.ActiveDirectory
{
    /// <summary>The rules the domain jobs rest on: domain names, read-only DCs.</summary>
    [Collection("Registry")]
    public class AdRuleTests
    {
        [Fact]
        public void DomainNamesConvertThroughTheDomainLocator()
        {
            using (var ad = new AdContext())
            {
                var converter = ad.Container.Resolve<IDomainNameConverter>();
                Assert.Equal("garsavia.test", converter.GetDnsNameFromDomainName("GARSAVIA"));
                Assert.Equal("GARSAVIA", converter.GetNetBiosNameFromDomainName("garsavia.test"));
                Assert.Equal(AdContext.Domain, converter.GetNamingContextFromDomainName("GARSAVIA"));
            }
        }

        [Fact]
        public void OnlyAComputerInTheReadOnlyDomainControllersGroupIsAReadOnlyDc()
        {
            using (var ad = new AdContext())
            {
                var query = ad.Container.Resolve<IDomainControllerQueryProvider>();
                Assert.False(query.IsHostReadOnlyDomainController("dc01.garsavia.test"));

                var name = "RODC" + Guid.NewGuid().ToString("N").Substring(0, 8);
                using (var dcs = AdJobTests.Adsi(ad, "LDAP://OU=Domain Controllers," + AdContext.Domain))
                {
                    var inner = typeof(DirectoryEntryWrapper).GetField("innerEntry", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dcs);
                    var children = inner.GetType().GetProperty("Children").GetValue(inner);
                    var child = children.GetType().GetMethod("Add", new[] { typeof(string), typeof(string) }).Invoke(children, new object[] { "CN=" + name, "computer" });
                    using (var computer = (IDirectoryEntry)Activator.CreateInstance(typeof(DirectoryEntryWrapper), child, ad.Container.Resolve<ILoggerService>()))
                    {
                        computer.Properties["dNSHostName"] = name.ToLowerInvariant() + ".garsavia.test";
                        computer.Properties["primaryGroupID"] = 521;
                        computer.Properties["objectCategory"] = "CN=Computer,CN=Schema,CN=Configuration," + AdContext.Domain;
                        computer.CommitChanges();
                        ad.Created("CN=" + name + ",OU=Domain Controllers," + AdContext.Domain);
                    }
                }

                Assert.True(query.IsHostReadOnlyDomainController(name.ToLowerInvariant() + ".garsavia.test"));
            }
        }
    }
}
