/*
 * Works out which of two possible site subfolder names, the canonical or the legacy one, exists
 * under a given root folder, and builds paths from that choice. TryResolveExistingFolderName is
 * the one check that the path and target resolvers call. It fails when the root is blank or
 * missing, when both subfolders exist, or when neither does; otherwise it reports the single
 * folder found. GetRelativeWebConfigPath and ResolveTargetFolderName fall back to the canonical
 * name whenever that check fails, so a conflict is only seen by callers that read the message or
 * call HasConflictingIdpFolders. Nothing is cached, and each call queries the file system again.
 */
using System.IO;

namespace ConfigurationManagementLib
{
        /// <summary>
        /// Canonical folder names for the SyleLioID One IdP web site directory.
        /// These helpers detect which folder a host physically serves and refuse to
        /// proceed when both exist.
        /// </summary>
        public static class IdpFolderNames
        {
                public const string Canonical = "OneIdp";
                public const string Legacy = "Saml2Idp";
                public const string WebConfigFileName = "web.config";

                public static bool IsIdpFolderName(string folderName)
                {
                        if (string.IsNullOrWhiteSpace(folderName))
                                return false;

                        // The comparison ignores case, so "oneidp" and "SAML2IDP" both match.
                        // Null, empty or whitespace names return false before any comparison.
                        return folderName.Equals(Canonical, System.StringComparison.OrdinalIgnoreCase)
                                || folderName.Equals(Legacy, System.StringComparison.OrdinalIgnoreCase);
                }

                public static bool TryResolveExistingFolderName(string rootFolder, out string folderName, out string message)
                {
                        // Both out values are set to empty first, so every failure path leaves
                        // them defined.
                        folderName = string.Empty;
                        message = string.Empty;

                        if (string.IsNullOrWhiteSpace(rootFolder))
                        {
                                message = "No root folder was supplied.";
                                return false;
                        }

                        if (!Directory.Exists(rootFolder))
                        {
                                message = "Folder " + rootFolder + " does not exist.";
                                return false;
                        }

                        bool hasCanonical = Directory.Exists(Path.Combine(rootFolder, Canonical));
                        bool hasLegacy = Directory.Exists(Path.Combine(rootFolder, Legacy));

                        // When both folders exist, neither is chosen, because the code cannot tell
                        // which one the site serves. folderName stays empty in that case.
                        if (hasCanonical && hasLegacy)
                        {
                                message = "Both " + Canonical + " and " + Legacy + " folders exist in " + rootFolder + ". "
                                        + "Only one SyleLioID One IdP folder is expected. This usually means a previous update applied a "
                                        + "package whose folder name did not match this installation. Please confirm which folder the IIS "
                                        + "site points at, remove or archive the unused folder, and run the update again.";
                                return false;
                        }

                        if (hasCanonical)
                        {
                                folderName = Canonical;
                                return true;
                        }

                        // A legacy match still sets a message, so a non-empty message does not
                        // mean failure. Callers must check the return value instead.
                        if (hasLegacy)
                        {
                                folderName = Legacy;
                                message = "Detected the legacy " + Legacy + " folder in " + rootFolder + ". "
                                        + "This installation predates the OneIdp rename; its existing folder name will be preserved.";
                                return true;
                        }

                        message = "No SyleLioID One IdP folder (" + Canonical + " or " + Legacy + ") found in " + rootFolder + ". "
                                + "This component may not be installed in this environment.";
                        return false;
                }

                public static bool HasConflictingIdpFolders(string rootFolder)
                {
                        // A blank or missing root counts as no conflict here, whereas
                        // TryResolveExistingFolderName reports it as a failure.
                        if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
                                return false;

                        return Directory.Exists(Path.Combine(rootFolder, Canonical))
                                && Directory.Exists(Path.Combine(rootFolder, Legacy));
                }

                public static string GetRelativeWebConfigPath(string rootFolder)
                {
                        string folderName;
                        string message;
                        // Any failure, including a both-folders conflict, falls back to the
                        // canonical name. For example, with neither folder present the result is
                        // "OneIdp\web.config" on Windows.
                        if (!TryResolveExistingFolderName(rootFolder, out folderName, out message))
                                folderName = Canonical;

                        return Path.Combine(folderName, WebConfigFileName);
                }

                public static string ResolveTargetFolderName(string targetRootFolder)
                {
                        string folderName;
                        string message;
                        // This uses the same fallback: a target root with neither folder gets the
                        // canonical name, while a root holding only the legacy folder keeps
                        // "Saml2Idp".
                        if (!TryResolveExistingFolderName(targetRootFolder, out folderName, out message))
                                return Canonical;

                        return folderName;
                }
        }
}
