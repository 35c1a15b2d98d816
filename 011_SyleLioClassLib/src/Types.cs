using System;
using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib
{
    /// <summary>Kinds of token ([Device].[Device Type], a short the callers compare with these).</summary>
    public static class DeviceType
    {
        public const short Hardware = 0;
        public const short Mobile = 1;
        public const short SMS = 2;
        public const short Email = 3;
        public const short U2F = 4;
        public const short eProvisioning = 5;
    }

    /// <summary>One-time code algorithms ([Device].[OTP Type], an int; the same numbers as 003's OtpType).</summary>
    public static class OTPType
    {
        public const int HOTP = 0;
        public const int TOTP = 1;
        public const int TOTPPin = 2;
        public const int OCRA = 3;
        public const int OCRAPin = 4;
    }

    /// <summary>E-mail body format ([PartnerSettings].[SendeMailFormat]: 0 text, 1 html).</summary>
    public sealed class EmailFormat
    {
        public int Id { get; }
        private EmailFormat(int id) { Id = id; }

        public static readonly EmailFormat Text = new EmailFormat(0);
        public static readonly EmailFormat Html = new EmailFormat(1);

        public static EmailFormat Find(int id) => id == 1 ? Html : Text;
        public static EmailFormat Find(short? id) => Find((int)id.GetValueOrDefault());
    }
}
