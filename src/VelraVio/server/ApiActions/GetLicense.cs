/*
 * Answers a license-status request with details of the loaded license file. Execute traces the
 * request, opens a database connection, checks the partner's credentials and permissions through
 * AuthServerApi, then reads the license from WebUtil and passes it to BuildLicenseResponse, which
 * copies its fields into a response model. Each failure becomes a FormatError result. Once the
 * connection object is created, it is closed in a finally block.
 */
using System;
using Newtonsoft.Json.Linq;
using SyleLioClassLib.Database;
using SyleLioClassLib;
using System.Web;
using SyleLioClassLib.Models;
using Constants = SyleLioClassLib.Constants;
using ApiResponse = System.Object;


namespace VelraVio.server.ApiActions
{

	public class GetLicense : ApiAction, IApiAction
	{
		public bool Applies(string type)
		{
			// Case is ignored when matching the request type against the constant.
			return type.Equals(Fido.server_response.GET_LICENSE, StringComparison.OrdinalIgnoreCase);
		}

		public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
		{
			ApiResponse response;
			IpAddressData ipAddressData = sp.GetIpAddressData();
			var ipStr = ipAddressData.ToString();

			try {
				// A request that is not a JToken throws here and is caught by the outer catch.
				var req = ((JToken)json).ToString();

				WriteTraceRequestJson(username, req, ipStr, partner);

				// The inner finally closes this on every later path, even when Connect returns
				// false and OpenConnection never ran.
				var conn = new Connection();

				try {
					if (conn.Connect(false)) {
						conn.OpenConnection();

						var api = new AuthServerApi {
							ApiRequestData = FormatJson(req),
							IpAddressData = ipAddressData
						};
						// The permission value is the flag sum 16 + 32 + 4 + 1 cast to the enum. A
						// null result means the request was refused, and the reason is left in
						// api.ErrorMsg and api.ErrorCode.
						var evalPartner = api.IsApiRequestAuthorized(
							conn,
							partner.AuthServerLoginName,
							partner.AuthServerLoginPassword,
							(SyleLioClassLib.Enums.ApiPermissionsEnum)(16 + 32 + 4 + 1),
							Constants.AuditAction.ServerConfiguration
						);

						if (evalPartner == null) {
							WriteTraceRequestError(username, $"{Fido.server_response.GET_LICENSE}: Api Error={api.ErrorMsg} Code={api.ErrorCode}", ipStr, partner);
							// This return still runs the finally that closes the connection, but
							// it skips the response trace at the end of Execute.
							return FormatError(Fido.server_response.GET_LICENSE, api.ErrorMsg, SyleLioClassLib.Constants.AuditResultCode.Find(api.ErrorCode.Code), trace);
						}

						// Get license information from the loaded license file
						SyleLioClassLib.Utility.MfaServerLicense licenseInfo = WebUtil.GetLicenseFile();

						// A non-empty LastError means the license could not be used, and it is
						// returned with the DiagnosticTrace code.
						if (!string.IsNullOrEmpty(licenseInfo.LastError)) {
							WriteTraceRequestError(username, $"{Fido.server_response.GET_LICENSE}: License Error={licenseInfo.LastError}", ipStr, partner);
							return FormatError(Fido.server_response.GET_LICENSE, licenseInfo.LastError, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
						}

						// Build response with license details
						response = BuildLicenseResponse(licenseInfo);
					} else {
						WriteTraceRequestError(username, $"{Fido.server_response.GET_LICENSE}: Error: " + conn.GetLastError(), ipStr, partner);
						response = FormatError(Fido.server_response.GET_LICENSE, conn.GetLastError(), SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
					}
				} catch (Exception ex) {
					WriteTraceRequestError(username, $"{Fido.server_response.GET_LICENSE}: Error: " + ex.Message, ipStr, partner);
					response = FormatError(Fido.server_response.GET_LICENSE, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
				} finally {
					conn.CloseConnection();
				}
			} catch (Exception ex) {
				// Catches failures that happen before the connection exists, such as the request
				// cast or the request trace.
				WriteTraceRequestError(username, $"{Fido.server_response.GET_LICENSE}: Error: " + ex.Message, ipStr, partner);
				response = FormatError(Fido.server_response.GET_LICENSE, ex.Message, SyleLioClassLib.Constants.AuditResultCode.DiagnosticTrace, trace);
			}

			// Traces both success and error responses, since every path that reaches here has
			// assigned response.
			WriteTraceResponseJson(username, JToken.FromObject(response).ToString(), ipStr, partner);

			return response;
		}

		/// <summary>
		/// Builds the license response from license information
		/// </summary>
		private VelraVio.server.Models.GetLicenseResponse BuildLicenseResponse(SyleLioClassLib.Utility.MfaServerLicense licenseInfo)
		{
			// Dates use the "O" round-trip format, which gives ISO 8601 text, and the status is
			// sent as its ToString text.
			var response = new VelraVio.server.Models.GetLicenseResponse(Fido.server_response.GET_LICENSE) {
				LicenseVersion = licenseInfo.LicenseVersion,
				LicenseStatus = licenseInfo.LicenseStatus.ToString(),
				ExpirationDate = licenseInfo.ExpirationDate.ToString("O"),
				HasExpirationDate = licenseInfo.HasExpirationDate,
				MaxUsers = licenseInfo.MaxUsers,
				HostedInstall = licenseInfo.HostedInstall,
				CommunityEdition = licenseInfo.CommunityEdition,
				Evaluation = licenseInfo.Evaluation,
				EvaluationExpired = licenseInfo.EvaluationExpired,
				DaysUsed = licenseInfo.DaysUsed,
				MaxDays = licenseInfo.MaxDays
			};

			// Add version-specific details
			if (licenseInfo.LicenseVersion == 2 && licenseInfo.LicenseData != null) {
				// Each nested section is filled only when its source object is non-null; otherwise
				// that response property keeps its default.
				if (licenseInfo.LicenseData.Product != null) {
					response.Product = new VelraVio.server.Models.LicenseProductInfo {
						Name = licenseInfo.LicenseData.Product.Name,
						Edition = licenseInfo.LicenseData.Product.Edition,
						Version = licenseInfo.LicenseData.Product.Version,
						MaxTokens = licenseInfo.LicenseData.Product.MaxTokens,
						MaxUsers = licenseInfo.LicenseData.Product.MaxUsers,
						MultiTenantInstall = licenseInfo.LicenseData.Product.MultiTenantInstall,
						ComponentList = licenseInfo.LicenseData.Product.ComponentList,
						PlatformList = licenseInfo.LicenseData.Product.PlatformList
					};
				}

				if (licenseInfo.LicenseData.Company != null) {
					response.Company = new VelraVio.server.Models.LicenseCompanyInfo {
						Name = licenseInfo.LicenseData.Company.Name,
						Contact = licenseInfo.LicenseData.Company.Contact,
						Email = licenseInfo.LicenseData.Company.Email
					};
				}

				if (licenseInfo.LicenseData.Licensing != null) {
					response.Licensing = new VelraVio.server.Models.LicenseLicensingInfo {
						IssueDate = licenseInfo.LicenseData.Licensing.IssueDate.ToString("O"),
						LicenseKey = licenseInfo.LicenseData.Licensing.LicenseKey,
						BypassHostNameValidation = licenseInfo.LicenseData.Licensing.BypassHostNameValidation
					};
				}
			}

			return response;
		}

	}

}
