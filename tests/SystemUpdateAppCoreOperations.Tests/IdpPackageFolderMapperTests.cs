/*
 * Tests for IdpPackageFolderMapper. Each test builds throwaway folder trees under a per-instance
 * temp root, calls BuildRenameMap or GuardAgainstConflictingTargetFolders, and checks the returned
 * map, a null result, a thrown exception or the logged lines. The class is also the ILogger handed
 * to the mapper, so its messages land in _log where the tests can assert on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SystemUpdateAppCore.Operations;
using SystemUpdateAppCore.Services;
using Xunit;

namespace SystemUpdateAppCoreOperations.Tests
{
    public sealed class IdpPackageFolderMapperTests : IDisposable, ILogger
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no hyphens) keeps each test's root apart, because
        /// xUnit creates a new instance for every test.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "idptest_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tests check its count and text; calls that pass a null logger leave it untouched.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        public void LogInfo(string message) => _log.Add(message);

        /// <summary>
        /// Deletes the root and every folder that Folder created under it, recursively.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Returns _root/name and gives it one empty subfolder per name in idpFolders;
        /// CreateDirectory also creates _root on the first call.
        /// </summary>
        private string Folder(string name, params string[] idpFolders)
        {
            var folder = Path.Combine(_root, name);
            Directory.CreateDirectory(folder);
            foreach (var idp in idpFolders)
                Directory.CreateDirectory(Path.Combine(folder, idp));
            return folder;
        }

        [Fact]
        public void BuildRenameMap_MapsThePackageIdpFolderToTheInstallationsName()
        {
            var map = IdpPackageFolderMapper.BuildRenameMap(Folder("package", "OneIdp"), Folder("target", "Saml2Idp"), this);

            // The key is read in lower case even though the package folder is "OneIdp".
            Assert.Equal("Saml2Idp", map["oneidp"]);
            Assert.Single(map);
            // Exactly one line was logged, and it names the target's folder.
            Assert.Contains("uses 'Saml2Idp'", Assert.Single(_log));
        }

        [Fact]
        public void BuildRenameMap_NeedsNoRenameOrRefusesAConflictingPackage()
        {
            // Same name, and a target with no IdP folder yet, which takes the canonical name.
            Assert.Null(IdpPackageFolderMapper.BuildRenameMap(Folder("p1", "OneIdp"), Folder("t1", "OneIdp"), this));
            // A null logger is accepted.
            Assert.Null(IdpPackageFolderMapper.BuildRenameMap(Folder("p2", "OneIdp"), Folder("t2"), null));
            // Neither call above logged anything.
            Assert.Empty(_log);
            // A Saml2Idp package going into an empty target is mapped to OneIdp.
            Assert.Equal("OneIdp", IdpPackageFolderMapper.BuildRenameMap(Folder("p3", "Saml2Idp"), Folder("t3"), null)["Saml2Idp"]);

            // A package without an IdP folder only logs why.
            Assert.Null(IdpPackageFolderMapper.BuildRenameMap(Folder("p4", "MfaServer"), Folder("t4", "OneIdp"), this));
            // The single logged line gives the reason for the null result.
            Assert.Contains("No SyleLioID One IdP folder", Assert.Single(_log));

            // A package holding both folders throws rather than returning a map.
            var error = Assert.Throws<InvalidOperationException>(() =>
                IdpPackageFolderMapper.BuildRenameMap(Folder("p5", "OneIdp", "Saml2Idp"), Folder("t5", "OneIdp"), this));
            Assert.Contains("contains both OneIdp and Saml2Idp", error.Message);
        }

        [Fact]
        public void GuardAgainstConflictingTargetFolders_RefusesATargetWithBothFolders()
        {
            // A target with only one of the folders does not throw, and neither does a path that
            // does not exist.
            IdpPackageFolderMapper.GuardAgainstConflictingTargetFolders(Folder("one", "Saml2Idp"));
            IdpPackageFolderMapper.GuardAgainstConflictingTargetFolders(Path.Combine(_root, "missing"));

            var error = Assert.Throws<InvalidOperationException>(() =>
                IdpPackageFolderMapper.GuardAgainstConflictingTargetFolders(Folder("both", "OneIdp", "Saml2Idp")));
            Assert.StartsWith("Both OneIdp and Saml2Idp folders exist", error.Message);
        }
    }
}
