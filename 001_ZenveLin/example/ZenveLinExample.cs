using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace ZenveLin.Example
{
    /// <summary>
    /// Does LogonUI's part for the "Change a password" screen (Ctrl+Alt+Del): creates the Garsavia filter by its
    /// CLSID and lets it choose among the providers, then creates the Garsavia provider by its CLSID and asks it for
    /// its fields and credentials. The credential provider interfaces are embedded interop types of ZenveLin.dll, so,
    /// like LogonUI, this program calls them through the interfaces the objects implement, not through its own types.
    /// Windows' password provider, which the Garsavia provider wraps, is a COM class of Windows: on Mono its creation
    /// aborts the runtime, so there the provider part runs in a child process and its end is reported.
    /// Usage: ZenveLinExample.exe [filter|provider]
    /// </summary>
    public static class Program
    {
        private static readonly Guid SmartcardCredentialProviderClsid = new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96");

        private static readonly Assembly ProviderAssembly = typeof(ComConstants).Assembly;

        public static int Main(string[] args)
        {
            string part = args.Length > 0 ? args[0] : string.Empty;
            if (part == "provider")
            {
                return RunProvider();
            }

            int result = RunFilter();
            if (part == "filter")
            {
                return result;
            }

            if (Type.GetType("Mono.Runtime") == null)
            {
                return RunProvider();
            }

            var child = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "\"" + Assembly.GetExecutingAssembly().Location + "\" provider")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(child))
            {
                var error = process.StandardError.ReadToEndAsync();
                string[] output = process.StandardOutput.ReadToEnd().Split('\n');
                process.WaitForExit();

                // the child's own lines, then the runtime's crash report (if any): show the first line of that
                foreach (string line in output.TakeWhile(x => !x.StartsWith("* Assertion") && !x.StartsWith("=====")))
                {
                    Console.WriteLine(line.TrimEnd());
                }

                string reason = output.Concat(error.Result.Split('\n')).FirstOrDefault(x => x.StartsWith("* Assertion"))?.Trim();
                Console.WriteLine($"Provider process ended with exit code {process.ExitCode}{(reason != null ? ": " + reason : string.Empty)}");
                return process.ExitCode;
            }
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

        private static int RunProvider()
        {
            Console.WriteLine("== Credential provider {" + ComConstants.GarsaviaCredentialProviderClsid + "}");
            Console.Out.Flush();
            object provider = CreateComObject(ComConstants.GarsaviaCredentialProviderClsid);
            const string itf = "ZenveLin.Interop.ICredentialProvider";

            int hr = Call(provider, itf, "SetUsageScenario", Scenario("CPUS_CHANGE_PASSWORD"), 0u);
            Console.WriteLine($"SetUsageScenario(CPUS_CHANGE_PASSWORD) = 0x{hr:X8}");

            Type eventsType = ProviderAssembly.GetType("ZenveLin.Interop.ICredentialProviderEvents", true);
            hr = Call(provider, itf, "Advise", new EventSink(eventsType).GetTransparentProxy(), 1UL);
            Console.WriteLine($"Advise = 0x{hr:X8}");

            object[] countArgs = { 0u };
            hr = Call(provider, itf, "GetFieldDescriptorCount", countArgs);
            uint fieldCount = (uint)countArgs[0];
            Console.WriteLine($"GetFieldDescriptorCount = 0x{hr:X8}, {fieldCount} fields");

            Type descriptorType = ProviderAssembly.GetType("ZenveLin.Interop._CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR", true);
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                for (uint i = 0; i < fieldCount; i++)
                {
                    Marshal.WriteIntPtr(slot, IntPtr.Zero);
                    hr = Call(provider, itf, "GetFieldDescriptorAt", i, slot);
                    IntPtr descriptorPointer = Marshal.ReadIntPtr(slot);
                    if (hr != 0 || descriptorPointer == IntPtr.Zero)
                    {
                        Console.WriteLine($"  GetFieldDescriptorAt({i}) = 0x{hr:X8}");
                        continue;
                    }

                    object descriptor = Marshal.PtrToStructure(descriptorPointer, descriptorType);
                    Console.WriteLine($"  GetFieldDescriptorAt({i}): id {descriptorType.GetField("dwFieldID").GetValue(descriptor)}, " +
                                      $"{descriptorType.GetField("cpft").GetValue(descriptor)}, \"{descriptorType.GetField("pszLabel").GetValue(descriptor)}\"");
                }
            }
            finally
            {
                Marshal.FreeHGlobal(slot);
            }

            object[] credentialCountArgs = { 0u, 0u, 0 };
            hr = Call(provider, itf, "GetCredentialCount", credentialCountArgs);
            uint credentialCount = (uint)credentialCountArgs[0];
            Console.WriteLine($"GetCredentialCount = 0x{hr:X8}, {credentialCount} credentials, default {credentialCountArgs[1]}, auto logon {credentialCountArgs[2]}");

            for (uint i = 0; i < credentialCount; i++)
            {
                object[] credentialArgs = { i, null };
                hr = Call(provider, itf, "GetCredentialAt", credentialArgs);
                Console.WriteLine($"  GetCredentialAt({i}) = 0x{hr:X8}, {credentialArgs[1]?.GetType().FullName ?? "null"}");
            }

            hr = Call(provider, itf, "UnAdvise");
            Console.WriteLine($"UnAdvise = 0x{hr:X8}");
            return 0;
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

        /// <summary>
        /// LogonUI's event sink: prints each notification it receives and answers S_OK.
        /// </summary>
        private class EventSink : RealProxy
        {
            public EventSink(Type interfaceType)
                : base(interfaceType)
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Console.WriteLine($"  event {call.MethodName}({string.Join(", ", call.InArgs)})");
                return new ReturnMessage(0, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
