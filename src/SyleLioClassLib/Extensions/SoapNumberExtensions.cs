namespace SyleLioClassLib.Extensions
{
    /// <summary>Number conversions the SOAP doors write as they write those of text fields.</summary>
    public static class SoapNumberExtensions
    {
        /// <summary>The SOAP doors copy a token's OTP window (a short already) with ToInt16, as they do string fields.</summary>
        public static short ToInt16(this short value)
        {
            return value;
        }
    }
}
