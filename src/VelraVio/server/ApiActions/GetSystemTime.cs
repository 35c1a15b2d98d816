/*
 * Answers a time request with the server's current Unix time. Execute traces the request and
 * builds an AuthServerApi from it without opening a database connection. It returns a
 * GetSystemTimeResponse when the api's error code is 0 and a FormatError result otherwise.
 * Exceptions at either level also become FormatError results, and every outcome is traced before
 * return.
 */
using System;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using SyleLioClassLib.Extensions;
using ApiResponse = System.Object;


namespace VelraVio.server.ApiActions
{

	public class GetSystemTime : ApiAction, IApiAction
	{
		public bool Applies(string type)
		{
			return type.Equals(Fido.server_response.GET_SYSTEM_TIME, StringComparison.OrdinalIgnoreCase);
		}

		public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
		{
			ApiResponse response;
			var ipAddressData = sp.GetIpAddressData();
			var ipStr = ipAddressData.ToString();

			try {
				var req = ((JToken)json).ToString();

				WriteTraceRequestJson(username, req, ipStr, partner);

				try {
					var api = new AuthServerApi {
						ApiRequestData = FormatJson(req),
						IpAddressData = ipAddressData
					};
					// The time is read before the error check, so it is captured even when an
					// error response is chosen.
					var currentTime = SyleLioClassLib.Util.GetCurrentUnixTime();

					if (api.ErrorCode.Code != 0) {
						WriteTraceRequestError(username, $"{Fido.server_response.GET_SYSTEM_TIME}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
					}

					// A nonzero code is mapped back to an audit result code through Find.
					response = api.ErrorCode.Code == 0 ? new VelraVio.server.Models.GetSystemTimeResponse(currentTime, Fido.server_response.GET_SYSTEM_TIME) : FormatError(Fido.server_response.GET_SYSTEM_TIME, api.ErrorMsg, SyleLioClassLib.Constants.AuditResultCode.Find(api.ErrorCode.Code), trace);
				} catch (Exception ex) {
					WriteTraceRequestError(username, $"{Fido.server_response.GET_SYSTEM_TIME}: Error: " + ex.Message, ipStr, partner);
					response = FormatError(Fido.server_response.GET_SYSTEM_TIME, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
				}
			} catch (Exception ex) {
				// Catches failures from the request cast or trace, which run before the inner try.
				WriteTraceRequestError(username, $"{Fido.server_response.GET_SYSTEM_TIME}: Error: " + ex.Message, ipStr, partner);
				response = FormatError(Fido.server_response.GET_SYSTEM_TIME, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
			}

			WriteTraceResponseJson(username, JToken.FromObject(response).ToString(), ipStr, partner);

			return response;
		}
	}
}
