/*
 * Plain data holders for auth server operation results. Each class pairs an ErrorCode with an
 * ErrorMsg, and most add the payload of one operation: a QR code URL code, device provisioning
 * parameters, a server time, a device id, an OCRA server code or a transaction approval code.
 * Every member is a backing field behind a get/set property with no checks, so whatever the
 * producing code assigns is returned unchanged. Most string fields start as String.Empty, so an
 * unset value reads as an empty string rather than null, and numeric fields start at 0. Only the
 * first class carries the web service attributes, including WS-I Basic Profile 1.1 conformance.
 */
using System;

namespace AuthServerAPISOA
{
    /// <summary>
    /// Summary description for AuthServerResponseProvisionQRCode
    /// </summary>
    [System.Web.Services.WebService(Namespace = "http://www.authvendor.example/")]
    [System.Web.Services.WebServiceBindingAttribute(ConformsTo = System.Web.Services.WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AuthServerResponseProvisionQRCode
    {
        /// <summary>
        /// Stays 0 unless the producer sets it; nothing in this class ties a particular code to
        /// success or failure.
        /// </summary>
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;
        /// <summary>
        /// Starts empty, so an error response that never fills it still carries an empty string
        /// rather than null.
        /// </summary>
        private string m_QRCodeURLCode = String.Empty;

        /// <summary>
        /// A public parameterless constructor lets serializers create the object before assigning
        /// each property.
        /// </summary>
        public AuthServerResponseProvisionQRCode() { }

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
        public string QRCodeURLCode
        {
            get { return m_QRCodeURLCode; }
            set { m_QRCodeURLCode = value; }
        }
    }
    #region AuthServerResponseProvisionDevice
    /// <summary>
    /// Summary description for AuthServerResponseProvisionDevice
    /// </summary>
    public class AuthServerResponseProvisionDevice
    {
        private int m_ErrorCode;
        /// <summary>
        /// Widths differ by field: OTP length is int, OTP type and window size are Int16, and the
        /// starting counter, next counter and max uses are Int64, so assigned values must fit these
        /// types.
        /// </summary>
        private int m_OTP_Length;
        private Int16 m_OTP_Type;
        private Int16 m_OTP_Window_Size;
        private Int64 m_Starting_Counter;
        private Int64 m_Next_Counter;
        private Int64 m_Max_Uses;
        private string m_ErrorMsg = String.Empty;
        private string m_Device_Version = String.Empty;
        /// <summary>
        /// Key material is held as a plain string; this class applies no encoding, so its format is
        /// whatever the producer writes.
        /// </summary>
        private string m_Secret_Key = String.Empty;
        private string m_Printed_Serial_Number = String.Empty;
        private string m_Auth_Server_URL = String.Empty;
        /// <summary>
        /// Two separate OCRA keys are kept, one for the client side and one for the server side,
        /// and each is empty until set.
        /// </summary>
        private string m_SecretKeyOCRAClient = String.Empty;
        private string m_SecretKeyOCRAServer = String.Empty;

        public AuthServerResponseProvisionDevice() { }

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
        public string DeviceVersion
        {
            get { return m_Device_Version; }
            set { m_Device_Version = value; }
        }
        public int OTPLength
        {
            get { return m_OTP_Length; }
            set { m_OTP_Length = value; }
        }
        public Int16 OTPType
        {
            get { return m_OTP_Type; }
            set { m_OTP_Type = value; }
        }
        public Int16 OTPWindowSize
        {
            get { return m_OTP_Window_Size; }
            set { m_OTP_Window_Size = value; }
        }
        public string Auth_Server_URL
        {
            get { return m_Auth_Server_URL; }
            set { m_Auth_Server_URL = value; }
        }
        public string SecretKey
        {
            get { return m_Secret_Key; }
            set { m_Secret_Key = value; }
        }
        public Int64 StartingCounter
        {
            get { return m_Starting_Counter; }
            set { m_Starting_Counter = value; }
        }
        /// <summary>
        /// This property name starts with a lowercase letter, unlike its neighbours, and that
        /// property name rather than the field name is the public member consumers bind to.
        /// </summary>
        public string printedSerialNumber
        {
            get { return m_Printed_Serial_Number; }
            set { m_Printed_Serial_Number = value; }
        }
        public Int64 NextCounter
        {
            get { return m_Next_Counter; }
            set { m_Next_Counter = value; }
        }
        public Int64 MaxUses
        {
            get { return m_Max_Uses; }
            set { m_Max_Uses = value; }
        }

        public string SecretKeyOCRAClient
        {
            get { return m_SecretKeyOCRAClient; }
            set { m_SecretKeyOCRAClient = value; }
        }
        public string SecretKeyOCRAServer
        {
            get { return m_SecretKeyOCRAServer; }
            set { m_SecretKeyOCRAServer = value; }
        }
    }
    #endregion

    #region AuthServerResponseGetSystemTime
    /// <summary>
    /// Summary description for AuthServerResponseGetSystemTime
    /// </summary>
    public class AuthServerResponseGetSystemTime
    {
        /// <summary>
        /// The class sets no unit or epoch for this value; it is 0 until assigned.
        /// </summary>
        private long m_ServerTime;
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;

        public AuthServerResponseGetSystemTime() { }
        public long ServerTime
        {
            get { return m_ServerTime; }
            set { m_ServerTime = value; }
        }
        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
    }
    #endregion

    #region AuthServerResponseEnrollUser
    /// <summary>
    /// Summary description for AuthServerResponseEnrollUser
    /// </summary>
    public class AuthServerResponseEnrollUser
    {
        /// <summary>
        /// Has no initializer, unlike the error message, so DeviceId reads null until set.
        /// </summary>
        private string m_DeviceId;
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;

        public AuthServerResponseEnrollUser() { }

        public string DeviceId
        {
            get { return m_DeviceId; }
            set { m_DeviceId = value; }
        }
        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
    }
    #endregion

    #region AuthServerResponse
    /// <summary>
    /// Summary description for AuthServerResponse
    /// </summary>
    public class AuthServerResponse
    {
        /// <summary>
        /// Carries only the error pair, for results that need no other data.
        /// </summary>
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;

        public AuthServerResponse() { }

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
    }
    #endregion

    #region AuthServerResponseValidate
    /// <summary>
    /// Summary description for AuthServerResponseValidate
    /// </summary>
    public class AuthServerResponseValidate
    {
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;

        /// <summary>
        /// Exposed through the property OCRAServerCode, so the field name and the property name
        /// differ.
        /// </summary>
        private string m_ServerCode = String.Empty;
        public AuthServerResponseValidate() { }

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
        public string OCRAServerCode
        {
            get { return m_ServerCode; }
            set { m_ServerCode = value; }
        }
    }
    #endregion

    #region AuthServerResponseCreateServerChallenge
    /// <summary>
    /// Summary description for AuthServerResponseCreateServerChallenge
    /// </summary>
    public class AuthServerResponseCreateServerChallenge
    {
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;
        /// <summary>
        /// Same shape as the validate response: the OCRA server code sits in m_ServerCode and is
        /// exposed as OCRAServerCode.
        /// </summary>
        private string m_ServerCode = String.Empty;


        public AuthServerResponseCreateServerChallenge() { }

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
        public string OCRAServerCode
        {
            get { return m_ServerCode; }
            set { m_ServerCode = value; }
        }
    }
    #endregion

    #region AuthServerResponseCreateTransaction
    /// <summary>
    /// Summary description for AuthServerResponseCreateTransaction
    /// </summary>
    public class AuthServerResponseCreateTransaction
    {
        private int m_ErrorCode;
        private string m_ErrorMsg = String.Empty;
        /// <summary>
        /// Starts empty, so a response that never sets it returns an empty approval code rather
        /// than null.
        /// </summary>
        private string m_TransactionApprovalCode = String.Empty;


        public AuthServerResponseCreateTransaction() { }

        public string ErrorMsg
        {
            get { return m_ErrorMsg; }
            set { m_ErrorMsg = value; }
        }
        public int ErrorCode
        {
            get { return m_ErrorCode; }
            set { m_ErrorCode = value; }
        }
        public string TransactionApprovalCode
        {
            get { return m_TransactionApprovalCode; }
            set { m_TransactionApprovalCode = value; }
        }
    }
    #endregion
}
