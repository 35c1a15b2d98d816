/*
 * Handles a find-users API request: reads a filter string and a filter kind from the request JSON,
 * logs the request, then opens a database connection. It checks the partner's stored login for the
 * find-users permission and turns the first table of the returned DataSet into login name and id
 * pairs. A refused check, a null DataSet, a failed connect or an exception each becomes a
 * FormatError result rather than a throw. The connection is closed once it has been created.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using VelraVio.Fido;
using VelraVio.server.Models;
using VelraVio.server.ApiActions;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Models;

namespace VelraVio.server.ApiActions
{
   public class FindUsers : ApiAction, IApiAction
   {
      /// <summary>
      /// Matches the request type against the find-users constant, ignoring case.
      /// </summary>
      public bool Applies(string type)
      {
         return type.Equals(server_response.FIND_USERS, StringComparison.OrdinalIgnoreCase);
      }

      public object Execute(dynamic json, string username, spCommonPage sp, TablePartner partner, bool trace, string serverAppId)
      {
         object obj;
         string queryFilter = string.Empty;

         if (json["queryFilter"] != null)
         {
            queryFilter = json["queryFilter"].ToString();
         }

         // An absent or empty filter becomes "%", so the search always receives a non-empty filter
         // string.
         if (queryFilter.IsNullOrEmpty())
         {
            queryFilter = "%";
         }

         IpAddressData ip = sp.GetIpAddressData();
         var ipStr = ip.ToString();

         // Starts-with is used when queryFilterType is absent or unrecognised. "email" and "all"
         // ignore case, but "rawQuery" is a case-sensitive prefix test: "rawQueryX" selects the
         // raw kind, while "RAWQUERY" falls back to starts-with.
         FindUserFilterTypeEnum qft = FindUserFilterTypeEnum.FindUsersStartsWith;

         if (json["queryFilterType"] != null)
         {
            string queryFilterType = json["queryFilterType"].ToString();

            if (queryFilterType.Equals("email", StringComparison.OrdinalIgnoreCase))
            {
               qft = FindUserFilterTypeEnum.FindUsersEmailAddress;
            }
            else if (queryFilterType.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
               qft = FindUserFilterTypeEnum.FindUsersAll;
            }
            else if (queryFilterType.StartsWith("rawQuery"))
            {
               qft = FindUserFilterTypeEnum.FindUsersRawQuery;
            }
         }

         // The outer try catches failures in logging or in creating the Connection. The inner try
         // wraps the connection work so its finally can close it.
         try
         {
            string logJson = json.ToString();

            WriteTraceRequestJson(username, logJson, ipStr, partner);
            var conn = new Connection();
            try
            {
               if (conn.Connect(false))
               {
                  conn.OpenConnection();

                  AuthServerApi authServerApi = new AuthServerApi();
                  authServerApi.ApiRequestData = FormatJson(logJson);
                  authServerApi.IpAddressData = ip;

                  // A null sponsor means the partner's credentials lack this permission or failed.
                  TablePartner sponsor = authServerApi.IsApiRequestAuthorized(conn, partner.AuthServerLoginName, partner.AuthServerLoginPassword, ApiPermissionsEnum.FidoServerFindUsers, AuditAction.FindUsers);

                  if (sponsor == null)
                  {
                     WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.FIND_USERS, authServerApi.ErrorMsg, authServerApi.ErrorCode), ipStr, partner);

                     // This early return still runs the finally block, but it skips the response
                     // trace at the end of the method.
                     return FormatError(server_response.FIND_USERS, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                  }

                  DataSet ds = authServerApi.FindUsers(conn, sponsor, queryFilter, qft);

                  if (ds != null)
                  {
                     // The array is sized to the row count, so 3 rows give 3 entries and 0 rows
                     // give an empty, successful list. Each row needs "Login Name" and "Id"
                     // columns. A non-int Id fails the cast, and the catch below turns that into
                     // an error result.
                     FindUsersListResponse[] models = new FindUsersListResponse[ds.Tables[0].Rows.Count];

                     for (int ndx = 0; ndx < ds.Tables[0].Rows.Count; ndx++)
                     {
                        models[ndx] = new FindUsersListResponse(ds.Tables[0].Rows[ndx]["Login Name"].ToString(), (int)ds.Tables[0].Rows[ndx]["Id"]);
                     }

                     obj = new FindUsersResponse(models, server_response.FIND_USERS);
                  }
                  else
                  {
                     // A null DataSet is reported with the error message and code left on
                     // authServerApi.
                     WriteTraceRequestError(username, string.Format("{0}: Api Error={1} Code={2}", server_response.FIND_USERS, authServerApi.ErrorMsg, authServerApi.ErrorCode), ipStr, partner);

                     obj = FormatError(server_response.FIND_USERS, authServerApi.ErrorMsg, AuditResultCode.Find(authServerApi.ErrorCode.Code), trace);
                  }
               }
               else
               {
                  // Connect returning false reports the connection's last error with the
                  // diagnostic-trace result code.
                  WriteTraceRequestError(username, server_response.FIND_USERS + ": Error: " + conn.GetLastError(), ipStr, partner);

                  obj = FormatError(server_response.FIND_USERS, conn.GetLastError(), AuditResultCode.DiagnosticTrace, trace);
               }
            }
            catch (Exception e)
            {
               WriteTraceRequestError(username, server_response.FIND_USERS + ": Error: " + e.Message, ipStr, partner);

               obj = FormatError(server_response.FIND_USERS, e.Message, AuditResultCode.DiagnosticTrace, trace);
            }
            finally
            {
               conn.CloseConnection();
            }
         }
         catch (Exception e)
         {
            WriteTraceRequestError(username, server_response.FIND_USERS + ": Error: " + e.Message, ipStr, partner);

            obj = FormatError(server_response.FIND_USERS, e.Message, AuditResultCode.DiagnosticTrace, trace);
         }
         // The result is serialized through JToken, success or error, and logged as the response
         // JSON.
         WriteTraceResponseJson(username, ((JObject)JToken.FromObject(obj)).ToString(), ipStr, partner);

         return obj;
      }
   }
}
