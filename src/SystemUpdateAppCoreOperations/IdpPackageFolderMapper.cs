using System;
using System.Collections.Generic;
using ConfigurationManagementLib;
using SystemUpdateAppCore.Services;

namespace SystemUpdateAppCore.Operations
{
    /// <summary>
    /// Keeps update packages and installations in agreement about the IdP
    /// folder name (<c>OneIdp</c> or <c>Saml2Idp</c>).
    ///
    /// An update package may use either name, regardless of what the
    /// installation currently has.
    /// </summary>
    public static class IdpPackageFolderMapper
    {
        /// <summary>
        /// Builds a rename map so that the package's IdP folder is applied
        /// under the IdP folder name this installation uses.
        ///
        /// Returns null when no rename is required: the package holds no IdP
        /// folder, or already matches the installation's name.
        /// </summary>
        public static IDictionary<string, string> BuildRenameMap(
            string packageFolder, string targetRootFolder, ILogger logger)
        {
            // A false result covers two cases, a conflicting package and a package with no IdP
            // folder, so the conflict check below tells them apart.
            if (!IdpFolderNames.TryResolveExistingFolderName(packageFolder, out string packageIdpFolder, out string conflictMessage))
            {
                // Both IdP folders were supplied in the package.
                if (IdpFolderNames.HasConflictingIdpFolders(packageFolder))
                {
                    throw new InvalidOperationException(
                        $"The update package at {packageFolder} contains both {"OneIdp"} and " +
                        $"{"Saml2Idp"} folders. Only one PelreZa One IdP folder is expected. " +
                        $"Please obtain a corrected update package.");
                }

                // A package with no IdP folder at all is valid — it simply
                // updates something other than the IdP.
                logger?.LogInfo(conflictMessage);
                return null;
            }

            // Resolved only after the package name is known, because the map direction is always
            // package name to installation name.
            string targetIdpFolder = IdpFolderNames.ResolveTargetFolderName(targetRootFolder);

            // Names differing only in case count as the same folder, so no rename is built for
            // them.
            if (packageIdpFolder.Equals(targetIdpFolder, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            logger?.LogInfo(
                $"Update package supplies the PelreZa One IdP as '{packageIdpFolder}', but this installation " +
                $"uses '{targetIdpFolder}'. The package content will be applied to the existing '{targetIdpFolder}' " +
                $"folder so the IIS site continues to serve the patched files.");

            // The map holds exactly one entry and compares keys ignoring case, matching the
            // comparison used to decide that a rename is needed.
            return new Dictionary<string, string>(1, StringComparer.OrdinalIgnoreCase)
            {
                [packageIdpFolder] = targetIdpFolder
            };
        }

        /// <summary>
        /// Refuses to proceed when the target folder already holds both IdP
        /// candidate folders.
        /// </summary>
        public static void GuardAgainstConflictingTargetFolders(string targetRootFolder)
        {
            if (!IdpFolderNames.HasConflictingIdpFolders(targetRootFolder))
            {
                return;
            }

            // The conflict message is produced by the resolver rather than composed here, so the
            // text the operator sees matches the one used for package checks; the resolved name is
            // discarded because both folders exist.
            IdpFolderNames.TryResolveExistingFolderName(targetRootFolder, out _, out string conflictMessage);
            throw new InvalidOperationException(conflictMessage);
        }
    }
}
