/*
 * Imports proxy settings from a YAML file into the machine's persisted local settings. Import
 * checks that the file exists, deserializes it, validates the proxy port, and only then copies the
 * proxy host, port, username and password into the current settings object through the persistence
 * update call. Failures inside the import are caught, logged and returned as messages, and an
 * empty list means the settings were applied.
 */
using CalroFen.Abstract;
using CalroFen.Models;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.Local.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace CalroFen.Concrete
{
    public class ClientSettingsImporter : IClientSettingsImporter
    {
        private readonly IFileOperations fileOperations;
        private readonly ILoggerService logger;
        private readonly IClientMachinePersistentSettings localSettingsPersist;

        public ClientSettingsImporter(IFileOperations fileOperations, ILoggerService logger, IClientMachinePersistentSettings localSettingsPersist)
        {
            this.fileOperations = fileOperations;
            this.logger = logger;
            this.localSettingsPersist = localSettingsPersist;
        }

        public IReadOnlyList<string> Import(string filename)
        {
            List<string> resultMessages = new List<string>();

            try
            {
                if (!fileOperations.FileExists(filename))
                {
                    resultMessages.Add($"YAML file ({filename}) does not exist.");
                    return resultMessages;
                }

                // Keys are matched in camel case, so a YAML key serverPort under local.proxy fills
                // Local.Proxy.ServerPort.
                ImportClientSettings importData = DeserializeYaml<ImportClientSettings>(filename);

                // Validation runs before anything is written, so an invalid file leaves the stored
                // settings unchanged.
                IReadOnlyList<string> validationMessages = ValidateSettings(importData);
                if (validationMessages.Any())
                {
                    resultMessages.AddRange(validationMessages);
                    return resultMessages;
                }

                // The current settings are read first. The update lambda ignores its argument and
                // returns this same object after the imported proxy values are written into it, so
                // fields outside the proxy settings keep their existing values.
                SelmeRioClientLocalSettings existingSettings = localSettingsPersist.LocalSettings;
                localSettingsPersist.UpdateLocalSettings(x =>
                {
                    IngestLocalSettings(importData.Local, existingSettings);
                    return existingSettings;
                });
            }
            catch (Exception e)
            {
                string friendlyMessage;
                
                // YAML parse errors are logged as a validation warning and include the parser
                // message plus any inner exception detail; every other exception is logged as an
                // error with the exception attached.
                if (e is YamlException yamlException)
                {
                    string additionalMessage = yamlException.InnerException?.Message;
                    string additionalMessageWithSeparator = !string.IsNullOrWhiteSpace(additionalMessage)
                        ? $"\r\nDetails:\r\n{additionalMessage}"
                        : string.Empty;
                    friendlyMessage = $"Unable to import settings YAML file '{filename}' because it contains syntax or typographical errors.\r\n{e.Message}{additionalMessageWithSeparator}";
                    logger.Warn(LogEventCategory.ClientUtility, LogEventFunctionalArea.Validation, friendlyMessage);
                }
                else
                {
                    friendlyMessage = $"Unable to import settings YAML file {filename}: {e.Message}";
                    logger.Error(LogEventCategory.ClientUtility, LogEventFunctionalArea.UserInterface, e, friendlyMessage);
                }

                resultMessages.Add(friendlyMessage);
            }

            return resultMessages;
        }

        /// <summary>
        /// A new deserializer is built on each call, and the StreamReader is disposed once the
        /// object has been read.
        /// </summary>
        private T DeserializeYaml<T>(string filename) where T : class
        {
            using (StreamReader reader = new StreamReader(filename))
            {
                //Can't use a static Deserializer because the builder's EnsureRootObjectIsSafe() call has a static HashTable object
                // that will throw an exception if ANY type names get added more than once. It's safe to create a new Deserializer.
                IDeserializer deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
                return deserializer.Deserialize<T>(reader);
            }
        }

        private IReadOnlyList<string> ValidateSettings(ImportClientSettings data)
        {
            List<string> messages = new List<string>();

            // Example: a port of 0 or 70000 adds a message and blocks the import, while 1 and
            // 65535 pass.
            if (data.Local.Proxy.ServerPort <1 || data.Local.Proxy.ServerPort > 65535)
            {
                messages.Add($"local.proxy.serverPort of {data.Local.Proxy.ServerPort} is out of range. Valid range is 1-65535, inclusive.");
            }

            return messages;
        }

        private void IngestLocalSettings(ImportClientSettings.LocalSettings localSettings, SelmeRioClientLocalSettings existingLocalSettings)
        {
            // Host, username and password are trimmed and blank values are stored as null; the
            // port is copied as is because validation has already bounded it.
            existingLocalSettings.ProxySettings.ServerHost = GetString(localSettings.Proxy.ServerHost);
            existingLocalSettings.ProxySettings.ServerPort = localSettings.Proxy.ServerPort;
            existingLocalSettings.ProxySettings.Username = GetString(localSettings.Proxy.Username);
            existingLocalSettings.ProxySettings.Password = GetString(localSettings.Proxy.Password);
        }

        /// <summary>
        /// Example: "  host " becomes "host", while null, empty or whitespace-only input becomes
        /// null.
        /// </summary>
        private string GetString(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            return s.Trim();
        }
    }
}
