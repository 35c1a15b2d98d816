/*
 * Defines WCF data contracts for a device provisioning result and a server time result, each
 * pairing its payload with ErrorCode and ErrorMsg. Each public property reads and writes one
 * private backing field. Only members marked DataMember are serialized, under their property
 * names. String fields start as empty strings, so unset strings go out empty rather than null,
 * while numeric fields default to zero.
 */
using System.Runtime.Serialization;

namespace PribeRio
{
    /// <summary>
    /// Provisioning result: OTP type, length and window size, counters, use limit, secret keys,
    /// serial number and server URL, alongside the error fields.
    /// </summary>
    [DataContract]
    public class AuthServerResponseProvisionDevice
    {
        private short m_OTP_Type;
        private int m_ErrorCode;
        private int m_OTP_Length;
        private short m_OTP_Window_Size;
        private long m_Starting_Counter;
        private long m_Next_Counter;
        private long m_Max_Uses;

        private string m_ErrorMsg = string.Empty;
        private string m_Device_Version = string.Empty;
        private string m_Secret_Key = string.Empty;
        private string m_Printed_Serial_Number = string.Empty;
        private string m_Auth_Server_URL = string.Empty;
        private string m_SecretKeyOCRAClient = string.Empty;
        private string m_SecretKeyOCRAServer = string.Empty;

        public AuthServerResponseProvisionDevice() { }

        /// <summary>
        /// Fills only ErrorCode and ErrorMsg; every other member, including anything time related,
        /// keeps its default of zero or an empty string.
        /// </summary>
        public AuthServerResponseProvisionDevice(long ServerTime, int ErrorCode, string ErrorMsg)
        {
            m_ErrorCode = ErrorCode;
            m_ErrorMsg = ErrorMsg;
        }

        [DataMember]
        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }

        [DataMember]
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }

        [DataMember]
        public string DeviceVersion
        {
            get { return m_Device_Version; }
            set { m_Device_Version = value; }
        }

        [DataMember]
        public int OTPLength
        {
            get { return m_OTP_Length; }
            set { m_OTP_Length = value; }
        }

        [DataMember]
        public short OTPType
        {
            get { return m_OTP_Type; }
            set { m_OTP_Type = value; }
        }

        [DataMember]
        public short OTPWindowSize
        {
            get { return m_OTP_Window_Size; }
            set { m_OTP_Window_Size = value; }
        }

        /// <summary>
        /// DataMember without a Name uses the property name, so this member appears on the wire as
        /// Auth_Server_URL, underscores included.
        /// </summary>
        [DataMember]
        public string Auth_Server_URL
        {
            get { return m_Auth_Server_URL; }
            set { m_Auth_Server_URL = value; }
        }

        [DataMember]
        public string SecretKey
        {
            get { return m_Secret_Key; }
            set { m_Secret_Key = value; }
        }

        [DataMember]
        public long StartingCounter
        {
            get { return m_Starting_Counter; }
            set { m_Starting_Counter = value; }
        }

        [DataMember]
        public string PrintedSerialNumber
        {
            get { return m_Printed_Serial_Number; }
            set { m_Printed_Serial_Number = value; }
        }

        [DataMember]
        public long NextCounter
        {
            get { return m_Next_Counter; }
            set { m_Next_Counter = value; }
        }

        [DataMember]
        public long MaxUses
        {
            get { return m_Max_Uses; }
            set { m_Max_Uses = value; }
        }

        [DataMember]
        public string SecretKeyOCRAClient
        {
            get { return m_SecretKeyOCRAClient; }
            set { m_SecretKeyOCRAClient = value; }
        }

        [DataMember]
        public string SecretKeyOCRAServer
        {
            get { return m_SecretKeyOCRAServer; }
            set { m_SecretKeyOCRAServer = value; }
        }
    }

    /// <summary>
    /// Carries a server time value together with the error fields.
    /// </summary>
    [DataContract]
    public class AuthServerResponseGetSystemTime
    {
        private long m_ServerTime;
        private int m_ErrorCode;
        private string m_ErrorMsg = string.Empty;

        public AuthServerResponseGetSystemTime() { }

        /// <summary>
        /// Sets all three members at once, so a caller can build a complete response in one
        /// expression.
        /// </summary>
        public AuthServerResponseGetSystemTime(long ServerTime, int ErrorCode, string ErrorMsg)
        {
            m_ErrorCode = ErrorCode;
            m_ErrorMsg = ErrorMsg;
            m_ServerTime = ServerTime;
        }

        [DataMember]
        public long ServerTime
        {
            get { return m_ServerTime; }
            set { m_ServerTime = value; }
        }


        [DataMember]
        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }

        [DataMember]
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
    }
}
