using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

using Microsoft.Data.SqlClient;

namespace ConfigurationManagementLib
{
    public class Util
    {
        /// <summary>
        /// get build date displayed
        /// expects that build is defined
        /// 
        /// </summary>
        /// <returns></returns>
        public static string GetDisplayBuildDate()
        {
            // Get the current application assembly
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

            // Extract assembly information
            var productName = GetAssemblyAttribute<AssemblyProductAttribute>(assembly)?.Product;
            // The fallback version is used only when the assembly has no version. Its Build value
            // is what GetBuildDateFromVersion turns into days.
            var version = assembly.GetName().Version ?? new Version(2025, 4, 1, 0);
            var informationalVersion = GetAssemblyAttribute<AssemblyInformationalVersionAttribute>(assembly)?.InformationalVersion;

            // Format version string
            var displayVersion = informationalVersion ?? $"{version.Major}.{version.Minor}.{version.Build}";

            // Get custom metadata from project file
            var buildDateFromMetadata = GetAssemblyMetadata(assembly, "BuildDate");
            var versionFromMetadata = GetAssemblyMetadata(assembly, "Version");

            // Fallback: derive BuildDate from version build (days since 2000-01-01)

            var isoBuildDateV = GetBuildDateFromVersion(version);

            // Compose final display build date
            var displayBuildDate = string.IsNullOrEmpty(buildDateFromMetadata)
                ? $"{versionFromMetadata} | Build: {isoBuildDateV}"
                : $"Build: {versionFromMetadata} {buildDateFromMetadata} ";




            return $"{displayBuildDate}";
        }
        #region support for GetDisplayBuildDate

        private static T? GetAssemblyAttribute<T>(Assembly assembly) where T : Attribute
        {
            return assembly.GetCustomAttribute<T>();
        }

        private static string GetAssemblyMetadata(Assembly assembly, string key)
        {
            var attribute = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                    .FirstOrDefault(a => a.Key == key);
            return attribute?.Value;
        }

        private static string GetBuildDateFromVersion(Version version)
        {
            try
            {
                // Build counts days from the origin, so Build 10 gives the date ten days after it.
                // A Build of 0 or less, or no Build number (-1), falls through to today's date.
                if (version.Build > 0)
                {
                    var buildDate = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    buildDate = buildDate.AddDays(version.Build);
                    return buildDate.ToString("yyyy-MM-dd");
                }
            }
            catch (Exception)
            {

            }

            // The current UTC date is used as a fallback, so the result is never empty.
            return DateTime.UtcNow.ToString("yyyy-MM-dd");
        }

        private static string GetBuildDate(string build)
        {
            var buildDate = string.Empty;



            try
            {
                // The first decimal is delta days since 1/1/2000
                var values = build.Split('.');
                if (values.Length >= 3)
                {
                    var origin = new DateTime(2000, 1, 1, 0, 0, 0);
                    origin = origin.AddDays(Convert.ToDouble(values[2])); // delta count from 1/1/2000
                    buildDate = origin.ToString("MM-dd-yy"); // US format
                }
            }
            catch (Exception)
            {
            }

            return buildDate;
        }

        private static string GetReleaseDate(Assembly? asm)
        {
            // Use the creation time of the file the assembly was loaded from.
            try
            {
                var assemblyPath = asm.Location;


                if (!string.IsNullOrEmpty(assemblyPath) && File.Exists(assemblyPath))
                {

                    // This uses the creation time, not the last write time, so a copied file shows
                    // when the copy was made.
                    var writeTime = File.GetCreationTime(assemblyPath);
                    // Format as MM-dd-yy (e.g., 09-26-25).
                    return writeTime.ToString("MM-dd-yy");
                }
            }
            catch (Exception)
            {
                // swallow and return empty
            }
            return string.Empty;
        }

        #endregion

        /// <summary>
        /// determine if running as system administrator
        /// so can determine what environment configuration file to use
        /// </summary>
        /// <returns></returns>
        public static bool IsRunningAsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();

            var principal = new WindowsPrincipal(identity);

            // The check uses the current token. Under UAC, a non-elevated process of an admin user
            // reports false.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Loads a CSV file embedded as a resource into a DataTable.
        /// </summary>
        /// <param name="resourceName">Fully qualified resource name, e.g. "MyApp.Data.countries.csv"</param>
        /// <returns>DataTable containing CSV contents</returns>
        private static DataTable LoadEmbeddedCsvToDataTable(string resourceName)
        {
            var dt = new DataTable();

            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find embedded resource", resourceName);
                }

                using (var reader = new StreamReader(stream))
                {
                    // Read header for column names
                    var headers = reader.ReadLine()?.Split(',');
                    if (headers == null)
                    {
                        return dt;
                    }

                    foreach (var header in headers)
                    {
                        var col = new DataColumn(header) { DataType = typeof(string) };
                        dt.Columns.Add(col);
                    }

                    // Read rows
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        var values = line?.Split(',');

                        var row = dt.NewRow();
                        // Each row must have at least as many fields as the header. A shorter line
                        // throws IndexOutOfRangeException, and extra fields are ignored.
                        for (var i = 0; i < headers.Length; i++)
                        {
                            if (values != null)
                            {
                                row[i] = values[i];
                            }
                        }
                        dt.Rows.Add(row);
                    }
                }
            }

            return dt;
        }


        public static bool UrlExists(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                WebRequest webRequest = WebRequest.Create(url);
                // HEAD fetches only the status. Only 200 counts as existing; redirects are
                // followed by default, and any error status throws and becomes false.
                webRequest.Method = "HEAD";
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                // Any exception (DNS, timeout, non-existent host, etc.) => URL doesn't exist
                return false;
            }
        }

        public enum SourceType
        {
            Folder,
            Zip,
            Url
        }

        /// <summary>
        /// copy a folder from various sources to a destination folder
        /// </summary>
        /// <param name="sourceType">enum for source may not actually have to be a folder so handle zip</param>
        /// <param name="sourcePath"></param>
        /// <param name="destinationFolder"></param>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        /// <exception cref="NotSupportedException"></exception>
        public static void CopyFolder(SourceType sourceType, string sourcePath, string destinationFolder)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(destinationFolder))
                throw new ArgumentException("Source and destination must be specified.");

            switch (sourceType)
            {
                case SourceType.Folder:
                    if (!Directory.Exists(sourcePath))
                        throw new DirectoryNotFoundException($"Source folder not found: {sourcePath}");

                    // Ensure destination exists
                    Directory.CreateDirectory(destinationFolder);

                    // Copy all files
                    foreach (var file in Directory.GetFiles(sourcePath))
                    {
                        string destFile = Path.Combine(destinationFolder, Path.GetFileName(file));
                        // Existing files are overwritten. Files already in the destination that
                        // are not in the source are left in place.
                        File.Copy(file, destFile, overwrite: true);
                    }

                    // Copy all subdirectories
                    foreach (var subDir in Directory.GetDirectories(sourcePath))
                    {
                        string destSubDir = Path.Combine(destinationFolder, Path.GetFileName(subDir));
                        CopyFolder(SourceType.Folder, subDir, destSubDir);
                    }
                    break;

                case SourceType.Zip:
                    if (!File.Exists(sourcePath))
                        throw new FileNotFoundException($"Source zip file not found: {sourcePath}");

                    Directory.CreateDirectory(destinationFolder);

                    // Extract zip to destination folder
                    ZipFile.ExtractToDirectory(sourcePath, destinationFolder);
                    break;

                case SourceType.Url:
                    // Download zip from URL, then extract to destination
                    if (!Uri.IsWellFormedUriString(sourcePath, UriKind.Absolute))
                        throw new ArgumentException("Source URL is not valid.");

                    Directory.CreateDirectory(destinationFolder);

                    // A GUID name avoids clashes in the shared temp folder. The file is deleted
                    // only after a successful extract, so a failure leaves it behind.
                    string tempZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(sourcePath, tempZip);
                    }

                    ZipFile.ExtractToDirectory(tempZip, destinationFolder);
                    File.Delete(tempZip);
                    break;

                default:
                    throw new NotSupportedException($"SourceType '{sourceType}' is not supported.");
            }
        }
        /// <summary>
        /// find the folder of the most recent installed release that holds an MfaServer web.config
        /// </summary>
        /// <param name="rootSyleLioIdFolder"></param>
        /// <returns>release folder path, or null when none is found</returns>
        public static (string releaseFolder, KeyValuePair<string, string> PastProductReleases) FindCurrentProductionRootFolderPath(string rootSyleLioIdFolder)
        {
            // Implementation for finding the current production root folder path
            Dictionary<string, string> pastReleases = GetPastProductReleases();

            var tempKV = new KeyValuePair<string, string>();
            string releasePath = "";
            // Dictionary enumeration order is not guaranteed. In practice it follows the order the
            // entries were added, so newer releases are checked first.
            foreach (KeyValuePair<string, string> kvp in pastReleases)
            {
                // Keys for the older releases name folders that hold web.config directly. All
                // other releases keep it under an MfaServer subfolder.
                if (kvp.Key.Equals("2020") || kvp.Key.Equals("2021") || kvp.Key.Equals("2022"))
                {
                    // CheckMfaServerPathExists returns null when no web.config is found, so the
                    // loop goes on to the next release.
                    releasePath = CheckMfaServerPathExists(rootSyleLioIdFolder, kvp.Value);

                }
                else
                {
                    releasePath = CheckMfaServerPathExists(rootSyleLioIdFolder, Path.Combine(kvp.Value, "MfaServer"));

                }
                if (releasePath != null)
                {
                    return (releasePath, tempKV);
                }

            }
            // If no release matches, releasePath holds the null from the last check. With an empty
            // dictionary it keeps its "" start value.
            return (releasePath, tempKV);
        }
        public static string GetMfaServerProductionFolderPath(string rootSyleLioIdFolder, string release)
        {
            // Construct the full path to the MfaServer folder
            return $@"{rootSyleLioIdFolder}{release}\web.config";
        }
        public static string CheckMfaServerPathExists(string rootSyleLioIdFolder, string release)
        {
            // Check if the MfaServer folder exists in the specified release path
            string configPath = GetMfaServerProductionFolderPath(rootSyleLioIdFolder, release);

            if (!File.Exists(configPath))
            {
                return null; // MfaServer folder does not exist
            }
            // The MfaServer part is removed, so the result is the release folder itself, not the
            // folder that holds web.config.
            return rootSyleLioIdFolder + release.Replace(@"\MfaServer", "");
        }

        public static string CheckServerReleaseFolderExists(string rootSyleLioIdFolder, string release)
        {
            // Check if the release folder exists
            string configPath = Path.Combine(rootSyleLioIdFolder, release);

            if (!Directory.Exists(configPath))
            {
                // Missing folders give an empty string here, whereas CheckMfaServerPathExists uses
                // null.
                return string.Empty; // folder does not exist
            }
            return configPath;
        }

        public static string GetProductRootFolder()
        {


            return @"C:\Program Files (x86)\SurePassID Corp\" /* is where folders are located */;
        }
        public static Dictionary<string, string> GetPastProductReleases()
        {
            // Entries run from newest to oldest. FindCurrentProductionRootFolderPath depends on
            // this order to pick the most recent install.
            return new Dictionary<string, string>
                {
                    { "24.3", "SyleLioID Authentication Server 24.3" },
                    { "24.2", "SyleLioID Authentication Server 24.2" },
                    { "23.2.2", "SyleLioID Authentication Server 23.2.2" },
                    { "23.2", "SyleLioID Authentication Server 23.2" },
                    { "23.1", "SyleLioID Authentication Server 23.1" },
                    { "2022", "SyleLioID 2022 MFA" },
                    { "2021", "SyleLioID 2021 MFA" },
                    { "2020", "SyleLioID 2020 MFA" }

  };
        }

        /// <summary>
        /// check that the folder exists and holds the given web.config sub path
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="webConfigSubFolderPath"></param>
        /// <param name="message"></param>
        /// <returns>full path of the web.config, or empty when not found</returns>
        public static string CheckForValidSubFolder(string folder, string webConfigSubFolderPath, out string message)
        {
            message = string.Empty;
            // The message out value is filled only on failure. On success it stays empty and the
            // web.config path is returned.
            if (!Directory.Exists(folder))
            {
                message = "Folder " + folder + " does not exist.";
                return string.Empty;
            }



            var targetSaml2WebConfig = Path.Combine(folder, webConfigSubFolderPath);

            if (File.Exists(targetSaml2WebConfig))

            {
                return targetSaml2WebConfig;
            }
            message = "Web.config file not found in " + targetSaml2WebConfig + ".";

            return string.Empty;
        }
        public static bool CheckForValidSubFolders(string folder, out string targetSaml2WebConfig, out string targetMfaWebConfig, out string message)
        {
            targetSaml2WebConfig = string.Empty;
            targetMfaWebConfig = string.Empty;
            message = string.Empty;
            if (!Directory.Exists(folder))
            {
                message = "Folder " + folder + " does not exist.";
                return false;
            }



            // Success requires both web.config files. The paths are set even on failure so the
            // message can list them.
            targetSaml2WebConfig = Path.Combine(folder, @"Saml2Idp\web.config");
            targetMfaWebConfig = Path.Combine(folder, @"MfaServer\web.config");

            if (File.Exists(targetSaml2WebConfig) && File.Exists(targetMfaWebConfig))

            {
                return true;
            }
            message = $"Web.config files not found in {folder}. Expected paths: {targetSaml2WebConfig} and {targetMfaWebConfig}.";

            return false;
        }

        public static string  CreateBackupZip(string sourcePathFolder, string zipPathFolder)
        {
            if (string.IsNullOrEmpty(sourcePathFolder) || !Directory.Exists(sourcePathFolder))
                throw new DirectoryNotFoundException($"Source path '{sourcePathFolder}' does not exist.");

            if (string.IsNullOrEmpty(zipPathFolder) || !Directory.Exists(zipPathFolder))
                throw new DirectoryNotFoundException($"Source path '{zipPathFolder}' does not exist.");


            // Second-resolution local time makes each name unique unless two backups start in the
            // same second, in which case CreateFromDirectory throws because the file exists.
            var currentTimestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var zipFileName = $"SyleLioID_System_backup_{currentTimestamp}.zip";

            var zipfilePath = Path.Combine(zipPathFolder, zipFileName);

            // includeBaseDirectory puts the source folder name at the top of the archive.
            // CopyZipSubfoldersToTarget relies on this when it copies each top-level folder from
            // the extract.
            ZipFile.CreateFromDirectory(sourcePathFolder, zipfilePath, CompressionLevel.Optimal, includeBaseDirectory: true);

            return zipfilePath;

        }


        public static string ExtractZipToNewFolder(string zipFilePath)
        {
            if (string.IsNullOrEmpty(zipFilePath) || !File.Exists(zipFilePath))
                throw new FileNotFoundException($"Zip file '{zipFilePath}' does not exist.");

            // Create a temporary extraction folder inside system temp folder
            string tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);

            ZipFile.ExtractToDirectory(zipFilePath, tempFolder);

            return tempFolder;
        }

        public static string? CopyZipSubfoldersToTarget(string tempExtractFolder, string targetRootFolder, bool keep = false)
        {
            if (string.IsNullOrEmpty(tempExtractFolder) || !Directory.Exists(tempExtractFolder))
                throw new DirectoryNotFoundException($"Temp extract folder '{tempExtractFolder}' does not exist.");

            if (string.IsNullOrEmpty(targetRootFolder) || !Directory.Exists(targetRootFolder))
                throw new DirectoryNotFoundException($"Target root folder '{targetRootFolder}' does not exist.");

            // Only the subfolders are copied. Loose files at the top of the extract are not copied
            // to the target.
            string[] subfolders = Directory.GetDirectories(tempExtractFolder);

            foreach (var sourceSubfolder in subfolders)
            {
                string folderName = Path.GetFileName(sourceSubfolder);
                string targetSubfolder = Path.Combine(targetRootFolder, folderName);

                // Ensure target subfolder exists
                if (!Directory.Exists(targetSubfolder))
                    Directory.CreateDirectory(targetSubfolder);

                CopyDirectoryRecursive(sourceSubfolder, targetSubfolder);
            }


            // When keep is false the temp folder is deleted and null is returned. Otherwise its
            // path is returned so the caller can use it and delete it later.
            if (!keep)
            {
                Directory.Delete(tempExtractFolder, recursive: true); // Cleanup temp folder
                return null;
            }

            return tempExtractFolder;
        }

        public static void CopyDirectoryRecursive(string sourceDir, string targetDir)
        {
            // Copy all files in sourceDir to targetDir
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string targetFile = Path.Combine(targetDir, Path.GetFileName(file));
                // Files are merged into the target. Files that exist in both places are
                // overwritten, and files only in the target are kept.
                File.Copy(file, targetFile, overwrite: true);
            }

            // Recursively copy all subfolders
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string targetSubDir = Path.Combine(targetDir, Path.GetFileName(subDir));
                if (!Directory.Exists(targetSubDir))
                    Directory.CreateDirectory(targetSubDir);

                CopyDirectoryRecursive(subDir, targetSubDir);
            }
        }

        /// <summary>
        /// find file by name in root folder and read its content
        /// with subfolders
        /// </summary>
        /// <param name="rootFolder"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        /// <exception cref="DirectoryNotFoundException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public static string FindAndReadFile(string rootFolder, string fileName)
        {
            if (string.IsNullOrEmpty(rootFolder) || !Directory.Exists(rootFolder))
                throw new DirectoryNotFoundException($"Root folder '{rootFolder}' does not exist.");

            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("File name cannot be null or empty.", nameof(fileName));

            // fileName may contain wildcards. When several files match, the first result is read,
            // and the order of results is not defined.
            var files = Directory.GetFiles(rootFolder, fileName, SearchOption.AllDirectories);

            // Null, not an exception, means the file was not found.
            if (files.Length == 0)
                return null;



            return File.ReadAllText(files[0]);


        }

        /// <summary>
        /// Checks if a file exists directly inside the given subfolder of the root folder.
        /// </summary>
        /// <param name="rootFolder">Root folder to search in.</param>
        /// <param name="subFolder">Subfolder name to search for.</param>
        /// <param name="fileName">File name to check for.</param>
        /// <returns>True if the file is found inside the subfolder; otherwise false.</returns>
        public static bool FileExistsInSubfolder(string rootFolder, string subFolder, string fileName)
        {
            if (string.IsNullOrEmpty(rootFolder) || string.IsNullOrEmpty(subFolder) || string.IsNullOrEmpty(fileName))
                return false;

            var fullPath = Path.Combine(rootFolder, subFolder, fileName);

            if (File.Exists(fullPath))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// check whether a backup file of the database was written within the given number of hours
        /// </summary>
        /// <param name="backupPath"></param>
        /// <param name="databaseName"></param>
        /// <param name="hours"></param>
        /// <returns></returns>
        public static bool CheckForRecentBackup(string backupPath, string databaseName, int hours)
        {
            // A missing backup folder means no recent backup, not an error.
            if (!Directory.Exists(backupPath))
                return false;


            // Typical SQL Server backup file pattern
            var pattern = $"{databaseName}_*.bak";
            var files = Directory.GetFiles(backupPath, pattern);

            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                // Local-time comparison. Example: with hours = 24, a file written 23.5 hours ago
                // counts and one written 25 hours ago does not.
                if ((DateTime.Now - fileInfo.LastWriteTime).TotalHours <= hours)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Executes an SqlClientSQL script with transaction support
        /// </summary>
        /// <param name="connectionString">SqlClient connection string</param>
        /// <param name="sqlScript">SqlClient script to execute</param>
        /// <param name="lastStatement">Output parameter for error details</param>
        /// <param name="onProgress">Optional callback for progress messages (PRINT output from SQL Server)</param>
        /// <param name="rollbackOnly">If true, executes but rolls back at the end (preview mode)</param>
        /// <returns>True if successful, false if execution failed</returns>
        public static bool ExecuteSqlScriptWithTransaction(string connectionString, string sqlScript, out string lastStatement, Action<string> onProgress = null, bool rollbackOnly = false)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));
            }

            if (string.IsNullOrEmpty(sqlScript))
            {
                throw new ArgumentException("SQL script cannot be null or empty.", nameof(sqlScript));
            }

            lastStatement = "";

            using (var connection = new SqlConnection(connectionString))
            {
                // Hook up InfoMessage event for progress feedback
                SqlInfoMessageEventHandler infoHandler = null;
                if (onProgress != null)
                {
                    // PRINT output and low-severity messages arrive here while the batch runs.
                    // Blank messages are skipped.
                    infoHandler = (sender, e) =>
                    {
                        // SQL Server PRINT statements and informational messages come through here
                        foreach (SqlError error in e.Errors)
                        {
                            if (!string.IsNullOrWhiteSpace(error.Message))
                            {
                                onProgress(error.Message);
                            }
                        }
                    };
                    connection.InfoMessage += infoHandler;
                    // With this set to false, errors of severity 11 and above still throw instead
                    // of arriving through InfoMessage. That keeps the catch-and-rollback path in
                    // effect.
                    connection.FireInfoMessageEventOnUserErrors = false;
                }

                try
                {
                    connection.Open();

                    // All batches share one transaction, so a failure in any batch undoes the
                    // batches before it.
                    using (var transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Split script by GO statements (SqlServer batch separator)
                            var batches = Regex.Split(sqlScript, @"^\s*GO\s*(?:--.*)?$",
                                RegexOptions.IgnoreCase | RegexOptions.Multiline);

                            foreach (var batch in batches)
                            {
                                var trimmedBatch = batch.Trim();
                                if (!string.IsNullOrEmpty(trimmedBatch))
                                {
                                    // The batch that is running is kept, so the error text can
                                    // show which batch failed.
                                    lastStatement = trimmedBatch;

                                    using (var command = new SqlCommand(trimmedBatch, connection, transaction))
                                    {
                                        command.CommandType = CommandType.Text;
                                        command.CommandTimeout = 300; // 5 minutes timeout

                                        command.ExecuteNonQuery();
                                    }
                                }
                            }

                            // Preview mode runs every batch for real and then rolls back. Errors
                            // raised at run time are still caught, but nothing persists.
                            if (rollbackOnly)
                            {
                                // Preview mode - validate without committing
                                onProgress?.Invoke("Preview mode: SQL script validated successfully. Rolling back - no changes committed.");
                                transaction.Rollback();
                                return true;
                            }
                            transaction.Commit();
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // The exception text is put in front of the failing batch in the same
                            // out value, so the caller gets both from one string.
                            lastStatement = "Exception " + ex.Message + " on " + lastStatement;
                            transaction.Rollback(); // Rollback on error
                            return false;
                        }
                    }
                }
                finally
                {
                    // Remove event handler to prevent memory leaks
                    if (infoHandler != null)
                    {
                        connection.InfoMessage -= infoHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Executes an SqlClientSQL script as a single batch without GO statement support
        /// </summary>
        /// <param name="connectionString">SqlClient connection string</param>
        /// <param name="sqlScript">SqlClient script to execute</param>
        /// <param name="errorMessage">Output parameter for error details</param>
        /// <returns>True if successful, false if execution failed</returns>
        public static bool ExecuteSqlScriptAsSingleBatch(string connectionString, string sqlScript, out string errorMessage)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));
            }

            if (string.IsNullOrEmpty(sqlScript))
            {
                throw new ArgumentException("SQL script cannot be null or empty.", nameof(sqlScript));
            }

            errorMessage = "";

            // Convert GO statements to line breaks for single batch execution
            var modifiedScript = Regex.Replace(sqlScript, @"^\s*GO\s*(?:--.*)?$", "\n",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

            // Also remove SET ANSI_NULLS and SET QUOTED_IDENTIFIER statements that might interfere
            modifiedScript = Regex.Replace(modifiedScript, @"^\s*SET\s+ANSI_NULLS\s+(ON|OFF)\s*;?\s*$", "",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
            modifiedScript = Regex.Replace(modifiedScript, @"^\s*SET\s+QUOTED_IDENTIFIER\s+(ON|OFF)\s*;?\s*$", "",
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var command = new SqlCommand(modifiedScript, connection, transaction))
                        {
                            command.CommandType = CommandType.Text;
                            // A single batch carries the whole script, so it gets twice the
                            // per-batch timeout used by ExecuteSqlScriptWithTransaction.
                            command.CommandTimeout = 600; // 10 minutes timeout for complex schemas

                            command.ExecuteNonQuery();
                        }

                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                        transaction.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Build a SQL Server connection string from parameters.
        /// </summary>
        /// <param name="server">SQL Server instance (e.g. "localhost" or "(localdb)\\MSSQLLocalDB")</param>
        /// <param name="database">Database name</param>
        /// <param name="username">Optional username when using SQL authentication</param>
        /// <param name="password">Optional password when using SQL authentication</param>
        /// <param name="useWindowsAuthentication">If true, use integrated security; otherwise use username/password</param>
        /// <param name="encrypt">Whether to encrypt the connection (Encrypt=True)</param>
        /// <param name="trustServerCertificate">Set to true to trust the server certificate (useful for local dev)</param>
        /// <param name="applicationName">Optional application name for diagnostics</param>
        /// <param name="connectTimeout">Optional connection timeout in seconds</param>
        /// <returns>SQL Server connection string</returns>
        /// <exception cref="ArgumentException">Thrown when required parameters are missing (e.g., server or database)</exception>
        public static string BuildSqlServerConnectionString(
            string server,
            string database,
            string? username = null,
            string? password = null,
            bool useWindowsAuthentication = false,
            bool encrypt = true,
            bool trustServerCertificate = false,
            string? applicationName = null,
            int? connectTimeout = null)
        {
            if (string.IsNullOrEmpty(server))
            {
                throw new System.ArgumentException("Server name cannot be null or empty.", nameof(server));
            }

            if (string.IsNullOrEmpty(database))
            {
                throw new System.ArgumentException("Database name cannot be null or empty.", nameof(database));
            }

            var builder = new System.Text.StringBuilder();

            // Server and database are required
            builder.Append($"Server={server};Database={database};");

            // Authentication
            if (useWindowsAuthentication || string.IsNullOrEmpty(password))
            {
                builder.Append("Integrated Security=True;");
            }
            else
            {
                // Only the username can still be empty at this point, because an empty password
                // already went to the integrated-security branch.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    throw new System.ArgumentException("Username and password must be provided for SQL Server authentication.");
                }
                builder.Append($"User Id={username};Password={password};");
            }

            // Encryption
            builder.Append($"Encrypt={encrypt};");
            builder.Append($"TrustServerCertificate={trustServerCertificate};");

            // Optional parameters
            if (!string.IsNullOrEmpty(applicationName))
            {
                builder.Append($"Application Name={applicationName};");
            }

            if (connectTimeout.HasValue)
            {
                builder.Append($"Connect Timeout={connectTimeout.Value};");
            }

            // Optionally add common recommended options
            builder.Append("MultipleActiveResultSets=True;");

            return builder.ToString();
        }



        /// <summary>
        /// Creates a database backup before attempting column rename operations with fully qualified file path.
        /// </summary>
        /// <param name="connectionString">SqlClient connection string</param>
        /// <param name="backupPath">Directory path where backup file will be created</param>
        /// <returns>The full path of the created backup file</returns>
        public static string CreateDatabaseBackup(string connectionString, string backupPath)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));
            }

            if (string.IsNullOrEmpty(backupPath))
            {
                throw new ArgumentException("Backup path cannot be null or empty.", nameof(backupPath));
            }

            string fullBackupPath;

            using (var connection = new SqlConnection(connectionString))
            {


                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The database name comes from the connection string before Open. It names both
                // the file and the backup, as in "Db_PreKeyRotation_20250101_120000.bak".
                var databaseName = connection.Database;
                var backupFileName = $"{databaseName}_PreKeyRotation_{timestamp}.bak";
                fullBackupPath = Path.Combine(backupPath, backupFileName);

                // Ensure the backup directory exists



                DirectoryInfo dirInfo = Directory.CreateDirectory(backupPath);
                DirectorySecurity dirSecurity = dirInfo.GetAccessControl();

                // Add folder security for the backup path        

                if (!Directory.Exists(backupPath))
                {
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                    dirSecurity.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    // current logged-in user (their SID from token)
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(
                        WindowsIdentity.GetCurrent().User,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));

                    dirSecurity.AddAccessRule(new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    // The rules only take effect once SetAccessControl writes the changed security
                    // back to the folder.
                    dirInfo.SetAccessControl(dirSecurity);
                }
                else
                {
                    //give sql server full control over the folder
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(
                        @"NT Service\MSSQL$SQLEXPRESS",
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    dirInfo.SetAccessControl(dirSecurity);
                }
                connection.Open();

                // BACKUP DATABASE takes only the file path as a parameter. The database name is
                // bracket-quoted and the backup-set NAME is a string literal, so "]" and "'" are
                // doubled to keep them inside their quotes.
                var backupQuery = $@"
                        BACKUP DATABASE [{databaseName.Replace("]", "]]")}] 
                        TO DISK = @BackupFile
                          WITH FORMAT, INIT, CHECKSUM ,
                      NAME = N'{databaseName.Replace("'", "''")}-Pre-KeyRotation-Backup',
                        SKIP, NOREWIND, NOUNLOAD, STATS = 10";

                using (var command = new SqlCommand(backupQuery, connection))
                {
                    command.Parameters.AddWithValue("@BackupFile", fullBackupPath);
                    command.CommandTimeout = 600; // 10 minutes timeout for large databases

                    command.ExecuteNonQuery();
                }
            }

            // A backup that RESTORE VERIFYONLY rejects is reported as an exception rather than
            // returned as a path. Callers can therefore use the returned file without checking it
            // again.
            if (!VerifyBackupIntegrity(connectionString, fullBackupPath))
            {
                throw new InvalidOperationException($"Backup verification failed for: {fullBackupPath}. Backup may be corrupt.");
            }

            return fullBackupPath;
        }

        /// <summary>
        /// Verifies backup file integrity using SQL Server RESTORE VERIFYONLY command.
        /// Provides more robust verification than file existence checks.
        /// </summary>
        /// <param name="connectionString">SqlClient connection string to the target SQL Server instance.</param>
        /// <param name="backupFile">Fully-qualified path to the backup file to verify.</param>
        /// <returns>True when the verification completes successfully; otherwise false when SQL Server reports an error or verification fails.</returns>
        /// <exception cref="ArgumentException">Thrown when <paramref name="connectionString"/> or <paramref name="backupFile"/> is null or empty.</exception>
        public static bool VerifyBackupIntegrity(string connectionString, string backupFile)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));
            }

            if (string.IsNullOrEmpty(backupFile))
            {
                throw new ArgumentException("Backup file path cannot be null or empty.", nameof(backupFile));
            }

            if (!File.Exists(backupFile))
            {
                throw new ArgumentException($"Backup file does not exist: {backupFile}", nameof(backupFile));
            }

            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    connection.Open();

                    const string verifyQuery = @"
                            RESTORE VERIFYONLY 
                            FROM DISK = @BackupFile
                            WITH FILE = 1,          -- Verify first backup set in the file
                            CHECKSUM,               -- Verify checksums if present
                            NOUNLOAD,
                            NOREWIND";

                    using (var command = new SqlCommand(verifyQuery, connection))
                    {
                        command.Parameters.AddWithValue("@BackupFile", backupFile);
                        command.CommandTimeout = 300; // 5 minutes timeout

                        // RESTORE VERIFYONLY will throw SqlException if backup is corrupt
                        command.ExecuteNonQuery();
                    }
                }

                // RESTORE VERIFYONLY returns no rows. Success means no error was raised.
                return true; // If no exception thrown, backup is valid
            }
            catch (SqlException)
            {
                // Backup verification failed - file is corrupt or inaccessible
                return false;
            }
            catch (Exception)
            {
                // Other verification errors
                return false;
            }
        }

        /// <summary>
        /// Basic file-level integrity check (fallback method)
        /// </summary>
        private static bool VerifyBackupIntegrity(string backupFile)
        {
            if (!File.Exists(backupFile))
                return false;

            var fileInfo = new FileInfo(backupFile);

            // An empty file cannot be a valid backup
            if (fileInfo.Length == 0)
                return false;

            return true; // Basic check passed
        }

        /// <summary>
        /// Restores a SQL Server database from a backup file stored on disk.
        /// Kills all sessions, puts the database into SINGLE_USER mode, restores and returns to MULTI_USER.
        /// </summary>
        /// <param name="connectionString">SqlClient connection string. The string may point to any client database; the restore command is executed against the 'master' database.</param>
        /// <param name="databaseName">SqlClient database name</param>
        /// <param name="backupFilePath">Full path to the .bak file on disk</param>
        public static void RestoreDatabaseFromDisk(string connectionString, string databaseName, string backupFilePath)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));

            if (string.IsNullOrEmpty(databaseName))
                throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));

            if (string.IsNullOrEmpty(backupFilePath))
                throw new ArgumentException("Backup file path cannot be null or empty.", nameof(backupFilePath));

            // Open connection to master database for restore operations
            using (var connection = new SqlConnection(connectionString.Replace("Database=" + databaseName, "Database=master")))
            {
                connection.Open();

                try
                {

                    // Step 2: Put database into SINGLE_USER mode with immediate rollback
                    var setSingleUserCommand = new SqlCommand(
                        $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE",
                        connection);

                    setSingleUserCommand.CommandTimeout = 300; // 5 minutes
                    setSingleUserCommand.ExecuteNonQuery();


                    // Step 3: Perform the restore operation with PLAIN overwrite
                    try
                    {
                        var restoreCommand = new SqlCommand(
                            $"RESTORE DATABASE [{databaseName.Replace("]", "]]")}] FROM DISK = @backupFile WITH REPLACE",
                            connection);

                        restoreCommand.Parameters.AddWithValue("@backupFile", backupFilePath);
                        restoreCommand.CommandTimeout = 600; // 10 minutes for large restores

                        restoreCommand.ExecuteNonQuery();
                    }

                    finally
                    {
                        // Step 4: Always attempt to return database to MULTI_USER mode 
                        try
                        {
                            var setMultiUserCommand = new SqlCommand(
                                $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET MULTI_USER",
                                connection);

                            setMultiUserCommand.CommandTimeout = 300; // 5 minutes
                            setMultiUserCommand.ExecuteNonQuery();
                        }
                        catch (SqlException)
                        {
                            // Don't rethrow
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // Attempt emergency multi-user restore on error
                    try
                    {
                        var emergencyMultiUser = new SqlCommand(
                            $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET MULTI_USER",
                            connection);
                        _ = emergencyMultiUser.ExecuteNonQuery();
                    }
                    catch
                    {
                        /* Ignore secondary errors */
                    }

                    throw new InvalidOperationException(
                        $"Failed to restore database '{databaseName}' from backup '{backupFilePath}': {ex.Message}", ex);
                }
            }
        }
        /// <summary>
        /// insert to database at the end of the release 
        /// targetInstance."ReleaseUpdateHistory"
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="updateName">Name of the update/release</param>
        /// <param name="updateDate">Date of the update (optional, defaults to current datetime)</param>
        public static void InsertReleaseUpdateHistory(string connectionString, string updateName, DateTime? updateDate = null)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));
            }

            if (string.IsNullOrEmpty(updateName))
            {
                throw new ArgumentException("Update name cannot be null or empty.", nameof(updateName));
            }

            if (!updateDate.HasValue)
            {
                // Local time is used, not UTC, and it is stored in a DATETIME column.
                updateDate = DateTime.Now;
            }

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Ensure the ReleaseUpdateHistory table exists
                var createTableCommand = new SqlCommand(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='ReleaseUpdateHistory' AND xtype='U')
                    CREATE TABLE ReleaseUpdateHistory (
                        Id INT IDENTITY(1,1) PRIMARY KEY,
                        UpdateName NVARCHAR(255) NOT NULL,
                        UpdateDate DATETIME NOT NULL
                    )", connection);

                createTableCommand.ExecuteNonQuery();

                var insertCommand = new SqlCommand(
                    "INSERT INTO ReleaseUpdateHistory (UpdateName, UpdateDate) VALUES (@name, @date)",
                    connection);

                insertCommand.Parameters.AddWithValue("@name", updateName);
                // AddWithValue infers the parameter type from the boxed DateTime, so the nullable
                // wrapper makes no difference here.
                insertCommand.Parameters.AddWithValue("@date", updateDate);
                insertCommand.ExecuteNonQuery();
            }
        }

        public static void CreateSqlServerDatabase(string connectionStringToMaster, string databaseName)
        {
            if (string.IsNullOrEmpty(connectionStringToMaster))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionStringToMaster));
            }

            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));
            }

            // Use the existing master-connection string to perform database management.
            using (var connection = new SqlConnection(connectionStringToMaster))
            {
                connection.Open();

                // The existence check uses a parameter, but CREATE DATABASE cannot take a
                // parameter for its name. The name is therefore bracket-quoted, with each "]"
                // doubled. Example: a]b becomes [a]]b].
                var createCommand = new SqlCommand($@"
                    IF EXISTS (SELECT name FROM sys.databases WHERE name = @dbName)
                        THROW 50000, 'Database already exists.', 1;
                    CREATE DATABASE [{databaseName.Replace("]", "]]")}];", connection);
                createCommand.Parameters.AddWithValue("@dbName", databaseName);
                createCommand.ExecuteNonQuery();


            }
        }
        public static void DeleteSqlServerDatabase(string connectionStringToMaster, string databaseName)
        {
            if (string.IsNullOrEmpty(connectionStringToMaster))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionStringToMaster));
            }

            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));
            }

            // Use the existing master-connection string to perform database management.
            using (var connection = new SqlConnection(connectionStringToMaster))
            {
                connection.Open();

                // Check if database exists first
                var checkCommand = new SqlCommand(
                    "SELECT COUNT(*) FROM sys.databases WHERE name = @dbName",
                    connection);
                checkCommand.Parameters.AddWithValue("@dbName", databaseName);

                // COUNT(*) comes back as a SQL int, so the cast to int matches the value
                // ExecuteScalar returns.
                var exists = (int)checkCommand.ExecuteScalar() > 0;

                if (!exists)
                {
                    // A missing database counts as already deleted, so calling this twice is not
                    // an error.
                    return; // Database doesn't exist, nothing to delete
                }

                try
                {
                    // First, kill all active connections to the database
                    var killConnectionsCommand = new SqlCommand(
                        $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE",
                        connection);
                    killConnectionsCommand.CommandTimeout = 300; // 5 minutes timeout
                    killConnectionsCommand.ExecuteNonQuery();

                    try
                    {
                        // Then drop the database
                        var dropCommand = new SqlCommand(
                            $"DROP DATABASE [{databaseName.Replace("]", "]]")}]",
                            connection);
                        dropCommand.CommandTimeout = 300; // 5 minutes timeout
                        dropCommand.ExecuteNonQuery();
                    }
                    catch
                    {
                        // Return the database to MULTI_USER mode if the drop failed
                        try
                        {
                            var setMultiUserCommand = new SqlCommand(
                                $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET MULTI_USER",
                                connection);
                            setMultiUserCommand.ExecuteNonQuery();
                        }
                        catch
                        {
                            /* Ignore secondary errors */
                        }
                        throw;
                    }
                }
                catch (SqlException ex)
                {
                    throw new InvalidOperationException($"Failed to delete database '{databaseName}': {ex.Message}", ex);
                }
            }
        }
    }
}
