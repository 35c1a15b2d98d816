using System;
using System.IO;
using System.Linq;
using SyleLioClassLib.Configuration;

namespace SyleLioClassLib.Utility
{
    /// <summary>
    /// Reads the server's licence file. This build holds no key to verify a licence with, so a
    /// missing file reports "not found" and any file present reports that it could not be verified:
    /// the licence check never passes.
    /// </summary>
    public class MfaServerLicense
    {
        public enum LicenseStatusEnum
        {
            NotLoaded = 0,
            NotFound = 1,
            Invalid = 2,
            Valid = 3
        }

        public class LicenseDataInfo
        {
            public ProductData Product { get; set; }
            public CompanyData Company { get; set; }
            public LicensingData Licensing { get; set; }
        }

        public class ProductData
        {
            public string Name { get; set; }
            public string Edition { get; set; }
            public string Version { get; set; }
            public int MaxTokens { get; set; }
            public int MaxUsers { get; set; }
            public bool MultiTenantInstall { get; set; }
            public string[] ComponentList { get; set; }
            public string[] PlatformList { get; set; }
        }

        public class CompanyData
        {
            public string Name { get; set; }
            public string Contact { get; set; }
            public string Email { get; set; }
        }

        public class LicensingData
        {
            public DateTime IssueDate { get; set; }
            public string LicenseKey { get; set; }
            public bool BypassHostNameValidation { get; set; }
        }

        public string FilePath { get; }
        public string LastError { get; private set; } = string.Empty;
        public LicenseStatusEnum LicenseStatus { get; private set; } = LicenseStatusEnum.NotLoaded;
        public int LicenseVersion { get; private set; }
        public DateTime ExpirationDate { get; private set; } = DateTime.MinValue;
        public bool HasExpirationDate { get; private set; }
        public int MaxUsers { get; private set; }
        /// <summary>Tokens the licence allows; 0 while no licence was read (then MaxUsers counts).</summary>
        public int MaxTokens { get; private set; }
        public bool HostedInstall { get; private set; }
        public bool IsCloudDeployment { get; private set; }
        public bool CommunityEdition { get; private set; }
        public bool Evaluation { get; private set; }
        public bool EvaluationExpired { get; private set; }
        public short DaysUsed { get; private set; }
        public short MaxDays { get; private set; }
        public LicenseDataInfo LicenseData { get; private set; }

        public MfaServerLicense(string filePath)
        {
            FilePath = filePath;
        }

        /// <summary>
        /// The licence file of this installation: appSettings IGNORE.MfaServerLicence.FilePath /
        /// .Filename, by default site.lic in the program's bin folder.
        /// </summary>
        public MfaServerLicense()
            : this(DefaultLicenseFilePath())
        {
        }

        /// <summary>The folder and file name the appSettings give, else the bin folder and site.lic.</summary>
        private static string DefaultLicenseFilePath()
        {
            string folder = SyleLioConfiguration.MfaServerLicenseFilePath;
            if (string.IsNullOrEmpty(folder))
            {
                folder = AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;
            }
            string fileName = SyleLioConfiguration.MfaServerLicenseFileName;
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "site.lic";
            }
            return Path.Combine(folder, fileName);
        }

        /// <summary>A licence read and verified.</summary>
        public bool IsValid
        {
            get
            {
                return LicenseStatus == LicenseStatusEnum.Valid;
            }
        }

        /// <summary>Reads the licence: a missing file is not found, a file present can't be verified here; false either way.</summary>
        public bool ReadLicenseFile()
        {
            // no file
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                LicenseStatus = LicenseStatusEnum.NotFound;
                LastError = "No licence file found (" + FilePath + ").";
                return false;
            }
            // a file this build holds no key to verify
            LicenseStatus = LicenseStatusEnum.Invalid;
            LastError = "The licence file could not be verified.";
            return false;
        }

        /// <summary>The licence's user data (licensed host names, or JSON in a version 2 licence); none while no licence was verified.</summary>
        public string UserData { get; private set; }

        public bool HasUserData
        {
            get
            {
                return !string.IsNullOrEmpty(UserData);
            }
        }

        /// <summary>The host names the licence is bound to; none while no licence was verified.</summary>
        public string[] HostNames { get; private set; } = new string[0];

        /// <summary>The licence is bound to no host; false while no licence was verified.</summary>
        public bool BypassHostNameValidation
        {
            get
            {
                return LicenseData != null && LicenseData.Licensing != null && LicenseData.Licensing.BypassHostNameValidation;
            }
        }

        /// <summary>Whether the licence names this host; never while no licence was verified.</summary>
        public bool IsLicensedHost(string hostName)
        {
            return IsValid && HostNames.Any(name => string.Equals(name, hostName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a licence from its text (one pasted into the portal). This build holds no key to
        /// verify it with, so the text is refused: false, with LastError.
        /// </summary>
        public bool ParseLicenseFile(string licenseText)
        {
            if (string.IsNullOrWhiteSpace(licenseText))
            {
                LicenseStatus = LicenseStatusEnum.NotFound;
                LastError = "The licence is empty.";
                return false;
            }
            LicenseStatus = LicenseStatusEnum.Invalid;
            LastError = "The licence could not be verified.";
            return false;
        }

        /// <summary>
        /// Saves a licence text as this installation's licence file (the folder is made when it is
        /// missing); false, with LastError, when it can't be written. Reading it later verifies it.
        /// </summary>
        public bool WriteLicenseFile(string licenseText)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, licenseText ?? string.Empty);
                return true;
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// The licence file's text as it is stored (to show it); false, and LastError, when
        /// there is no file. The text is not verified.
        /// </summary>
        public bool ReadLicenseFileRaw(ref string licenseText)
        {
            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                LicenseStatus = LicenseStatusEnum.NotFound;
                LastError = "No licence file found (" + FilePath + ").";
                return false;
            }
            licenseText = File.ReadAllText(FilePath);
            return true;
        }
    }
}
