using System.IO;

namespace SyleLioClassLib.Services.TermsOfUse
{
    /// <summary>The terms of use the portal shows when no tenant template holds them: the site's TermsOfUse.html.</summary>
    public class TermsOfUseFileService
    {
        public const string FileName = "TermsOfUse.html";

        /// <summary>The terms (HTML) of the site folder; empty when the file is missing.</summary>
        public string Load(string siteFolder)
        {
            string path = Path.Combine(siteFolder ?? string.Empty, FileName);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }
}
