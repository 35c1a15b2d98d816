/*
 * Validates a FIDO trace request and defines the response objects the server returns for
 * enrollment and signing. ProcessTrace takes the username from its argument or, failing that, from
 * the request, and returns an error if the name or traceMessage is missing, otherwise a good
 * response of type trace. All response classes share server_response's error code, message, type
 * and U2F_V2 version.
 */
using System;
using SyleLioClassLib;
using SyleLioClassLib.Extensions;

namespace BeldeMex.Fido
{
	public partial class FidoServerJsonHelper
	{

		//FIDO messages for client and server message

		private static object ProcessTrace(dynamic jsonIn, string username)
		{

			// The argument wins; the request's username field is read only when the argument is
			// empty.
			if (username.IsNullOrEmpty())
			{
				if (jsonIn.username != null)
				{
					username = jsonIn.username.ToString();
				}
			}

			//check for username

			if (username.IsNullOrEmpty())
			{
				// Checked again after the fallback, so an empty argument plus a missing request
				// name ends here with code 9999.
				return FormatError("trace", "user name is missing in request", 9999);

			}

			// Only presence is checked; the trace content is not read here.
			if (jsonIn.traceMessage == null)
			{
				return FormatError("enroll", "traceMessage missing in request", 9999);
			}

			return FormatGoodResponse(server_response.WRITE_TRACE);
		}
	}


	#region response message classes

	public class server_response
	{
		public const string PRE_ENROLL = "pre_enroll";
		public const string PRE_ENROLL_RESP = "u2f_register_request";
		public const string ENROLL = "enroll";
		public const string GENERIC = "generic";

		public const string PRE_SIGN = "pre_sign";
		public const string SIGN = "sign";
		public const string PRE_SIGN_RESP = "u2f_sign_request";

		public const string WRITE_TRACE = "trace";

		/// <summary>
		/// A response built with only a type keeps these defaults, reporting code 0 and "OK".
		/// </summary>
		public short errorCode = 0;
		public string errorMessage = "OK";

		public string type = GENERIC;
		public string version = "U2F_V2";

	
		public server_response(string in_type, string in_response_msg, short in_response_code)
		{
			errorMessage = in_response_msg;
			errorCode = in_response_code;
			type = in_type;
		}

		public server_response(string in_type)
		{
			type = in_type;
		}
	}

	public class pre_enrollment_response : server_response
	{
		/// <summary>
		/// Always one slot, filled by either constructor.
		/// </summary>
		public response_rergisterdata[] RegisterRequest = new response_rergisterdata[1];
		/// <summary>
		/// Stays empty unless the first constructor supplies sign entries, which replace it as
		/// given.
		/// </summary>
		public response_signdata[] SignRequest = new response_signdata[0];


		public pre_enrollment_response(string in_challenge, string in_appid, string in_sessionid, string ver, response_signdata[] in_signdata) : base(PRE_ENROLL_RESP)
		{

			RegisterRequest[0] = new response_rergisterdata(in_challenge, in_appid, in_sessionid, ver);
			SignRequest = in_signdata;
		}

		public pre_enrollment_response(string in_challenge, string in_appid, string in_sessionid, string ver) : base(PRE_ENROLL_RESP)
		{

			RegisterRequest[0] = new response_rergisterdata(in_challenge, in_appid, in_sessionid, ver);
		}
	}



	public class response_signdata
	{
		public string appId = string.Empty;
		public string challenge = string.Empty;
		public string keyHandle = string.Empty;
		public string securityKeyName = string.Empty;
		public string sessionId = string.Empty;

		/// <summary>
		/// Kept when in_transports is empty; otherwise the list is split on commas without
		/// trimming, so "usb, nfc" yields "usb" and " nfc".
		/// </summary>
		public string[] transports = {"usb"};
		public string version = String.Empty;


		public response_signdata(string in_challenge, string in_appid, string in_sessionid, string in_keyHandle, string in_securityKeyName, string in_transports, string in_version)
		{
			version = in_version;
			keyHandle = in_keyHandle;
			challenge = in_challenge;
			appId = in_appid;
			sessionId = in_sessionid;
			securityKeyName = in_securityKeyName;

			if (!in_transports.IsNullOrEmpty())
			{
				transports = in_transports.Split(',');
			}
		}
	}

	#endregion
}
