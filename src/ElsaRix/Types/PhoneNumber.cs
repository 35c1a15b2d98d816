using PhoneNumbers;

namespace ElsaRix.Types
{
    /// <summary>
    /// A phone number parsed and checked with libphonenumber; numbers without a country code are
    /// read in the default region.
    /// </summary>
    public class PhoneNumber
    {
        private static readonly PhoneNumberUtil Util = PhoneNumberUtil.GetInstance();

        private readonly PhoneNumbers.PhoneNumber _number;

        private PhoneNumber(PhoneNumbers.PhoneNumber number)
        {
            _number = number;
        }

        /// <summary>
        /// The number in E.164 form, e.g. +12015550123.
        /// </summary>
        public string E164
        {
            get { return Util.Format(_number, PhoneNumberFormat.E164); }
        }

        /// <summary>
        /// The number in international format for display, e.g. +1 201-555-0123.
        /// </summary>
        public string Display
        {
            get { return Util.Format(_number, PhoneNumberFormat.INTERNATIONAL); }
        }

        /// <summary>
        /// Parses the input. The error is null when the number is valid; the third item is then the
        /// number in international format.
        /// </summary>
        public static (PhoneNumber phoneNumber, string error, string pretty) TryCreate(string input, string defaultRegion)
        {
            PhoneNumbers.PhoneNumber number;
            try
            {
                number = Util.Parse(input, defaultRegion);
            }
            catch (NumberParseException e)
            {
                return (null, e.Message, null);
            }

            if (!Util.IsValidNumber(number))
            {
                return (null, "The phone number is not valid.", null);
            }

            return (new PhoneNumber(number), null, Util.Format(number, PhoneNumberFormat.INTERNATIONAL));
        }
    }
}
