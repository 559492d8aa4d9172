using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Microsoft.Win32;
using Newtonsoft.Json;
using ValdaTec;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.Ldap;
using Xunit;

namespace Garsavia.Tests.ValdaTec
{
    /// <summary>
    /// Stand-in for a collaborator interface: calls go to the handlers registered by method name; other calls return
    /// the default value of their return type.
    /// </summary>
    internal sealed class Fake<T> : RealProxy where T : class
    {
        private readonly Dictionary<string, Func<MethodInfo, object[], object>> handlers = new Dictionary<string, Func<MethodInfo, object[], object>>();

        public Fake() : base(typeof(T)) { }

        public T Object => (T)GetTransparentProxy();

        public Fake<T> On(string methodName, Func<MethodInfo, object[], object> handler)
        {
            handlers[methodName] = handler;
            return this;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            object result = handlers.TryGetValue(method.Name, out var handler)
                ? handler(method, call.Args)
                : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>A clock the test moves by hand.</summary>
    internal sealed class ManualClock : IDateTimeProvider
    {
        public ManualClock(DateTime utcNow) { UtcNow = utcNow; }
        public DateTime UtcNow { get; set; }
        public DateTime Now => UtcNow.ToLocalTime();
        public DateTime Today => Now.Date;
        public DateTime UtcToday => UtcNow.Date;
    }

    /// <summary>
    /// In-memory directory: objects by DN with string attributes and an objectGUID; url payloads are JSON as in AD.
    /// </summary>
    internal sealed class InMemoryDirectory
    {
        private readonly Dictionary<string, Dictionary<string, object>> objects = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public InMemoryDirectory Add(string dn, Guid guid, string cn, string sam = null, string upn = null)
        {
            objects[dn] = new Dictionary<string, object> { ["objectGUID"] = guid.ToByteArray(), ["cn"] = cn, ["sAMAccountName"] = sam, ["userPrincipalName"] = upn };
            return this;
        }

        public void SetUrl(string dn, string url)
        {
            if (!objects.TryGetValue(dn, out var attributes)) objects[dn] = attributes = new Dictionary<string, object>();
            attributes["url"] = url;
        }

        public string GetUrl(string dn) => objects.TryGetValue(dn, out var a) && a.TryGetValue("url", out var url) ? (string)url : null;

        public LdapDirectoryObject Get(string dn)
        {
            if (dn == null || !objects.TryGetValue(dn, out var attributes)) return null;
            return new LdapDirectoryObject(dn, attributes.Where(x => x.Value != null).Select(x => new LdapDirectoryObjectAttribute(x.Key, new ILdapDirectoryObjectAttributeValue[]
            {
                x.Value is byte[] bytes
                    ? (ILdapDirectoryObjectAttributeValue)LdapDirectoryObjectAttributeTypeUnawareValue.FromRawBytes(bytes)
                    : LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, x.Value)
            })));
        }

        public IAdDataAccessProvider AsProvider() => new Fake<IAdDataAccessProvider>()
            .On("GetObjectByDn", (m, a) => Get((string)a[0]))
            .On("GetObjectByNativeGuid", (m, a) => Get(objects.Where(x => x.Value.TryGetValue("objectGUID", out var g) && ((byte[])g).ToHexString().Equals((string)a[1], StringComparison.OrdinalIgnoreCase)).Select(x => x.Key).FirstOrDefault()))
            .On("SetObjectAttributes", (m, a) =>
            {
                foreach (var attribute in (LdapDirectoryObjectAttribute[])a[1]) SetUrl((string)a[0], attribute.Value?.AsString());
                return null;
            })
            .On("WriteUrlPayload", (m, a) => { SetUrl((string)a[0], JsonConvert.SerializeObject(a[1])); return null; })
            .On("ReadUrlPayload", (m, a) => GetUrl((string)a[0]) == null ? null : JsonConvert.DeserializeObject(GetUrl((string)a[0]), m.ReturnType))
            .Object;
    }

    /// <summary>Tests that use the registry (HKLM under a test-only root) run one after the other.</summary>
    [CollectionDefinition("Registry")]
    public class RegistryCollection
    {
        public const string Root = @"SOFTWARE\Garsavia\Tests\";

        public static void ResetTestRoot()
        {
            Constants.LocalStorage.CurrentRegistryRoot = Root;
            Registry.LocalMachine.DeleteSubKeyTree(Root.TrimEnd('\\'), false);
        }
    }
}
