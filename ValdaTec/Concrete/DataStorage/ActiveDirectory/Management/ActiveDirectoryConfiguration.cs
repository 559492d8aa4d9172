/*
 * Reads the directory's DynamicObjectMinTTL setting from the msDS-Other-Settings values of the
 * Directory Service configuration object, falling back to 900 seconds when the setting is missing,
 * malformed or unreadable.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models.ActiveDirectory;
using System;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
    public class ActiveDirectoryConfiguration : IActiveDirectoryConfiguration
    {
        private readonly IDirectoryEntryFactory directoryEntryFactory;
        private readonly ILoggerService loggerService;

        public ActiveDirectoryConfiguration(IDirectoryEntryFactory directoryEntryFactory, ILoggerService loggerService)
        {
            this.directoryEntryFactory = directoryEntryFactory;
            this.loggerService = loggerService;
        }

        /// <summary>
        /// The directory is queried on each get, and nothing is cached between reads.
        /// </summary>
        public TimeSpan DynamicObjectMinTtL
        {
            get
            {
                try
                {
                    using (IDirectoryEntry itemConfig = directoryEntryFactory.Create(AdContainerId.FromPathSegments("Directory Service", "Windows NT", "Services", "Configuration").LdapQuery))
                    {
                        var count = itemConfig.Properties.GetValueCount("msDS-Other-Settings");
                        for (int loop = 0; loop < count; loop++)
                        {
                            string raw = itemConfig.Properties.GetValueAt("msDS-Other-Settings", loop).ToString();
                            // Values that don't start with the setting name are skipped, and a
                            // matching value that fails to parse also lets the loop move on to
                            // later values.
                            if (raw.StartsWith("DynamicObjectMinTTL"))
                            {
                                // For "DynamicObjectMinTTL=900" this gives two pieces and 900
                                // seconds; "DynamicObjectMinTTL=" gives one piece because empty
                                // entries are dropped, and "a=b=c" gives three, so both are
                                // skipped.
                                string[] pieces = raw.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                                if (pieces.Length == 2)
                                {
                                    int seconds;
                                    if (int.TryParse(pieces[1], out seconds))
                                    {
                                        return TimeSpan.FromSeconds(seconds);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the getter falls through to the default instead of
                    // throwing.
                    loggerService.Error(ex, $"Unable to read DynamicObjectMinTTL: {ex.Message}");
                }

                return TimeSpan.FromSeconds(900); // default to 15 minutes
            }
        }
    }
}
