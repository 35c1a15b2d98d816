/*
 * Tests the Util helpers for copying, zipping, finding release folders and checking for recent
 * backups, as well as IdpFolderNames and WebConfigFileMerger. Each test works on files built in a
 * TempFolder, which is deleted when the test ends. The URL test runs an HttpListener on a free
 * loopback port and serves three requests. Results are checked by reading files back, or through
 * the return values, out parameters and exceptions of the calls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using Xunit;

namespace ConfigurationManagementLib.Tests
{
    public class UtilTests
    {
        [Fact]
        public void CopyFolder_CopiesAFolderTreeOrAZip()
        {
            using var dir = new TempFolder();
            dir.Write("src/a.txt", "a");
            dir.Write("src/sub/b.txt", "b");
            // dst already holds a.txt with other text and a file that src lacks. The copy must
            // overwrite a.txt and keep only.txt.
            dir.Write("dst/a.txt", "old");
            dir.Write("dst/only.txt", "kept");

            Util.CopyFolder(Util.SourceType.Folder, Path.Combine(dir.Root, "src"), Path.Combine(dir.Root, "dst"));
            Assert.Equal("a", dir.Read("dst/a.txt"));
            Assert.Equal("b", dir.Read("dst/sub/b.txt"));
            Assert.Equal("kept", dir.Read("dst/only.txt"));

            var zip = Path.Combine(dir.Root, "p.zip");
            // CreateFromDirectory stores the contents of src without src itself, so the extracted
            // tree has sub/b.txt at its top.
            ZipFile.CreateFromDirectory(Path.Combine(dir.Root, "src"), zip);
            Util.CopyFolder(Util.SourceType.Zip, zip, Path.Combine(dir.Root, "unzipped"));
            Assert.Equal("b", dir.Read("unzipped/sub/b.txt"));

            // Each source type reports a bad source with its own exception: a missing folder, a
            // missing zip, a malformed URL and an empty path.
            Assert.Throws<DirectoryNotFoundException>(() => Util.CopyFolder(Util.SourceType.Folder, Path.Combine(dir.Root, "none"), dir.Root));
            Assert.Throws<FileNotFoundException>(() => Util.CopyFolder(Util.SourceType.Zip, Path.Combine(dir.Root, "none.zip"), dir.Root));
            Assert.Throws<ArgumentException>(() => Util.CopyFolder(Util.SourceType.Url, "not a url", dir.Root));
            Assert.Throws<ArgumentException>(() => Util.CopyFolder(Util.SourceType.Folder, "", dir.Root));
        }

        [Fact]
        public void CopyFolder_DownloadsAndExtractsAZipFromAUrl()
        {
            using var dir = new TempFolder();
            dir.Write("src/a.txt", "a");
            var zip = Path.Combine(dir.Root, "p.zip");
            ZipFile.CreateFromDirectory(Path.Combine(dir.Root, "src"), zip);
            var listener = new HttpListener();
            // The prefix ends with a slash, as HttpListener requires.
            var url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            var server = Task.Run(() =>
            {
                // Serves three requests, one for each call below. The body is written only for
                // GET, so any other method gets just the status.
                for (var i = 0; i < 3; i++)
                {
                    var context = listener.GetContext();
                    // Only /p.zip gets 200, and any other path gets 404, which UrlExists must
                    // report as false.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/p.zip" ? 200 : 404;
                    if (context.Request.HttpMethod == "GET")
                        context.Response.OutputStream.Write(File.ReadAllBytes(zip), 0, (int)new FileInfo(zip).Length);
                    context.Response.Close();
                }
            });
            try
            {
                Assert.True(Util.UrlExists(url + "p.zip"));
                Assert.False(Util.UrlExists(url + "none.zip"));
                Util.CopyFolder(Util.SourceType.Url, url + "p.zip", Path.Combine(dir.Root, "dst"));
                Assert.Equal("a", dir.Read("dst/a.txt"));
                // Waits up to 5 s for the server loop to end. The listener is closed in finally
                // even if an assertion fails.
                server.Wait(5000);
            }
            finally
            {
                listener.Close();
            }
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system choose a free port. It is released at once so that
            // the listener can bind it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        [Fact]
        public void BackupZip_ExtractsAndCopiesBackIntoTheTarget()
        {
            using var dir = new TempFolder();
            dir.Write("system/MfaServer/web.config", "mfa");
            // The placeholder file makes sure the zips folder exists as the backup destination.
            dir.Write("zips/.keep", "");
            Directory.CreateDirectory(Path.Combine(dir.Root, "restore"));

            var zip = Util.CreateBackupZip(Path.Combine(dir.Root, "system"), Path.Combine(dir.Root, "zips"));
            // The archive name ends with an eight-digit and a six-digit stamp separated by an
            // underscore.
            Assert.Matches(@"SyleLioID_System_backup_\d{8}_\d{6}\.zip$", zip);

            // ExtractZipToNewFolder returns the folder it created. After CopyZipSubfoldersToTarget
            // returns null, that folder is gone.
            var extracted = Util.ExtractZipToNewFolder(zip);
            // The archive holds the source folder itself, so its one top-level folder is copied.
            Assert.Null(Util.CopyZipSubfoldersToTarget(extracted, Path.Combine(dir.Root, "restore")));
            Assert.Equal("mfa", dir.Read("restore/system/MfaServer/web.config"));
            Assert.False(Directory.Exists(extracted));

            // A missing source folder and a missing zip each raise their own exception.
            Assert.Throws<DirectoryNotFoundException>(() => Util.CreateBackupZip(Path.Combine(dir.Root, "none"), dir.Root));
            Assert.Throws<FileNotFoundException>(() => Util.ExtractZipToNewFolder(Path.Combine(dir.Root, "none.zip")));
        }

        [Fact]
        public void FindsReleaseFoldersAndFiles()
        {
            using var dir = new TempFolder();
            // root ends with the separator, so the expected paths are plain concatenation.
            var root = dir.Root + Path.DirectorySeparatorChar;
            dir.Write("SyleLioID 2021 MFA/web.config", "2021");
            Assert.Equal(root + "SyleLioID 2021 MFA", Util.FindCurrentProductionRootFolderPath(root).releaseFolder);
            // The newest release with an MfaServer web.config wins over the older flat layout.
            dir.Write("SyleLioID Authentication Server 24.2/MfaServer/web.config", "24.2");
            // StartsWith also accepts a longer path under that release folder.
            Assert.StartsWith(root + "SyleLioID Authentication Server 24.2", Util.FindCurrentProductionRootFolderPath(root).releaseFolder);

            var release = Path.Combine(dir.Root, "SyleLioID Authentication Server 24.2");
            // Only the MfaServer config exists so far, so the check fails and its message names
            // the missing Saml2Idp folder.
            Assert.False(Util.CheckForValidSubFolders(release, out _, out var mfaConfig, out var message));
            Assert.Contains("Saml2Idp", message);
            dir.Write("SyleLioID Authentication Server 24.2/Saml2Idp/web.config", "saml");
            Assert.True(Util.CheckForValidSubFolders(release, out _, out mfaConfig, out _));
            Assert.Equal("24.2", File.ReadAllText(mfaConfig));
            // A missing subfolder file gives an empty string together with a message.
            Assert.Equal("", Util.CheckForValidSubFolder(release, @"OneIdp\web.config", out message));
            Assert.NotEmpty(message);

            // Searching by pattern returns the file's text, and nothing matching returns null.
            Assert.Equal("saml", Util.FindAndReadFile(Path.Combine(release, "Saml2Idp"), "*.config"));
            Assert.Null(Util.FindAndReadFile(dir.Root, "none.config"));
            Assert.True(Util.FileExistsInSubfolder(release, "Saml2Idp", "web.config"));
            Assert.False(Util.FileExistsInSubfolder(release, "OneIdp", "web.config"));
            Assert.Equal(release, Util.CheckServerReleaseFolderExists(dir.Root, "SyleLioID Authentication Server 24.2"));
            // A missing release folder gives an empty string, not null.
            Assert.Equal("", Util.CheckServerReleaseFolderExists(dir.Root, "none"));
        }

        [Fact]
        public void CheckForRecentBackup_LooksAtTheDatabasesBackupsWithinTheHours()
        {
            using var dir = new TempFolder();
            // A missing folder gives false. A 25-hour-old MfaDb backup and a new file of another
            // database do not count within 24 hours, while a new MfaDb file does.
            Assert.False(Util.CheckForRecentBackup(Path.Combine(dir.Root, "none"), "MfaDb", 24));
            var old = dir.Write("MfaDb_1.bak", "x");
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-25));
            dir.Write("Other_2.bak", "x");
            Assert.False(Util.CheckForRecentBackup(dir.Root, "MfaDb", 24));
            dir.Write("MfaDb_3.bak", "x");
            Assert.True(Util.CheckForRecentBackup(dir.Root, "MfaDb", 24));
        }

        [Fact]
        public void IdpFolderNames_ResolvesTheSingleIdpFolder()
        {
            using var dir = new TempFolder();
            // With neither folder present, resolution fails with an empty name, and the relative
            // path falls back to OneIdp.
            Assert.False(IdpFolderNames.TryResolveExistingFolderName(dir.Root, out var name, out var message));
            Assert.Equal("", name);
            Assert.Contains("No SyleLioID One IdP folder", message);
            Assert.Equal(Path.Combine("OneIdp", "web.config"), IdpFolderNames.GetRelativeWebConfigPath(dir.Root));

            Directory.CreateDirectory(Path.Combine(dir.Root, "Saml2Idp"));
            Assert.True(IdpFolderNames.TryResolveExistingFolderName(dir.Root, out name, out message));
            Assert.Equal("Saml2Idp", name);
            // Saml2Idp on its own resolves, with a message calling it legacy.
            Assert.Contains("legacy", message);
            Assert.Equal(Path.Combine("Saml2Idp", "web.config"), IdpFolderNames.GetRelativeWebConfigPath(dir.Root));

            Directory.CreateDirectory(Path.Combine(dir.Root, "OneIdp"));
            // With both folders present, resolution fails, yet the target name is still OneIdp.
            Assert.True(IdpFolderNames.HasConflictingIdpFolders(dir.Root));
            Assert.False(IdpFolderNames.TryResolveExistingFolderName(dir.Root, out name, out message));
            Assert.Contains("Both OneIdp and Saml2Idp", message);
            Assert.Equal("OneIdp", IdpFolderNames.ResolveTargetFolderName(dir.Root));

            // A missing root has no conflict. The name check ignores case and rejects a blank
            // name.
            Assert.False(IdpFolderNames.HasConflictingIdpFolders(Path.Combine(dir.Root, "none")));
            Assert.True(IdpFolderNames.IsIdpFolderName("saml2IDP"));
            Assert.False(IdpFolderNames.IsIdpFolderName(" "));
        }

        [Fact]
        public void MergeWebConfig_UpdatesAndAddsSettingsAndConnectionStrings()
        {
            using var dir = new TempFolder();
            var source = dir.Write("source.config", @"<configuration><appSettings><add key=""A"" value=""new"" /><add key=""B"" value=""b"" /></appSettings>
<connectionStrings><add name=""Db"" connectionString=""uid=new"" /><add name=""Db2"" connectionString=""uid=2"" /></connectionStrings></configuration>");
            var target = dir.Write("target.config", @"<configuration><appSettings><add key=""A"" value=""old"" /><add key=""T"" value=""t"" /></appSettings>
<connectionStrings><add name=""Db"" connectionString=""uid=old"" providerName=""p"" /></connectionStrings></configuration>");

            WebConfigFileMerger.MergeWebConfig(source, target);

            var doc = new XmlDocument();
            doc.Load(target);
            // The order new,t,b shows that A is updated in place, T is left alone and B is
            // appended after the existing entries.
            Assert.Equal("new,t,b", string.Join(",", doc.SelectNodes("//appSettings/add/@value").Cast<XmlNode>().Select(n => n.Value)));
            Assert.Equal("uid=new,uid=2", string.Join(",", doc.SelectNodes("//connectionStrings/add/@connectionString").Cast<XmlNode>().Select(n => n.Value)));
            // The target's providerName stays on Db, so only the connectionString attribute is
            // replaced.
            Assert.Equal("p", doc.SelectSingleNode("//connectionStrings/add/@providerName").Value);
        }

        [Fact]
        public void MergeWebConfig_RemoveAndClearInTheSourceLeaveTheTargetEntries()
        {
            using var dir = new TempFolder();
            var source = dir.Write("source.config", @"<configuration><appSettings><remove key=""A"" /><remove key=""N"" /><add key=""B"" value=""b"" /></appSettings>
<connectionStrings><clear /><add name=""Db2"" connectionString=""uid=2"" /></connectionStrings></configuration>");
            var target = dir.Write("target.config", @"<configuration><appSettings><add key=""A"" value=""a"" /><add key=""T"" value=""t"" /></appSettings>
<connectionStrings><add name=""Db"" connectionString=""uid=old"" /></connectionStrings></configuration>");

            WebConfigFileMerger.MergeWebConfig(source, target);

            var doc = new XmlDocument();
            doc.Load(target);
            // The source's remove and clear elements are not applied: A keeps its value, Db stays,
            // and only the add entries are merged in.
            Assert.Equal("A,T,B", string.Join(",", doc.SelectNodes("//appSettings/add/@key").Cast<XmlNode>().Select(n => n.Value)));
            Assert.Equal("a", doc.SelectSingleNode("//appSettings/add[@key='A']/@value").Value);
            Assert.Equal("Db,Db2", string.Join(",", doc.SelectNodes("//connectionStrings/add/@name").Cast<XmlNode>().Select(n => n.Value)));
        }
    }
}
