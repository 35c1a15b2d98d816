using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib
{
    /// <summary>
    /// Kinds of token ([Device].[Device Type], a short the callers compare with the constants).
    /// The instances are the kinds an admin picks for a new user's token (the product's numbers, as
    /// 003's DeviceType).
    /// </summary>
    public sealed class DeviceType
    {
        public const short Hardware = 0;
        public const short Mobile = 9;
        public const short SMS = 7;
        public const short U2F = 12;
        public const short FIDO = U2F;
        public const short FIDO2 = U2F;
        public const short eProvisioning = 5;

        private static readonly List<DeviceType> AllTypes = new List<DeviceType>();

        public static readonly DeviceType SyleLioAuthenticatorMobile = new DeviceType(9, "SyleLio ID mobile app");

        public static readonly DeviceType GoogleAuthenticator = new DeviceType(8, "Google Authenticator");

        public static readonly DeviceType CellPhoneSms = new DeviceType(7, "One-time passcode by SMS");

        public static readonly DeviceType CellPhoneVoice = new DeviceType(10, "One-time passcode by voice call");

        private DeviceType(int id, string name)
        {
            Id = id;
            Name = name;
            AllTypes.Add(this);
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>The kinds an admin may pick, in the order lists show them.</summary>
        public static IEnumerable<DeviceType> All
        {
            get
            {
                return AllTypes;
            }
        }

        /// <summary>The kind with this Id; null when it is none of the instances.</summary>
        public static DeviceType Find(int id)
        {
            return AllTypes.FirstOrDefault(deviceType => deviceType.Id == id);
        }
    }
}
