// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// the root\cimv2 classes ValdaTec's WmiQueryProvider queries, answered from this machine and its stand-in domain.
// Settings (environment variables):
//   GARSAVIA_MACHINE_ROLE  dc | member (default) | standalone: the machine's place in the domain
//   GARSAVIA_AD_DOMAIN     the domain's DNS name (default garsavia.test)
//   GARSAVIA_PROFILES_DIR  where the users' profiles are (default /home); /root is LocalSystem's profile
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace System.Management
{
    internal static class Win32ClassProvider
    {
        /// <summary>
        /// The instances of a class, or null when the class is not known.
        /// </summary>
        internal static IEnumerable<IDictionary<string, object>> GetInstances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_computersystem":
                    return new[] { ComputerSystem() };
                case "win32_operatingsystem":
                    return new[] { OperatingSystem() };
                case "win32_userprofile":
                    return UserProfiles();
                case "win32_product":
                    return Products();
                default:
                    return null;
            }
        }

        private static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        private static string MachineRole => Setting("GARSAVIA_MACHINE_ROLE", "member").ToLowerInvariant();

        private static bool PartOfDomain => MachineRole != "standalone";

        private static string DomainName => Setting("GARSAVIA_AD_DOMAIN", "garsavia.test");

        private static Dictionary<string, object> ComputerSystem()
        {
            return new Dictionary<string, object>
            {
                { "Name", Environment.MachineName },
                { "Domain", PartOfDomain ? DomainName : "WORKGROUP" },
                { "PartOfDomain", PartOfDomain },
                // 1 member workstation, 3 member server, 5 primary domain controller, 0 standalone workstation
                { "DomainRole", MachineRole == "dc" ? 5u : PartOfDomain ? 1u : 0u },
                { "TotalPhysicalMemory", TotalPhysicalMemory() },
                { "NumberOfLogicalProcessors", (uint)Environment.ProcessorCount }
            };
        }

        private static Dictionary<string, object> OperatingSystem()
        {
            return new Dictionary<string, object>
            {
                { "Caption", ReadOsName() },
                { "CSName", Environment.MachineName },
                // 1 workstation, 2 domain controller, 3 server
                { "ProductType", MachineRole == "dc" ? 2u : 1u },
                { "Version", Environment.OSVersion.Version.ToString() }
            };
        }

        private static ulong TotalPhysicalMemory()
        {
            foreach (string line in File.ReadLines("/proc/meminfo"))
            {
                if (!line.StartsWith("MemTotal:", StringComparison.Ordinal)) continue;
                string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                ulong kib = ulong.Parse(parts[1], CultureInfo.InvariantCulture);
                return kib * 1024UL;
            }

            throw new ManagementException("Total physical memory not found in /proc/meminfo");
        }

        private static string ReadOsName()
        {
            const string osRelease = "/etc/os-release";
            if (File.Exists(osRelease))
            {
                string pretty = File.ReadLines(osRelease).FirstOrDefault(x => x.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
                if (pretty != null) return pretty.Substring("PRETTY_NAME=".Length).Trim('"');
            }

            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Win32_UserProfile: LocalSystem's profile (/root) and one profile per folder of the profiles directory whose
        /// name is a domain account; its SID is the account's objectSid, read from the domain controller.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> UserProfiles()
        {
            List<IDictionary<string, object>> profiles = new List<IDictionary<string, object>>();
            if (Directory.Exists("/root")) profiles.Add(Profile("S-1-5-18", "/root", true));

            string profilesDir = Setting("GARSAVIA_PROFILES_DIR", "/home");
            string[] folders = Directory.Exists(profilesDir) ? Directory.GetDirectories(profilesDir) : new string[0];
            if (folders.Length == 0 || !PartOfDomain) return profiles;

            Dictionary<string, string> sids = DomainAccountSids(folders.Select(Path.GetFileName));
            foreach (string folder in folders)
            {
                if (sids.TryGetValue(Path.GetFileName(folder), out string sid)) profiles.Add(Profile(sid, folder, false));
            }

            return profiles;
        }

        private static IDictionary<string, object> Profile(string sid, string path, bool special)
        {
            DateTime lastUse = Directory.GetLastWriteTime(path);
            foreach (string entry in Directory.EnumerateFileSystemEntries(path))
            {
                DateTime written = File.GetLastWriteTime(entry);
                if (written > lastUse) lastUse = written;
            }

            return new Dictionary<string, object>
            {
                { "SID", sid },
                { "LocalPath", path },
                { "Special", special },
                { "Loaded", false },
                { "LastUseTime", ManagementDateTimeConverter.ToDmtfDateTime(lastUse) }
            };
        }

        /// <summary>
        /// Win32_Product: the installed packages (dpkg) and the running program itself; InstallDate is yyyyMMdd.
        /// </summary>
        private static IEnumerable<IDictionary<string, object>> Products()
        {
            Assembly program = Assembly.GetEntryAssembly();
            if (program != null && !string.IsNullOrEmpty(program.Location) && File.Exists(program.Location))
            {
                string name = program.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                if (string.IsNullOrWhiteSpace(name)) name = program.GetName().Name;
                yield return new Dictionary<string, object>
                {
                    { "Name", name },
                    { "Version", program.GetName().Version?.ToString() },
                    { "InstallDate", File.GetCreationTime(program.Location).ToString("yyyyMMdd", CultureInfo.InvariantCulture) },
                    { "InstallLocation", Path.GetDirectoryName(program.Location) }
                };
            }

            const string dpkgStatus = "/var/lib/dpkg/status";
            if (!File.Exists(dpkgStatus)) yield break;

            string package = null, version = null, architecture = null;
            bool installed = false;
            foreach (string line in File.ReadLines(dpkgStatus).Concat(new[] { string.Empty }))
            {
                if (line.Length == 0)
                {
                    if (package != null && installed)
                    {
                        string list = "/var/lib/dpkg/info/" + package + ".list";
                        if (!File.Exists(list)) list = "/var/lib/dpkg/info/" + package + ":" + architecture + ".list";
                        yield return new Dictionary<string, object>
                        {
                            { "Name", package },
                            { "Version", version },
                            { "InstallDate", File.Exists(list) ? File.GetLastWriteTime(list).ToString("yyyyMMdd", CultureInfo.InvariantCulture) : null },
                            { "InstallLocation", null }
                        };
                    }

                    package = version = architecture = null;
                    installed = false;
                }
                else if (line.StartsWith("Package: ", StringComparison.Ordinal)) package = line.Substring(9).Trim();
                else if (line.StartsWith("Version: ", StringComparison.Ordinal)) version = line.Substring(9).Trim();
                else if (line.StartsWith("Architecture: ", StringComparison.Ordinal)) architecture = line.Substring(14).Trim();
                else if (line.StartsWith("Status: ", StringComparison.Ordinal)) installed = line.EndsWith(" installed", StringComparison.Ordinal);
            }
        }

        #region Domain accounts (LDAP through the Windows LDAP client, wldap32)

        private const uint LDAP_SCOPE_BASE = 0;
        private const uint LDAP_SCOPE_SUBTREE = 2;
        private const uint LDAP_OPT_PROTOCOL_VERSION = 0x11;
        private const uint LDAP_AUTH_NEGOTIATE = 0x486;

        [StructLayout(LayoutKind.Sequential)]
        private struct LdapTimeval
        {
            public int tv_sec;
            public int tv_usec;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Berval
        {
            public uint bv_len;
            public IntPtr bv_val;
        }

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_initW")]
        private static extern IntPtr ldap_init([MarshalAs(UnmanagedType.LPWStr)] string hostName, uint port);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_set_option")]
        private static extern uint ldap_set_option(IntPtr ld, uint option, ref uint value);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_bind_sW")]
        private static extern uint ldap_bind_s(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string dn, [MarshalAs(UnmanagedType.LPWStr)] string cred, uint method);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_search_ext_sW")]
        private static extern uint ldap_search_ext_s(IntPtr ld, [MarshalAs(UnmanagedType.LPWStr)] string searchBase, uint scope, [MarshalAs(UnmanagedType.LPWStr)] string filter, IntPtr attrs, uint attrsOnly, IntPtr serverControls, IntPtr clientControls, ref LdapTimeval timeout, uint sizeLimit, out IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_first_entry")]
        private static extern IntPtr ldap_first_entry(IntPtr ld, IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_next_entry")]
        private static extern IntPtr ldap_next_entry(IntPtr ld, IntPtr entry);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "ldap_get_values_lenW")]
        private static extern IntPtr ldap_get_values_len(IntPtr ld, IntPtr entry, [MarshalAs(UnmanagedType.LPWStr)] string attr);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_value_free_len")]
        private static extern uint ldap_value_free_len(IntPtr vals);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_msgfree")]
        private static extern uint ldap_msgfree(IntPtr res);

        [DllImport("wldap32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "ldap_unbind_s")]
        private static extern uint ldap_unbind_s(IntPtr ld);

        /// <summary>
        /// sAMAccountName -> SID text of the domain accounts among <paramref name="names"/>.
        /// </summary>
        private static Dictionary<string, string> DomainAccountSids(IEnumerable<string> names)
        {
            Dictionary<string, string> sids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] wanted = names.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            if (wanted.Length == 0) return sids;

            IntPtr ld = ldap_init(DomainName, 389);
            if (ld == IntPtr.Zero) throw new ManagementException("Cannot reach the domain " + DomainName);
            try
            {
                uint version = 3;
                ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, ref version);
                uint rc = ldap_bind_s(ld, null, null, LDAP_AUTH_NEGOTIATE);
                if (rc != 0) throw new ManagementException("Cannot bind to the domain " + DomainName + " (LDAP error " + rc + ")");

                string namingContext = Search(ld, string.Empty, LDAP_SCOPE_BASE, "(objectClass=*)", new[] { "defaultNamingContext" })
                    .Select(x => x.TryGetValue("defaultNamingContext", out byte[] v) ? Encoding.UTF8.GetString(v) : null)
                    .FirstOrDefault();
                if (namingContext == null) return sids;

                string filter = "(&(objectClass=user)(|" + string.Concat(wanted.Select(x => "(sAMAccountName=" + EscapeFilterValue(x) + ")")) + "))";
                foreach (Dictionary<string, byte[]> account in Search(ld, namingContext, LDAP_SCOPE_SUBTREE, filter, new[] { "sAMAccountName", "objectSid" }))
                {
                    if (account.TryGetValue("sAMAccountName", out byte[] name) && account.TryGetValue("objectSid", out byte[] sid))
                    {
                        sids[Encoding.UTF8.GetString(name)] = new SecurityIdentifier(sid, 0).ToString();
                    }
                }

                return sids;
            }
            finally
            {
                ldap_unbind_s(ld);
            }
        }

        private static List<Dictionary<string, byte[]>> Search(IntPtr ld, string searchBase, uint scope, string filter, string[] attributes)
        {
            IntPtr[] attrPtrs = attributes.Select(Marshal.StringToHGlobalUni).Concat(new[] { IntPtr.Zero }).ToArray();
            IntPtr attrArray = Marshal.AllocHGlobal(IntPtr.Size * attrPtrs.Length);
            IntPtr res = IntPtr.Zero;
            try
            {
                Marshal.Copy(attrPtrs, 0, attrArray, attrPtrs.Length);
                LdapTimeval timeout = new LdapTimeval { tv_sec = 30 };
                uint rc = ldap_search_ext_s(ld, searchBase, scope, filter, attrArray, 0, IntPtr.Zero, IntPtr.Zero, ref timeout, 0, out res);
                if (rc != 0) throw new ManagementException("LDAP search of " + searchBase + " failed (LDAP error " + rc + ")");

                List<Dictionary<string, byte[]>> entries = new List<Dictionary<string, byte[]>>();
                for (IntPtr entry = ldap_first_entry(ld, res); entry != IntPtr.Zero; entry = ldap_next_entry(ld, entry))
                {
                    Dictionary<string, byte[]> values = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    foreach (string attribute in attributes)
                    {
                        IntPtr vals = ldap_get_values_len(ld, entry, attribute);
                        if (vals == IntPtr.Zero) continue;
                        IntPtr first = Marshal.ReadIntPtr(vals);
                        if (first != IntPtr.Zero)
                        {
                            Berval berval = (Berval)Marshal.PtrToStructure(first, typeof(Berval));
                            byte[] bytes = new byte[berval.bv_len];
                            Marshal.Copy(berval.bv_val, bytes, 0, bytes.Length);
                            values[attribute] = bytes;
                        }

                        ldap_value_free_len(vals);
                    }

                    entries.Add(values);
                }

                return entries;
            }
            finally
            {
                if (res != IntPtr.Zero) ldap_msgfree(res);
                foreach (IntPtr p in attrPtrs.Where(x => x != IntPtr.Zero)) Marshal.FreeHGlobal(p);
                Marshal.FreeHGlobal(attrArray);
            }
        }

        private static string EscapeFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '*' || c == '(' || c == ')' || c == '\\' || c == '\0') escaped.Append('\\').Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                else escaped.Append(c);
            }

            return escaped.ToString();
        }

        #endregion
    }
}
