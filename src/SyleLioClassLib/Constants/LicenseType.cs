using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>
    /// How a tenant of a hosted install is licensed: [Partner].[Licensed Options] holds the Id.
    /// EmailTemplateName names the welcome-mail files of the type on the web server
    /// (NAME_welcome_subject.txt, NAME_welcome_body.txt).
    /// </summary>
    public sealed class LicenseType
    {
        private static readonly List<LicenseType> AllTypes = new List<LicenseType>();

        public static readonly LicenseType SubscriptionMonthly = new LicenseType(1, "Subscription (monthly)", "subscription_monthly");

        public static readonly LicenseType SubscriptionYearly = new LicenseType(2, "Subscription (yearly)", "subscription_yearly");

        public static readonly LicenseType Perpetual = new LicenseType(3, "Perpetual", "perpetual");

        private LicenseType(int id, string name, string emailTemplateName)
        {
            Id = id;
            Name = name;
            EmailTemplateName = emailTemplateName;
            AllTypes.Add(this);
        }

        public int Id { get; }

        public string Name { get; }

        public string EmailTemplateName { get; }

        /// <summary>Every type, in Id order.</summary>
        public static IEnumerable<LicenseType> All
        {
            get
            {
                return AllTypes;
            }
        }

        /// <summary>The type with this Id; null when there is none.</summary>
        public static LicenseType Find(int id)
        {
            return AllTypes.FirstOrDefault(licenseType => licenseType.Id == id);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
