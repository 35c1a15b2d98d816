using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SyleLioClassLib.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

// ReSharper disable InconsistentNaming

namespace ConfigurationManagementLib
{
    /// <summary>
    /// This class is designed to assist in the migration of settings from the web.config appSettings, and appSecrets custom section to the appsettings .json configuration style. 
    /// In addition, this class also assists in the migrations that are static in nature, such as LDAP Enterprise and Directory/Tenant structure, and local data migration. 
    /// </summary>
    public class WebConfigMigrationHelper
    {
        /// <summary>
        /// Defines consts that are used for logging in this class. 
        /// </summary>
        public enum Level
        {
            Critical,
            Error,
            Warning,
            Info,
            Verbose,
            Debug
        }

        /// <summary>
        /// This is the callback that were used to write data to an external source system, like a form. It allows this class to temporarily store it's message, and then call outside
        /// to externally display it, like on a form that we can use this class with.
        /// </summary>
        public delegate void WriteFormattedLogCallback(string message, Level level);

        /// <summary>
        ///     Defines the different upgrade types that can be performed by this helper class.
        /// </summary>
        public enum MigrationType
        {
            /// <summary>
            ///     Used to perform the inplace upgrade functionality.
            /// </summary>
            InPlace,

            /// <summary>
            ///     Used to perform the migration to new installation functionality.
            /// </summary>
            NewInstallation
        }

        /// <summary>
        ///     This is the callback that were used to write data to an external source system, like a form.
        ///     It allows this class to temporarily store it's message, and then call outside
        ///     to externally display it, like on a form that we can use this class with.
        /// </summary>
        public WriteFormattedLogCallback WriteFormattedLog;

        private string _databaseName = "";
        private string _serverName = "";
        private string _userName = "";
        private string _password = "";
        private string _iv = "";
        private string _salt = "";
        private string _keyType = "";
        private string _key = "";

        /// <summary>
        ///     Defines the appsettings json files, we can use to read and write to.
        /// </summary>
        public readonly string[] AppSettingsFilenames = new[] { "appsettings.local.json", "appsettings.json" };

        /// <summary>
        ///     Defines the current mfa sylelio production web.config name and folder location for the server.
        /// </summary>
        private string _currentMfaWebConfigPath = "";

        /// <summary>
        ///     Defines the current saml2 sylelio production web.config name and folder location for the server.
        /// </summary>
        private string _currentSaml2WebConfigPath = "";

        /// <summary>
        ///     This Defines the new mfa sylelio production web.config name and folder location for the server.
        /// </summary>
        private string _targetMfaWebConfigPath = "";

        /// <summary>
        ///     This Defines the new saml2 sylelio production web.config name and folder location for the server.
        /// </summary>
        private string _targetSaml2WebConfigPath = "";

        /// <summary>
        ///     Defines the static const web.config folder files, with the extended sub path, used to find the configuration
        ///     file in the new publish location.
        /// </summary>
        public const string WebConfigSubFolderMfaWebConfigPath = @"MfaServer\web.config";

        /// <summary>
        ///     Defines the static const web.config folder files, with the extended sub path, used to find the configuration
        ///     file in the new publish location.
        /// </summary>
        public const string WebConfigSubFolderSaml2WebConfigPath = @"Saml2Idp\web.config";

        /// <summary>
        ///     Defines the section path for the custom appsettings section.
        /// </summary>
        public const string AppSettingsSection = "/configuration/appSettings";

        /// <summary>
        ///     Defines the section path for the custom appsettings section.
        /// </summary>
        public const string AppSecretsSection = "/configuration/appSecrets";

        /// <summary>
        ///     Defines the section path for the connectionStrings section.
        /// </summary>
        public const string ConnectionStringsSection = "/configuration/connectionStrings";

        /// <summary>
        ///     Defines the section path for the Smtp section.
        /// </summary>
        public const string SmtpSection = "/configuration/system.net/mailSettings/smtp";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ConnectionType = "Connection.ConnectionType";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string DatabaseNameKey = "Connection.Database";

        /// <summary>
        ///     Defines the Database key in the connection string.
        /// </summary>
        public const string ConfigConnectionStringDatabaseNameKey = "initial catalog";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ServerNameKey = "Connection.Server";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ConfigConnectionStringServerNameKey = "data source";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string UserNameKey = "Connection.Username";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ConfigConnectionStringUserNameKey = "uid";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string PasswordKey = "Connection.Password";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ConfigConnectionStringPasswordKey = "pwd";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string EncIvKey = "System.IV";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string EncSalt = "System.Salt";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string EncKeyType = "System.KeyType";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string EncKey = "System.Key";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string AuthServerUrlKey = "Authorization.ServerURL";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string Fido2EndPointKey = "FIDO2.ServerEndPoint";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string FidoPasswordlessEnabledKey = "FIDO.PasswordlessEnabled";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string FidoSecondFactorEnabledKey = "FIDO.SecondFactorEnabled";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string Fido2ServerEndPointTimeoutSecondsKey = "FIDO2.ServerEndPointTimeoutSeconds";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string Fido2AllowTemporaryOtpKey = "FIDO2.AllowTemporaryOTP";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string Fido2AllowTemporaryOtpLengthKey = "FIDO2.AllowTemporaryOTPLength";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string IgnoreSystemAllowAdminsToActivateFido2TokensKey = "IGNORE.System.AllowAdminsToActivateFido2Tokens";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ApiServerBaseUrlKey = "ApiServer.BaseURL";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string ApiServerInternalBaseUrlKey = "ApiServer.InternalBaseURL";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string MfaServerLicenceFilename = "IGNORE.MfaServerLicence.Filename";

        /// <summary>
        ///     Defines the label and key in the custom appsettings section.
        /// </summary>
        public const string MfaServerLicenceFilePath = "IGNORE.MfaServerLicence.FilePath";

        private XmlDocument _currentMfaDocument;
        private XmlDocument _newMfaDocument;
        private XmlDocument? _currentSaml2Document;
        private XmlDocument? _newSaml2Document;
        private bool _verboseMode;
        private MigrationType _upgradeType;
        private bool _databaseSettingsFoundInAppSettings;

        /// <summary>
        ///     A safe way where we can check to see if the callback is hooked up. If it is we by default write to it. The UI can
        ///     then display
        ///     the logic, but this class can also write to the log manager, as we do by default here. This way the callback
        ///     object could be null and
        ///     it won't matter.
        /// </summary>
        public void WriteLogInfo(string message)
        {
            
            WriteFormattedLog?.Invoke(message, Level.Info);
            Logging.WriteTraceFile("ConfigurationMigrationTool", "INFO | " + message);
        }

        /// <summary>
        ///     A safe way where we can check to see if the callback is hooked up. If it is we by default write to it. The UI can
        ///     then display
        ///     the logic, but this class can also write to the log manager, as we do by default here. This way the callback
        ///     object could be null and
        ///     it won't matter.
        /// </summary>
        public void WriteLogError(string message)
        {
            WriteFormattedLog?.Invoke(message, Level.Error);
            Logging.WriteTraceFile("ConfigurationMigrationTool", "ERROR | " + message);

        }

        /// <summary>
        ///     A safe way where we can check to see if the callback is hooked up. If it is we by default write to it. The UI can
        ///     then display
        ///     the logic, but this class can also write to the log manager, as we do by default here. This way the callback
        ///     object could be null and
        ///     it won't matter.
        /// </summary>
        public void WriteLogWarning(string message)
        {
            WriteFormattedLog?.Invoke(message, Level.Warning);
            Logging.WriteTraceFile("ConfigurationMigrationTool", "WARNING | " + message);
        }

        /// <summary>
        ///     A safe way where we can check to see if the callback is hooked up. If it is we by default write to it. The UI can
        ///     then display
        ///     the logic, but this class can also write to the log manager, as we do by default here. This way the callback
        ///     object could be null and
        ///     it won't matter.
        /// </summary>
        public void WriteLogDebug(string message)
        {
            WriteFormattedLog?.Invoke(message, Level.Debug);
            Logging.WriteTraceFile("ConfigurationMigrationTool", "DEBUG | " + message);
        }

        /// <summary>
        ///     Gets the key, value pair data from a specific named section from the current and new web.config files.We use these
        ///     values
        ///     to compare across different configuration files.
        /// </summary>
        /// <param name="configDocument">The config xml document.</param>
        /// <param name="sectionPath">The section path.</param>
        /// <param name="xmlKeyName">Name of the XML key.</param>
        /// <param name="xmlKeyValueName">Name of the XML key value.</param>
        /// <param name="sectionConfig">The section configuration.</param>
        /// <param name="warnings">The warnings.</param>
        /// <returns>True if this function succeeds.</returns>
        public bool GetSectionSetting(
            XmlDocument configDocument, 
            string sectionPath, 
            string xmlKeyName, 
            string xmlKeyValueName,
            out Dictionary<string, string> sectionConfig, 
            out List<string> warnings)
        {
            sectionConfig = new Dictionary<string, string>();
            warnings = new List<string>();

            if (configDocument.DocumentElement == null)
            {
                return false;
            }
            
            var section = configDocument.DocumentElement.SelectSingleNode(sectionPath);
            // Any section element that exists has a non-null Attributes collection, so this only
            // rejects a missing section; an empty section passes and yields an empty dictionary.
            if (section?.Attributes == null)
            {
                warnings.Add("ERROR - Section " + sectionPath + " is invalid or has no attributes. Make sure you have the correct path.");
                return false;
            }
            foreach (XmlNode node in section)
            {
                if (node.Attributes == null)
                {
                    continue;
                }

                // Appsettings and appSecrets entries need at least key and value; three attributes
                // are allowed only for connectionStrings, where the third holds the provider
                // name. Any other node with three attributes is skipped, while four or more pass
                // this check.
                if (node.Attributes.Count < 2 ||
                    (node.Attributes.Count == 3 && !sectionPath.Equals(ConnectionStringsSection)))
                {
                    warnings.Add(
                        $"This node {node.Name} {node.InnerXml} does not have at least two attributes. It has {node.Attributes.Count} attributes and is being bypassed.");
                    continue;
                }

                // The first attribute is taken as the key whatever its name; the name check only
                // decides whether an empty key is reported and skipped.
                if (node.Attributes[0].Name.Equals(xmlKeyName) &&
                    node.Attributes[0].InnerText.Equals(""))
                {
                    warnings.Add(xmlKeyName + "=node.Attributes[0][" + xmlKeyName + "] has no key value and is being bypassed.");
                    continue;
                }

                // A key with an empty value is reported and skipped only when the second
                // attribute's name matches xmlKeyValueName; otherwise the value is read even if it
                // is empty.
                var key = node.Attributes[0].InnerText;

                if (node.Attributes[1].Name.Equals(xmlKeyValueName) &&
                    node.Attributes[1].InnerText.Equals(""))
                {
                    warnings.Add(xmlKeyName + "=" + key + " has no value and is being bypassed.");
                    continue;
                }

                // For connectionStrings the value is read by its attribute name, whatever the
                // attribute order.
                var value = sectionPath.Equals(ConnectionStringsSection) ? node.Attributes[xmlKeyValueName].InnerText : node.Attributes[1].InnerText;

                // A duplicate key throws from Dictionary.Add; the first value wins and the
                // duplicate becomes a warning rather than stopping the scan.
                try
                {
                    sectionConfig.Add(key, value);
                }
                catch (Exception x)
                {
                    warnings.Add("Error adding key=" + key + " error=" + x.Message);
                }
            }
            return true;
        }

        public bool CreateNewInstallationConfigFiles(MigrationType migrationType, string currentDir, string newDir)
        {
            // The migrationType argument is ignored; this always runs a new-installation sync with
            // preview and verbose mode off.
            return SyncConfigFiles(MigrationType.NewInstallation, currentDir, newDir, false, false);
        }

        /// <summary>
        /// appSecrets values, connection strings and the appSettings database password, key, IV
        /// and salt are masked in the log; other appSettings values are written as they are.
        /// </summary>
        private static string GetMaskedGetKeyValue(string sectionName, string keyName, string keyValue)
        {
            var maskedKeyValue = keyValue;
            
            if (sectionName.Equals(AppSecretsSection) || sectionName.Equals(ConnectionStringsSection) ||
                PasswordKey.Equals(keyName) || EncKey.Equals(keyName) || EncIvKey.Equals(keyName) || EncSalt.Equals(keyName))
            {
                maskedKeyValue = maskedKeyValue.Mask(2, '*');
            }

            return maskedKeyValue;
        }

        private void ShowSectionInfo(string sectionName, Dictionary<string, string> sectionConfig)
        {
            if (!_verboseMode)
            {
                return;
            }

            WriteLogInfo("Section " + sectionName + " name has these keys.");
            foreach (var keyValue in sectionConfig)
            {
                WriteLogInfo("Section " + sectionName + " key=" + keyValue.Key + " value=" +
                             GetMaskedGetKeyValue(sectionName, keyValue.Key, keyValue.Value) + ".");
            }
        }

        private void ShowSectionWarnings(string sectionName, List<string> warnings)
        {
            if (_verboseMode)
            {
                WriteLogWarning("Section " + sectionName + " name has these warnings.");
                foreach (var warning in warnings)
                {
                    WriteLogWarning("Section " + sectionName + " warning=" + warning + ".");
                }
            }

            // Warnings are cleared even when not shown, so the same list can be reused by the next
            // call without carrying old entries.
            warnings.Clear();
        }

        private void ShowSectionErrors(string sectionName, List<string> errors)
        {
            if (_verboseMode)
            {
                WriteLogError("Section " + sectionName + " name has these errors.");
                foreach (var error in errors)
                {
                    WriteLogError("Section " + sectionName + " error=" + error + ".");
                }
            }

            // Errors are cleared even when not shown, for the same reason as the warnings.
            errors.Clear();
        }

        /// <summary>
        ///     Gets the name of the database data source.
        /// </summary>
        /// <value>
        ///     The name of the database data source.
        /// </value>
        public string DatabaseName => _databaseName;

        /// <summary>
        ///     Gets the name of the database server.
        /// </summary>
        /// <value>
        ///     The name of the database server.
        /// </value>
        public string ServerName => _serverName;

        /// <summary>
        ///     Gets the name of the database user.
        /// </summary>
        /// <value>
        ///     The name of the database user.
        /// </value>
        public string UserName => _userName;

        /// <summary>
        ///     Gets the database password.
        /// </summary>
        /// <value>
        ///     The database password.
        /// </value>
        public string Password => _password;

        /// <summary>
        ///     Gets the iv key.
        /// </summary>
        /// <value>
        ///     The iv key.
        /// </value>
        public string Iv => _iv;

        /// <summary>
        ///     Gets the salt.
        /// </summary>
        /// <value>
        ///     The salt.
        /// </value>
        public string Salt => _salt;

        /// <summary>
        ///     Gets the type of the key.
        /// </summary>
        /// <value>
        ///     The type of the key.
        /// </value>
        public string KeyType => _keyType;

        /// <summary>
        ///     Gets the key.
        /// </summary>
        /// <value>
        ///     The key.
        /// </value>
        public string Key => _key;

        /// <summary>
        /// This function tries to locate an appsettings.json file in the supplied directory. The file that will be found will first be searched for the file appsettings.local.json.  If that file
        /// is not found then the file appsettings.json will be searched for. If neither file is found then both returned values are null.
        /// </summary>
        public (string? AppsettingsBody, string? FoundPath) FindAppSettingsFile(string updatedProductionFolder)
        {
            foreach (var filename in AppSettingsFilenames)
            {
                var file = Path.Combine(updatedProductionFolder, filename);
                if (File.Exists(file))
                {
                    return (File.ReadAllText(file), file);
                }
            }
            return (null, null);
        }

        private bool CreateNewAppSettingsJson(string updatedProductionFolder, bool preview)
        {
            var path = string.Empty;

            try
            {
                // The Fido2Server folder is searched first and ApiServer only when no settings
                // text was found there; within each folder appsettings.local.json wins over
                // appsettings.json.
                var (appSettingsBody, foundPath) = FindAppSettingsFile(Path.Combine(updatedProductionFolder, "Fido2Server"));
                path = foundPath;

                if (string.IsNullOrEmpty(appSettingsBody))
                {
                    (appSettingsBody, foundPath) = FindAppSettingsFile(Path.Combine(updatedProductionFolder, "ApiServer"));
                    path = foundPath;
                    if (string.IsNullOrEmpty(appSettingsBody))
                    {
                        WriteLogInfo("Could not locate appsettings.json to upgrade. You might have to do that manually. ");
                        return false;
                    }
                }

                // One backup per file is kept; the "-bkup" copy of the earlier run is deleted
                // before the new one is made.
                var backupFilePath = path + "-bkup";
                var jsonSerializerSettings = new JsonSerializerSettings()
                {
                    Converters = new List<JsonConverter>() { new ExpandoObjectConverter(), new Newtonsoft.Json.Converters.StringEnumConverter() }
                };

                // Capitalised boolean words are lowered to plain text before parsing so the JSON
                // parser accepts them. The replace applies to the whole text, so a string value
                // that contains "True" or "False" is changed as well.
                appSettingsBody = appSettingsBody.Replace("False", "false");
                appSettingsBody = appSettingsBody.Replace("FALSE", "false");
                appSettingsBody = appSettingsBody.Replace("True", "true");
                appSettingsBody = appSettingsBody.Replace("TRUE", "true");

                // With ExpandoObjectConverter the result is an ExpandoObject, so the member access
                // below is resolved at run time. A missing parent object such as ConnectionStrings
                // or AppSettings.KeyManagement throws, and the catch below logs it and returns
                // false.
                dynamic configJson = Newtonsoft.Json.JsonConvert.DeserializeObject(appSettingsBody, jsonSerializerSettings);

                if (configJson != null)
                {
                    // Each value is replaced only when the key already exists in the file; no new
                    // JSON keys are created here.
                    if (configJson.ConnectionStrings.MFA != null)
                    {
                        configJson.ConnectionStrings.MFA = ReplaceConnectionStringValues(configJson.ConnectionStrings.MFA.ToString());
                    }
                    WriteLogInfo("Section ConnectionStrings setting=config.ConnectionStrings.MFA.");

                    if (configJson.ConnectionStrings.FIDOMDS != null)
                    {
                        configJson.ConnectionStrings.FIDOMDS = ReplaceConnectionStringValues(configJson.ConnectionStrings.FIDOMDS.ToString());
                    }
                    WriteLogInfo("Section ConnectionStrings setting=config.ConnectionStrings.FIDOMDS.");

                    if (configJson.AppSettings.KeyManagement.IV != null)
                    {
                        configJson.AppSettings.KeyManagement.IV = _iv;
                    }
                    WriteLogInfo("Section AppSettings setting=config.AppSettings.IV");

                    if (configJson.AppSettings.KeyManagement.Salt != null)
                    {
                        configJson.AppSettings.KeyManagement.Salt = _salt;
                    }
                    WriteLogInfo("Section AppSettings setting=config.AppSettings.Salt");

                    if (configJson.AppSettings.KeyManagement.KeyType != null)
                    {
                        configJson.AppSettings.KeyManagement.KeyType = _keyType;
                    }
                    WriteLogInfo("Section AppSettings setting=config.AppSettings.KeyType");

                    // The local key is written only when the key type, as set just above from
                    // _keyType, is "SyleLioLocal".
                    if (configJson.AppSettings.KeyManagement.KeyType.ToString().Equals("SyleLioLocal"))
                    {
                        if (configJson.AppSettings.KeyManagement.SyleLioLocal.Key != null)
                        {
                            configJson.AppSettings.KeyManagement.SyleLioLocal.Key = _key;
                        }
                    }
                    WriteLogInfo("Section AppSettings setting=config.AppSettings.SyleLioLocal.Key");

                    // Preview returns after the values are changed in memory but before any backup
                    // or write, so nothing on disk changes.
                    if (preview)
                    {
                        return true;
                    }

                    var js = new JsonSerializer();
                    js.Converters.Add(new JavaScriptDateTimeConverter());
                    js.Formatting = Newtonsoft.Json.Formatting.Indented;

                    WriteLogInfo(">>> Deleting any old backups of " + backupFilePath);
                    File.Delete(backupFilePath);
                    WriteLogInfo(">>> Copying backup of " + path + " to " + backupFilePath);
                    File.Copy(path!, backupFilePath);

                    // The file is rewritten in full as indented UTF-8. The StreamWriter is created
                    // with the UTF-8 encoding instance that emits a byte order mark.
                    using (var sw = new StreamWriter(path!, false, Encoding.UTF8))
                    using (JsonWriter writer = new JsonTextWriter(sw))
                    {
                        js.Serialize(writer, configJson);
                    }
                }
            }
            catch (Exception x)
            {
                WriteLogError("<<< - Updating " + path + " has errors. error=" + x.Message);
                return false;
            }

            WriteLogInfo("<<< Updating " + path + " DONE.");
            return true;
        }

        /// <summary>
        ///     Gets the current mfa web configuration path.
        /// </summary>
        /// <value>
        ///     The current mfa web configuration path.
        /// </value>
        public string CurrentMfaWebConfigPath => _currentMfaWebConfigPath;

        /// <summary>
        ///     Gets the current saml2 web configuration path.
        /// </summary>
        /// <value>
        ///     The current saml2 web configuration path.
        /// </value>
        public string CurrentSaml2WebConfigPath => _currentSaml2WebConfigPath;

        /// <summary>
        ///     Gets the target mfa web configuration path.
        /// </summary>
        /// <value>
        ///     The target mfa web configuration path.
        /// </value>
        public string TargetMfaWebConfigPath => _targetMfaWebConfigPath;

        /// <summary>
        ///     Gets the target saml2 web configuration path.
        /// </summary>
        /// <value>
        ///     The target saml2 web configuration path.
        /// </value>
        public string TargetSaml2WebConfigPath => _targetSaml2WebConfigPath;

        /// <summary>
        /// These are fixed defaults for keys a newer installation expects.
        /// ProcessAppSettingsUpdateItems drops the ones already present and points the three URL
        /// keys at the auth server URL.
        /// </summary>
        private Dictionary<string, string> GetInPlaceUpgradeDictionaryNewItems()
        {
            return new()
            {
                { ApiServerBaseUrlKey, "https://new-api-server.com" },
                { ApiServerInternalBaseUrlKey, "https://internal-new-api-server.com" },
                { Fido2EndPointKey, "https://new-fido2-endpoint.com" },
                { FidoPasswordlessEnabledKey, "true" },
                { FidoSecondFactorEnabledKey, "true" },
                { Fido2ServerEndPointTimeoutSecondsKey, "10" },
                { Fido2AllowTemporaryOtpKey, "FALSE" },
                { Fido2AllowTemporaryOtpLengthKey, "8" },
                { MfaServerLicenceFilename, "" },
                { MfaServerLicenceFilePath, "" },
                { IgnoreSystemAllowAdminsToActivateFido2TokensKey, "FALSE" },
            };
        }

        private bool ProcessAppSettingsUpdateItems(Dictionary<string, string>? sectionConfig, Dictionary<string, string>? newItems)
        {
            if (sectionConfig == null || newItems == null)
            {
                WriteLogError("Section config or new items dictionary is null.");
                return false;
            }

            // The indexer throws KeyNotFoundException when Authorization.ServerURL is missing, so
            // that key is required here.
            var authSetting = sectionConfig[AuthServerUrlKey];
            authSetting = authSetting?.Replace("AuthServer/", "");

            var removeFromNewItems = new List<string>();
            var updateUrlToUseAuthSettings = new List<string>();

            foreach (var newItem in newItems)
            {
                if (sectionConfig.ContainsKey(newItem.Key))
                {
                    removeFromNewItems.Add(newItem.Key);
                }
                else if (newItem.Key.Equals(Fido2EndPointKey) || newItem.Key.Equals(ApiServerBaseUrlKey) || newItem.Key.Equals(ApiServerInternalBaseUrlKey))
                {
                    updateUrlToUseAuthSettings.Add(newItem.Key);
                }
            }

            // Removals and URL updates are collected first and applied after the loop, because a
            // dictionary cannot be changed while it is being enumerated.
            foreach (var key in removeFromNewItems)
            {
                newItems.Remove(key);
            }

            foreach (var key in updateUrlToUseAuthSettings)
            {
                newItems[key] = authSetting;
            }

            return true;
        }

        private bool ProcessAppSettingsUrlItems(Dictionary<string, string>? sectionConfig)
        {
            if (sectionConfig == null)
            {
                WriteLogError("Section config or new items dictionary is null.");
                return false;
            }

            // The indexer throws when Authorization.ServerURL is missing; the exception is caught
            // by ProcessAppSettingsSection, which then fails that section.
            var authSetting = sectionConfig[AuthServerUrlKey];
            authSetting = authSetting?.Replace("AuthServer/", "");

            var internalApiServer = authSetting;
            // The internal API URL falls back to the FIDO2 endpoint when one exists, and otherwise
            // to the auth server URL with "AuthServer/" removed.
            if (!sectionConfig.ContainsKey(ApiServerInternalBaseUrlKey))
            {
                if (sectionConfig.ContainsKey(Fido2EndPointKey))
                {
                    internalApiServer = sectionConfig[Fido2EndPointKey];
                }
                sectionConfig.Add(ApiServerInternalBaseUrlKey, internalApiServer);
            }

            if (!sectionConfig.ContainsKey(ApiServerBaseUrlKey))
            {
                sectionConfig.Add(ApiServerBaseUrlKey, authSetting);
            }

            return true;
        }

        /// <summary>
        /// Only missing keys are filled from the fields, so existing values in the section are
        /// never overwritten here.
        /// </summary>
        private bool SetSecretsSettings(Dictionary<string, string>? sectionConfig)
        {
            if (sectionConfig == null)
            {
                WriteLogError("Section config or new items dictionary is null.");
                return false;
            }

            if (!sectionConfig.ContainsKey(DatabaseNameKey))
            {
                sectionConfig[DatabaseNameKey] = _databaseName;
            }

            if (!sectionConfig.ContainsKey(ServerNameKey))
            {
                sectionConfig[ServerNameKey] = _serverName;
            }

            if (!sectionConfig.ContainsKey(UserNameKey))
            {
                sectionConfig[UserNameKey] = _userName;
            }

            if (!sectionConfig.ContainsKey(PasswordKey))
            {
                sectionConfig[PasswordKey] = _password;
            }

            if (!sectionConfig.ContainsKey(EncSalt))
            {
                sectionConfig[EncSalt] = _salt;
            }

            if (!sectionConfig.ContainsKey(EncKey))
            {
                sectionConfig[EncKey] = _key;
            }

            if (!sectionConfig.ContainsKey(EncIvKey))
            {
                sectionConfig[EncIvKey] = _iv;
            }

            if (!sectionConfig.ContainsKey(EncKeyType))
            {
                sectionConfig[EncKeyType] = _keyType;
            }

            return true;
        }

        public bool GetSecretsSettings(Dictionary<string, string>? sectionConfig)
        {
            if (sectionConfig == null)
            {
                WriteLogError("Section config or new items dictionary is null.");
                return false;
            }

            // The database name is required. Without it nothing is copied and the method returns
            // false. Each other value is copied only when its key exists, so a field from an
            // earlier read is kept when its key is absent.
            if (sectionConfig.TryGetValue(DatabaseNameKey, out var value))
            {
                _databaseName = value;
                // An empty database name still overwrites the field before the method returns
                // false.
                if (string.IsNullOrEmpty(_databaseName))
                {
                    return false;
                }

                if (sectionConfig.TryGetValue(ServerNameKey, out var name))
                {
                    _serverName = name;
                }

                if (sectionConfig.TryGetValue(UserNameKey, out var key))
                {
                    _userName = key;
                }

                if (sectionConfig.TryGetValue(PasswordKey, out var password))
                {
                    _password = password;
                }

                if (sectionConfig.TryGetValue(EncSalt, out var salt))
                {
                    _salt = salt;
                }

                if (sectionConfig.TryGetValue(EncKey, out var key1))
                {
                    _key = key1;
                }
                
                if (sectionConfig.TryGetValue(EncIvKey, out var iv))
                {
                    _iv = iv;
                }

                if (sectionConfig.TryGetValue(EncKeyType, out var keyType))
                {
                    _keyType = keyType;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        public bool PerformInplaceUpgradeEx(string currentProductionFolder, string newProductionFolder, bool preview, bool verboseMode = false)
        {
            return SyncConfigFiles(MigrationType.InPlace, currentProductionFolder, newProductionFolder, preview, verboseMode);
        }

        /// <summary>
        ///     Performs the inplace upgrade. This function reads from the current production folder configuration files, and will
        ///     create a new array of
        ///     configuration sections with override values, that will then be saved, as an upgrade to the configuration files. The
        ///     update we be saved
        ///     prior to saving a special -bkup version of the file.
        /// </summary>
        /// <param name="currentProductionFolder">The current production folder.</param>
        /// <param name="preview">if set to <c>true</c>[preview].</param>
        /// <param name="verboseMode">if set to <c>true</c> [verbose mode].</param>
        public bool PerformInplaceUpgrade(string currentProductionFolder, bool preview, bool verboseMode = false)
        {
            _verboseMode = verboseMode;

            WriteLogInfo("Validating folder settings...");
            if (!ValidateCurrentProductionFolderStructure(currentProductionFolder))
            {
                WriteLogError("Due to previous errors I cannot continue.");
                return false;
            }

            WriteLogInfo("Validating configuration files...");
            if (string.IsNullOrEmpty(_currentMfaWebConfigPath))
            {
                WriteLogError($"{_currentMfaWebConfigPath} is not set. I will not be updating that file.");
            }
            else if (!TryLoadXmlDocument(_currentMfaWebConfigPath, out _currentMfaDocument))
            {
                WriteLogError("Due to previous errors I cannot continue.");
                return false;
            }
            if (string.IsNullOrEmpty(_currentSaml2WebConfigPath))
            {
                WriteLogError($"{_currentSaml2WebConfigPath} is not set. I will not be updating that file.");
            }
            else if (!TryLoadXmlDocument(_currentSaml2WebConfigPath, out _currentSaml2Document))
            {
                WriteLogError("Due to previous errors I cannot continue.");
                return false;
            }

            WriteLogInfo("Starting inplace upgrade....");

            // **** AppSettings SECTION ****
            try
            {
                WriteLogInfo("Reading " + currentProductionFolder + " - " + AppSettingsSection + " ...");

                if (_currentMfaDocument != null)
                {
                    var newItems = GetInPlaceUpgradeDictionaryNewItems();

                    // Read in from the current web.config for production the settings that were is in that section.
                    GetSectionSetting(_currentMfaDocument, AppSettingsSection, "key", "value", out var currentAppSettingswebConfig, out var warnings);
                    ShowSectionWarnings(AppSettingsSection, warnings);

                    ProcessAppSettingsUpdateItems(currentAppSettingswebConfig, newItems);

                    if (newItems.Count == 0)
                    {
                        WriteLogInfo("No new items to update in " + AppSettingsSection);
                    }

                    // The return value records whether database settings came from appSettings;
                    // when it is true, later appSecrets passes do not overwrite the credential
                    // fields.
                    _databaseSettingsFoundInAppSettings = GetSecretsSettings(currentAppSettingswebConfig);
                    WriteLogInfo($"DatabaseFoundInAppSettings={_databaseSettingsFoundInAppSettings}");

                    WriteLogInfo("Updating " + _targetMfaWebConfigPath + " ...");

                    UpdateSectionItems(AppSettingsSection, _currentMfaDocument, newItems, "key", "value", out warnings, this);

                    if (warnings != null)
                    {
                        WriteLogWarning("Showing update warnings for current config file");
                    }

                    WriteLogInfo(" Updating " + _targetMfaWebConfigPath + " DONE");
                }

                if (_currentSaml2Document != null)
                {
                    var newItems = GetInPlaceUpgradeDictionaryNewItems();

                    WriteLogInfo("Updating " + _targetSaml2WebConfigPath + " ...");

                    // Read in from the current web.config for production the settings that were is in that section.
                    GetSectionSetting(_currentSaml2Document, AppSettingsSection, "key", "value", out var currentAppSettingswebConfig, out var warnings);
                    ShowSectionWarnings(AppSettingsSection, warnings);

                    ProcessAppSettingsUpdateItems(currentAppSettingswebConfig, newItems);

                    if (newItems.Count == 0)
                    {
                        WriteLogInfo("No new items to update in " + AppSettingsSection);
                    }

                    if (!_databaseSettingsFoundInAppSettings)
                    {
                        _databaseSettingsFoundInAppSettings = GetSecretsSettings(currentAppSettingswebConfig);
                    }

                    WriteLogInfo($"DatabaseFoundInAppSettings={_databaseSettingsFoundInAppSettings}");

                    WriteLogInfo("Updating " + _targetMfaWebConfigPath + " ...");
                    UpdateSectionItems(AppSettingsSection, _currentSaml2Document, newItems, "key", "value", out warnings, this);

                    if (warnings != null)
                    {
                        WriteLogWarning("Showing update warnings for current config file");
                    }

                    WriteLogInfo(" Updating " + _targetSaml2WebConfigPath + " DONE");
                }
            }
            catch (Exception x)
            {
                WriteLogError("Section " + AppSettingsSection + " has errors. error=" + x.Message);
                return false;
            }

            // **** AppSecrets SECTION ****
            try
            {
                WriteLogInfo("Reading " + currentProductionFolder + " - " + AppSecretsSection + " ...");

                if (_currentMfaDocument != null)
                {
                    // Read in from the current web.config for production the settings that were is in that section.
                    GetSectionSetting(_currentMfaDocument, AppSecretsSection, "key", "value", out var currentSetting, out var warnings);
                    ShowSectionInfo(AppSecretsSection, currentSetting);
                    ShowSectionWarnings(AppSecretsSection, warnings);

                    // The fields are used only when the secrets section has no database name;
                    // SetSecretsSettings then fills only the keys that are missing.
                    if (!currentSetting.ContainsKey(DatabaseNameKey))
                    {
                        SetSecretsSettings(currentSetting);
                    }

                    WriteLogInfo("Reading " + currentProductionFolder + " DONE");

                    WriteLogInfo("Updating " + _currentMfaWebConfigPath + " ...");
                    UpdateSectionItems(AppSecretsSection, _currentMfaDocument, currentSetting, "key", "value", out warnings, this);

                    ShowSectionWarnings(AppSecretsSection, warnings);
                }

                if (_currentSaml2Document != null)
                {
                    // Read in from the current web.config for production the settings that were is in that section.
                    GetSectionSetting(_currentMfaDocument, AppSecretsSection, "key", "value", out var currentSetting, out var warnings);
                    ShowSectionInfo(AppSecretsSection, currentSetting);
                    ShowSectionWarnings(AppSecretsSection, warnings);

                    if (!currentSetting.ContainsKey(DatabaseNameKey))
                    {
                        SetSecretsSettings(currentSetting);
                    }

                    WriteLogInfo("Reading " + currentProductionFolder + " DONE");

                    WriteLogInfo("Updating " + _currentSaml2WebConfigPath + " ...");

                    UpdateSectionItems(AppSecretsSection, _currentSaml2Document, currentSetting, "key", "value", out warnings, this);

                    ShowSectionWarnings(AppSecretsSection, warnings);

                    WriteLogInfo(" Updating " + _targetSaml2WebConfigPath + " DONE");
                }
            }
            catch (Exception x)
            {
                WriteLogError(" - Section " + AppSecretsSection + " has errors. error=" + x.Message);
                return false;
            }

            WriteLogInfo("Copying backup of  " + _currentMfaWebConfigPath + " to " + _currentMfaWebConfigPath + "-old");
            File.Copy(_currentMfaWebConfigPath, _currentMfaWebConfigPath + "-old");
            WriteLogInfo("Saving changes to " + _currentMfaWebConfigPath + "....");
            _currentMfaDocument.Save(_currentMfaWebConfigPath);

            WriteLogInfo(" Saving changes to " + _currentMfaWebConfigPath + ". DONE");

            return true;
        }
        /// <summary>
        ///     Validates the current production folder structure, sets the file path for the web.configs (root and Saml2.Idp)  
        ///     This supports the new setup structure used by the ServiceManagement sureLink Utility.
        /// </summary>
        /// <param name="currentProductionFolder">The current production folder.</param>
        /// <returns>
        ///     Returns true if that function passes.
        /// </returns>
        public bool ValidateCurrentProductionFolderStructure(string? currentProductionFolder)
        {
            if (string.IsNullOrEmpty(currentProductionFolder))
            {
                WriteLogError(currentProductionFolder + " is empty. Nothing to upgrade.");
                return false;
            }

            if (!Directory.Exists(currentProductionFolder))
            {
                WriteLogError(currentProductionFolder + " does not exist. Nothing to upgrade.");
                return false;
            }

            // An empty result means no MfaServer\web.config was found; the root folder is then
            // checked for an older flat layout before the method fails.
            _currentMfaWebConfigPath = Util.CheckForValidSubFolder(currentProductionFolder, WebConfigSubFolderMfaWebConfigPath, out var errorMessage);
            if (string.IsNullOrEmpty(_currentMfaWebConfigPath))
            {
                // Check for legacy installation (web.config in root folder)
                var rootWebConfigPath = Path.Combine(currentProductionFolder!, "web.config");
                if (File.Exists(rootWebConfigPath))
                {
                    // Validate it's actually an MFA server installation by checking for System.Key
                    if (IsLegacyMfaServerInstallation(rootWebConfigPath))
                    {
                        WriteLogInfo("Detected legacy installation: Root folder contains MFA server web.config.");
                        
                        // Restructuring moves files on disk before the sync starts, so it runs
                        // even when the later steps are in preview mode.
                        if (!RestructureLegacyInstallation(currentProductionFolder, out var restructureError))
                        {
                            WriteLogError($"Failed to restructure legacy installation: {restructureError}");
                            return false;
                        }
                        
                        // Retry validation after restructuring
                        _currentMfaWebConfigPath = Util.CheckForValidSubFolder(currentProductionFolder, WebConfigSubFolderMfaWebConfigPath, out errorMessage);
                        if (string.IsNullOrEmpty(_currentMfaWebConfigPath))
                        {
                            WriteLogError($"Failed to validate restructured installation. {errorMessage}");
                            return false;
                        }
                        
                        WriteLogInfo("Legacy installation successfully restructured and validated.");
                    }
                    else
                    {
                        // web.config exists but doesn't have System.Key - not a valid MFA server installation
                        WriteLogError("Found web.config in root folder but it is not a valid MFA server installation (missing System.Key).");
                        WriteLogError("This folder does not appear to contain a PelreZa MFA Server installation.");
                        WriteLogError("Please verify you have selected the correct production folder.");
                        return false;
                    }
                }
                else
                {
                    // No web.config found in standard locations
                    WriteLogError("No valid MFA Server installation found in: " + currentProductionFolder);
                    WriteLogError("");
                    WriteLogError("Expected one of the following:");
                    WriteLogError($"  1. Modern installation: {Path.Combine(currentProductionFolder, "MfaServer", "web.config")}");
                    WriteLogError($"  2. Legacy installation:  {rootWebConfigPath}");
                    WriteLogError("");
                    
                    // List folder contents to help users understand what's in the folder
                    try
                    {
                        var folders = Directory.GetDirectories(currentProductionFolder!);
                        var files = Directory.GetFiles(currentProductionFolder!);
                        
                        if (folders.Length == 0 && files.Length == 0)
                        {
                            WriteLogError("The folder is EMPTY. It may have been deleted or moved.");
                        }
                        else
                        {
                            WriteLogInfo($"Folder contents ({folders.Length} folders, {files.Length} files):");
                            foreach (var folder in folders)
                            {
                                WriteLogInfo($"  [DIR]  {Path.GetFileName(folder)}");
                            }
                            foreach (var file in files)
                            {
                                WriteLogInfo($"  [FILE] {Path.GetFileName(file)}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLogWarning("Could not list folder contents: " + ex.Message);
                    }
                    
                    WriteLogError("");
                    WriteLogError("Please verify you have selected the correct production folder.");
                    return false;
                }
            }

            _currentSaml2WebConfigPath = Util.CheckForValidSubFolder(currentProductionFolder, WebConfigSubFolderSaml2WebConfigPath, out errorMessage);
            if (string.IsNullOrEmpty(_currentSaml2WebConfigPath))
            {
                // A missing Saml2Idp config is only a warning; the SAML2 path stays empty and
                // later steps skip that document.
                WriteLogWarning("No Saml2Idp web.config found. This component may not be installed in this environment.");
            }

            return true;
        }
        /// <summary>
        ///     Checks if the web.config at the specified path is a valid legacy MFA server installation.
        ///     Validates by checking for System.Key in appSettings or appSecrets sections.
        /// </summary>
        private bool IsLegacyMfaServerInstallation(string webConfigPath)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(webConfigPath);

                if (doc.DocumentElement == null)
                {
                    return false;
                }

                // Check both appSettings and appSecrets sections for System.Key
                if (CheckSectionForSystemKey(doc, AppSettingsSection, webConfigPath))
                {
                    return true;
                }

                if (CheckSectionForSystemKey(doc, AppSecretsSection, webConfigPath))
                {
                    return true;
                }

                WriteLogInfo($"System.Key not found in appSettings or appSecrets in {webConfigPath}");
                return false;
            }
            catch (Exception ex)
            {
                WriteLogWarning($"Could not validate legacy installation at {webConfigPath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        ///     Checks if a specific section contains the System.Key entry.
        /// </summary>
        private bool CheckSectionForSystemKey(XmlDocument configDoc, string sectionPath, string webConfigPath)
        {
            XmlNode? section = configDoc.DocumentElement?.SelectSingleNode(sectionPath);
            if (section == null)
            {
                return false;
            }

            foreach (XmlNode node in section.ChildNodes)
            {
                // The key match ignores case, so "system.key" also identifies the installation.
                if (node.Attributes?["key"] != null && 
                    node.Attributes["key"]!.Value.Equals(EncKey, StringComparison.OrdinalIgnoreCase))
                {
                    WriteLogInfo($"Found System.Key in {sectionPath} section in web.config at {webConfigPath}, confirming legacy MFA server installation.");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Restructures a legacy installation from flat structure to subfolder structure.
        ///     Moves all existing files into an MfaServer subfolder.
        /// </summary>
        /// <param name="currentProductionFolder">The root production folder.</param>
        /// <param name="errorMessage">Output error message if the operation fails.</param>
        /// <returns>True if restructuring succeeded, false otherwise.</returns>
        private bool RestructureLegacyInstallation(string currentProductionFolder, out string errorMessage)
        {
            errorMessage = string.Empty;
            string? backupFolder = null;
            
            try
            {
                WriteLogInfo("========================================");
                WriteLogInfo("LEGACY INSTALLATION RESTRUCTURING");
                WriteLogInfo("========================================");
                WriteLogInfo("Converting legacy flat structure to modern subfolder-based structure...");
                WriteLogInfo("");
                
                WriteLogWarning("========================================");
                WriteLogWarning("!!! IMPORTANT - IIS CONFIGURATION CHANGE REQUIRED !!!");
                WriteLogWarning("========================================");
                WriteLogWarning($"Current IIS Physical Path: {currentProductionFolder}");
                WriteLogWarning($"New IIS Physical Path:     {Path.Combine(currentProductionFolder, "MfaServer")}");
                WriteLogWarning("");
                WriteLogWarning("After this upgrade completes, you MUST update your IIS physical path:");
                WriteLogWarning("  1. Open IIS Manager");
                WriteLogWarning("  2. Select your MFA Server website/application");
                WriteLogWarning("  3. Click 'Basic Settings' in the Actions pane");
                WriteLogWarning($"  4. Change Physical path to: {Path.Combine(currentProductionFolder, "MfaServer")}");
                WriteLogWarning("  5. Click OK and restart the application pool");
                WriteLogWarning("");
                WriteLogWarning("The MFA Server will NOT function until the IIS physical path is updated!");
                WriteLogWarning("========================================");
                WriteLogInfo("");

                // Step 1: Create backup of entire production folder
                backupFolder = $"{currentProductionFolder}_legacy_backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                WriteLogInfo($"Creating backup at: {backupFolder}");
                
                Directory.CreateDirectory(backupFolder);
                Util.CopyDirectoryRecursive(currentProductionFolder, backupFolder);
                
                WriteLogInfo("Backup created successfully.");

                // Step 2: Create MfaServer subfolder (only if it doesn't exist)
                var mfaServerFolder = Path.Combine(currentProductionFolder, "MfaServer");
                WriteLogInfo($"Creating MfaServer subfolder: {mfaServerFolder}");
                Directory.CreateDirectory(mfaServerFolder);
                
                // Step 3: Move all existing files and folders to MfaServer subfolder
                // Exclude: the MfaServer folder, any backup folders, and common non-MFA folders
                var filesToMove = Directory.GetFiles(currentProductionFolder);
                // The backup folder sits outside the production folder, so the filter on
                // backupFolder never matches. The suffix check only excludes names that end
                // exactly in "_legacy_backup", not time-stamped ones.
                var foldersToMove = Directory.GetDirectories(currentProductionFolder)
                    .Where(d => !d.Equals(mfaServerFolder, StringComparison.OrdinalIgnoreCase) && 
                                !d.Equals(backupFolder, StringComparison.OrdinalIgnoreCase) &&
                                !Path.GetFileName(d).EndsWith("_legacy_backup", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                var totalItems = filesToMove.Length + foldersToMove.Length;
                WriteLogInfo($"Moving {totalItems} items from root to MfaServer subfolder...");

                // Move files
                foreach (var file in filesToMove)
                {
                    var fileName = Path.GetFileName(file);
                    var destinationPath = Path.Combine(mfaServerFolder, fileName);
                    WriteLogInfo($"  Moving file: {fileName}");
                    File.Move(file, destinationPath);
                }

                // Move folders (but not the MfaServer or backup folders)
                foreach (var folder in foldersToMove)
                {
                    var folderName = Path.GetFileName(folder);
                    var destinationPath = Path.Combine(mfaServerFolder, folderName);
                    WriteLogInfo($"  Moving folder: {folderName}");
                    Directory.Move(folder, destinationPath);
                }

                // Step 4: Verify success
                var newWebConfigPath = Path.Combine(mfaServerFolder, "web.config");
                // The move is checked by looking for the web.config; if it is missing, the
                // exception runs the rollback in the catch block.
                if (!File.Exists(newWebConfigPath))
                {
                    throw new Exception($"Verification failed: web.config not found at expected location: {newWebConfigPath}");
                }

                WriteLogInfo($"Legacy installation restructured successfully!");
                WriteLogInfo($"Original structure backed up to: {backupFolder}");
                WriteLogInfo("IMPORTANT: The backup folder can be deleted after confirming the upgrade is successful.");
                WriteLogInfo("The system will now proceed with the standard upgrade process.");
                WriteLogInfo("========================================");
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = $"Error during restructuring: {ex.Message}";
                WriteLogError(errorMessage);
                WriteLogError($"Stack trace: {ex.StackTrace}");
                
                // Attempt rollback if backup was created
                if (!string.IsNullOrEmpty(backupFolder) && Directory.Exists(backupFolder))
                {
                    WriteLogWarning("Attempting to rollback changes...");
                    try
                    {
                        RollbackRestructure(currentProductionFolder, backupFolder);
                        WriteLogInfo("Rollback successful. Installation restored to original state.");
                    }
                    catch (Exception rollbackEx)
                    {
                        WriteLogError($"CRITICAL: Rollback failed: {rollbackEx.Message}");
                        WriteLogError($"Manual intervention required. Backup location: {backupFolder}");
                    }
                }
                
                return false;
            }
        }

        /// <summary>
        ///     Attempts to rollback a failed restructuring operation by restoring from backup.
        /// </summary>
        private void RollbackRestructure(string currentProductionFolder, string backupFolder)
        {
            WriteLogInfo($"Rolling back: Restoring from {backupFolder} to {currentProductionFolder}");
            
            // Delete the MfaServer folder if it was created
            var mfaServerFolder = Path.Combine(currentProductionFolder, "MfaServer");
            if (Directory.Exists(mfaServerFolder))
            {
                WriteLogInfo($"Removing MfaServer folder: {mfaServerFolder}");
                // MfaServer is deleted first so that moved items can be restored at the root from
                // the backup.
                Directory.Delete(mfaServerFolder, true);
            }

            // Restore all files and folders from backup
            foreach (var item in Directory.GetFileSystemEntries(backupFolder))
            {
                var itemName = Path.GetFileName(item);
                var destinationPath = Path.Combine(currentProductionFolder, itemName);
                
                // Skip if the item already exists in production (shouldn't happen, but safety check)
                if (File.Exists(destinationPath) || Directory.Exists(destinationPath))
                {
                    WriteLogWarning($"Skipping restore of {itemName} - already exists in production folder");
                    continue;
                }

                if (File.Exists(item))
                {
                    File.Copy(item, destinationPath);
                }
                else if (Directory.Exists(item))
                {
                    Util.CopyDirectoryRecursive(item, destinationPath);
                }
            }
            
            WriteLogInfo("Rollback completed.");
        }
        /// <summary>
        ///     Validates the current production folder structure, sets the file path for the web.configs (root and Saml2.Idp).
        /// </summary>
        /// <param name="newProductionFolder">The new production folder.</param>
        /// <returns>
        ///     Returns true if that function passes.
        /// </returns>
        protected bool ValidateTargetProductionFolderStructure(string? newProductionFolder)
        {
            if (string.IsNullOrEmpty(newProductionFolder))
            {
                WriteLogError(newProductionFolder + " is empty.");
                return false;
            }

            if (!Directory.Exists(newProductionFolder))
            {
                WriteLogError(" " + newProductionFolder + " does not exist.");
                return false;
            }

            // A missing target config is logged but does not fail validation; the empty path
            // leaves that document unloaded later.
            _targetMfaWebConfigPath = Util.CheckForValidSubFolder(newProductionFolder, WebConfigSubFolderMfaWebConfigPath, out var errorMessage);
            if (string.IsNullOrEmpty(_targetMfaWebConfigPath))
            {
                WriteLogError(newProductionFolder + " does not have the MfaServer web.config. " + errorMessage);
            }

            _targetSaml2WebConfigPath = Util.CheckForValidSubFolder(newProductionFolder, WebConfigSubFolderSaml2WebConfigPath, out errorMessage);
            if (string.IsNullOrEmpty(_targetSaml2WebConfigPath))
            {
                WriteLogError(newProductionFolder + " does not have the Saml2Idp web.config. " + errorMessage);
            }

            return true;
        }

        /// <summary>
        ///     Set config files - sync the current production config files with the new installation config files.
        /// </summary>
        /// <param name="upgradeType">The type of upgrade to perform</param>
        /// <param name="currentProductionFolder">The current production folder.</param>
        /// <param name="newProductionFolder">The new production folder.</param>
        /// <param name="preview">The preview flag, if set to true the output wont be saved but just returned</param>
        /// <param name="verboseMode">The verbose mode flag</param>
        public bool SyncConfigFiles(MigrationType upgradeType, string currentProductionFolder, string newProductionFolder, bool preview, bool verboseMode = false)
        {
            // These fields are set before validation because ValidateAndLoadConfigurationFiles
            // branches on _upgradeType.
            _verboseMode = verboseMode;
            _upgradeType = upgradeType;

            // Validate folder structures and load configuration documents
            if (!ValidateAndLoadConfigurationFiles(currentProductionFolder, newProductionFolder))
            {
                return false;
            }

            WriteLogInfo(_upgradeType == MigrationType.InPlace
                ? "Performing in-place upgrade."
                : "Performing migration to new installation.");
            WriteLogInfo("Starting configuration file sync....");
            WriteLogInfo(_upgradeType == MigrationType.InPlace
                ? "Syncing " + currentProductionFolder + " with template file " + newProductionFolder + " ..."
                : "Syncing " + currentProductionFolder + " with new installation folder " + newProductionFolder +
                  " ...");

            // Sync AppSettings
            if (_upgradeType == MigrationType.NewInstallation && _currentMfaDocument == null && _currentSaml2Document == null)
            {
                WriteLogInfo("There are no configuration files in the current production folder " +
                             currentProductionFolder +
                             ", There is nothing to sync.  Verify you have the correct folder specified.");
                return false;
            }

           

            // Process AppSettings section
            if (!ProcessAppSettingsSection(currentProductionFolder))
            {
                return false;
            }

            // Process AppSecrets section
            if (!ProcessAppSecretsSection(currentProductionFolder))
            {
                return false;
            }

            // Process SMTP settings (for new installations)
            ProcessSmtpSection();

            // Process ConnectionStrings section
            if (!ProcessConnectionStringsSection(currentProductionFolder))
            {
                return false;
            }

            // Update app settings JSON
            WriteLogInfo("Updating appsettings file.");
            // The JSON update runs before the preview check and writes its file unless preview is
            // on; its failure is logged but does not stop the XML save.
            CreateNewAppSettingsJson(_upgradeType == MigrationType.InPlace ? currentProductionFolder : newProductionFolder, preview);

            if (preview)
            {
                WriteLogInfo("Preview mode is enabled. No changes will be saved to the target web.config files.");
                return true;
            }

            // Save configuration files
            return SaveConfigurationFiles();
        }

        /// <summary>
        ///     Validates and loads configuration files for both current and new installations
        /// </summary>
        private bool ValidateAndLoadConfigurationFiles(string currentProductionFolder, string newProductionFolder)
        {
            WriteLogInfo("Validating current folder structure...");
            var currentFolderValid = ValidateCurrentProductionFolderStructure(currentProductionFolder);
            if (!currentFolderValid)
            {
                WriteLogError("Due to previous errors I cannot continue.");
                return false;
            }

            // Set target folder structure based on upgrade type
            if (_upgradeType == MigrationType.InPlace)
            {
                // In place, target paths equal source paths, so saving writes the files that were
                // read.
                _targetMfaWebConfigPath = _currentMfaWebConfigPath;
                _targetSaml2WebConfigPath = _currentSaml2WebConfigPath;
            }
            else
            {
                var newFolderValid = ValidateTargetProductionFolderStructure(newProductionFolder);
                if (!newFolderValid)
                {
                    WriteLogError("Due to previous errors I cannot continue.");
                    return false;
                }
            }

            // Validate current production files
            WriteLogInfo("Validating current production configuration files...");
            // A missing path loads no document and returns true, while XML that will not parse
            // returns false because isMalformedError is true.
            if (!TryLoadConfigDocument(_currentMfaWebConfigPath, "MfaServer", out _currentMfaDocument, isMalformedError: true))
            {
                return false;
            }

            if (!TryLoadConfigDocument(_currentSaml2WebConfigPath, "Saml2 Idp", out _currentSaml2Document, isMalformedError: true))
            {
                return false;
            }

            // For InPlace upgrade, source and target are the same
            if (_upgradeType == MigrationType.InPlace)
            {
                // In place, the "new" documents are the same objects as the current ones, so
                // changes to either are one change.
                _newMfaDocument = _currentMfaDocument;
                _newSaml2Document = _currentSaml2Document;
            }

            // Load target configuration files for migration
            if (_upgradeType == MigrationType.NewInstallation)
            {
                WriteLogInfo("Validating new installation configuration files for syncing with the current production...");
                
                if (!TryLoadConfigDocument(_targetMfaWebConfigPath, "MfaServer", out _newMfaDocument, isMalformedError: true))
                {
                    return false;
                }

                if (!TryLoadConfigDocument(_targetSaml2WebConfigPath, "Saml2 Idp", out _newSaml2Document, isMalformedError: true))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///     Tries to load a configuration document from the specified path
        /// </summary>
        private bool TryLoadConfigDocument(string path, string componentName, out XmlDocument? document, bool isMalformedError)
        {
            document = null;
            
            if (string.IsNullOrEmpty(path))
            {
                WriteLogError("There is no " + componentName + " web.config to update. I will not be updating that file.");
                // An empty path leaves document null. The callers treat null as "component not
                // installed" and skip it.
                return true; // Not an error, just optional component
            }

            if (!TryLoadXmlDocument(path, out document))
            {
                WriteLogError(componentName + " web.config does not have a valid XML structure. Review the file and correct. Due to previous errors I cannot continue.");
                return !isMalformedError; // Only fails if this is a required component
            }

            return true;
        }

        /// <summary>
        ///     Processes the AppSettings section including URL items and database credentials
        /// </summary>
        private bool ProcessAppSettingsSection(string currentProductionFolder)
        {
            try
            {
                WriteLogInfo("Reading " + currentProductionFolder + " - " + AppSettingsSection + " ...");

                // Process MFA Document
                if (_currentMfaDocument != null)
                {
                    // Settings are read from the current MFA file and written into the new MFA
                    // document. Credentials must be captured here first, because the appSecrets
                    // and connection string steps use them.
                    GetSectionSetting(_currentMfaDocument, AppSettingsSection, "key", "value",
                        out var currentSetting, out var warnings);
                    ShowSectionWarnings(AppSettingsSection, warnings);

                  
                    // Process URL-related settings
                    if (!ProcessAppSettingsUrlItems(currentSetting))
                    {
                        WriteLogError("Failed to process app settings update items.");
                        return false;
                    }

                    // Extract database credentials from app settings
                    _databaseSettingsFoundInAppSettings = GetSecretsSettings(currentSetting);
                    WriteLogInfo($"DatabaseFoundInAppSettings={_databaseSettingsFoundInAppSettings}");

                    ShowSectionInfo(AppSettingsSection, currentSetting);

                    WriteLogInfo("Updating " + _targetMfaWebConfigPath + " ...");
                    UpdateSectionItems(AppSettingsSection, _newMfaDocument, currentSetting, "key", "value", out warnings, this);
                    ShowSectionWarnings(AppSettingsSection, warnings);
                }

                // Process SAML2 Document if present
                if (_currentSaml2Document != null && _newSaml2Document != null)
                {
                    // The SAML2 settings are read from the current SAML2 file and written into the
                    // new SAML2 document.
                    GetSectionSetting(_currentSaml2Document, AppSettingsSection, "key", "value",
                        out var currentSetting, out var warnings);

                    WriteLogInfo("Updating " + _targetSaml2WebConfigPath + " ...");
                    UpdateSectionItems(AppSettingsSection, _newSaml2Document, currentSetting, "key", "value", out warnings, this);
                    ShowSectionWarnings(AppSettingsSection, warnings);
                }

                WriteLogInfo("Updating " + _targetMfaWebConfigPath + " DONE");
                return true;
            }
            catch (Exception x)
            {
                WriteLogError("Section " + AppSettingsSection + " has errors. error=" + x.Message);
                return false;
            }
        }

        /// <summary>
        ///     Processes the AppSecrets section
        /// </summary>
        private bool ProcessAppSecretsSection(string currentProductionFolder)
        {
            try
            {
                WriteLogInfo("Reading " + currentProductionFolder + " - " + AppSecretsSection + " ...");

                // Process MFA Document
                if (_currentMfaDocument != null)
                {
                    GetSectionSetting(_currentMfaDocument, AppSecretsSection, "key", "value",
                        out var currentSetting, out var warnings);

                    ShowSectionInfo(AppSecretsSection, currentSetting);
                    ShowSectionWarnings(AppSecretsSection, warnings);

                    // Use database credentials from app settings if resident
                    if (!_databaseSettingsFoundInAppSettings)
                    {
                        // appSecrets supply credentials only when appSettings had no database
                        // name.
                        GetSecretsSettings(currentSetting);
                    }

                    // populate in database credentials into the header for the next files to be updated with the same data
                    PopulateDatabaseCredentials(currentSetting);

                    WriteLogInfo("Updating " + _targetMfaWebConfigPath + " ...");
                    UpdateSectionItems(AppSecretsSection, _newMfaDocument, currentSetting, "key", "value", out warnings, this);
                    ShowSectionWarnings(AppSecretsSection, warnings);
                }

                // Process SAML2 Document if present
                if (_currentSaml2Document != null && _newSaml2Document != null)
                {
                    // The SAML2 secrets are read from the current SAML2 file and written into the
                    // new SAML2 document.
                    GetSectionSetting(_currentSaml2Document, AppSecretsSection, "key", "value",
                        out var currentSetting, out var warnings);

                    WriteLogInfo("Updating Saml2 " + _targetSaml2WebConfigPath + " ...");
                    UpdateSectionItems(AppSecretsSection, _newSaml2Document, currentSetting, "key", "value", out warnings, this);
                    ShowSectionWarnings(AppSecretsSection, warnings);
                }

                WriteLogInfo("Updating " + _targetSaml2WebConfigPath + " DONE");
                return true;
            }
            catch (Exception x)
            {
                WriteLogError("Section " + AppSecretsSection + " has errors. error=" + x.Message);
                return false;
            }
        }

        /// <summary>
        ///     Populates database credentials in the settings dictionary
        /// </summary>
        private void PopulateDatabaseCredentials(Dictionary<string, string> sectionConfig)
        {
            sectionConfig[DatabaseNameKey] = _databaseName;
            sectionConfig[ServerNameKey] = _serverName;
            sectionConfig[UserNameKey] = _userName;
            sectionConfig[PasswordKey] = _password;
            sectionConfig[EncIvKey] = _iv;
            sectionConfig[EncSalt] = _salt;
            sectionConfig[EncKeyType] = _keyType;
            sectionConfig[EncKey] = _key;
        }

        /// <summary>
        ///     Processes and syncs the SMTP section for new installations
        /// </summary>
        private void ProcessSmtpSection()
        {
            if (_upgradeType == MigrationType.NewInstallation)
            {
                if (_currentMfaDocument != null && _newMfaDocument != null)
                {
                    var smtpSetting = GetSectionKeyText(_currentMfaDocument, SmtpSection);
                    // The SMTP text is read from the current MFA file and written into the new
                    // MFA document.
                    UpdateSectionKeyText(_newMfaDocument, SmtpSection, smtpSetting);
                }
            }
        }

        /// <summary>
        ///     Processes the ConnectionStrings section
        /// </summary>
        private bool ProcessConnectionStringsSection(string currentProductionFolder)
        {
            try
            {
                if (_currentMfaDocument == null)
                {
                    return true; // No MFA document to process
                }

                WriteLogInfo("Reading " + currentProductionFolder + " - " + ConnectionStringsSection + " ...");

                GetSectionSetting(_currentMfaDocument, ConnectionStringsSection, "name", "connectionString",
                    out var currentSetting, out var warnings);

                ShowSectionInfo(ConnectionStringsSection, currentSetting);
                ShowSectionWarnings(ConnectionStringsSection, warnings);

                WriteLogInfo("Updating " + _targetMfaWebConfigPath + " ...");
                UpdateSectionItems(ConnectionStringsSection, _newMfaDocument, currentSetting, "name", "connectionString",
                    out warnings, this);

                if (_newSaml2Document != null)
                {
                    WriteLogInfo("Updating " + _targetSaml2WebConfigPath + " ...");
                    UpdateSectionItems(ConnectionStringsSection, _newSaml2Document, currentSetting, "name",
                        "connectionString", out warnings, this);
                }

                ShowSectionWarnings(ConnectionStringsSection, warnings);

                // Always update current production folder with current database settings
                WriteLogInfo("Updating " + _currentMfaWebConfigPath + " DONE");
                // The current document gets the rewritten connection strings too, though it is
                // saved only when it is also the target, as in place.
                UpdateSectionItems(ConnectionStringsSection, _currentMfaDocument, currentSetting, "name",
                    "connectionString", out warnings, this);

                return true;
            }
            catch (Exception x)
            {
                WriteLogError("Section " + ConnectionStringsSection + " has errors. error=" + x.Message);
                return false;
            }
        }

        /// <summary>
        ///     Saves configuration files to their respective locations with backups
        /// </summary>
        private bool SaveConfigurationFiles()
        {
            try
            {
                // Save MFA configuration
                SaveConfigFileWithBackup(_targetMfaWebConfigPath, _newMfaDocument);

                // Save SAML2 configuration if present
                if (_newSaml2Document != null)
                {
                    SaveConfigFileWithBackup(_targetSaml2WebConfigPath, _newSaml2Document);
                }

                return true;
            }
            catch (Exception x)
            {
                WriteLogError("Failed to save configuration files. error=" + x.Message);
                return false;
            }
        }

        /// <summary>
        ///     Saves a configuration file with a backup
        /// </summary>
        private void SaveConfigFileWithBackup(string? filePath, XmlDocument? document)
        {
            if (document == null || string.IsNullOrEmpty(filePath))
            {
                return;
            }

            var backupFilePath = filePath + "-bkup";

            // The backup is replaced on each save, so only the state before the latest run is
            // kept.
            WriteLogInfo(">>> Deleting any old backups of " + backupFilePath);
            if (File.Exists(backupFilePath))
            {
                File.Delete(backupFilePath);
            }

            WriteLogInfo("Copying backup of " + filePath + " to " + backupFilePath);
            File.Copy(filePath, backupFilePath);
            WriteLogInfo("Saving changes to " + filePath + "....");
            document.Save(filePath);
            WriteLogInfo("Saving changes to " + filePath + ". DONE");
        }

        /// <summary>
        ///     Updates the section item.
        /// </summary>
        /// <param name="sectionPath">The section path.</param>
        /// <param name="newDocument">New xml web.config document.</param>
        /// <param name="xmlKeyName">Name of the XML key.</param>
        /// <param name="xmlKeyValueName">Name of the XML key value.</param>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="keyValue">The key value.</param>
        /// <returns>
        ///     A string containing the messages that happened during the migration.
        /// </returns>
        public string UpdateSectionItem(
            string sectionPath, 
            XmlDocument newDocument, 
            string xmlKeyName, 
            string xmlKeyValueName,
            string keyName, 
            string keyValue)
        {
            string results;
            try
            {
                if (newDocument.DocumentElement != null)
                {
                    // keyName is placed inside an XPath string literal in single quotes, so a key
                    // that contains an apostrophe breaks the expression and the catch block
                    // reports it.
                    var node =
                        newDocument.DocumentElement.SelectSingleNode(sectionPath + "/add[@" + xmlKeyName + "='" +
                            keyName + "']");
                    if (node == null)
                    {
                        // For a new connection string this text is replaced below by one with
                        // the value masked, so credentials do not appear in the log. Flow then
                        // continues and the element is added.
                        if (sectionPath.Equals(ConnectionStringsSection))
                        {
                            results = "ADDING - key=" + keyName;
                        }
                        else if (sectionPath.Equals(AppSettingsSection) &&
                                 IsKeyDatabaseConfig(keyName)) // don't add any of the db settings keys
                        {
                            return "BYPASSING - key=" + keyName;
                        }

                        results = "ADDING - key=" + keyName + " value=" +
                                  GetMaskedGetKeyValue(sectionPath, keyName, keyValue);

                        // add a new element to store the new value
                        var element = newDocument.CreateElement("add");
                        element.SetAttribute(xmlKeyName, keyName);
                        element.SetAttribute(xmlKeyValueName, keyValue);
                        if (sectionPath.Equals(ConnectionStringsSection))
                        {
                            // Added connection strings always get this providerName, so they then
                            // have three attributes and match the update branch on the next run.
                            element.SetAttribute("providerName", "System.Data.EntityClient");
                        }

                        node = newDocument.DocumentElement.SelectSingleNode(sectionPath);
                        node?.AppendChild(element);
                    }
                    else if (node.Attributes != null && node.Attributes.Count == 2)
                    {
                        results = "UPDATING - " + xmlKeyName + "=" + keyName + " to value=" +
                                  GetMaskedGetKeyValue(sectionPath, keyName, keyValue);
                        node.Attributes[1].InnerText = keyValue;
                    }
                    else if (node.Attributes != null && node.Attributes.Count == 3 &&
                             sectionPath.Equals(ConnectionStringsSection))
                    {
                        results = "UPDATING - " + xmlKeyName + "=" + keyName;
                        node.Attributes[xmlKeyValueName].InnerText = keyValue;
                    }
                    else
                    {
                        // Nodes with any other attribute count are left unchanged.
                        results = "IGNORING - " + xmlKeyName + "=" + keyName;
                    }
                }
                else
                {
                    results = "ERROR - File is missing XML body. newDocument.DocumentElement == null";
                }
            }
            catch (Exception x)
            {
                results = "ERROR - Setting " + xmlKeyName + "=" + keyName + " to value=" +
                          GetMaskedGetKeyValue(sectionPath, keyName, keyValue) + ". error=" + x.Message;
            }
            return results;
        }

        /// <summary>
        ///     Gets the custom configuration section xml. This section of the custom configuration could basically be any section,
        ///     so we
        ///     are only going to return the inner text of the section because we don't know if they even have the "add" nodes.
        /// </summary>
        /// <param name="configDocument">The config document.</param>
        /// <param name="sectionPath">The section path.</param>
        /// <returns>
        ///     The inner text of the section data.
        /// </returns>
        public string GetSectionKeyText(XmlDocument configDocument, string sectionPath)
        {
            if (configDocument.DocumentElement == null)
            {
                return string.Empty;
            }
            var section = configDocument.DocumentElement.SelectSingleNode(sectionPath);

            return section != null ? section.InnerXml : string.Empty;
        }

        /// <summary>
        ///     Updates the custom configuration section xml values with the data supplied. This function is used to store the new
        ///     values as new
        ///     keys in custom appsettings. This section of the custom configuration could basically be any section, so we are
        ///     only going
        ///     to replace the inner xml of the section because we don't know if they even have the "add" nodes.
        /// </summary>
        /// <param name="newDocument">The config document.</param>
        /// <param name="sectionPath">The section path.</param>
        /// <param name="nodeValue">The node value.</param>
        /// <returns>
        ///     True if the section was found and updated.
        /// </returns>
        public bool UpdateSectionKeyText(XmlDocument newDocument, string sectionPath, string nodeValue)
        {
            if (newDocument.DocumentElement != null)
            {
                var node = newDocument.DocumentElement.SelectSingleNode(sectionPath);
                if (node == null)
                {
                    return false;
                }
                // The whole inner XML is replaced, so the section's children are swapped for
                // nodeValue.
                node.InnerXml = nodeValue;
                return true;
            }
            return false;
        }

       

        private void UpdateSectionItems(string sectionPath, XmlDocument newConfigDocument,
            Dictionary<string, string> sectionConfig, string xmlKeyName, string xmlKeyValueName, out List<string> warnings, WebConfigMigrationHelper helper)
        {
            warnings = new List<string>();

            foreach (var item in sectionConfig)
            {
                var value = item.Value;

                // Connection strings are rebuilt with the stored credentials before writing, so
                // these fields must be filled before this section runs.
                if (sectionPath.Equals(ConnectionStringsSection))
                {
                    value = ReplaceConnectionStringValues(item.Value);
                }

                // Every result is kept as a "warning", including plain ADDING and UPDATING lines.
                warnings.Add(helper.UpdateSectionItem(sectionPath, newConfigDocument, xmlKeyName, xmlKeyValueName, item.Key, value));
                
                WriteLogInfo("Section " + sectionPath + " key=" + item.Key + ".");

                // Credential fields are always refreshed from appSettings, and from appSecrets
                // only when appSettings had no database name, so the appSettings values take
                // priority.
                if ((sectionPath.Equals(AppSecretsSection) && !_databaseSettingsFoundInAppSettings) || sectionPath.Equals(AppSettingsSection))
                {
                    SaveDatabaseConfig(item.Key, item.Value);
                }
            }


        }

        /// <summary>
        /// Save the tenant details so that we can use them to configure the new appsettings json
        /// </summary>
        /// <param name="key"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        private bool SaveDatabaseConfig(string key, string keyValue)
        {
            bool processed = true;
            switch (key)
            {
                case DatabaseNameKey:
                    _databaseName = keyValue;
                    break;
                case ServerNameKey:
                    _serverName = keyValue;
                    break;
                case UserNameKey:
                    _userName = keyValue;
                    break;
                case PasswordKey:
                    _password = keyValue;
                    break;
                case EncIvKey:
                    _iv = keyValue;
                    break;
                case EncSalt:
                    _salt = keyValue;
                    break;
                case EncKeyType:
                    _keyType = keyValue;
                    break;
                case EncKey:
                    _key = keyValue;
                    break;
                default:
                    processed = false;
                    break;
            }

            return processed;
        }

        /// <summary>
        ///     This is the function that were used to test to see if the key is a key that should not be migrated to the new appsettings.json
        /// </summary>
        /// <returns>True if that function passes.</returns>
        private static bool IsKeyDatabaseConfig(string key)
        {
            return key.Equals(DatabaseNameKey) ||
                   key.Equals(ServerNameKey) ||
                   key.Equals(UserNameKey) ||
                   key.Equals(PasswordKey) ||
                   key.Equals(EncIvKey) ||
                   key.Equals(EncSalt) ||
                   key.Equals(EncKeyType) ||
                   key.Equals(EncSalt) ||
                   key.Equals(ConnectionType) ||
                   key.Equals(EncKey);
        }

        /// <summary>
        ///     Replaces the default server and database names in the connection strings with custom names
        ///     if they are provided
        /// </summary>
        /// <param name="connectionStringValue">The original connection string.</param>
        /// <returns>
        ///     Returns connection string with replaced database and server names.
        /// </returns>
        private string ReplaceConnectionStringValues(string connectionStringValue)
        {
            var connectionStrings = new Dictionary<string, string>();

            string[] tests = connectionStringValue.Split(';');
            foreach (string s in tests)
            {
                // Parts that are blank or have no "=" are dropped, so a trailing ";" leaves no
                // empty entry.
                if (string.IsNullOrEmpty(s.Trim()) || !s.Contains("=")) continue;
                // The value is the text after the first "=", so a value that itself contains "="
                // is kept whole.
                string[] strings = s.Split(new[] { '=' }, 2);
                // Keys are trimmed and lowered so they match the lower-case constants. A repeated
                // key such as a duplicate "uid" makes Add throw.
                connectionStrings.Add(strings[0].Trim().ToLower(), strings[1]);
            }

            if (connectionStrings.ContainsKey(ConfigConnectionStringDatabaseNameKey))
            {
                connectionStrings[ConfigConnectionStringDatabaseNameKey] = _databaseName;
            }

            if (connectionStrings.ContainsKey(ConfigConnectionStringServerNameKey))
            {
                connectionStrings[ConfigConnectionStringServerNameKey] = _serverName;
            }

            if (connectionStrings.ContainsKey(ConfigConnectionStringUserNameKey))
            {
                connectionStrings[ConfigConnectionStringUserNameKey] = _userName;
            }

            if (connectionStrings.ContainsKey(ConfigConnectionStringPasswordKey))
            {
                connectionStrings[ConfigConnectionStringPasswordKey] = _password;
            }

            // The string is rebuilt from lower-case keys, with the spacing around keys removed.
            // For example "Data Source=a; Initial Catalog=b" becomes "data source=<server>;initial
            // catalog=<database>".
            var newConStr = new StringBuilder();
            var inital = true;
            foreach (var kv in connectionStrings)
            {
                if (inital)
                {
                    newConStr.Append(kv.Key + "=" + kv.Value);
                    inital = false;
                }
                else
                {
                    newConStr.Append(";" + kv.Key + "=" + kv.Value);
                }
            }

            return newConStr.ToString();
        }

        /// <summary>
        ///     Tries the load XML document and makes sure that we can load it as valid XML file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="xmlDocument">The XML document.</param>
        /// <returns>
        ///     True if the file was loaded and has a root element.
        /// </returns>
        private bool TryLoadXmlDocument(string filePath, out XmlDocument xmlDocument)
        {
            xmlDocument = new XmlDocument();

            try
            {
                xmlDocument.Load(filePath);
            }
            catch (Exception x)
            {
                // Load failures are logged at info level; callers log the error.
                WriteLogInfo("Cannot load " + filePath + " error=" + x.Message);
                return false;
            }

            if (xmlDocument.DocumentElement == null)
            {
                WriteLogInfo(filePath + " has no root element.");
                return false;
            }

            return true;
        }
    }
}
