using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>The second factor the ADFS adapter starts by itself when the sign-in page opens.</summary>
    public sealed class AutoStartMethod
    {
        private static readonly List<AutoStartMethod> AllMethods = new List<AutoStartMethod>();

        public static readonly AutoStartMethod None = new AutoStartMethod(0, "None", "none");

        public static readonly AutoStartMethod SyleLioIDMobileApp = new AutoStartMethod(1, "Push to the SyleLio ID mobile app", "push_app");

        public static readonly AutoStartMethod Sms = new AutoStartMethod(2, "One-time passcode by SMS", "otp_sms");

        public static readonly AutoStartMethod Email = new AutoStartMethod(3, "One-time passcode by e-mail", "otp_email");

        public static readonly AutoStartMethod Call = new AutoStartMethod(4, "One-time passcode by voice call", "otp_call");

        private AutoStartMethod(int id, string name, string code)
        {
            Id = id;
            Name = name;
            Code = code;
            AllMethods.Add(this);
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>The value the configuration file carries.</summary>
        public string Code { get; }

        /// <summary>Every method, in Id order.</summary>
        public static IEnumerable<AutoStartMethod> All
        {
            get
            {
                return AllMethods;
            }
        }

        /// <summary>The method with this Id; null when there is none.</summary>
        public static AutoStartMethod Find(int id)
        {
            return AllMethods.FirstOrDefault(method => method.Id == id);
        }

        /// <summary>The method a configuration file names by its code; null when there is none.</summary>
        public static AutoStartMethod FindByCode(string code)
        {
            return AllMethods.FirstOrDefault(method => method.Code == code);
        }
    }
}
