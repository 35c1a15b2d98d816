using System;
using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib
{
    /// <summary>Kind of a token ([Device].[Device Type]).</summary>
    public enum DeviceType : short
    {
        Hardware = 0,
        Mobile = 1,
        SMS = 2,
        Email = 3,
        U2F = 4,
        eProvisioning = 5
    }

    /// <summary>One-time code algorithm ([Device].[OTP Type], the same numbers as 003's OtpType).</summary>
    public enum OTPType
    {
        HOTP = 0,
        TOTP = 1,
        TOTPPin = 2,
        OCRA = 3,
        OCRAPin = 4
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
