#pragma warning disable 1591

namespace PribeRio
{
	using System.Xml.Serialization;
	using System.Xml.Schema;
	using System.Runtime.Serialization;
	using Microsoft.CSharp;
	
	
	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseEnrollUser {
		
		/// <summary>
		/// Set only by the three-argument constructor or the DeviceId setter, so the parameterless
		/// constructor leaves it null.
		/// </summary>
		private string m_DeviceId;
		
		private int m_ErrorCode;
		
		/// <summary>
		/// The empty-string initializer applies only to objects built in code, and a null ErrorMsg
		/// argument to the other constructor replaces it with null. When DataContractSerializer
		/// reads a payload it runs no constructors or initializers, so a missing ErrorMsg element
		/// also leaves this null.
		/// </summary>
		private string m_ErrorMsg=string.Empty;
		
		public AuthServerResponseEnrollUser()
		{
		}

		/// <summary>
		/// Parameters come in the order DeviceId, ErrorCode, ErrorMsg, unlike the other response
		/// types here, which take ErrorCode first; positional callers must follow this order.
		/// </summary>
		public AuthServerResponseEnrollUser(string DeviceId, int ErrorCode, string ErrorMsg)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_DeviceId = DeviceId;
		}

		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string DeviceId
		{
			get
			{
				return this.m_DeviceId;
			}
			set
			{
				this.m_DeviceId = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponse {
		
		private int m_ErrorCode;
		
		private string m_ErrorMsg=string.Empty;
		
		public AuthServerResponse()
		{
		}

		/// <summary>
		/// Copies both values unchanged with no range check, so any int, including zero or a
		/// negative number, is stored as the error code.
		/// </summary>
		public AuthServerResponse(int ErrorCode, string ErrorMsg)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
	}

	/// <summary>
	/// The base class also carries DataContractAttribute, so its four data members are serialized
	/// along with PinResetMode. DataContractSerializer writes base members before derived ones,
	/// each group alphabetically unless Order is set, so the elements come out as Device,
	/// ErrorCode, ErrorMsg, RadiusInfo, then PinResetMode.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseValidateUserCheckPinMode : AuthServerResponseValidateUser {

		public AuthServerResponseValidateUserCheckPinMode()
		{
			// False is also the default for bool, so a new instance reads false either way.
			this.PinResetMode = false;
		}

		/// <summary>
		/// Passes string.Empty as the base RadiusInfo, so responses built this way carry an empty
		/// radius string rather than null.
		/// </summary>
		public AuthServerResponseValidateUserCheckPinMode(int ErrorCode, string ErrorMsg, Device[] Device, bool pinResetMode):
			base(ErrorCode, ErrorMsg, Device, string.Empty)
		{
			this.PinResetMode = pinResetMode;
		}

		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool PinResetMode
		{
			get;
			set;
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseValidateUser {
		
		private int m_ErrorCode;
		
		/// <summary>
		/// Stores the caller's array reference itself: the constructor and setter assign it without
		/// copying, so later changes to that array show through the Device property.
		/// </summary>
		private Device[] m_Device;
		
		private string m_ErrorMsg=string.Empty;
		
		private string m_RadiusInfo=string.Empty;

		public AuthServerResponseValidateUser()
		{
		}

		/// <summary>
		/// The Radius argument lands in m_RadiusInfo and surfaces as RadiusInfo; a null argument
		/// overrides the empty-string default.
		/// </summary>
		public AuthServerResponseValidateUser(int ErrorCode, string ErrorMsg, Device[] Device, string Radius)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_Device = Device;
			this.m_RadiusInfo = Radius;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Device[] Device
		{
			get
			{
				return this.m_Device;
			}
			set
			{
				this.m_Device = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string RadiusInfo
		{
			get
			{
				return this.m_RadiusInfo;
			}
			set
			{
				this.m_RadiusInfo = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseProvisionQRCode {
		
		private int m_ErrorCode;
		
		private string m_ErrorMsg=string.Empty;
		
		private string m_QRCodeURLCode=string.Empty;
		
		public AuthServerResponseProvisionQRCode()
		{
		}
		
		/// <summary>
		/// The QR code string is stored exactly as given, with no format or length check.
		/// </summary>
		public AuthServerResponseProvisionQRCode(int ErrorCode, string ErrorMsg, string QRCodeURLCode)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_QRCodeURLCode = QRCodeURLCode;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string QRCodeURLCode
		{
			get
			{
				return this.m_QRCodeURLCode;
			}
			set
			{
				this.m_QRCodeURLCode = value;
			}
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseSendPush {
		
		private int m_ErrorCode;
		
		private string m_ErrorMsg=string.Empty;
		
		private string m_AuthnUserReqId = string.Empty;

		public AuthServerResponseSendPush()
		{
		}
		
		/// <summary>
		/// AuthnUserReqId is stored as given; passing null overrides the empty-string default set
		/// on the field.
		/// </summary>
		public AuthServerResponseSendPush(int ErrorCode, string ErrorMsg, string AuthnUserReqId)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_AuthnUserReqId = AuthnUserReqId;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string AuthnUserReqId
		{
			get
			{
				return this.m_AuthnUserReqId;
			}
			set
			{
				this.m_AuthnUserReqId = value;
			}
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseValidate {
		
		private int m_ErrorCode;
		
		private string m_ErrorMsg=string.Empty;
		
		private string m_ServerCode=string.Empty;
		
		public AuthServerResponseValidate()
		{
		}
		
		/// <summary>
		/// The ServerCode argument is stored in m_ServerCode and is read back only through the
		/// OCRAServerCode property.
		/// </summary>
		public AuthServerResponseValidate(int ErrorCode, string ErrorMsg, string ServerCode)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_ServerCode = ServerCode;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string OCRAServerCode
		{
			// The data member takes the property name, so the serialized element is
			// OCRAServerCode, not ServerCode as in the field and constructor parameter; renaming
			// this property changes the name on the wire.
			get
			{
				return this.m_ServerCode;
			}
			set
			{
				this.m_ServerCode = value;
			}
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class Device {
		
		/// <summary>
		/// These defaults apply only to Device objects created with new. A fresh instance reports
		/// an OTP length of 6 and -1 for both DeviceType and DeviceOTPType until the setters change
		/// them.
		/// </summary>
		private short m_DeviceOTPLength=6;
		
		private string m_DeviceSerialNumber=string.Empty;
		
		private short m_DeviceOTPType=-1;
		
		private short m_DeviceType=-1;
		
		/// <summary>
		/// Device has no constructor with arguments, so callers fill each value through the
		/// property setters after construction.
		/// </summary>
		public Device()
		{
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public short DeviceOTPLength
		{
			get
			{
				return this.m_DeviceOTPLength;
			}
			// Accepts any short, including zero or a negative number, with no check against the
			// OTP length it describes.
			set
			{
				this.m_DeviceOTPLength = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string DeviceSerialNumber
		{
			get
			{
				return this.m_DeviceSerialNumber;
			}
			set
			{
				this.m_DeviceSerialNumber = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public short DeviceType
		{
			get
			{
				return this.m_DeviceType;
			}
			set
			{
				this.m_DeviceType = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public short DeviceOTPType
		{
			get
			{
				return this.m_DeviceOTPType;
			}
			set
			{
				this.m_DeviceOTPType = value;
			}
		}
	}
	
	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseCreateServerChallenge {
		
		private int m_ErrorCode;
		
		private string m_ErrorMsg=string.Empty;
		
		private string m_ServerCode=string.Empty;
		
		public AuthServerResponseCreateServerChallenge()
		{
		}
		
		/// <summary>
		/// Same argument order and handling as AuthServerResponseValidate: error code, message,
		/// then the server code stored in m_ServerCode.
		/// </summary>
		public AuthServerResponseCreateServerChallenge(int ErrorCode, string ErrorMsg, string ServerCode)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_ServerCode = ServerCode;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string OCRAServerCode
		{
			// As in AuthServerResponseValidate, the serialized element is named OCRAServerCode,
			// while the field and constructor parameter use ServerCode.
			get
			{
				return this.m_ServerCode;
			}
			set
			{
				this.m_ServerCode = value;
			}
		}
	}

	/// <remarks/>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class AuthServerResponseCreateTransaction {
		
		private int m_ErrorCode;
		
		private string m_ErrorMsg=string.Empty;
		
		private string m_TransactionApprovalCode=string.Empty;
		
		public AuthServerResponseCreateTransaction()
		{
		}
		
		/// <summary>
		/// Stores the approval code as given; a null argument replaces the empty-string default.
		/// </summary>
		public AuthServerResponseCreateTransaction(int ErrorCode, string ErrorMsg, string TransactionApprovalCode)
		{
			this.m_ErrorCode = ErrorCode;
			this.m_ErrorMsg = ErrorMsg;
			this.m_TransactionApprovalCode = TransactionApprovalCode;
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ErrorMsg
		{
			get
			{
				return this.m_ErrorMsg;
			}
			set
			{
				this.m_ErrorMsg = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}
		
		/// <remarks/>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TransactionApprovalCode
		{
			get
			{
				return this.m_TransactionApprovalCode;
			}
			set
			{
				this.m_TransactionApprovalCode = value;
			}
		}
	}
}
#pragma warning restore 1591
