using System;
using System.IO;

namespace ConfigurationManagementLib.Tests
{
    /// <summary>A folder under the temp path, removed with everything in it after the test.</summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "cfgtest_" + Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Root);

        public string Write(string relativePath, string text)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string relativePath) => File.ReadAllText(Path.Combine(Root, relativePath));

        public void Dispose()
        {
            // The legacy restructure leaves a backup beside the production folder, inside Root.
            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
        }
    }
}
