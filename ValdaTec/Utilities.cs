using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;
using ValdaTec.Models.GarsaviaApi;
using ValdaTec.Models.PolicyEnforcement;
using ValdaTec.PInvoke.Kernel32;

namespace ValdaTec
{
    /// <summary>
    /// Static helpers shared by every program of the product.
    /// </summary>
    public static class Utilities
    {
        private const string LdapProtocolPrefix = "LDAP://";
        private const string HealthMailboxPrefix = "HealthMailbox";
        private const int MaxSupportedPasswordLength = 256;
        private const int MaxConcurrentConnections = 100;
        private static readonly TimeSpan ServerOfflineThreshold = TimeSpan.FromHours(1);
        private static readonly char[] ListSeparators = { ',', ';', ' ', '\t', '\r', '\n' };

        #region Command line

        /// <summary>
        /// True when <paramref name="args"/> holds <paramref name="name"/> (case-insensitive) at <paramref name="position"/>.
        /// </summary>
        public static bool HasPositionalArgument(string[] args, int position, string name)
        {
            if (args == null || position < 0 || position >= args.Length) return false;

            return string.Equals(args[position]?.Trim(), name, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Waiting

        /// <summary>
        /// Waits for the given time; returns true as soon as the token is cancelled, false when the time ran out.
        /// </summary>
        public static bool TryWaitForCancel(CancellationToken cancelToken, TimeSpan duration)
        {
            if (cancelToken.IsCancellationRequested) return true;
            if (duration <= TimeSpan.Zero) return false;

            var milliseconds = Math.Min(duration.TotalMilliseconds, int.MaxValue - 1);
            return cancelToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(milliseconds));
        }

        /// <summary>
        /// Waits until the given point in time (local or UTC, by its Kind); returns true as soon as the token is cancelled.
        /// </summary>
        public static bool TryWaitForCancel(CancellationToken cancelToken, DateTime until)
        {
            var now = until.Kind == DateTimeKind.Local ? DateTime.Now : DateTime.UtcNow;
            return TryWaitForCancel(cancelToken, until - now);
        }

        #endregion

        #region Process, version and system information

        /// <summary>
        /// Raises the number of concurrent HTTP connections per host (the framework's default is 2).
        /// </summary>
        public static void IncreaseMaxConcurrentConnections()
        {
            if (ServicePointManager.DefaultConnectionLimit < MaxConcurrentConnections)
            {
                ServicePointManager.DefaultConnectionLimit = MaxConcurrentConnections;
            }
        }

        public static string GetAssemblyFileVersion(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));

            try
            {
                if (!string.IsNullOrEmpty(assembly.Location))
                {
                    var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
                    if (!string.IsNullOrWhiteSpace(fileVersion)) return fileVersion;
                }
            }
            catch (Exception)
            {
                // fall back to the attribute below
            }

            var attribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
            if (!string.IsNullOrWhiteSpace(attribute?.Version)) return attribute.Version;

            return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        public static string GetOsVersionString()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var productName = key?.GetValue("ProductName") as string;
                    if (!string.IsNullOrWhiteSpace(productName))
                    {
                        var build = key.GetValue("CurrentBuild") as string;
                        var ubr = key.GetValue("UBR");
                        var buildText = string.IsNullOrWhiteSpace(build) ? string.Empty : " Build " + build + (ubr != null ? "." + ubr : string.Empty);
                        return productName + buildText;
                    }
                }
            }
            catch (Exception)
            {
                // registry not readable: use the runtime's view below
            }

            return Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Date (yyyy-MM-dd) the running program was installed, taken from its executable's creation time.
        /// </summary>
        public static string GetApplicationInstallDate()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            if (string.IsNullOrEmpty(assembly.Location) || !File.Exists(assembly.Location)) return string.Empty;

            return File.GetCreationTime(assembly.Location).ToString("yyyy-MM-dd");
        }

        public static void LogExecutionStart(ILoggerService logger)
        {
            using (var process = Process.GetCurrentProcess())
            {
                logger.Info(LogEventCategory.Startup, LogEventFunctionalArea.General,
                    $"Execution start: {Constants.CurrentAppName} (process {process.Id}, {(Environment.Is64BitProcess ? "64" : "32")} bit) " +
                    $"on {Environment.MachineName} as {GetCurrentProcessUsername(logger)}. Command line: {Environment.CommandLine}");
            }
        }

        /// <summary>
        /// Logs and prints the program's version, the versions of its modules, the OS and the .NET Framework release.
        /// </summary>
        public static void DumpVersion(IExternalProcessRunner processRunner, ILoggerService logger, IFileOperations fileOperations,
                                       IRegistryOperations registryOperations)
        {
            var lines = new List<string>();
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            lines.Add($"{Constants.CurrentAppTitle} - {Constants.CurrentAppName} version {GetAssemblyFileVersion(entryAssembly)}");
            lines.Add($"Operating system: {GetOsVersionString()} ({Environment.OSVersion.Platform}, {(Environment.Is64BitOperatingSystem ? "64" : "32")} bit)");
            lines.Add($"Runtime: {Environment.Version}");

            try
            {
                var release = registryOperations.ReadDWordFromHKLM(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0);
                if (release != 0) lines.Add($".NET Framework release: {release}");
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Startup, LogEventFunctionalArea.VersionDetection, "Unable to read the .NET Framework release: " + ex.Message);
            }

            var osBuild = ReadOsBuildLine(processRunner, logger);
            if (!string.IsNullOrWhiteSpace(osBuild)) lines.Add("OS build: " + osBuild);

            try
            {
                var folder = Path.GetDirectoryName(entryAssembly.Location);
                if (!string.IsNullOrEmpty(folder) && fileOperations.DirectoryExists(folder))
                {
                    var modules = fileOperations.GetFiles(folder, "*.dll", SearchOption.TopDirectoryOnly)
                                                .Concat(fileOperations.GetFiles(folder, "*.exe", SearchOption.TopDirectoryOnly))
                                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
                    foreach (var module in modules)
                    {
                        try
                        {
                            var info = fileOperations.GetExecutableVersionInfo(module);
                            lines.Add($"  {Path.GetFileName(module)} {info?.FileVersion}");
                        }
                        catch (Exception)
                        {
                            lines.Add($"  {Path.GetFileName(module)} (no version information)");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Startup, LogEventFunctionalArea.VersionDetection, "Unable to list module versions: " + ex.Message);
            }

            foreach (var line in lines)
            {
                logger.Info(LogEventCategory.Startup, LogEventFunctionalArea.VersionDetection, line);
                Console.WriteLine(line);
            }
        }

        private static string ReadOsBuildLine(IExternalProcessRunner processRunner, ILoggerService logger)
        {
            var output = new StringBuilder();
            EventHandler<DataReceivedEventArgs> onOutput = (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e?.Data)) output.AppendLine(e.Data.Trim());
            };

            processRunner.OnOutputData += onOutput;
            try
            {
                var isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                var exitCode = isWindows
                    ? processRunner.Execute("cmd.exe", "/c ver", CancellationToken.None)
                    : processRunner.Execute("uname", "-srvm", CancellationToken.None);
                return exitCode == 0 ? output.ToString().Trim() : null;
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.Startup, LogEventFunctionalArea.VersionDetection, "Unable to read the OS build: " + ex.Message);
                return null;
            }
            finally
            {
                processRunner.OnOutputData -= onOutput;
            }
        }

        /// <summary>
        /// Runs systeminfo and returns its "Name: Value" pairs (e.g. "OS Name", "OS Configuration").
        /// </summary>
        public static Dictionary<string, string> LoadSystemInfo(IExternalProcessRunner processRunner, ILoggerService logger)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = new List<string>();
            EventHandler<DataReceivedEventArgs> onOutput = (s, e) =>
            {
                if (e?.Data != null)
                {
                    lock (lines) lines.Add(e.Data);
                }
            };

            processRunner.OnOutputData += onOutput;
            try
            {
                var exitCode = processRunner.Execute("systeminfo.exe", "/FO LIST", CancellationToken.None);
                if (exitCode != 0)
                {
                    logger.Warn(LogEventCategory.Telemetry, LogEventFunctionalArea.SystemHealth, "systeminfo exited with code " + exitCode);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.Telemetry, LogEventFunctionalArea.SystemHealth, "Unable to run systeminfo: " + ex.Message);
            }
            finally
            {
                processRunner.OnOutputData -= onOutput;
            }

            string lastKey = null;
            lock (lines)
            {
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var colon = line.IndexOf(':');
                    if (!char.IsWhiteSpace(line[0]) && colon > 0)
                    {
                        lastKey = line.Substring(0, colon).Trim();
                        result[lastKey] = line.Substring(colon + 1).Trim();
                    }
                    else if (lastKey != null)
                    {
                        // continuation line (hotfixes, network cards, ...)
                        result[lastKey] = (result[lastKey] + Environment.NewLine + line.Trim()).Trim();
                    }
                }
            }

            if (result.Count == 0)
            {
                result["Host Name"] = Environment.MachineName;
                result["OS Name"] = GetOsVersionString();
                result["OS Version"] = Environment.OSVersion.Version.ToString();
                result["System Type"] = Environment.Is64BitOperatingSystem ? "x64-based PC" : "x86-based PC";
            }

            return result;
        }

        public static string GetCurrentProcessUsername(ILoggerService logger)
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    if (!string.IsNullOrWhiteSpace(identity?.Name)) return identity.Name;
                }
            }
            catch (Exception ex)
            {
                logger?.Debug(LogEventCategory.Security, LogEventFunctionalArea.AccessControl, "Unable to read the current Windows identity: " + ex.Message);
            }

            return string.IsNullOrWhiteSpace(Environment.UserDomainName)
                       ? Environment.UserName
                       : Environment.UserDomainName + "\\" + Environment.UserName;
        }

        public static bool IsCurrentUserLocalSystem()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return identity?.User != null && identity.User.IsWellKnown(WellKnownSidType.LocalSystemSid);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// DNS name of the domain this machine is joined to.
        /// </summary>
        public static string GetJoinedDomainName()
        {
            var wmiQueryProvider = ContainerHolder.Resolve<IWmiQueryProvider>();
            var name = wmiQueryProvider?.GetJoinedDomainName();
            if (!string.IsNullOrWhiteSpace(name)) return name;

            return IPGlobalProperties.GetIPGlobalProperties().DomainName;
        }

        /// <summary>
        /// Stops every Windows service whose executable is <paramref name="executableName"/> and waits until it stopped.
        /// </summary>
        public static void StopWindowsService(string executableName, TimeSpan timeout, ILoggerService logger)
        {
            ServiceController[] services;
            try
            {
                services = ServiceController.GetServices();
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.Shutdown, LogEventFunctionalArea.General, "Unable to list Windows services: " + ex.Message);
                return;
            }

            foreach (var service in services)
            {
                using (service)
                {
                    string imagePath;
                    try
                    {
                        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service.ServiceName))
                        {
                            imagePath = key?.GetValue("ImagePath") as string;
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(imagePath)) continue;

                    var image = Path.GetFileName(imagePath.Trim().Trim('"').Split('"')[0].Trim());
                    if (!image.StartsWith(executableName, StringComparison.OrdinalIgnoreCase) &&
                        imagePath.IndexOf("\\" + executableName, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    try
                    {
                        service.Refresh();
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            logger.Info(LogEventCategory.Shutdown, LogEventFunctionalArea.General, $"Service {service.ServiceName} is already stopped.");
                            continue;
                        }

                        logger.Info(LogEventCategory.Shutdown, LogEventFunctionalArea.General, $"Stopping service {service.ServiceName}...");
                        if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                        logger.Info(LogEventCategory.Shutdown, LogEventFunctionalArea.General, $"Service {service.ServiceName} stopped.");
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        logger.Warn(LogEventCategory.Shutdown, LogEventFunctionalArea.General, $"Service {service.ServiceName} did not stop within {timeout}.");
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogEventCategory.Shutdown, LogEventFunctionalArea.General, ex, $"Unable to stop service {service.ServiceName}: {ex.Message}");
                    }
                }
            }
        }

        #endregion

        #region Event log

        public static void WriteE4ADEventToWinAppLog(string message)
        {
            WriteEventToWinAppLog(Constants.ServerProductTitle, message, EventLogEntryType.Error);
        }

        public static void WriteClientEventToWinAppLog(string message, Exception exception)
        {
            var text = exception == null ? message : message + Environment.NewLine + exception;
            WriteEventToWinAppLog(Constants.ClientProductTitle, text, exception == null ? EventLogEntryType.Information : EventLogEntryType.Error);
        }

        private static void WriteEventToWinAppLog(string source, string message, EventLogEntryType entryType)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }

                EventLog.WriteEntry(source, message ?? string.Empty, entryType);
            }
            catch (Exception)
            {
                // the event log is the last resort: nowhere left to report to
            }
        }

        #endregion

        #region Unmanaged libraries

        public static IntPtr InitializeUnmanagedLibrary(string libraryName, ILoggerService logger)
        {
            var handle = Kernel32Externals.LoadLibrary(libraryName);
            if (handle == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                logger.Error(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.General, $"Unable to load {libraryName}. Win32 error {error}.");
            }
            else
            {
                logger.Debug(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.General, $"Loaded {libraryName}.");
            }

            return handle;
        }

        public static T LoadFunctionFromLibrary<T>(IntPtr libraryHandle, string functionName, ILoggerService logger)
            where T : class
        {
            var address = Kernel32Externals.GetProcAddress(libraryHandle, functionName);
            if (address == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                logger.Error(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.General, $"Entry point {functionName} not found. Win32 error {error}.");
                return null;
            }

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        public static void FinalizeUnmanagedLibrary(string libraryName, IntPtr libraryHandle, ILoggerService logger)
        {
            if (libraryHandle == IntPtr.Zero) return;

            if (!Kernel32Externals.FreeLibrary(libraryHandle))
            {
                var error = Marshal.GetLastWin32Error();
                logger.Warn(LogEventCategory.PlatformInvoke, LogEventFunctionalArea.General, $"Unable to unload {libraryName}. Win32 error {error}.");
            }
        }

        #endregion

        #region Text, hex and bytes

        /// <summary>
        /// Re-encodes the text through UTF-8 (unpaired surrogates become U+FFFD); ASCII text is returned unchanged.
        /// </summary>
        public static string UnicodeToUtf8(this string value)
        {
            if (value == null) return null;

            var utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(value));
            return Encoding.UTF8.GetString(utf8Bytes);
        }

        /// <summary>
        /// Re-encodes the text through UTF-16; the inverse of <see cref="UnicodeToUtf8"/>.
        /// </summary>
        public static string Utf8ToUnicode(this string value)
        {
            if (value == null) return null;

            var unicodeBytes = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, Encoding.UTF8.GetBytes(value));
            return Encoding.Unicode.GetString(unicodeBytes);
        }

        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null) return null;

            var chars = new char[bytes.Length * 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                chars[2 * i] = ToHexDigit(bytes[i] >> 4);
                chars[2 * i + 1] = ToHexDigit(bytes[i] & 0x0F);
            }

            return new string(chars);
        }

        public static byte[] FromHexString(string hex)
        {
            if (hex == null) throw new ArgumentNullException(nameof(hex));
            if (hex.Length % 2 != 0) throw new FormatException("A hex string must have an even number of digits.");

            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)((HexValue(hex[2 * i]) << 4) | HexValue(hex[2 * i + 1]));
            }

            return bytes;
        }

        /// <summary>
        /// Upper-case hex digit of a value 0..15.
        /// </summary>
        public static char ToHexDigit(int value)
        {
            if (value < 0 || value > 15) throw new ArgumentOutOfRangeException(nameof(value));

            return (char)(value < 10 ? '0' + value : 'A' + value - 10);
        }

        public static bool IsHexDigit(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new FormatException($"'{c}' is not a hex digit.");
        }

        /// <summary>
        /// Hex of the text's UTF-8 bytes, each inverted (XOR 0xFF): used for names of stored files.
        /// </summary>
        public static string InvertStringToHex(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ 0xFF);
            }

            return bytes.ToHexString();
        }

        /// <summary>
        /// Reverses <see cref="InvertStringToHex"/>; null when the text is not such a hex string.
        /// </summary>
        public static string InvertStringFromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0 || !hex.All(IsHexDigit)) return null;

            var bytes = FromHexString(hex);
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ 0xFF);
            }

            return Encoding.UTF8.GetString(bytes);
        }

        public static bool ByteArrayIsEmpty(byte[] bytes)
        {
            return bytes == null || bytes.Length == 0 || bytes.All(b => b == 0);
        }

        /// <summary>
        /// Bytes of a value: byte arrays as they are, text as UTF-8, GUIDs in their binary form, booleans as LDAP
        /// "TRUE"/"FALSE", anything else as UTF-8 JSON. Reversed by <see cref="BytesToObject"/>.
        /// </summary>
        public static byte[] ObjectToBytes(object value)
        {
            switch (value)
            {
                case null:
                    return new byte[0];
                case byte[] bytes:
                    return bytes;
                case string text:
                    return Encoding.UTF8.GetBytes(text);
                case Guid guid:
                    return guid.ToByteArray();
                case bool flag:
                    return Encoding.UTF8.GetBytes(flag ? "TRUE" : "FALSE");
                default:
                    return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, new SecurityIdentifierJsonConverter()));
            }
        }

        public static object BytesToObject(byte[] bytes, string assemblyQualifiedTypeName)
        {
            if (bytes == null) return null;

            var type = Type.GetType(assemblyQualifiedTypeName, true);
            if (type == typeof(byte[])) return bytes;
            if (type == typeof(string)) return Encoding.UTF8.GetString(bytes);
            if (type == typeof(Guid)) return new Guid(bytes);
            if (type == typeof(bool)) return bool.Parse(Encoding.UTF8.GetString(bytes));

            return JsonConvert.DeserializeObject(Encoding.UTF8.GetString(bytes), type, new SecurityIdentifierJsonConverter());
        }

        public static string[] SplitIntoArray(string value, string[] defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;

            return value.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0)
                        .ToArray();
        }

        #endregion

        #region Active Directory names

        /// <summary>
        /// The GUID whose "N" text is the other byte order of <paramref name="guidHex"/>: turns the .NET text of an
        /// objectGUID into its native (raw byte order) form and back.
        /// </summary>
        public static Guid GetReformattedObjectGuid(string guidHex)
        {
            if (guidHex == null) throw new ArgumentNullException(nameof(guidHex));

            var hex = guidHex.Trim().Trim('{', '}').Replace("-", string.Empty);
            if (hex.Length != 32) throw new FormatException($"'{guidHex}' is not a GUID.");

            return new Guid(FromHexString(hex));
        }

        /// <summary>
        /// Parses an identity given as a GUID (any of the usual text forms); null when it is no GUID.
        /// </summary>
        public static Guid? TryParseIdentityAsNativeGuid(string identity)
        {
            if (string.IsNullOrWhiteSpace(identity)) return null;

            return Guid.TryParse(identity.Trim(), out var guid) ? guid : (Guid?)null;
        }

        public static bool IsHealthMailboxAccount(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;

            var name = username.Trim();
            var slash = name.LastIndexOf('\\');
            if (slash >= 0) name = name.Substring(slash + 1);

            return name.StartsWith(HealthMailboxPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static string[] GetCommonUserLdapPropNames()
        {
            return new[]
            {
                "distinguishedName", "objectGUID", "objectSid", "objectClass", "objectCategory", "cn", "sAMAccountName",
                "userPrincipalName", "displayName", "givenName", "sn", "mail", "memberOf", "primaryGroupID",
                "userAccountControl", "isDeleted"
            };
        }

        /// <summary>
        /// Adds the attributes of <see cref="GetCommonUserLdapPropNames"/> to the attributes a search loads.
        /// </summary>
        public static void AddUserPropertiesToLoad(this IDirectorySearcher searcher)
        {
            searcher.AddPropertiesToLoad(GetCommonUserLdapPropNames());
        }

        public static string EnsureProtocolPrefix(this string dn)
        {
            return dn.EnsureDnHasLdapProtocol();
        }

        public static string EnsureNoProtocolPrefix(this string dn)
        {
            return dn.EnsureDnDoesNotHaveProtocol();
        }

        /// <summary>
        /// 'name' becomes 'CN=name'; a name that already has a type ('OU=x') is kept.
        /// </summary>
        public static string EnsureNamePrefixed(string name)
        {
            return name.EnsureRdnHasNameType("CN");
        }

        /// <summary>
        /// Escapes the characters of a distinguished name that an ADsPath needs escaped ('/').
        /// </summary>
        public static string EscapeDistinguishedName(string dn)
        {
            if (string.IsNullOrEmpty(dn)) return dn;

            var result = new StringBuilder(dn.Length + 8);
            for (var i = 0; i < dn.Length; i++)
            {
                var c = dn[i];
                if (c == '\\' && i + 1 < dn.Length)
                {
                    result.Append(c).Append(dn[++i]);
                    continue;
                }

                if (c == '/') result.Append('\\');
                result.Append(c);
            }

            return result.ToString();
        }

        /// <summary>
        /// Splits an LDAP path into its containers, leaf first; the domain components at the end stay together as
        /// the last part ('LDAP://CN=a,CN=b,DC=example,DC=local' gives 'CN=a', 'CN=b', 'DC=example,DC=local').
        /// </summary>
        public static string[] ParseLdapQueryIntoPathParts(string ldapQuery)
        {
            var dn = EnsureNoProtocolPrefix(ldapQuery ?? string.Empty);
            var rdns = SplitDistinguishedName(dn);

            var parts = new List<string>();
            var domainComponents = new List<string>();
            foreach (var rdn in rdns)
            {
                if (rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    domainComponents.Add(rdn);
                else
                {
                    if (domainComponents.Count > 0)
                    {
                        parts.Add(string.Join(",", domainComponents));
                        domainComponents.Clear();
                    }

                    parts.Add(rdn);
                }
            }

            if (domainComponents.Count > 0) parts.Add(string.Join(",", domainComponents));

            return parts.ToArray();
        }

        private static List<string> SplitDistinguishedName(string dn)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            for (var i = 0; i < dn.Length; i++)
            {
                var c = dn[i];
                if (c == '\\' && i + 1 < dn.Length)
                {
                    current.Append(c).Append(dn[++i]);
                }
                else if (c == ',')
                {
                    if (current.ToString().Trim().Length > 0) result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            if (current.ToString().Trim().Length > 0) result.Add(current.ToString().Trim());
            return result;
        }

        /// <summary>
        /// Id of the server that created a data container named '[FREE-|TRASH-]&lt;serverId&gt;-&lt;suffix&gt;';
        /// null for containers named otherwise (created by versions before 3.2).
        /// </summary>
        public static string GetCreatorServerIdFromContainerPath(string containerPath)
        {
            var rdns = SplitDistinguishedName(EnsureNoProtocolPrefix(containerPath ?? string.Empty));
            if (rdns.Count == 0) return null;

            var first = rdns[0];
            var equals = first.IndexOf('=');
            var name = equals >= 0 ? first.Substring(equals + 1).Trim() : first;

            foreach (var prefix in new[] { "FREE-", "TRASH-" })
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(prefix.Length);
            }

            var dash = name.IndexOf('-');
            if (dash <= 0) return null;

            var serverId = name.Substring(0, dash);
            return Guid.TryParseExact(serverId, "N", out _) ? serverId : null;
        }

        /// <summary>
        /// Cache key of a Garsavia container's payload, by its normalized distinguished name.
        /// </summary>
        public static string GetAdContainerCacheKey(string normalizedDn)
        {
            return "AdContainer:" + (normalizedDn ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// True when the last heartbeat is older than the offline threshold (one hour); <paramref name="msOffset"/>
        /// is the age of the heartbeat in milliseconds.
        /// </summary>
        public static bool IsServerOffline(DateTime utcNow, DateTime lastHeartbeatUtc, out double msOffset)
        {
            msOffset = (utcNow.ToUniversalTime() - lastHeartbeatUtc.ToUniversalTime()).TotalMilliseconds;
            return msOffset > ServerOfflineThreshold.TotalMilliseconds;
        }

        #endregion

        #region Passwords and policy

        /// <summary>
        /// Keeps a password length setting within what Windows supports (0..256).
        /// </summary>
        public static int SanitizePasswordLength(int length)
        {
            if (length < 0) return 0;
            return length > MaxSupportedPasswordLength ? MaxSupportedPasswordLength : length;
        }

        /// <summary>
        /// Match attributes for a fuzzy or root match (the variant that matched); none for an exact match.
        /// </summary>
        public static MatchAttributesBase GetNonExactMatchAttributesIfApplicable(PasswordCheckMatchType matchType, string matchedValue)
        {
            if (matchType == PasswordCheckMatchType.ExactMatch || string.IsNullOrEmpty(matchedValue)) return null;

            return new NonExactMatchAttributes(matchedValue);
        }

        /// <summary>
        /// Compromised when any reason says the password is known to attackers (or no reason is recorded, as for
        /// items written before reasons existed); otherwise the password only breaks the policy's rules.
        /// </summary>
        public static PasswordRejectionType GetCompromisedOrOutOfPolicyType(IReadOnlyDictionary<PasswordRejectionReason, MatchAttributesBase> reasons)
        {
            if (reasons == null || reasons.Count == 0) return PasswordRejectionType.Compromised;

            return reasons.Keys.Any(IsCompromisedReason) ? PasswordRejectionType.Compromised : PasswordRejectionType.OutOfPolicy;
        }

        private static bool IsCompromisedReason(PasswordRejectionReason reason)
        {
            return reason == PasswordRejectionReason.Compromised
                   || reason == PasswordRejectionReason.FuzzyMatch
                   || reason == PasswordRejectionReason.RootMatch
                   || reason == PasswordRejectionReason.CredentialsMatch;
        }

        /// <summary>
        /// False only when licensing is enforced, the plan is limited, the daily license scan has run and it marked
        /// the user as not protected.
        /// </summary>
        public static bool IsMonitoredUserProtected(GarsaviaAdMonitoredUserData monitoredUserData, bool initialDailyLicenseScanComplete,
                                                    GarsaviaApiUsagePlan plan, ILoggerService logger)
        {
            if (plan != null && (!plan.EnableLicenseEnforcement || plan.AvailableLicenseCount == -1)) return true;

            if (!initialDailyLicenseScanComplete)
            {
                logger?.Debug(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing, "Initial daily license scan not complete; user treated as protected.");
                return true;
            }

            if (monitoredUserData == null) return true;

            var isProtected = monitoredUserData.ProtectionStatus != UserProtectionStatusType.Unprotected;
            if (!isProtected)
            {
                logger?.Debug(LogEventCategory.UserMonitorStatus, LogEventFunctionalArea.Licensing,
                    $"User {monitoredUserData.AccountName} ({monitoredUserData.NativeGuid}) is not protected: license count exceeded.");
            }

            return isProtected;
        }

        #endregion
    }
}
