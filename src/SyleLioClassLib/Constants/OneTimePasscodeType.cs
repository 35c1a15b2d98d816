using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>How the PAM module has a one-time passcode sent to the user.</summary>
    public sealed class OneTimePasscodeType
    {
        private static readonly List<OneTimePasscodeType> AllTypes = new List<OneTimePasscodeType>();

        public static readonly OneTimePasscodeType SMS = new OneTimePasscodeType(1, "SMS", "sms");

        public static readonly OneTimePasscodeType Email = new OneTimePasscodeType(2, "E-mail", "email");

        public static readonly OneTimePasscodeType Voice = new OneTimePasscodeType(3, "Voice call", "voice");

        private OneTimePasscodeType(int id, string name, string code)
        {
            Id = id;
            Name = name;
            Code = code;
            AllTypes.Add(this);
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>The value the configuration file carries.</summary>
        public string Code { get; }

        /// <summary>Every type, in Id order.</summary>
        public static IEnumerable<OneTimePasscodeType> All
        {
            get
            {
                return AllTypes;
            }
        }

        /// <summary>The type with this Id; null when there is none.</summary>
        public static OneTimePasscodeType Find(int id)
        {
            return AllTypes.FirstOrDefault(passcodeType => passcodeType.Id == id);
        }

        /// <summary>The type a configuration file names by its code; null when there is none.</summary>
        public static OneTimePasscodeType FindByCode(string code)
        {
            return AllTypes.FirstOrDefault(passcodeType => passcodeType.Code == code);
        }
    }
}
