/*
 * Reads and writes registry values under HKLM, HKU and HKCR, each call opening a key, using it and
 * closing it in a finally block; all methods except GrantFullAccessToHKLMKey hold one process-wide
 * lock for the whole call. In those locked methods, errors classed by
 * IsInsufficientAccessRightsSystemException go to the security notifier and are rethrown, though
 * GetUserHiveNames returns an empty array instead; other exceptions are logged to the Windows
 * application log and swallowed, so reads fall back to their default or an empty array and writes
 * do nothing. Writes only open existing keys, so a new key needs EnsureKeyCreated first.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using Microsoft.Win32;


namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class RegistryOperations : IRegistryOperations
    {
        /// <summary>
        /// Told about access-rights failures just before they are rethrown; it is not called for
        /// other errors.
        /// </summary>
        private readonly ISecurityProblemNotifier securityProblemNotifier;
        // Mono's registry loses the values of a key opened and closed on two threads at once
        private static readonly object RegistryLock = new object();

        public RegistryOperations(ISecurityProblemNotifier securityProblemNotifier)
        {
            this.securityProblemNotifier = securityProblemNotifier;
        }

        /// <summary>
        /// Opens the HKLM key with read, write and permission-change rights, then sets an Allow
        /// FullControl rule for subjectSid that applies to the key and is inherited by its subkeys;
        /// SetAccessRule replaces any existing Allow rules for that SID rather than adding beside
        /// them. A missing key makes this a no-op, and with no lock or catch here, any failure such
        /// as lacking ChangePermissions goes straight to the caller.
        /// </summary>
        public void GrantFullAccessToHKLMKey(string keyName, SecurityIdentifier subjectSid)
        {
            var regKey = Registry.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions);

            if (regKey != null)
            {
                try
                {
                    var keySecurity = regKey.GetAccessControl();
                    keySecurity.SetAccessRule(new RegistryAccessRule(subjectSid, RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                        AccessControlType.Allow));
                    // Nothing changes on the key until the edited security descriptor is written
                    // back here.
                    regKey.SetAccessControl(keySecurity);
                }
                finally
                {
                    regKey.Close();
                }
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it already exists and creates any missing parent keys
        /// along the path, so calling this again is harmless; the handle is closed at once because
        /// only the key's existence matters. A general failure here logs only the exception
        /// message.
        /// </summary>
        public void EnsureKeyCreated(string keyName)
        {
            // The lock covers the whole try statement, so the catch blocks and the logging also
            // run while it is held.
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.CreateSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);
                regKey?.Close();
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                // The exception filter is evaluated before unwinding; only failures it classes as
                // missing rights are reported and rethrown, leaving everything else to the logging
                // catch below.
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error creating key in registry HKLM Hive - Key: {keyName} - Details: {exc.Message}");
            }
        }

        /// <summary>
        /// Opens the key writable; a missing key is ignored, and passing false to DeleteValue means
        /// a missing value is ignored too, so deleting twice is not an error.
        /// </summary>
        public void DeleteValueFromHKLM(string keyName, string valueName)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName, true);

                if (regKey != null)
                {
                    try
                    {
                        regKey.DeleteValue(valueName, false);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error deleting from registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }
        }

        /// <summary>
        /// Returns defaultValue when the key or value is missing or a non-access error is logged.
        /// </summary>
        public uint ReadDWordFromHKLM(string keyName, string valueName, uint defaultValue)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        var value = regKey.GetValue(valueName);
                        if (value != null)
                        {
                            // A DWORD comes back from GetValue as a signed int, so it is
                            // reinterpreted bit for bit: 0xFFFFFFFF read as -1 returns 4294967295.
                            // Other kinds go through Convert.ToUInt32, so a string "42" gives 42,
                            // while text that is not a number throws into the catches below.
                            return value is int intValue ? unchecked((uint)intValue) : Convert.ToUInt32(value);
                        }
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading from registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }

            // Reached on a missing key or value and after a logged error, since successful reads
            // return from inside the try.
            return defaultValue;
        }

        /// <summary>
        /// Writes through an existing key opened with FullControl; if the key is missing nothing is
        /// written and no error is raised.
        /// </summary>
        public void WriteDWordToHKLM(string keyName, string valueName, uint value)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (regKey != null)
                {
                    try
                    {
                        // The unchecked cast keeps all 32 bits so values above int.MaxValue fit a
                        // DWORD: 4294967295 is stored as -1, which ReadDWordFromHKLM maps back.
                        regKey.SetValue(valueName, unchecked((int)value), RegistryValueKind.DWord);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error writing to registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }
        }

        /// <summary>
        /// Lists the top-level subkey names of HKEY_USERS. Access-rights failures are reported and
        /// yield an empty array rather than being rethrown, and there is no general catch, so any
        /// other exception reaches the caller.
        /// </summary>
        public string[] GetUserHiveNames()
        {
            lock (RegistryLock)
            try
            {
                return Registry.Users.GetSubKeyNames();
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                return new string[0];
            }
        }

        /// <summary>
        /// Returns the stored value only when it is a REG_BINARY byte array; a value of another
        /// kind, a missing key or value, or a logged error all yield defaultValue. keyName is
        /// relative to HKEY_USERS, so it starts with one of the names GetUserHiveNames returns.
        /// </summary>
        public byte[] ReadBinaryFromHKU(string keyName, string valueName, byte[] defaultValue)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.Users.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        var value = regKey.GetValue(valueName);
                        if (value is byte[] typedValue)
                        {
                            return typedValue;
                        }
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading from registry HKU Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the names of the key's immediate subkeys, or an empty array when the key is
        /// missing or a non-access error is logged.
        /// </summary>
        public string[] GetHKLMSubKeyNames(string keyName)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        return regKey.GetSubKeyNames();
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading sub-key names from registry HKLM Hive - Key: {keyName} - Details: {exc}");
            }

            return new string[0];
        }

        /// <summary>
        /// Any value kind is turned into text by ToString, so a DWORD 42 comes back as "42";
        /// defaultValue is returned only when the key or value is missing or a non-access error is
        /// logged.
        /// </summary>
        public string ReadStringFromHKLM(string keyName, string valueName, string defaultValue)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        var value = regKey.GetValue(valueName);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading from registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns the REG_MULTI_SZ value, or an empty array when the key or value is missing. The
        /// cast at the return throws for a value of another kind, which is logged with its message
        /// only and also ends in an empty array.
        /// </summary>
        public string[] ReadMultiStringFromHKLM(string keyName, string valueName)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        var value = regKey.GetValue(valueName);

                        if (value != null)
                        {
                            return (string[])value;
                        }
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading from registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc.Message}");
            }

            return new string[0];
        }

        /// <summary>
        /// Stores value as REG_SZ in an existing key, replacing any earlier value of any kind; a
        /// missing key means nothing is written.
        /// </summary>
        public void WriteStringToHKLM(string keyName, string valueName, string value)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (regKey != null)
                {
                    try
                    {
                        regKey.SetValue(valueName, value, RegistryValueKind.String);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error writing to registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }
        }

        /// <summary>
        /// Same as WriteStringToHKLM but stored as REG_MULTI_SZ; the general catch logs only the
        /// exception message.
        /// </summary>
        public void WriteMultiStringToHKLM(string keyName, string valueName, string[] value)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (regKey != null)
                {
                    try
                    {
                        regKey.SetValue(valueName, value, RegistryValueKind.MultiString);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error writing to registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc.Message}");
            }
        }

        /// <summary>
        /// Reads a QWORD written by WriteDateTimeToHKLM; unboxing with (long) only succeeds for a
        /// stored long, so a value of another kind throws and, once logged, yields defaultValue.
        /// </summary>
        public DateTime ReadDateTimeFromHKLM(string keyName, string valueName, DateTime defaultValue)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        var value = regKey.GetValue(valueName);
                        if (value != null)
                        {
                            // FromBinary reverses ToBinary, restoring both the ticks and the
                            // DateTimeKind; a local time is converted into the current local time
                            // zone on the way back.
                            return DateTime.FromBinary((long)value);
                        }
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading from registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }

            return defaultValue;
        }

        public void WriteDateTimeToHKLM(string keyName, string valueName, DateTime value)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                if (regKey != null)
                {
                    try
                    {
                        // ToBinary packs ticks and DateTimeKind into one 64-bit value, so the Kind
                        // survives the round trip through ReadDateTimeFromHKLM.
                        regKey.SetValue(valueName, value.ToBinary(), RegistryValueKind.QWord);
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error writing to registry HKLM Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }
        }

        /// <summary>
        /// Reads under HKEY_CLASSES_ROOT with the same rules as ReadStringFromHKLM: any value kind
        /// is converted by ToString, and a missing key or value or a logged non-access error gives
        /// defaultValue.
        /// </summary>
        public string ReadStringFromHKCR(string keyName, string valueName, string defaultValue)
        {
            lock (RegistryLock)
            try
            {
                var regKey = Registry.ClassesRoot.OpenSubKey(keyName);
                if (regKey != null)
                {
                    try
                    {
                        var value = regKey.GetValue(valueName);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                    finally
                    {
                        regKey.Close();
                    }
                }
            }
            catch (SystemException exc) when (exc.IsInsufficientAccessRightsSystemException())
            {
                securityProblemNotifier.NotifyInsufficientRegistryPermissions(exc);
                throw;
            }
            catch (Exception exc)
            {
                Utilities.WriteE4ADEventToWinAppLog($"Error reading from registry HKCR Hive - Key: {keyName} Value: {valueName} - Details: {exc}");
            }

            return defaultValue;
        }

    }
}
