/*
 * Handles JSON requests by parsing the body, checking that a session and a type field exist, and
 * dispatching on the lower-cased type to a delete handler or a trace handler. Both handlers read
 * the same fields (deleteType, deleteItemIds and an optional filterPartnerId), open a Connection,
 * and close it in a finally block. DeleteItems picks one per-table helper from the enum value. The
 * helpers report failure by setting the static _message and _returnCode fields, which DeleteItems
 * clears first and then copies into its ServerResponse. Responses are ServerResponse objects
 * serialized with JToken.FromObject.
 */
using System.Collections;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyleLioClassLib;
using SyleLioClassLib.Constants;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using SyleLioClassLib.Extensions;
using SyleLioClassLib.Utility;
using System;
// ReSharper disable VsExpressionIsAlwaysNull

namespace VelraVio
{
    /// <summary>
    /// Stateless apart from the static fields below, which every call shares and which DeleteItems
    /// resets before each delete.
    /// </summary>
    public class ServerJsonHelper
    {
        //
        // NOTE NOTE: There is a helper method check_push_completed
        // that was previously handled here. However, the handler
        // has been moved to loginsubmitcodeandnonce.ashx
        //

        private static string _message = "OK";
        /// <summary>
        /// Partner scope for the current delete. -1 adds no partner condition in the SQL helpers,
        /// DeletePartnerUserAudit treats -2 as rows with a NULL partner, and any other value limits
        /// rows to that partner.
        /// </summary>
        private static int _mPartnerId = -1; //this is the id of the partner that is running this request
        /// <summary>
        /// Both dates are captured once, when the class is first initialized, not per request.
        /// </summary>
        private static readonly DateTime AuditFilterStartDate = System.DateTime.Now;
        private static readonly DateTime AuditFilterEndDate = System.DateTime.Now;
        /// <summary>
        /// Stays 0 while the helpers succeed; they set 9998 on failure, and DeleteItems returns it
        /// together with _message.
        /// </summary>
        private static short _returnCode;
        /// <summary>
        /// Process the incoming request
        /// </summary>
        public static string ProcessRequest(string jsonStringIn, spCommonPage sp)
        {
            var responseType = string.Empty;
            dynamic response1;
            try
            {
                // Malformed JSON throws here and is reported by the catch below with an empty
                // type, because responseType has not been set yet.
                dynamic jsonObjectIn = JsonConvert.DeserializeObject<object>(jsonStringIn);

                if (jsonObjectIn == null)
                {
                    var response = FormatError("generic","Invalid Json request", (short) 9999);
                    return JToken.FromObject(response).ToString();
                }

                // DeleteItems later reads the current user and PartnerId from this session, so a
                // request without one is rejected before dispatch.
                if (sp.m_ospSession == null)
                {
                    var response = FormatError("generic", "Invalid Request", (short)9999);
                    return JToken.FromObject(response).ToString();
                }

                //
                // All calls made to this json handler must have the type variable filled in
                // That variable determines the logic dispatch
                //

                if (jsonObjectIn["type"] == null)
                {
                    var response = FormatError("generic", "type missing in request", (short) 9999);
                    return JToken.FromObject(response).ToString();
                }

                // Lower-casing makes the match case-insensitive, so "Delete_Items" dispatches like
                // "delete_items". The value is also the type reported if a handler throws.
                responseType = (string) jsonObjectIn["type"].ToString().ToLower();

                switch (responseType)
                {
                    case "delete_items":
                        response1 = ProcessDeleteItems(jsonObjectIn, sp);
                        break;
                    case "check_push_completed":
                        // NOTE: This request type has been moved to
                        // loginsubmitcodeandnonce.ashx and never processed here.
                        response1 = null;
                        break;
                    case "trace":
                        response1 = ProcessTrace(jsonObjectIn, sp);
                        break;
                    default:
                        // The message echoes the type as sent, not the lower-cased value.
                        var response = FormatError("generic", "Invalid Type=" + jsonObjectIn["type"], (short) 9999);
                        return JToken.FromObject(response).ToString();
                }
            }
            catch (Exception e)
            {
                // Exceptions that escape a handler land here and are reported under the request
                // type with code 9999, such as a non-integer entry in deleteItemIds.
                response1 = FormatError(responseType, e.Message, (short)9999);
            }
            return JToken.FromObject(response1).ToString();
        }

        /// <summary>
        /// Returns the ServerResponse as dynamic, so callers can assign it to the same dynamic
        /// variable that holds success results.
        /// </summary>
        public static dynamic FormatError(string type, string msg, short rc)
        {
            dynamic d = new ServerResponse(type, msg, rc);
            return d;
        }

        /// <summary>
        /// Validates the request the same way ProcessDeleteItems does, then opens a connection and
        /// writes one audit record naming the enum value and the ids. For example, type tbl_user
        /// with ids [3, 7] records "trace tbl_user: 3, 7". Errors are labelled "delete_items" with
        /// code 9999.
        /// </summary>
        private static dynamic ProcessTrace(dynamic jsonIn, spCommonPage sp)
        {
            dynamic dResponse;
            var deleteType = string.Empty;

            if (jsonIn["deleteType"] != null)
                deleteType = jsonIn["deleteType"].ToString();

            if (deleteType.IsNullOrEmpty())
            {
                dResponse = FormatError("delete_items", "deleteType is missing in request", (short)9999);
                return dResponse;
            }

            DeleteDialogItemEnum deleteItemsType;
            try
            {
                // Enum.Parse matches member names case-sensitively and also accepts numeric
                // strings. Any string it rejects throws and becomes the invalid-type error.
                deleteItemsType = (DeleteDialogItemEnum)Enum.Parse(typeof(DeleteDialogItemEnum), deleteType);
            }
            catch (Exception)
            {
                dResponse = FormatError("delete_items", "deleteType is invalid in request", (short)9999);
                return dResponse;
            }

            // A missing key gives null and an empty array is also rejected. A value that is not an
            // array fails this conversion and throws out to ProcessRequest.
            JArray array = jsonIn["deleteItemIds"];
            if (array == null || array.Count < 1)
            {
                dResponse = FormatError("delete_items", "deleteItemIds is missing or invalid in request", (short)9999);
                return dResponse;
            }

            var deleteItemIds = new ArrayList();
            foreach (var o in array)
            {
                // The (int) conversion throws for a non-numeric entry. This loop sits outside the
                // try blocks, so the error surfaces through ProcessRequest's catch.
                deleteItemIds.Add((int)o);
            }

            var filterPartnerId = -1;
            if (jsonIn["filterPartnerId"] != null)
                filterPartnerId = (int)jsonIn["filterPartnerId"];

            try
            {
                var conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        // The items are traced to the audit trail, not deleted.
                        sp.WriteAuditRecord(AuditAction.Trace, AuditResultCode.SystemTrace, AuditSeverity.Info, "trace " + deleteItemsType + ": " + string.Join(", ", deleteItemIds.ToArray()));
                        dResponse = new ServerResponse(ServerResponse.WRITE_TRACE, 0, "OK", 0);
                    }
                    else
                    {
                        dResponse = FormatError("delete_items", conn.GetLastError(), (short)9999);
                    }
                }
                catch (Exception ex)
                {
                    dResponse = FormatError("delete_items", ex.Message, (short)9999);
                }
                finally
                {
                    // Runs even when Connect returned false or the audit write threw.
                    conn.CloseConnection();
                }
            }
            catch (Exception e)
            {
                dResponse = FormatError("delete_items", e.Message, (short)9999);
            }
            return dResponse;
        }
        /// <summary>
        /// Uses the same validation as ProcessTrace. It then passes the parsed type, the ids and
        /// the optional filterPartnerId to DeleteItems, always with keepCheckDevices set to false.
        /// </summary>
        private static dynamic ProcessDeleteItems(dynamic jsonIn, spCommonPage sp)
        {
            dynamic dResponse;
            var deleteType = string.Empty;

            if (jsonIn["deleteType"] != null)
                deleteType = jsonIn["deleteType"].ToString();

            if (deleteType.IsNullOrEmpty())
            {
                dResponse = FormatError("delete_items", "deleteType is missing in request", (short)9999);
                return dResponse;
            }

            DeleteDialogItemEnum deleteItemsType;
            try
            {
                deleteItemsType = (DeleteDialogItemEnum)Enum.Parse(typeof(DeleteDialogItemEnum), deleteType);
            }
            catch (Exception)
            {
                dResponse = FormatError("delete_items", "deleteType is invalid in request", (short)9999);
                return dResponse;
            }

            JArray array = jsonIn["deleteItemIds"];
            if (array == null || array.Count < 1)
            {
                dResponse = FormatError("delete_items", "deleteItemIds is missing or invalid in request", (short)9999);
                return dResponse;
            }

            var deleteItemIds = new ArrayList();
            foreach (var o in array)
            {
                deleteItemIds.Add((int)o);
            }

            // The default of -1 means no filter for a super admin. For other users DeleteItems
            // ignores this value.
            var filterPartnerId = -1;
            if (jsonIn["filterPartnerId"] != null)
                filterPartnerId = (int)jsonIn["filterPartnerId"];

            try
            {
                var conn = new Connection();
                try
                {
                    if (conn.Connect(false))
                    {
                        conn.OpenConnection();
                        dResponse = DeleteItems(conn, deleteItemsType, deleteItemIds, filterPartnerId, false, sp);
                    }
                    else
                    {
                        dResponse = FormatError("delete_items", conn.GetLastError(), (short)9999);
                    }
                }
                catch (Exception ex)
                {
                    dResponse = FormatError("delete_items", ex.Message, (short)9999);
                }
                finally
                {
                    // Closes the connection whether DeleteItems succeeded, Connect failed or an
                    // exception was caught.
                    conn.CloseConnection();
                }
            }
            catch (Exception e)
            {
                dResponse = FormatError("delete_items", e.Message, (short)9999);
            }
            return dResponse;
        }

        /// <summary>
        /// Resolves the partner scope, runs one helper for the enum value and builds the response
        /// from _message and _returnCode. The count in the response is ids.Count whether or not
        /// every row was removed. An enum value with no branch falls through and returns OK.
        /// </summary>
        public static dynamic DeleteItems(Connection conn, DeleteDialogItemEnum deleteType, ArrayList ids, int filterPartnerId, bool keepCheckDevices, spCommonPage sp)
        {
            try
            {
                // These fields are static, so values left by a previous call must be cleared
                // before any helper runs.
                _message = "OK";
                _returnCode = 0;
                _mPartnerId = -1;

                // A user who is not a super admin is always limited to their session PartnerId. A
                // super admin is limited to filterPartnerId when one is given and otherwise stays
                // at -1, with no restriction. For example, a regular user of partner 12 who sends
                // filterPartnerId 40 still gets scope 12.
                if (!SyleLioUserRoleUtility.IsUserSuperAdmin(sp.m_ospSession.CurrentUser))
                {
                    _mPartnerId = sp.m_ospSession.PartnerId;
                }
                else if (filterPartnerId != -1)
                {
                    _mPartnerId = filterPartnerId;
                }

                if (deleteType == DeleteDialogItemEnum.tb_company)
                {
                    // Someone who is not a super admin may delete only their own company. With
                    // PartnerId 12, ids [12] proceed, but [12, 15] return code 6666 before
                    // anything is deleted.
                    if (!SyleLioUserRoleUtility.IsUserSuperAdmin(sp.m_ospSession.CurrentUser) && ids.Cast<int>().Any(id => id != sp.m_ospSession.PartnerId))
                    {
                        return new ServerResponse("delete_items", 0 , String.Empty, 6666);
                    }
                    DeleteClient(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_sso_policies)
                {
                    DeleteSsoPolicy(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_sso_roles)
                {
                    DeleteSsoRole(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_sso_app_templates)
                {
                    DeleteSsoAppTemplate(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_sso_apps)
                {
                    DeleteSsoCustomApp(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_user)
                {
                    DeletePartnerUser(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_spAdmin_partner_api)
                {
                    DeletePartnerApi(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_spAdmin_audit_trail)
                {
                    DeletePartnerUserAudit(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_mobile_device)
                {
                    DeleteDevice(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_fido_device)
                {
                    DeleteFidoApp(conn, ids);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_batch)
                {
                    // keepCheckDevices is forwarded only to the batch delete.
                    DeleteBatch(conn, ids, keepCheckDevices);
                }
                else if (deleteType == DeleteDialogItemEnum.tbl_groups)
                {
                    DeleteGroup(conn, ids);
                }
                return new ServerResponse("delete_items", ids.Count, _message, _returnCode);
            }
            catch (Exception e)
            {
                return FormatError("delete_items", e.Message, (short)9999);
            }
        }

        /// <summary>
        /// Both a false return and an exception from InterfaceBatch are recorded as 9998 with their
        /// message, rather than propagating.
        /// </summary>
        private static void DeleteBatch(Connection conn, ArrayList ids, bool keepCheckDevices)
        {
            var interfaceBatch = new InterfaceBatch();
            try
            {
                if (!interfaceBatch.DeleteBatch(conn, keepCheckDevices, ids.OfType<int>().ToArray()))
                {
                    _message = interfaceBatch.GetLastError();
                    _returnCode = 9998;
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;
            }
        }
        /// <summary>
        /// Has no try block, so an exception from DeletePartner escapes to DeleteItems and yields a
        /// 9999 response rather than 9998. No partner scope is passed; the company check in
        /// DeleteItems is what limits users who are not super admins.
        /// </summary>
        private static void DeleteClient(Connection conn, ArrayList ids)
        {
            var interfacePartner = new InterfacePartner();
            if (!interfacePartner.DeletePartner(conn, ids.OfType<int>().ToArray()))
            {
                _message = interfacePartner.GetLastError();
                _returnCode = 9998;
            }
        }
        /// <summary>
        /// Passes _mPartnerId so the device delete can be limited to the caller's partner.
        /// Exceptions propagate to DeleteItems as code 9999.
        /// </summary>
        private static void DeleteDevice(Connection conn, ArrayList ids)
        {
            var interfaceMobileDevice = new InterfaceDevice();
            if (!interfaceMobileDevice.DeleteDevice(conn, _mPartnerId, ids.OfType<int>().ToArray()))
            {
                _message = interfaceMobileDevice.GetLastError();
                _returnCode = 9998;
            }
        }

        /// <summary>
        /// Called without a partner scope. A false return copies the interface's last error and
        /// sets 9998.
        /// </summary>
        private static void DeleteFidoApp(Connection conn, ArrayList ids)
        {
            var interfaceDeviceFidoApp = new InterfaceDeviceFIDOApp();
            if (!interfaceDeviceFidoApp.DeleteDevice(conn, ids.OfType<int>().ToArray()))
            {
                _message = interfaceDeviceFidoApp.GetLastError();
                _returnCode = 9998;
            }
        }

        /// <summary>
        /// Scoped by _mPartnerId, like the device delete. OfType&lt;int&gt;() keeps only int
        /// entries, so any other element in the list is skipped rather than causing an error.
        /// </summary>
        private static void DeleteGroup(Connection conn, ArrayList ids)
        {
            var interfacePartner = new InterfacePartnerGroups();
            if (!interfacePartner.DeletePartnerGroups(conn, _mPartnerId, ids.OfType<int>().ToArray()))
            {
                _message = interfacePartner.GetLastError();
                _returnCode = 9998;
            }
        }

        private static void DeletePartnerApi(Connection conn, ArrayList ids)
        {
            var interfacePartnerApi = new InterfacePartnerApi();
            // An empty list is reported as an error here. DeletePartnerUser and
            // DeletePartnerUserAudit instead return quietly, leaving the response at OK.
            if (ids == null || ids.Count == 0)
            {
                _message = "no key to delete";
                _returnCode = 9998;
                return;
            }
            if (!interfacePartnerApi.DeletePartnerApi(conn, ids.OfType<int>().ToArray()))
            {
                _message = interfacePartnerApi.GetLastError();
                _returnCode = 9998;
            }
        }

        private static void DeletePartnerUser(Connection conn, ArrayList ids)
        {
            // Returning early leaves the response at OK and avoids building an IN () clause with
            // no values.
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            // Casting to int means the IN list holds only numbers; for example, [3, 7] gives "3,
            // 7". Cast<int> throws on any other element type, and because this is outside the try,
            // DeleteItems turns that into a 9999 response.
            var inClause = string.Join(", ", ids.Cast<int>().ToList());

            // Each statement appends a partner condition only when the scope is not -1. With ids
            // [3, 7] and scope 12, the final statement reads DELETE FROM [PartnerUser] WHERE [Id]
            // IN (3, 7) AND [Partner Id] = 12. The email and OTP statements check the partner
            // through a subquery on PartnerUser; the others use their own [Partner Id] column.
            var opsqlEmailDel = "DELETE FROM [PartnerUserEmail] WHERE [PartnerUserId] IN (" + inClause + ") " +
                                (_mPartnerId != -1
                                    ? string.Format("AND [PartnerUserId] IN (SELECT [Id] FROM [PartnerUser] WHERE [Partner Id] = {0})", _mPartnerId)
                                    : string.Empty);
            var opsqlOTPDel = "DELETE FROM [PartnerUserOTP] WHERE [Partner User Id] IN (" + inClause + ") " +
                              (_mPartnerId != -1
                                  ? string.Format("AND [Partner User Id] IN (SELECT [Id] FROM [PartnerUser] WHERE [Partner Id] = {0})", _mPartnerId)
                                  : string.Empty);
            var opsqlSsoActivate = "DELETE FROM [PartnerUserSSOActivation] WHERE [Partner User Id] IN (" + inClause + ") " +
                                   (_mPartnerId != -1
                                       ? string.Format("AND [Partner Id] = {0}", _mPartnerId)
                                       : string.Empty);
            var opsqlUpdateDevices = "UPDATE [Device] SET [Assigned Partner User Id] = NULL WHERE [Assigned Partner User Id] IN (" + inClause + ") " +
                                     (_mPartnerId != -1
                                         ? string.Format("AND [Partner Id] = {0}", _mPartnerId)
                                         : string.Empty);
            var opsqlUser = "DELETE FROM [PartnerUser] WHERE [Id] IN (" + inClause + ") " +
                            (_mPartnerId != -1
                                ? string.Format("AND [Partner Id] = {0}", _mPartnerId)
                                : string.Empty);

            try
            {
                // Order matters. The first two statements' partner subqueries look users up in
                // PartnerUser, so they must run while those rows still exist, and device
                // assignments are cleared before the users go. Statements run one at a time, so if
                // one throws, the later ones are skipped and the earlier ones are not undone here.
                Util.ExecSql(conn, opsqlEmailDel, 60);
                Util.ExecSql(conn, opsqlOTPDel, 60);
                Util.ExecSql(conn, opsqlSsoActivate, 60);
                Util.ExecSql(conn, opsqlUpdateDevices, 60);
                Util.ExecSql(conn, opsqlUser, 60);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;

            }
        }
        /// <summary>
        /// Archives rather than deletes, setting [Archive] = 1. A scope of -1 adds no condition, -2
        /// limits to rows whose Partner Id IS NULL, and any other value limits to that partner. For
        /// example, ids [5] with scope 12 appends AND [Partner Id] = 12.
        /// </summary>
        private static void DeletePartnerUserAudit(Connection conn, ArrayList ids)
        {
            if (ids == null || ids.Count < 1)
            {
                return;
            }
            var inClause = string.Join(", ", ids.Cast<int>().ToList());
            var opsqlUpdate = "UPDATE [PartnerUserAudit] SET [PartnerUserAudit].[Archive] = 1 WHERE [Id] IN (" +
                              inClause + ")";

            if (_mPartnerId != -1 && _mPartnerId != -2)
            {
                opsqlUpdate += string.Format(" AND [Partner Id] = {0}", _mPartnerId);
            }

            if (_mPartnerId == -2)
            {
                opsqlUpdate += " AND [Partner Id] IS NULL";
            }

            try
            {
                Util.ExecSql(conn, opsqlUpdate, 60);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;
            }
        }

        /// <summary>
        /// Scoped by _mPartnerId. Both exceptions and false returns become code 9998 with the
        /// matching message.
        /// </summary>
        private static void DeleteSsoPolicy(Connection conn, ArrayList ids)
        {
            var interfaceSsoApp = new InterfacePartnerSsoAppsPolicies();
            try
            {
                if (!interfaceSsoApp.DeletePartnerSsoAppsPolicies(conn, _mPartnerId, ids.OfType<int>().ToArray()))
                {
                    _message = interfaceSsoApp.GetLastError();
                    _returnCode = 9998;
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;
            }
        }
        /// <summary>
        /// Same pattern as DeleteSsoPolicy, scoped by _mPartnerId, with exceptions and false
        /// returns recorded as 9998.
        /// </summary>
        private static void DeleteSsoRole(Connection conn, ArrayList ids)
        {
            var interfaceSsoApp = new InterfacePartnerSsoRoles();
            try
            {
                if (!interfaceSsoApp.DeletePartnerSsoRoles(conn, _mPartnerId, ids.OfType<int>().ToArray()))
                {
                    _message = interfaceSsoApp.GetLastError();
                    _returnCode = 9998;
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;
            }
        }

        /// <summary>
        /// Templates are deleted without a partner scope, and any failure is recorded as 9998.
        /// </summary>
        private static void DeleteSsoAppTemplate(Connection conn, ArrayList ids)
        {
            var interfaceSsoApp = new InterfaceSsoApps();
            try
            {
                if (!interfaceSsoApp.DeleteSsoApps(conn, ids.OfType<int>().ToArray()))
                {
                    _message = interfaceSsoApp.GetLastError();
                    _returnCode = 9998;
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;
            }
        }
        /// <summary>
        /// Deletes one id at a time and carries on after a failure. The response therefore holds
        /// only the last failing id's error, while earlier successful deletes stay done. An empty
        /// list is reported as "nothing to delete" with 9998.
        /// </summary>
        private static void DeleteSsoCustomApp(Connection conn, ArrayList ids)
        {
            var interfaceSsoApp = new InterfacePartnerSsoApps();
            try
            {
                if (ids.Count > 0)
                {
                    foreach (var id in ids.OfType<int>())
                    {
                        if (!interfaceSsoApp.DeletePartnerSsoApp(conn, id))
                        {
                            _message = interfaceSsoApp.GetLastError();
                            _returnCode = 9998;
                        }
                    }
                }
                else
                {
                    _message = "nothing to delete";
                    _returnCode = 9998;
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
                _returnCode = 9998;
            }
        }

    }

}
