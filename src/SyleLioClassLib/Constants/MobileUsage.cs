namespace SyleLioClassLib.Constants
{
    /// <summary>What a mobile token may do ([Device].[Usage] holds "flags,offlineCodes").</summary>
    public class MobileUsage
    {
        [Flags]
        public enum FlagsEnum
        {
            None = 0,
            Oath = 1,
            Otp = Oath,
            Push = 2,
            OfflineAllowed = 4,
            Fido = 8,
            MFA_Device = Oath | Push,
            RequestDevice = 16,
            Passwordless = 32,
            RequireCredentials = 64,
            // the push may be answered with the app's FIDO key (the bit 003 reads as PushFido)
            PushFido = 256,
            // the names of the portal's mobile usage control
            ALLOW_OATH = Oath,
            ALLOW_PUSH = Push,
            ALLOW_PUSH_WITH_FIDO = PushFido,
            ALLOW_PASSWORDLESS = Passwordless,
            REQUIRE_CREDENTIALS = RequireCredentials,
            // the setup wizard's names: the app's own codes, and approval on the phone (Face ID)
            MobileAuth = Oath,
            FaceId = Push,
            // the name the user import gives tokens that are no mobile app
            Unknonw = None
        }

        /// <summary>No usage chosen (the user import's starting value).</summary>
        public static readonly FlagsEnum DEFAULT_NONE = FlagsEnum.None;

        public FlagsEnum Flags { get; set; }
        public int OfflineCodes { get; set; }

        public MobileUsage(FlagsEnum flags) : this(flags, 0)
        {
        }

        public MobileUsage(FlagsEnum flags, int offlineCodes)
        {
            Flags = flags;
            OfflineCodes = offlineCodes;
        }

        /// <summary>The usage of these flags and no offline codes (the setup wizard passes DEFAULT_NONE as a usage).</summary>
        public static implicit operator MobileUsage(FlagsEnum flags)
        {
            return new MobileUsage(flags);
        }

        /// <summary>The token answers push requests and gives no codes.</summary>
        public bool IsPushOnly()
        {
            return (Flags & FlagsEnum.Push) != 0 && (Flags & (FlagsEnum.Oath | FlagsEnum.OfflineAllowed)) == 0;
        }

        /// <summary>The token gives codes and answers no push requests.</summary>
        public bool IsOathOnly()
        {
            return (Flags & FlagsEnum.Push) == 0;
        }

        /// <summary>The token gives one-time codes (OATH).</summary>
        public bool HasOath()
        {
            return (Flags & FlagsEnum.Oath) != 0;
        }

        /// <summary>The token answers push (yes / no) requests.</summary>
        public bool HasPushYesNo()
        {
            return (Flags & FlagsEnum.Push) != 0;
        }

        /// <summary>The token's push may be answered with its FIDO key.</summary>
        public bool HasPushWithFido()
        {
            return (Flags & FlagsEnum.PushFido) != 0;
        }

        /// <summary>The token may sign its user in without a password (by push).</summary>
        public bool HasPasswordless()
        {
            return (Flags & FlagsEnum.Passwordless) != 0;
        }

        /// <summary>The app asks for the user's credentials before it answers.</summary>
        public bool RequireCredentials()
        {
            return (Flags & FlagsEnum.RequireCredentials) != 0;
        }

        /// <summary>The stored form: "flags,offlineCodes".</summary>
        public override string ToString()
        {
            return (int)Flags + "," + OfflineCodes;
        }

        /// <summary>The usage a [Usage] value holds; an empty one allows offline codes.</summary>
        public static MobileUsage Parse(string usage)
        {
            // "flags,offlineCodes", numbers that can't be read taken as 0
            string[] parts = (usage ?? string.Empty).Split(',');
            int flags;
            int.TryParse(parts[0], out flags);
            int offline = 0;
            if (parts.Length > 1)
            {
                int.TryParse(parts[1], out offline);
            }

            if (string.IsNullOrEmpty(usage))
            {
                return new MobileUsage(FlagsEnum.OfflineAllowed, offline);
            }
            return new MobileUsage((FlagsEnum)flags, offline);
        }
    }
}
