using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Autofac;
using ZenveLin.Abstract;

namespace ZenveLin.Example
{
    /// <summary>
    /// Does LogonUI's part for the "Change a password" screen (Ctrl+Alt+Del): creates the Garsavia filter by its
    /// CLSID and lets it choose among the providers; then creates the Garsavia provider by its CLSID and makes LogonUI's
    /// calls on it and on its credential: the fields (Windows' and the policy field 100), the policy text the credential
    /// sets on field 100 when advised, the typed passwords, the serialization, and the status text after LogonUI reports
    /// a refused and an accepted change (ReportResult). The credential provider interfaces are embedded interop types of
    /// ZenveLin.dll, so, like LogonUI, this program calls through the interfaces the COM objects implement, not through
    /// its own types. The provider wraps Windows' own password provider, which it gets through
    /// ISystemPasswordCredentialProviderFactory: on Windows by COM activation, which Mono cannot do (it aborts the
    /// process); here this program hands it the stand-in (stubs/SystemPasswordCredentialProvider) through the container.
    /// Usage: ZenveLinExample.exe [DOMAIN\user]   (the user as the change-password tile holds it; GARSAVIA\alice)
    /// </summary>
    public static class Program
    {
        private static readonly Guid SmartcardCredentialProviderClsid = new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96");

        /// <summary>NTSTATUS LogonUI reports when the domain controller refused the new password.</summary>
        private const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);

        /// <summary>NTSTATUS LogonUI reports when the password was changed.</summary>
        private const int STATUS_SUCCESS = 0;

        private const string ProviderInterface = "ZenveLin.Interop.ICredentialProvider";

        private const string CredentialInterface = "ZenveLin.Interop.ICredentialProviderCredential";

        private static readonly Assembly ProviderAssembly = typeof(ComConstants).Assembly;

        public static int Main(string[] args)
        {
            string user = args.Length > 0 ? args[0] : @"GARSAVIA\alice";

            // the provider wraps Windows' password provider, created by COM on Windows: here the stand-in, its tile the user's
            var windowsProvider = (ISystemPasswordCredentialProviderFactory)Activator.CreateInstance(
                Type.GetType("SystemPasswordCredentialProvider.PasswordProviderFactory, SystemPasswordCredentialProvider", true), user);
            ZenveLinContainer.HostRegistrations = builder => builder.RegisterInstance(windowsProvider);

            int result = RunFilter();
            RunProvider(user);
            return result;
        }

        private static int RunFilter()
        {
            Console.WriteLine("== Credential provider filter {" + ComConstants.GarsaviaCredentialProviderFilterClsid + "}");
            object filter = CreateComObject(ComConstants.GarsaviaCredentialProviderFilterClsid);

            Guid[] providers =
            {
                ComConstants.SystemPasswordCredentialProviderClsid,
                new Guid(ComConstants.GarsaviaCredentialProviderClsid),
                SmartcardCredentialProviderClsid
            };

            IntPtr clsids = Marshal.AllocHGlobal(16 * providers.Length);
            IntPtr allow = Marshal.AllocHGlobal(4 * providers.Length);
            try
            {
                for (int i = 0; i < providers.Length; i++)
                {
                    Marshal.Copy(providers[i].ToByteArray(), 0, IntPtr.Add(clsids, 16 * i), 16);
                    Marshal.WriteInt32(allow, 4 * i, 1);
                }

                object[] callArgs = { Scenario("CPUS_CHANGE_PASSWORD"), 0u, clsids, allow, (uint)providers.Length };
                int hr = Call(filter, "ZenveLin.ICredentialProviderFilterCorrected", "Filter", callArgs);
                Console.WriteLine($"Filter(CPUS_CHANGE_PASSWORD) = 0x{hr:X8}");

                for (int i = 0; i < providers.Length; i++)
                {
                    Console.WriteLine($"  {{{providers[i]}}} allowed: {Marshal.ReadInt32(allow, 4 * i) != 0}");
                }

                return hr == 0 ? 0 : 1;
            }
            finally
            {
                Marshal.FreeHGlobal(clsids);
                Marshal.FreeHGlobal(allow);
            }
        }

        private static void RunProvider(string user)
        {
            Console.WriteLine("== Credential provider {" + ComConstants.GarsaviaCredentialProviderClsid + "} over the stand-in of Windows' password provider");
            object provider = CreateComObject(ComConstants.GarsaviaCredentialProviderClsid);
            int hr = Call(provider, ProviderInterface, "SetUsageScenario", Scenario("CPUS_CHANGE_PASSWORD"), 0u);
            Console.WriteLine($"SetUsageScenario(CPUS_CHANGE_PASSWORD) = 0x{hr:X8}");
            hr = Call(provider, ProviderInterface, "Advise", new LogonUIEvents("ZenveLin.Interop.ICredentialProviderEvents").GetTransparentProxy(), 0UL);
            Console.WriteLine($"Advise = 0x{hr:X8}");

            object[] count = { 0u };
            hr = Call(provider, ProviderInterface, "GetFieldDescriptorCount", count);
            Console.WriteLine($"GetFieldDescriptorCount = 0x{hr:X8}: {count[0]} fields (id, type, label)");
            Type descriptorType = ProviderAssembly.GetType("ZenveLin.Interop._CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR", true);
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            for (uint i = 0; i < (uint)count[0]; i++)
            {
                Call(provider, ProviderInterface, "GetFieldDescriptorAt", i, slot);
                object descriptor = Marshal.PtrToStructure(Marshal.ReadIntPtr(slot), descriptorType);
                Console.WriteLine($"  {Value(descriptor, "dwFieldID")} {Value(descriptor, "cpft")} \"{Value(descriptor, "pszLabel")}\"");
            }

            Marshal.FreeHGlobal(slot);

            object[] credentials = { 0u, 0u, 0 };
            hr = Call(provider, ProviderInterface, "GetCredentialCount", credentials);
            Console.WriteLine($"GetCredentialCount = 0x{hr:X8}: {credentials[0]}, default {credentials[1]}");
            object[] at = { 0u, null };
            hr = Call(provider, ProviderInterface, "GetCredentialAt", at);
            object credential = at[1];
            Console.WriteLine($"GetCredentialAt(0) = 0x{hr:X8}: {credential?.GetType().Name}");

            // LogonUI advises the credential with its events; the credential sets the policy text on field 100 when it is built
            Console.WriteLine($"== Credential: Advise, password policy field ({FieldIds.SFI_PASSWORD_POLICIES}) for {user}");
            var events = new LogonUIEvents("ZenveLin.Interop.ICredentialProviderCredentialEvents2");
            hr = Call(credential, CredentialInterface, "Advise", events.GetTransparentProxy());
            Console.WriteLine($"Advise = 0x{hr:X8}");
            if (!events.PolicyTextSet.WaitOne(TimeSpan.FromMinutes(1)))
            {
                Console.WriteLine("(no policy text set within a minute)");
            }

            // the policy field is read-only: what LogonUI sets on it is ignored, and reading it gives the text set above
            hr = Call(credential, CredentialInterface, "SetStringValue", FieldIds.SFI_PASSWORD_POLICIES, "typed over");
            object[] text = { FieldIds.SFI_PASSWORD_POLICIES, null };
            int read = Call(credential, CredentialInterface, "GetStringValue", text);
            Console.WriteLine($"SetStringValue({FieldIds.SFI_PASSWORD_POLICIES}, \"typed over\") = 0x{hr:X8}; GetStringValue({FieldIds.SFI_PASSWORD_POLICIES}) = " +
                              $"0x{read:X8}: {(Equals(text[1], events.PolicyText) ? "the text set above" : text[1])}");

            // the user types the old password, the new one and its confirmation, and submits
            string[] passwords = { "Winter2025!", "Ledger-Spring-2026", "Ledger-Spring-2026" };
            for (uint id = FieldIds.SFI_PASSWORD; id <= FieldIds.SFI_CONFIRM_PASSWORD; id++)
            {
                Console.WriteLine($"SetStringValue({id}) = 0x{Call(credential, CredentialInterface, "SetStringValue", id, passwords[id - FieldIds.SFI_PASSWORD]):X8}");
            }

            object[] serialization = new object[4];
            hr = Call(credential, CredentialInterface, "GetSerialization", serialization);
            Console.WriteLine($"GetSerialization = 0x{hr:X8}: {serialization[0]}, {Value(serialization[1], "cbSerialization")} bytes for " +
                              $"{{{Value(serialization[1], "clsidCredentialProvider")}}}");
            if (serialization[2] != null)
            {
                Console.WriteLine(serialization[2]);
            }

            // LSA's answer to the change, as LogonUI reports it: refused by the domain controller, then once accepted
            foreach (int status in new[] { STATUS_PASSWORD_RESTRICTION, STATUS_SUCCESS })
            {
                object[] report = { status, 0, null, null };
                hr = Call(credential, CredentialInterface, "ReportResult", report);
                Console.WriteLine($"== Credential: ReportResult(0x{status:X8}) = 0x{hr:X8}, icon {report[3]}");
                Console.WriteLine(report[2] ?? "(no text)");
            }
        }

        /// <summary>
        /// What COM activation does for a .NET class registered under a CLSID: find the COM-visible class carrying
        /// that GUID in the registered assembly and create it with its parameterless constructor.
        /// </summary>
        private static object CreateComObject(string clsid)
        {
            var wanted = new Guid(clsid);
            Type type = ProviderAssembly.GetExportedTypes().Single(t =>
                t.IsClass && t.GetCustomAttribute<ComVisibleAttribute>()?.Value == true &&
                t.GetCustomAttribute<GuidAttribute>() != null && new Guid(t.GetCustomAttribute<GuidAttribute>().Value) == wanted);

            return Activator.CreateInstance(type);
        }

        private static object Scenario(string name)
        {
            return Enum.Parse(ProviderAssembly.GetType("ZenveLin.Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO", true), name);
        }

        /// <summary>
        /// Calls an interface method the way a COM client does (by interface, returning the HRESULT); out
        /// arguments come back in <paramref name="args"/>.
        /// </summary>
        private static int Call(object target, string interfaceName, string method, params object[] args)
        {
            Type itf = target.GetType().GetInterface(interfaceName, false);
            try
            {
                return (int)itf.GetMethod(method).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine($"  {method} threw {ex.InnerException?.GetType().Name}: {ex.InnerException?.Message}");
                return ex.InnerException?.HResult ?? ex.HResult;
            }
        }

        private static object Value(object structure, string field)
        {
            return structure.GetType().GetField(field).GetValue(structure);
        }

        /// <summary>
        /// LogonUI's side of the events the provider and its credential raise. Their interfaces are embedded interop
        /// types of ZenveLin.dll, which this program cannot name, so it implements them as a proxy of the interface:
        /// it prints what is done to the policy field and tells when the credential has set its text.
        /// </summary>
        private sealed class LogonUIEvents : RealProxy
        {
            public readonly ManualResetEvent PolicyTextSet = new ManualResetEvent(false);

            public LogonUIEvents(string interfaceName)
                : base(ProviderAssembly.GetType(interfaceName, true))
            {
            }

            public string PolicyText { get; private set; }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                if (call.ArgCount == 3 && Equals(call.GetArg(1), FieldIds.SFI_PASSWORD_POLICIES))
                {
                    object value = call.GetArg(2);
                    Console.WriteLine($"  {call.MethodName}({FieldIds.SFI_PASSWORD_POLICIES}, {(value is string ? "\"" + value + "\"" : value)})");
                    PolicyText = call.MethodName == "SetFieldString" ? (string)value : PolicyText;
                }

                if (call.MethodName == "EndFieldUpdates" && PolicyText != null)
                {
                    PolicyTextSet.Set();
                }

                return new ReturnMessage(0, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
