/*
 * Handles a write-trace API request by resolving the username, validating the optional traceType,
 * and, for type 0, recording the supplied traceMessage together with the caller's IP address. Each
 * rejected request is logged through WriteTraceRequestError and gets a formatted error object
 * back. Any request that passes validation returns the standard success response.
 */
using System;
using VelraVio.Fido;
using SyleLioClassLib.Extensions;

namespace VelraVio.server.ApiActions
{
	public class ProcessTrace : ApiAction, IApiAction
	{
		public Boolean Applies(String type)
		{
			// Matching ignores case, so any casing of WRITE_TRACE is routed here.
			return type.Equals(server_response.WRITE_TRACE, StringComparison.OrdinalIgnoreCase);
		}

		public Object Execute(dynamic json, String username, spCommonPage sp, SyleLioClassLib.Database.TablePartner partner, Boolean trace, String serverAppId)
		{
			// When the request omits traceType, this stays 0 and a traceMessage becomes required.
			int traceType = 0;

			username = GetUsername(json, username);

			String fromIP = sp.GetIpAddressData().ToString();

			if (username.IsNullOrEmpty())
			{
				var err = FormatError(server_response.WRITE_TRACE, "user name is missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
				WriteTraceRequestError(username, server_response.WRITE_TRACE + ": Bad Request - No Username/psn", fromIP, partner);
				return err;
			}

			if (json["traceType"] != null)
			{
				traceType = (int)json["traceType"];

				// Type 1 passes this check but writes nothing, going straight to the success
				// response.
				if (traceType != 0 && traceType != 1)
				{
					var err = FormatError(server_response.WRITE_TRACE, "traceType is missing or invalid", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
					WriteTraceRequestError(username, string.Format("{0}: Bad Request  - Invalid traceType {1}", server_response.WRITE_TRACE, traceType), fromIP, partner);
					return err;
				}
			}

			if (traceType == 0)
			{
				if (json["traceMessage"] == null)
				{
					var err = FormatError(server_response.WRITE_TRACE, "traceMessage missing in request", SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
					WriteTraceRequestError(username, server_response.WRITE_TRACE + ": traceMessage missing in request", fromIP, partner);
					return err;
				}

				WriteTraceResponseJson(username, json["traceMessage"].ToString(), fromIP, partner);
			}

			return FormatGoodResponse(server_response.WRITE_TRACE);
		}
	}
}
