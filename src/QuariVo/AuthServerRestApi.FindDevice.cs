/*
 * Looks up one device on the auth server by its printed serial number and maps the JSON reply into
 * a Device. The request is serialized, traced with the login key redacted, sent to EndPoint, and
 * its response code is checked before mapping; every failure path returns null.
 */
using System;
using System.Net;

/// <summary>
/// Namespace that contains the AuthServer Rest Api implementation.
/// </summary>
namespace QuariVo
{
	/// <summary>
	/// Implementation of the Rest api for AuthServer.
	/// </summary>
	public partial class AuthServerRestApi
	{
		/// <summary>
		/// Find device
		/// returns device information
		/// </summary>
		/// <param name="printedSerialNumber">printedSerialNumber</param>
		/// <returns>Device information</returns>
		public Device FindDevice(string printedSerialNumber)
		{
			try
			{
				// When _useHttpHeader is true, both credential fields are sent as null.
				var request = new
				{
					type = "find_device",
					spAccountLoginName = !_useHttpHeader ? LoginName : null,
					spAccountLoginKey = !_useHttpHeader ? LoginKey : null,
					psn = printedSerialNumber
				};
				var sendJson = CreateJsonFromObject(request);
				WriteTraceFile(printedSerialNumber, "[AuthServerRestApi] FindDevice Request: {0}", RedactLoginKey(sendJson));

				if (SendRestJson(sendJson, out var receiveJson, EndPoint))
				{
					var response = ParseDynamicResponse(receiveJson);
					if (GetReponseCode(response, printedSerialNumber))
					{
						short deviceType;
						int otpType;
						short status;
						short activationStatus;
						// Missing or unparsable numeric fields become 0 (for example a deviceType
						// of "abc" gives 0), missing strings become empty, and a missing psn falls
						// back to the requested serial.
						return new Device
						{
							PrintedSerialNumber = response["psn"]?.ToString() ?? printedSerialNumber,
							DeviceType = short.TryParse(response["deviceType"]?.ToString(), out deviceType) ? deviceType : (short)0,
							OtpType = int.TryParse(response["otpType"]?.ToString(), out otpType) ? otpType : 0,
							Status = short.TryParse(response["deviceStatus"]?.ToString(), out status) ? status : (short)0,
							TokenID = response["tokenID"]?.ToString() ?? "",
							AssignedUsername = response["username"]?.ToString() ?? "",
							Email = response["email"]?.ToString() ?? "",
							ActivationStatus = short.TryParse(response["activationStatus"]?.ToString(), out activationStatus) ? activationStatus : (short)0,
							TokenAlias = response["tokenAlias"]?.ToString() ?? ""
						};
					}
				}
				else
				{
					// Runs only when sending fails; a rejected response code skips this and
					// returns null directly.
					FormatSendRestRequestFailed(receiveJson, EndPoint);
				}
			}
			catch (Exception exc)
			{
				// Exceptions are not rethrown; the message and ErrorCode record the failure for
				// the caller.
				_errorMsg = exc.Message;
				ErrorCode = AuthServerApiRestError;
			}

			return null;
		}
	}
}
