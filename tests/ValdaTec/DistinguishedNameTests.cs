using System;
using System.Linq;
using ValdaTec;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    public class DistinguishedNameTests
    {
        [Fact]
        public void ParsesAdsiPathWithServerAndEscapedComma()
        {
            var dn = DistinguishedName.Create(@"LDAP://dc1.garsavia.test/CN=Smith\, John,OU=Staff,DC=garsavia,DC=test");

            Assert.Equal(4, dn.Count);
            Assert.Equal(@"CN=Smith\, John,OU=Staff,DC=garsavia,DC=test", dn.ToString());
            Assert.Equal("CN=Smith, John,OU=Staff,DC=garsavia,DC=test", dn.ToDisplayString());
            Assert.Equal("OU=Staff,DC=garsavia,DC=test", dn.GetParentDnString());
            Assert.Equal(new[] { "DC=garsavia", "DC=test" }, dn.GetNamingContext().Select(x => x.ToString()));
            Assert.Equal(@"CN=Smith\, John,OU=Staff", dn.GetDnRelativeToNamingContext().ToString());
        }

        [Fact]
        public void AppendedChildIsEscapedAndComparedIgnoringCase()
        {
            var parent = DistinguishedName.Create("OU=Staff,DC=garsavia,DC=test");

            Assert.Equal(@"CN=a\+b\=c,OU=Staff,DC=garsavia,DC=test", parent.Append(RelativeDistinguishedName.Create("CN", "a+b=c")).ToString());
            Assert.Equal("CN=Plain,OU=Staff,DC=garsavia,DC=test", parent.Append("Plain").ToString());
            Assert.True(DistinguishedName.Create("cn=plain,ou=staff,dc=GARSAVIA,dc=test").Equals(parent.Append("Plain")));
        }

        [Fact]
        public void ContainerIdsAreBuiltBelowSystemOfTheGivenDomain()
        {
            Assert.Equal("CN=V5,CN=GlobalSettings,CN=Garsavia,CN=System,DC=garsavia,DC=test", AdContainerId.GarsaviaGlobalSettingsVersion("garsavia.test", 5).Path);
            Assert.Equal("LDAP://CN=Servers,CN=Garsavia,CN=System,DC=garsavia,DC=test", AdContainerId.GarsaviaServers("garsavia.test.").LdapQuery);
            Assert.Equal("CN=MonitoredUsers,CN=Garsavia,CN=System,DC=corp,DC=garsavia,DC=test", AdContainerId.GarsaviaMonitoredUsers("corp.garsavia.test").Path);
            Assert.Equal("CN=Password Settings Container,CN=System,DC=garsavia,DC=test", AdContainerId.WindowsPasswordSettings("garsavia.test").Path);
            Assert.Equal("CN=pol\\,1,CN=ClientPasswordPolicies,CN=Garsavia,CN=System,DC=garsavia,DC=test", AdContainerId.GarsaviaClientPasswordPolicy("garsavia.test", "pol,1").Path);
        }

        [Fact]
        public void ProtocolPrefixIsAddedOnceAndStrippedWithServer()
        {
            Assert.Equal("LDAP://CN=x,DC=garsavia,DC=test", "CN=x,DC=garsavia,DC=test".EnsureProtocolPrefix());
            Assert.Equal("GC://CN=x,DC=garsavia,DC=test", "GC://CN=x,DC=garsavia,DC=test".EnsureProtocolPrefix());
            Assert.Equal("CN=x,DC=garsavia,DC=test", "LDAP://dc1.garsavia.test/CN=x,DC=garsavia,DC=test".EnsureNoProtocolPrefix());
        }

        [Fact]
        public void EscapeDistinguishedNameEscapesSlashesOnce()
        {
            Assert.Equal(@"CN=a\/b,DC=garsavia,DC=test", Utilities.EscapeDistinguishedName("CN=a/b,DC=garsavia,DC=test"));
            Assert.Equal(@"CN=a\/b,DC=garsavia,DC=test", Utilities.EscapeDistinguishedName(@"CN=a\/b,DC=garsavia,DC=test"));
        }

        [Fact]
        public void LdapQuerySplitsIntoContainersWithDomainComponentsKeptTogether()
        {
            Assert.Equal(new[] { "CN=a", @"CN=b\,c", "DC=garsavia,DC=test" },
                Utilities.ParseLdapQueryIntoPathParts(@"LDAP://CN=a,CN=b\,c,DC=garsavia,DC=test"));
        }

        [Fact]
        public void ObjectGuidReformattingSwapsByteOrderAndRoundTrips()
        {
            var dotNet = new Guid("00112233-4455-6677-8899-aabbccddeeff");
            var reformatted = Utilities.GetReformattedObjectGuid(dotNet.ToString("N"));

            Assert.Equal(new Guid("33221100-5544-7766-8899-aabbccddeeff"), reformatted);
            Assert.Equal(dotNet, Utilities.GetReformattedObjectGuid(reformatted.ToString("B")));
        }

        [Fact]
        public void NativeGuidOfObjectGuidAttributeIsTheRawBytesInHex()
        {
            var raw = new Guid("00112233-4455-6677-8899-aabbccddeeff").ToByteArray();
            var nativeGuid = LdapDirectoryObjectAttributeTypeUnawareValue.FromRawBytes(raw).AsNativeGuid();

            Assert.Equal(raw.ToHexString().ToLowerInvariant(), nativeGuid);
            Assert.Equal(new Guid(raw), Utilities.GetReformattedObjectGuid(nativeGuid));
        }
    }
}
