/*
 * Returns the verification methods recorded for a user. Execute resolves the username and an
 * optional reference id from the request, then opens a database connection and checks the partner
 * through AuthServerApi.IsApiRequestAuthorized. It then asks the same api object for the verified
 * methods and wraps them in a VerifyMethodResponse or a FormatError result. Once the try begins,
 * the finally block closes the connection on every path.
 */
using System;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;
using VelraVio.server.Models;
using ApiResponse = System.Object;


namespace VelraVio.server.ApiActions
{
	public class GetVerifiedMethods : ApiAction, IApiAction
	{
		public bool Applies(string type)
		{
			return type.Equals(Fido.server_response.GET_VERIFIED_METHODS, StringComparison.OrdinalIgnoreCase);
		}

		public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
		{
			ApiResponse response;
			string referenceId = string.Empty;

			// GetUsername may replace the username argument with one taken from the request. This
			// runs outside the try, so an exception here goes to the caller.
			username = GetUsername(json, username);

			var ipAddressData = sp.GetIpAddressData();
			var ipStr = ipAddressData.ToString();

			// The reference id is read from the "psn" field only when a username is present;
			// otherwise it stays empty.
			if (!SyleLioClassLib.Extensions.StringExtensions.IsNullOrEmpty(username)) {
				if (((dynamic)json)["psn"] != null) {
					referenceId = ((dynamic)json)["psn"].ToString();
				}
			}

			var conn = new Connection();

			try {
				var req = ((JToken)json).ToString();
				WriteTraceRequestJson(username, req, ipStr, partner);

				if (conn.Connect(false)) {
					conn.OpenConnection();

					var api = new AuthServerApi {
						ApiRequestData = FormatJson(req),
						IpAddressData = ipAddressData
					};
					// A null partner means the request was refused. The permission argument
					// combines three named flags with bitwise OR.
					var evalPartner = api.IsApiRequestAuthorized(
						conn,
						partner.AuthServerLoginName,
						partner.AuthServerLoginPassword,
						ApiPermissionsEnum.MfaPolicy | ApiPermissionsEnum.Policy | ApiPermissionsEnum.RequestMfaTransaction,
						AuditAction.GetVerifiedMethods
					);

					if (evalPartner == null) {
						WriteTraceRequestError(username, $"{Fido.server_response.GET_VERIFIED_METHODS}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
						return FormatError(Fido.server_response.GET_VERIFIED_METHODS, api.ErrorMsg, AuditResultCode.Find(api.ErrorCode.Code), trace);
					}

					var success = api.GetVerifiedMethods(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, evalPartner, username, referenceId, out string[] verifiedMethods);

					if (!success) {
						WriteTraceRequestError(username, $"{Fido.server_response.GET_VERIFIED_METHODS}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
					}

					// On false, the error text from api.ErrorMsg is returned with the
					// DiagnosticTrace code rather than a mapped one.
					response = success ? new VerifyMethodResponse(verifiedMethods, Fido.server_response.GET_VERIFIED_METHODS) : FormatError(Fido.server_response.GET_VERIFIED_METHODS, api.ErrorMsg, AuditResultCode.DiagnosticTrace, trace);
				} else {
					response = FormatError(Fido.server_response.GET_VERIFIED_METHODS, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
				}
			} catch (Exception ex) {
				response = FormatError(Fido.server_response.GET_VERIFIED_METHODS, ex.Message, AuditResultCode.DiagnosticTrace, trace);
			} finally {
				conn.CloseConnection();
			}

			WriteTraceResponseJson(username, JToken.FromObject(response).ToString(), ipStr, partner);

			return response;
		}
	}
}
