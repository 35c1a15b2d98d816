/*
 * Builds the JSON-ready replies for the first step of U2F enrollment and signing. Each method
 * takes the user from its argument or the request JSON and opens a database Connection. It asks
 * AuthServerApi for challenge records, copies them into response_signdata entries and saves
 * session ids in sp.Session. Errors come back as FormatError objects, and once the connection is
 * built it is closed and disposed in finally.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using SyleLioClassLib;
using SyleLioClassLib.Database;
using SyleLioClassLib.Extensions;
using BeldeMex.Fido;

namespace BeldeMex.Fido
{
	public partial class FidoServerJsonHelper
	{
		/// <summary>
		/// A non-empty username argument takes priority, and the request's "username" value is read
		/// only when it is missing.
		/// </summary>
		private static object ProcessPreEnollment(
			dynamic jsonIn, string username, spCommonPage sp)
		{
			if (username.IsNullOrEmpty())
			{
				if (jsonIn["username"] != null)
				{
					username = jsonIn["username"].ToString();
				}
			}

			if (username.IsNullOrEmpty())
				return FormatError("enroll", "user name is missing in request", 9999);

			// This outer try also catches an exception from the Connection constructor, which sits
			// outside the inner finally.
			try
			{
				Connection connection = new Connection();

				try
				{
					if (!connection.Connect(false))
						return FormatError("pre_enroll", connection.GetLastError(), 9999);

					connection.OpenConnection();

					AuthServerApi WACHttpListener = new AuthServerApi();
					List<TableDeviceFIDOApp> appRegReq = new List<TableDeviceFIDOApp>();

					// Returns the new enrollment challenge, or null with ErrorMsg and ErrorCode
					// set; appRegReq is filled through ref.
					TableDeviceFIDOApp tableDeviceFIDOuf2 = WACHttpListener.EnrollAppU2FInit(
						connection, _partner, username, _serverAppId, ref appRegReq);

					if (tableDeviceFIDOuf2 == null)
						return FormatError("pre_enroll", WACHttpListener.ErrorMsg, (short)WACHttpListener.ErrorCode.Code);

					// Stores this enrollment's session id under "enroll_sessionId" in the page
					// session.
					sp.Session["enroll_sessionId"] = tableDeviceFIDOuf2.SessionIdB64.ToString();
					// When the list exists, each record becomes a response_signdata entry sent
					// with the new challenge; otherwise the reply carries the challenge alone.
					if (appRegReq != null)
					{
						response_signdata[] responseSignData = new response_signdata[appRegReq.Count];
						int index = 0;
						foreach (var itemMixed in appRegReq)
						{
							responseSignData[index] = new response_signdata(
								itemMixed.ChallengeHashB64, itemMixed.AppIdFriendlyName, itemMixed.SessionIdB64, itemMixed.KeyHandleB64,
								itemMixed.UserDefinedName, itemMixed.SupportedTransports, itemMixed.Version);
							index++;
						}
						return new pre_enrollment_response(tableDeviceFIDOuf2.ChallengeHashB64.ToString(), _serverAppId, tableDeviceFIDOuf2.SessionIdB64.ToString(), "U2F_V2", responseSignData);
					}
					return new pre_enrollment_response(tableDeviceFIDOuf2.ChallengeHashB64.ToString(), _serverAppId, tableDeviceFIDOuf2.SessionIdB64.ToString(), "U2F_V2");
				}
				catch (Exception e)
				{
					return FormatError("pre_enroll", e.Message, 9999);
				}
				finally
				{
					connection.CloseConnection();
					connection.Dispose();
				}
			}
			catch (Exception e)
			{
				return FormatError("pre_enroll", e.Message, 9999);
			}
		}

		/// <summary>
		/// Either a username or a psn, from the arguments or the JSON, is enough to pass the check
		/// below.
		/// </summary>
		private static object ProcessPreSign(
			dynamic jsonIn, string username, string printedSerialNumber, spCommonPage sp)
		{
			Dictionary<string, string> pairs = new Dictionary<string, string>();

			if (username.IsNullOrEmpty())
			{
				if (jsonIn["username"] != null)
					username = jsonIn["username"].ToString();
			}
			if (printedSerialNumber.IsNullOrEmpty())
			{
				if (jsonIn["psn"] != null)
					printedSerialNumber = jsonIn["psn"].ToString();
			}

			if (username.IsNullOrEmpty() && printedSerialNumber.IsNullOrEmpty())
				return FormatError("pre_sign", "user name and psn are missing in request", 9999);

			Connection connection = new Connection();

			try
			{
				if (!connection.Connect(false))
					return FormatError("pre_sign", connection.GetLastError(), 9999);
				connection.OpenConnection();

				AuthServerApi WACHttpListener = new AuthServerApi();
				List<TableDeviceFIDOApp> list = WACHttpListener.ValidateAppU2FInit(connection, _partner, _serverAppId, username, null);

				if (list == null)
					return FormatError("pre_sign", WACHttpListener.ErrorMsg, (short)WACHttpListener.ErrorCode.Code);

				// An empty list yields a zero-length array and a pre_sign_response with no
				// entries.
				response_signdata[] responseSignData = new response_signdata[list.Count];

				int index = 0;
				foreach (var itemMixed in list)
				{
					responseSignData[index] = new response_signdata
						(itemMixed.ChallengeHashB64, itemMixed.AppIdFriendlyName,
							itemMixed.SessionIdB64, itemMixed.KeyHandleB64,
							itemMixed.UserDefinedName, itemMixed.SupportedTransports, "U2F_V2");
					// Maps key handle to session id; Dictionary.Add throws on a repeated key, and
					// the catch turns that into a pre_sign error.
					pairs.Add(itemMixed.KeyHandleB64, itemMixed.SessionIdB64);
					index++;
				}
				sp.Session["sign_sessionId_dict"] = pairs;

				return new pre_sign_response(responseSignData);

			}
			catch (Exception e)
			{
				return FormatError("pre_sign", e.Message, 9999);
			}
			finally
			{
				connection.CloseConnection();
				connection.Dispose();
			}
		}
	}
}
