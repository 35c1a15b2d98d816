/*
 * Runs WebConfigMigrationHelper against web.config and appsettings.json files written into a
 * temporary folder tree, then reads the results back through the helper's own GetSectionSetting by
 * way of Section. The end-to-end tests lay out a production tree of MfaServer, ApiServer and
 * Saml2Idp folders, and sometimes a second new-installation tree. They run an in-place upgrade, a
 * new-installation copy or a sync, then check each rewritten file and its -bkup or -old copy. The
 * remaining tests call section-level members directly on in-memory XmlDocuments. The static using
 * brings the helper's section paths and key-name constants into scope, so assertions look up the
 * same keys the helper writes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;
using static ConfigurationManagementLib.WebConfigMigrationHelper;

namespace ConfigurationManagementLib.Tests
{
    public class WebConfigMigrationHelperTests
    {
        private const string ProductionWebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""Authorization.ServerURL"" value=""https://mfa.example/AuthServer/"" />
    <add key=""Connection.Database"" value=""MfaDb"" />
    <add key=""Connection.Server"" value=""sql1"" />
    <add key=""Connection.Username"" value=""mfauser"" />
    <add key=""Connection.Password"" value=""secret"" />
    <add key=""System.KeyType"" value=""SyleLioLocal"" />
    <add key=""System.Key"" value=""k-123"" />
    <add key=""System.IV"" value=""iv-1"" />
    <add key=""Site.Title"" value=""Production"" />
  </appSettings>
  <appSecrets>
    <add key=""Smtp.Password"" value=""mailpass"" />
  </appSecrets>
  <connectionStrings>
    <add name=""MfaDb"" connectionString=""data source=old;initial catalog=olddb;uid=u;pwd=p"" providerName=""System.Data.SqlClient"" />
  </connectionStrings>
</configuration>";

        /// <summary>
        /// Serves as both the new installation's MfaServer config and a Saml2Idp config. Its
        /// Site.Title clashes with production, Template.Only exists nowhere else, and its
        /// appSecrets is empty, so each assertion shows which side's value survived.
        /// </summary>
        private const string TemplateWebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""Site.Title"" value=""Template"" />
    <add key=""Template.Only"" value=""kept"" />
  </appSettings>
  <appSecrets />
  <connectionStrings>
    <add name=""MfaDb"" connectionString=""data source=tpl;initial catalog=tpl;uid=t;pwd=t"" providerName=""System.Data.SqlClient"" />
  </connectionStrings>
</configuration>";

        /// <summary>
        /// The KeyManagement fields start empty so the copied key material is visible afterwards.
        /// The FIDOMDS string holds "password=p=w", whose value itself contains "=", and only its
        /// data source and catalog are expected to change.
        /// </summary>
        private const string AppSettingsJson = @"{ ""ConnectionStrings"": { ""MFA"": ""data source=x;initial catalog=y;uid=a;pwd=b"", ""FIDOMDS"": ""data source=x;initial catalog=fidomds;password=p=w"" },
  ""AppSettings"": { ""Trace"": True, ""KeyManagement"": { ""IV"": """", ""Salt"": """", ""KeyType"": """", ""SyleLioLocal"": { ""Key"": """" } } } }";

        /// <summary>
        /// Loads the file from disk on every call, so it sees what the helper last saved rather
        /// than a cached document. The helper's boolean result and its warnings are discarded; only
        /// the parsed name-to-value dictionary comes back.
        /// </summary>
        private static Dictionary<string, string> Section(string file, string sectionPath, string keyName = "key", string valueName = "value")
        {
            var doc = new XmlDocument();
            doc.Load(file);
            // keyName and valueName choose the attributes that form each pair: "key"/"value" for
            // appSettings and appSecrets, "name"/"connectionString" for connection strings.
            new WebConfigMigrationHelper().GetSectionSetting(doc, sectionPath, keyName, valueName, out var section, out _);
            return section;
        }

        [Fact]
        public void PerformInplaceUpgradeEx_SyncsTheProductionConfigInPlace()
        {
            using var dir = new TempFolder();
            var prod = Path.Combine(dir.Root, "prod");
            var webConfig = dir.Write("prod/MfaServer/web.config", ProductionWebConfig);
            var json = dir.Write("prod/ApiServer/appsettings.json", AppSettingsJson);
            var saml = dir.Write("prod/Saml2Idp/web.config", TemplateWebConfig);

            // The same root is passed as both current and target folder, so every file is
            // rewritten where it stands. preview false is what lets the helper save at all.
            Assert.True(new WebConfigMigrationHelper().PerformInplaceUpgradeEx(prod, prod, preview: false));

            var appSettings = Section(webConfig, AppSettingsSection);
            // The trailing "AuthServer/" segment of the production URL is expected to be cut,
            // leaving the site root for both the public and the internal API base URL.
            Assert.Equal("https://mfa.example/", appSettings[ApiServerBaseUrlKey]);
            Assert.Equal("https://mfa.example/", appSettings[ApiServerInternalBaseUrlKey]);
            Assert.Equal("Production", appSettings["Site.Title"]);
            // The database credentials are copied into appSecrets beside the existing secrets.
            var secrets = Section(webConfig, AppSecretsSection);
            Assert.Equal("mailpass", secrets["Smtp.Password"]);
            // These values are the production Connection.Database and Connection.Password
            // settings, now also stored under the secret key names next to the pre-existing
            // Smtp.Password.
            Assert.Equal("MfaDb", secrets[DatabaseNameKey]);
            Assert.Equal("secret", secrets[PasswordKey]);
            // The connection string is rebuilt from the stored credentials; the provider stays.
            var connection = Section(webConfig, ConnectionStringsSection, "name", "connectionString");
            // Traced from the credentials: Connection.Server sql1 becomes data source,
            // Connection.Database MfaDb becomes initial catalog, and mfauser/secret become
            // uid/pwd. The old values old, olddb, u and p must all be gone.
            Assert.Equal("data source=sql1;initial catalog=MfaDb;uid=mfauser;pwd=secret", connection["MfaDb"]);
            Assert.Contains("providerName=\"System.Data.SqlClient\"", File.ReadAllText(webConfig));
            // The backup must be byte-for-byte the text before the upgrade.
            Assert.Equal(ProductionWebConfig, File.ReadAllText(webConfig + "-bkup"));

            var settings = JObject.Parse(File.ReadAllText(json));
            // The API server's MFA string is expected to equal the one rebuilt for web.config.
            Assert.Equal("data source=sql1;initial catalog=MfaDb;uid=mfauser;pwd=secret", (string)settings["ConnectionStrings"]["MFA"]);
            // A value that holds "=" is kept whole.
            Assert.Equal("data source=sql1;initial catalog=MfaDb;password=p=w", (string)settings["ConnectionStrings"]["FIDOMDS"]);
            // IV comes from System.IV. System.Key lands under the SyleLioLocal object, the object
            // whose name matches System.KeyType.
            Assert.Equal("iv-1", (string)settings["AppSettings"]["KeyManagement"]["IV"]);
            Assert.Equal("k-123", (string)settings["AppSettings"]["KeyManagement"]["SyleLioLocal"]["Key"]);
            // Trace is not touched by the migration, so this shows that unrelated JSON values
            // survive the rewrite.
            Assert.True((bool)settings["AppSettings"]["Trace"]);
            Assert.True(File.Exists(json + "-bkup"));

            // The IdP config gets the production connection strings and keeps its own settings.
            Assert.Equal(connection["MfaDb"], Section(saml, ConnectionStringsSection, "name", "connectionString")["MfaDb"]);
            // The IdP file keeps its own "Template" title instead of taking production's
            // "Production".
            Assert.Equal("Template", Section(saml, AppSettingsSection)["Site.Title"]);
            // Its appSettings entries are not copied into its appSecrets.
            Assert.Empty(Section(saml, AppSecretsSection));
            // The IdP config is backed up too, even though only its connection strings change.
            Assert.Equal(TemplateWebConfig, File.ReadAllText(saml + "-bkup"));
        }

        [Fact]
        public void PerformInplaceUpgradeEx_Verbose_LogsNoPasswordKeyOrConnectionString()
        {
            using var dir = new TempFolder();
            var prod = Path.Combine(dir.Root, "prod");
            dir.Write("prod/MfaServer/web.config", ProductionWebConfig);
            var log = new List<string>();
            // Only the message text is captured; the log level is dropped.
            var helper = new WebConfigMigrationHelper { WriteFormattedLog = (message, level) => log.Add(message) };

            Assert.True(helper.PerformInplaceUpgradeEx(prod, prod, preview: false, verboseMode: true));

            // The settings are listed, but the database password, the key, the IV and the connection strings only masked.
            Assert.Contains(log, line => line.Contains("key=" + PasswordKey + " value=se****"));
            // "=secret" would catch an unmasked password, and "pwd=" any connection string that
            // still carries a password. The key and IV values must not appear at all.
            Assert.DoesNotContain(log, line => line.Contains("=secret") || line.Contains("k-123") || line.Contains("iv-1") || line.Contains("pwd="));
        }

        [Fact]
        public void CreateNewInstallationConfigFiles_CarriesProductionSettingsIntoTheNewInstallation()
        {
            using var dir = new TempFolder();
            var current = dir.Write("prod/MfaServer/web.config", ProductionWebConfig);
            var target = dir.Write("new/MfaServer/web.config", TemplateWebConfig);
            var currentJson = dir.Write("prod/ApiServer/appsettings.json", AppSettingsJson);
            var targetJson = dir.Write("new/ApiServer/appsettings.json", AppSettingsJson);

            // Production files are the source and the "new" tree is the target. The test expects
            // only the target files to change.
            Assert.True(new WebConfigMigrationHelper().CreateNewInstallationConfigFiles(
                MigrationType.NewInstallation, Path.Combine(dir.Root, "prod"), Path.Combine(dir.Root, "new")));

            var appSettings = Section(target, AppSettingsSection);
            // Shared keys take the production value, while Template.Only, which production lacks,
            // is kept.
            Assert.Equal("Production", appSettings["Site.Title"]);
            Assert.Equal("kept", appSettings["Template.Only"]);
            Assert.Equal("https://mfa.example/", appSettings[ApiServerBaseUrlKey]);
            // Database keys are not added to the new appSettings; they go to appSecrets.
            Assert.False(appSettings.ContainsKey(DatabaseNameKey));
            Assert.Equal("sql1", Section(target, AppSecretsSection)[ServerNameKey]);
            Assert.Equal("data source=sql1;initial catalog=MfaDb;uid=mfauser;pwd=secret",
                Section(target, ConnectionStringsSection, "name", "connectionString")["MfaDb"]);
            // The source web.config is not rewritten and gets no backup assertion; the target is
            // backed up before it is overwritten.
            Assert.Equal(ProductionWebConfig, File.ReadAllText(current));
            Assert.True(File.Exists(target + "-bkup"));
            // The new installation's appsettings get the production values; the current file stays.
            Assert.Contains("\"IV\": \"iv-1\"", File.ReadAllText(targetJson));
            Assert.Equal(AppSettingsJson, File.ReadAllText(currentJson));
        }

        [Fact]
        public void CreateNewInstallationConfigFiles_CarriesTheIdpSettingsSecretsAndSmtpIntoTheNewInstallation()
        {
            using var dir = new TempFolder();
            // Substituted for the closing tag, this puts a system.net block inside configuration;
            // {0} becomes the smtp network host, so each side can be told apart.
            const string Smtp = "<system.net><mailSettings><smtp from=\"mfa@example\"><network host=\"{0}\" /></smtp></mailSettings></system.net></configuration>";
            dir.Write("prod/MfaServer/web.config", ProductionWebConfig.Replace("</configuration>", string.Format(Smtp, "mail.prod")));
            // The production IdP config has a setting and a secret the template lacks, and an
            // empty connectionStrings element.
            dir.Write("prod/Saml2Idp/web.config", @"<configuration><appSettings><add key=""Idp.Custom"" value=""prod"" /></appSettings>
<appSecrets><add key=""Idp.Secret"" value=""s1"" /></appSecrets><connectionStrings /></configuration>");
            var target = dir.Write("new/MfaServer/web.config", TemplateWebConfig.Replace("</configuration>", string.Format(Smtp, "mail.template")));
            var saml = dir.Write("new/Saml2Idp/web.config", TemplateWebConfig);

            Assert.True(new WebConfigMigrationHelper().CreateNewInstallationConfigFiles(
                MigrationType.NewInstallation, Path.Combine(dir.Root, "prod"), Path.Combine(dir.Root, "new")));

            // The production IdP's settings and secrets are carried into the new IdP config.
            Assert.Equal("prod", Section(saml, AppSettingsSection)["Idp.Custom"]);
            // Dictionary equality: the new IdP appSecrets must hold exactly the one production
            // secret and nothing else.
            Assert.Equal(new Dictionary<string, string> { ["Idp.Secret"] = "s1" }, Section(saml, AppSecretsSection));
            // The production SMTP settings replace the new installation's.
            var doc = new XmlDocument();
            doc.Load(target);
            // The whole smtp content is replaced, so the template's "mail.template" host is gone.
            Assert.Equal("mail.prod", doc.SelectSingleNode("//smtp/network/@host").Value);
        }

        [Fact]
        public void PerformInplaceUpgrade_AddsTheNewKeysToTheProductionConfig()
        {
            using var dir = new TempFolder();
            var prod = Path.Combine(dir.Root, "prod");
            var webConfig = dir.Write("prod/MfaServer/web.config", ProductionWebConfig);

            // This variant takes one folder and upgrades it in place.
            Assert.True(new WebConfigMigrationHelper().PerformInplaceUpgrade(prod, preview: false));

            var appSettings = Section(webConfig, AppSettingsSection);
            // The three URL keys point at the auth server; the other new keys take their defaults.
            Assert.Equal("https://mfa.example/", appSettings[Fido2EndPointKey]);
            Assert.Equal("https://mfa.example/", appSettings[ApiServerBaseUrlKey]);
            Assert.Equal("10", appSettings[Fido2ServerEndPointTimeoutSecondsKey]);
            Assert.Equal("Production", appSettings["Site.Title"]);
            // This path writes its backup with the "-old" suffix, not "-bkup".
            Assert.Equal(ProductionWebConfig, File.ReadAllText(webConfig + "-old"));
        }

        [Fact]
        public void SyncConfigFiles_PreviewOrMissingAuthServerUrlOrBrokenXml_SavesNothing()
        {
            using var dir = new TempFolder();
            var prod = Path.Combine(dir.Root, "prod");
            var webConfig = dir.Write("prod/MfaServer/web.config", ProductionWebConfig);
            var helper = new WebConfigMigrationHelper();

            // A preview still reports success but must not write a backup.
            Assert.True(helper.SyncConfigFiles(MigrationType.InPlace, prod, prod, preview: true));
            Assert.False(File.Exists(webConfig + "-bkup"));

            // Renaming the key leaves no Authorization.ServerURL, which the sync is expected to
            // treat as a failure.
            var noAuthUrl = ProductionWebConfig.Replace("Authorization.ServerURL", "Other.URL");
            File.WriteAllText(webConfig, noAuthUrl);
            Assert.False(helper.SyncConfigFiles(MigrationType.InPlace, prod, prod, preview: false));

            // An unclosed element makes the XML unloadable. The assertion at 203 then checks that
            // none of the failed calls left a backup.
            File.WriteAllText(webConfig, "<configuration><appSettings>");
            Assert.False(helper.SyncConfigFiles(MigrationType.InPlace, prod, prod, preview: false));
            Assert.False(File.Exists(webConfig + "-bkup"));
        }

        [Fact]
        public void ValidateCurrentProductionFolderStructure_FindsOrRestructuresTheInstallation()
        {
            using var dir = new TempFolder();
            var prod = Path.Combine(dir.Root, "prod");
            var helper = new WebConfigMigrationHelper();
            var messages = new List<string>();
            helper.WriteFormattedLog = (message, level) => messages.Add(level + " " + message);

            // The folder does not exist yet.
            Assert.False(helper.ValidateCurrentProductionFolderStructure(prod));
            Directory.CreateDirectory(prod);
            // An existing but empty folder also fails and logs a message; the captured line is
            // prefixed with its level.
            Assert.False(helper.ValidateCurrentProductionFolderStructure(prod));
            Assert.Contains(messages, m => m.Contains("The folder is EMPTY"));

            // A root web.config without System.Key is no MFA server installation.
            dir.Write("prod/web.config", "<configuration><appSettings><add key=\"A\" value=\"1\" /></appSettings></configuration>");
            Assert.False(helper.ValidateCurrentProductionFolderStructure(prod));

            // A legacy flat installation is moved into MfaServer, with a backup beside it.
            dir.Write("prod/web.config", ProductionWebConfig);
            dir.Write("prod/bin/app.dll", "dll");
            dir.Write("prod/Saml2Idp/web.config", TemplateWebConfig);
            Assert.True(helper.ValidateCurrentProductionFolderStructure(prod));
            // After the move, the helper's current MFA config path points into the MfaServer
            // subfolder.
            Assert.Equal(Path.Combine(prod, WebConfigSubFolderMfaWebConfigPath), helper.CurrentMfaWebConfigPath);
            Assert.True(File.Exists(Path.Combine(prod, "MfaServer", "bin", "app.dll")));
            Assert.False(File.Exists(Path.Combine(prod, "web.config")));
            // Single fails unless exactly one backup folder with this prefix sits beside prod.
            var backup = Directory.GetDirectories(dir.Root, "prod_legacy_backup_*").Single();
            Assert.Equal(ProductionWebConfig, File.ReadAllText(Path.Combine(backup, "web.config")));
            // The Saml2Idp folder moved with the rest, so no SAML config is found at the root.
            Assert.Equal("", helper.CurrentSaml2WebConfigPath);
        }

        [Fact]
        public void GetSectionSetting_SkipsIncompleteEntriesAndReadsConnectionStrings()
        {
            var doc = new XmlDocument();
            // Five entries; only the first A survives. The duplicate A=2, the empty key, the empty
            // value of B and the missing value of C each add one warning, giving the four counted
            // below.
            doc.LoadXml(@"<configuration><appSettings>
  <add key=""A"" value=""1"" /><add key=""A"" value=""2"" /><add key="""" value=""x"" /><add key=""B"" value="""" /><add key=""C"" />
</appSettings><connectionStrings><add name=""Db"" connectionString=""uid=a"" providerName=""p"" /></connectionStrings></configuration>");
            var helper = new WebConfigMigrationHelper();

            Assert.True(helper.GetSectionSetting(doc, AppSettingsSection, "key", "value", out var settings, out var warnings));
            Assert.Equal(new Dictionary<string, string> { ["A"] = "1" }, settings);
            Assert.Equal(4, warnings.Count);
            // providerName is not part of the result; only name and connectionString are read.
            Assert.True(helper.GetSectionSetting(doc, ConnectionStringsSection, "name", "connectionString", out var connections, out _));
            Assert.Equal("uid=a", connections["Db"]);
            // The document has no appSecrets element: the call fails with a single warning that
            // starts with ERROR.
            Assert.False(helper.GetSectionSetting(doc, AppSecretsSection, "key", "value", out _, out warnings));
            Assert.StartsWith("ERROR", warnings.Single());
        }

        [Fact]
        public void UpdateSectionItem_AddsUpdatesBypassesAndMasksSecrets()
        {
            var doc = new XmlDocument();
            // Odd carries an extra attribute, which marks it as an entry the update will not
            // touch.
            doc.LoadXml(@"<configuration><appSettings><add key=""A"" value=""1"" /><add key=""Odd"" value=""1"" extra=""x"" /></appSettings>
<appSecrets /><connectionStrings /><system.net><mailSettings><smtp from=""a@b""><network host=""h"" /></smtp></mailSettings></system.net></configuration>");
            var helper = new WebConfigMigrationHelper();

            Assert.Equal("UPDATING - key=A to value=2", helper.UpdateSectionItem(AppSettingsSection, doc, "key", "value", "A", "2"));
            Assert.Equal("BYPASSING - key=" + PasswordKey, helper.UpdateSectionItem(AppSettingsSection, doc, "key", "value", PasswordKey, "pw"));
            Assert.Equal("IGNORING - key=Odd", helper.UpdateSectionItem(AppSettingsSection, doc, "key", "value", "Odd", "2"));
            Assert.Equal("ADDING - key=S value=se****", helper.UpdateSectionItem(AppSecretsSection, doc, "key", "value", "S", "secret"));
            Assert.StartsWith("ADDING - key=Db", helper.UpdateSectionItem(ConnectionStringsSection, doc, "name", "connectionString", "Db", "uid=a"));
            // A key containing an apostrophe yields an ERROR message instead of an edit.
            Assert.StartsWith("ERROR", helper.UpdateSectionItem(AppSettingsSection, doc, "key", "value", "it's", "1"));
            Assert.Equal("2", doc.SelectSingleNode("//appSettings/add[@key='A']/@value").Value);
            Assert.Null(doc.SelectSingleNode("//appSettings/add[@key='" + PasswordKey + "']"));
            Assert.Equal("secret", doc.SelectSingleNode("//appSecrets/add[@key='S']/@value").Value);
            Assert.Equal("System.Data.EntityClient", doc.SelectSingleNode("//connectionStrings/add[@name='Db']/@providerName").Value);

            // Returns the inner XML of the node at the path, here the network element inside smtp.
            Assert.Equal("<network host=\"h\" />", helper.GetSectionKeyText(doc, SmtpSection));
            Assert.True(helper.UpdateSectionKeyText(doc, SmtpSection, "<network host=\"n\" />"));
            Assert.Equal("n", doc.SelectSingleNode("//smtp/network/@host").Value);
            // A path that matches no node gives false on update and an empty string on read.
            Assert.False(helper.UpdateSectionKeyText(doc, "/configuration/none", "x"));
            Assert.Equal("", helper.GetSectionKeyText(doc, "/configuration/none"));
        }

        [Fact]
        public void GetSecretsSettings_NeedsTheDatabaseName()
        {
            var helper = new WebConfigMigrationHelper();
            // Without a database name the call fails and ServerName stays empty even though its
            // key was given.
            Assert.False(helper.GetSecretsSettings(new Dictionary<string, string> { [ServerNameKey] = "s" }));
            Assert.Equal("", helper.ServerName);
            Assert.False(helper.GetSecretsSettings(null));

            // All eight keys present: each value is copied to its matching property.
            Assert.True(helper.GetSecretsSettings(new Dictionary<string, string>
            {
                [DatabaseNameKey] = "db", [ServerNameKey] = "s", [UserNameKey] = "u", [PasswordKey] = "p",
                [EncSalt] = "salt", [EncKey] = "key", [EncIvKey] = "iv", [EncKeyType] = "type"
            }));
            Assert.Equal(new[] { "db", "s", "u", "p", "salt", "key", "iv", "type" },
                new[] { helper.DatabaseName, helper.ServerName, helper.UserName, helper.Password, helper.Salt, helper.Key, helper.Iv, helper.KeyType });

            // A later read keeps the fields whose keys are absent.
            Assert.True(helper.GetSecretsSettings(new Dictionary<string, string> { [DatabaseNameKey] = "db2" }));
            Assert.Equal("db2|s", helper.DatabaseName + "|" + helper.ServerName);
            // An empty database name fails the same way as an absent one.
            Assert.False(helper.GetSecretsSettings(new Dictionary<string, string> { [DatabaseNameKey] = "" }));
        }

        [Fact]
        public void FindAppSettingsFile_PrefersTheLocalFile()
        {
            using var dir = new TempFolder();
            var helper = new WebConfigMigrationHelper();
            // The result is a (content, path) pair, both null when no file exists.
            Assert.Equal((null, null), helper.FindAppSettingsFile(dir.Root));

            var main = dir.Write("appsettings.json", "{\"a\":1}");
            Assert.Equal(("{\"a\":1}", main), helper.FindAppSettingsFile(dir.Root));
            var local = dir.Write("appsettings.local.json", "{\"a\":2}");
            // With both files present, the .local file's content and path win.
            Assert.Equal(("{\"a\":2}", local), helper.FindAppSettingsFile(dir.Root));
        }
    }
}
