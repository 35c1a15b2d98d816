/*
 * Sends OATH device, push-status, server-challenge and security-key requests to the auth server as
 * JSON and reduces each reply to a success flag. Every public method builds an anonymous object
 * whose type field names the server operation and serializes it with CreateJsonFromObject. It then
 * traces the request with the login key masked by RedactLoginKey, posts it to EndPoint through
 * SendRestJson and hands the parsed reply to GetReponseCode. The account name and key go into the
 * body only when _useHttpHeader is false. A failed send goes to FormatSendRestRequestFailed, an
 * exception sets _errorMsg and ErrorCode, and either way the method returns false.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace QuariVo
{
	public partial class AuthServerRestApi
	{
		/// <summary>
		/// deviceType and otpType travel as decimal strings produced by ToString, so a deviceType
		/// of 2 is sent as "2".
		/// </summary>
		public bool ProvisionOathDevice(string username, short deviceType, short otpType)
		{
			try
			{
				var requestDict = new
				{
					type = "provision_oath_device",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					device_type = deviceType.ToString(),
					otp_type = otpType.ToString(),
				};
				string request = CreateJsonFromObject(requestDict);
				// The request is masked before tracing because it holds LoginKey whenever
				// _useHttpHeader is false.
				WriteTraceFile(username, "[AuthServerRestApi] ProvisionOathDevice Request: {0}", RedactLoginKey(request));
				string response = null;
				// A false return skips parsing, and whatever SendRestJson left in response is
				// passed to FormatSendRestRequestFailed.
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), username);
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			// Reached after a failed send or a caught exception, never after a parsed reply.
			return false;
		}

		/// <summary>
		/// Uses the same delete_key operation as DeleteKey but names the target by deviceId instead
		/// of appId and securityKeyName.
		/// </summary>
		public bool DeleteSecretKey(string username, string deviceId)
		{
			try
			{
				var requestDict = new
				{
					type = "delete_key",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					deviceId = deviceId
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile(username, "[AuthServerRestApi] DeleteSecretKey Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), username);
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		/// <summary>
		/// Sends a one-time password with the device id under sync_oath_device; the reply is judged
		/// by GetReponseCode alone.
		/// </summary>
		public bool SyncOtpDevice(string username, string otp, string deviceId)
		{
			try
			{
				var requestDict = new
				{
					type = "sync_oath_device",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					otp = otp,
					deviceId = deviceId
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile(username, "[AuthServerRestApi] SyncOtpDevice Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), username);
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		public bool ActivateOtpDevice(string username, string otp, string deviceId)
		{
			try
			{
				var requestDict = new
				{
					type = "active_oath_device",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					otp = otp,
					deviceId = deviceId
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile(username, "[AuthServerRestApi] ActivateOtpDevice Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), username);
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		/// <summary>
		/// Unlike the other methods, the trace gets an empty string and GetReponseCode gets the
		/// operation name instead of the username.
		/// </summary>
		public bool IsPushUserAuthenticated(string username, string authnUserReqId)
		{
			try
			{
				var requestDict = new
				{
					type = "is_user_push_authenticated",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					authnUserReqId = authnUserReqId
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile("", "[AuthServerRestApi] IsPushUserAuthenticated Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), "is_user_push_authenticated");
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		public bool CreateServerChallenge(string username, string printedSerialNumber, out string serverChallengeCode)
		{
			// Assigned before the try so the out value is defined on every return path, including
			// a failed send or an exception.
			serverChallengeCode = String.Empty;
			try
			{
				var requestDict = new
				{
					type = "create_server_challenge",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					psn = printedSerialNumber,
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile(username, "[AuthServerRestApi] CreateServerChallenge Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					// Kept in a local because the same parsed reply is read twice: once for the
					// result code and once for the challenge.
					dynamic responseDict = ParseDynamicResponse(response);
					bool res = GetReponseCode(responseDict, username);
					if (res)
					{
						// Read only after GetReponseCode reports success, so serverChallengeCode
						// stays empty whenever false is returned.
						serverChallengeCode = responseDict["serverChallengeCode"];
					}
					return res;
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		/// <summary>
		/// Besides the credentials, only the username goes to the server.
		/// </summary>
		public bool DeleteStaleKeys(string username)
		{
			try
			{
				var requestDict = new
				{
					type = "delete_stale_keys",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile(username, "[AuthServerRestApi] DeleteStaleKeys Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), username);
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		public bool DeleteKey(string username, string keyname, string appId)
		{
			try
			{
				// Checked before any request is built, so a null or empty appId returns false
				// without contacting the server and leaves this message in _errorMsg.
				if (string.IsNullOrEmpty(appId))
				{
					_errorMsg = "Server.AppId is not set in configuration file. It should be the url of this site. Do not forget https://";
					ErrorCode = AuthServerApiRestError;
					return false;
				}
				var requestDict = new
				{
					type = "delete_key",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					username = username,
					appId = appId,
					securityKeyName = keyname
				};
				string request = CreateJsonFromObject(requestDict);
				WriteTraceFile(username, "[AuthServerRestApi] DeleteKey Request: {0}", RedactLoginKey(request));
				string response = null;
				if (SendRestJson(request, out response, EndPoint))
				{
					return GetReponseCode(ParseDynamicResponse(response), username);
				}
				else
				{
					FormatSendRestRequestFailed(response, EndPoint);
				}
			}
			catch (Exception ex)
			{
				_errorMsg = ex.Message;
				ErrorCode = AuthServerApiRestError;
			}
			return false;
		}

		/// <summary>
		/// Replaces every occurrence of LoginKey in the request with "***". With a key of abc, a
		/// body containing "spAccountLoginKey":"abc" becomes "spAccountLoginKey":"***". Any other
		/// field that happens to contain the same text is masked as well.
		/// </summary>
		private string RedactLoginKey(string request)
		{
			// The guard returns the input unchanged when there is nothing to mask, and avoids
			// calling Replace with an empty search string, which string.Replace rejects with an
			// exception.
			if (string.IsNullOrEmpty(request) || string.IsNullOrEmpty(LoginKey))
			{
				return request;
			}
			return request.Replace(LoginKey, "***");
		}
	}
}
