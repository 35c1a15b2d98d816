using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>The integration configuration files the portal builds (fileconfiguration.aspx).</summary>
    public sealed class ConfigurationFileType
    {
        private static readonly List<ConfigurationFileType> AllTypes = new List<ConfigurationFileType>();

        public static readonly ConfigurationFileType ADFS = new ConfigurationFileType(1, "ADFS MFA adapter");

        public static readonly ConfigurationFileType PAM = new ConfigurationFileType(2, "Linux PAM module");

        private ConfigurationFileType(int id, string name)
        {
            Id = id;
            Name = name;
            AllTypes.Add(this);
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>Every type, in Id order.</summary>
        public static IEnumerable<ConfigurationFileType> All
        {
            get
            {
                return AllTypes;
            }
        }

        /// <summary>The type with this Id; null when there is none.</summary>
        public static ConfigurationFileType Find(int id)
        {
            return AllTypes.FirstOrDefault(fileType => fileType.Id == id);
        }
    }
}
