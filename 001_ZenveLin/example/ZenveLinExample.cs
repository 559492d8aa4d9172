using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autofac;
using ZenveLin.Abstract;
using ZenveLin.Models;

namespace ZenveLin.Example
{
    /// <summary>
    /// Does LogonUI's part for the "Change a password" screen (Ctrl+Alt+Del): creates the Garsavia filter by its
    /// CLSID and lets it choose among the providers; then, for the Garsavia provider's credential, asks for the two
    /// texts it builds: the password policy shown in its extra field (when the credential is advised) and the status
    /// text after LogonUI reported a failed change (ReportResult). The credential provider interfaces are embedded
    /// interop types of ZenveLin.dll, so, like LogonUI, this program calls the filter through the interface the COM
    /// object implements, not through its own types.
    /// The provider itself is not created: its constructor creates Windows' own password provider through COM
    /// (SystemPasswordCredentialProviderFactory), which only Windows can do; on Mono, COM activation aborts the
    /// process. Every ICredentialProvider call goes to that Windows provider, so none of them can run here.
    /// Usage: ZenveLinExample.exe [DOMAIN\user]   (the user as the change-password tile holds it; GARSAVIA\alice)
    /// </summary>
    public static class Program
    {
        private static readonly Guid SmartcardCredentialProviderClsid = new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96");

        /// <summary>NTSTATUS LogonUI reports when the domain controller refused the new password.</summary>
        private const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);

        private static readonly Assembly ProviderAssembly = typeof(ComConstants).Assembly;

        public static int Main(string[] args)
        {
            string user = args.Length > 0 ? args[0] : @"GARSAVIA\alice";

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
            Console.WriteLine("== Credential provider {" + ComConstants.GarsaviaCredentialProviderClsid + "}");
            Console.WriteLine("Not created: its constructor creates Windows' password provider {" + ComConstants.SystemPasswordCredentialProviderClsid +
                              "} through COM (SystemPasswordCredentialProviderFactory), which Mono cannot do; SetUsageScenario, Advise, " +
                              "GetFieldDescriptorCount/At, GetCredentialCount/At and the credential's GetSerialization go to that provider.");

            // the services the provider's credential is given, from the container the COM entry classes share
            var statusReporter = ZenveLinContainer.Instance.Resolve<IStatusReporter>();

            // Advise: the credential reads the tile's user SID and user name field and builds the policy text
            Console.WriteLine($"== Credential: password policy field ({FieldIds.SFI_PASSWORD_POLICIES}) for {user}");
            string policyText = statusReporter.GetPasswordPolicyDescriptiveText(null, user);
            Console.WriteLine(string.IsNullOrEmpty(policyText) ? "(no policy text)" : policyText);

            // ReportResult: LogonUI reports the failed change; the credential lets the status reporter build the text
            Console.WriteLine($"== Credential: ReportResult(0x{STATUS_PASSWORD_RESTRICTION:X8}) for {user}");
            ReportStatusResult status = statusReporter.ReportStatus(STATUS_PASSWORD_RESTRICTION, 0, null, user, 0, StatusIconKind.None, null);
            Console.WriteLine($"icon: {status.IconKind}");
            Console.WriteLine(string.IsNullOrEmpty(status.Text) ? "(no text: Windows' own tile text would be shown)" : status.Text);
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
    }
}
