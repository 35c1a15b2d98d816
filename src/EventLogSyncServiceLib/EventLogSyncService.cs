/*
 * Lets a partner pull pending audit events one at a time over WCF. PullEventLog first calls
 * SynchronizeStart, which opens the instance's connection, records the caller's IP, authorizes the
 * partner for event log synchronization and stores its id in _partnerId. The rest of PullEventLog
 * depends on that state, so SynchronizeStart must run first. PullEventLog then starts a
 * transaction request, loads the partner's settings and requires at least one of five spooler
 * flags to differ from "0". It fetches one matching audit row, formats it into the response
 * message and stamps both the row and the settings with one timestamp before ending the
 * transaction request. An exception rolls back and reports failure, and the finally block closes
 * the connection.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.Serialization;
using SyleLioClassLib.Database;
using SyleLioClassLib.Enums;
using Constants = SyleLioClassLib.Constants;
using SyleLioClassLib;
using Util = SyleLioClassLib.Util;
using SyleLioClassLib.Database;

namespace EventLogSyncServiceLib
{
    /// <summary>
    /// This service synchronizes the EventLog. A client calls in to pull the next event log entry
    /// that has not been synchronized yet.
    /// 
    /// The events that are returned are selected by the partner's event spooler settings
    /// (success, error, warning, action required and info).
    /// 
    /// So the CLIENT asks for what it needs, and the SERVER will give the client what it needs
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EventLogSyncService : IEventLogSyncService
    {
        /// <summary>
        /// The API object and the connection belong to the instance, so each per-call instance
        /// has its own.
        /// </summary>
        private readonly AuthServerApi _authServerApi = new AuthServerApi();
        /// <summary>
        /// Shared by SynchronizeStart and PullEventLog within one call: SynchronizeStart opens it
        /// and leaves it open on success, and PullEventLog's finally block closes it.
        /// </summary>
        private readonly Connection _connection = new Connection();
        /// <summary>
        /// Set only by SynchronizeStart after a successful authorization; PullEventLog checks it
        /// against -1 before using it for lookups.
        /// </summary>
        private int _partnerId = -1;

        /// <summary>
        /// Checks no credentials and reads nothing; it always answers with code 0, an empty
        /// message, a null Message and a Count of 0.
        /// </summary>
        public SynchronizeCountResponse GetCount(string authServerPartnerLoginName, string authServerPartnerLoginPassword)
        {
            return new SynchronizeCountResponse
            {
                ErrorCode = 0,
                ErrorMsg = string.Empty
            };
        }

        /// <summary>
        /// Pulls the next pending event log message selected by the partner's event spooler settings
        /// </summary>
        /// <param name="authServerPartnerLoginName"></param>
        /// <param name="authServerPartnerLoginPassword"></param>
        /// <returns></returns>
        public SynchronizeResponse PullEventLog(string authServerPartnerLoginName, string authServerPartnerLoginPassword)
        {
            SynchronizeResponse ret = new SynchronizeResponse();

            try
            {
                // The start response replaces ret, so on failure its code and message go back
                // unchanged, and the finally block still closes the connection.
                ret = SynchronizeStart(authServerPartnerLoginName, authServerPartnerLoginPassword);

                // Any code other than Success ends the pull here, including the 9900 set when the
                // connection could not be opened.
                if (ret.ErrorCode != Constants.AuditResultCode.Success.Code)
                {
                    #region Syncer Validation Failed
                    return ret;
                    #endregion
                }


                // Start a transaction request
                _connection.SqlTransactionRequest(TransactionTypeEnum.Yes, 1);

                // Fill IP address data of the client connection attempt - this must be after GetConnection()
                _authServerApi.IpAddressData = new SyleLioClassLib.Models.IpAddressData(GetClientIpAddress());

                // Still -1 when SynchronizeStart authorized no partner.
                if (_partnerId == -1)
                {
                    // The %1 placeholder is filled with the literal text _mPartnerId == -1 rather
                    // than a value.
                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_FAILED").Replace("%1", "_mPartnerId == -1");
                    ret.ErrorCode = (short)Constants.AuditResultCode.SyncEventLogFailed.Code;

                    #region Sync Errored
                    return ret;
                    #endregion
                }

                // Get the PartnerSettings
                TablePartnerSettings tablePartnerSettings = new InterfacePartnerSettings().FindPartnerSettingsByPartnerId(_connection, _partnerId);

                if (tablePartnerSettings == null)
                {
                    // Same failure code as above, with the literal check text in %1.
                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_FAILED").Replace("%1", "tablePartnerSettings == null");
                    ret.ErrorCode = (short)Constants.AuditResultCode.SyncEventLogFailed.Code;

                    #region Sync Errored
                    return ret;
                    #endregion
                }

                // EventSpooler settings
                if (
                    tablePartnerSettings.EventSpoolerSuccess.Equals("0")
                    &&
                    tablePartnerSettings.EventSpoolerError.Equals("0")
                    &&
                    tablePartnerSettings.EventSpoolerWarning.Equals("0")
                    &&
                    tablePartnerSettings.EventSpoolerActionRequired.Equals("0")
                    &&
                    tablePartnerSettings.EventSpoolerInfo.Equals("0")
                    )
                {
                    // Reached only when all five flags are exactly the string "0"; any other text,
                    // such as "1" or an empty string, counts as selected. A null flag makes Equals
                    // throw, and the catch block reports that as a sync failure.
                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_NO_EVENTS_SELECTED");
                    ret.ErrorCode = (short)Constants.AuditResultCode.SyncEventLogNothingToSync.Code;

                    #region No Settings To Sync
                    // The transaction request is ended before this early return, as on the normal
                    // path below.
                    _connection.SqlTransactionRequest(TransactionTypeEnum.No, 1);
                    return ret;
                    #endregion
                }

                #region Get an applicable event log to spool

                // The five flags are passed to the selection as they are, without the connection
                // argument used by the lookups above; the result is one audit row or null.
                TablePartnerUserAudit tablePartnerUserAudit = new InterfacePartnerUserAudit().SelectPartnerUserAuditListRemote(_partnerId, tablePartnerSettings.EventSpoolerSuccess, tablePartnerSettings.EventSpoolerError, tablePartnerSettings.EventSpoolerWarning, tablePartnerSettings.EventSpoolerActionRequired, tablePartnerSettings.EventSpoolerInfo);

                #endregion

                if (tablePartnerUserAudit != null)
                {
                    // %1 receives the audit date through DateTime.ToString(), so its text follows
                    // the current culture.
                    string message = _authServerApi.GetSystemMessage("ASAPI_PARTNER_USER_EVENTLOG_SYNC_MESSAGE").Replace("%1", tablePartnerUserAudit.Date.ToString());

                    string userName = string.Empty;
                    // PartnerUserId is nullable: both null and -1 skip the lookup, and a user that
                    // is not found also leaves userName empty.
                    if (tablePartnerUserAudit.PartnerUserId != null && tablePartnerUserAudit.PartnerUserId != -1)
                    {
                        TablePartnerUser tablePartnerUser = new InterfacePartnerUser().GetPartnerUser(_connection, tablePartnerUserAudit.PartnerUserId.Value);
                        if (tablePartnerUser != null)
                        {
                            userName = Util.CreateFullUserName(tablePartnerUser.FirstName, tablePartnerUser.LastName);
                        }
                    }

                    // %2 receives the user's full name, possibly empty, and %3 receives the audit
                    // result code.
                    message = message.Replace("%2", userName).Replace("%3", tablePartnerUserAudit.ResultCode.ToString());

                    string result = tablePartnerUserAudit.Result.ToString();
                    // Caps the result text at 2000 characters before it fills %4; a 2500-character
                    // result keeps only its first 2000.
                    if (result.Length > 2000)
                    {
                        result = result.Substring(0, 2000);
                    }
                    message = message.Replace("%4", result);

                    ret.Message = message;
                    // Message and Severity are set only on this path; the other replies leave them
                    // at their defaults.
                    ret.Severity = tablePartnerUserAudit.Severity;

                    // The audit row and the partner settings get the same timestamp.
                    DateTime now = DateTime.Now;

                    tablePartnerUserAudit.RemoteSyncDate = now;
                    // The audit row's Update takes no connection argument, while the settings
                    // below are updated through _connection.
                    tablePartnerUserAudit.Update();

                    // Records the id of the row just returned as the last one synced for this
                    // partner.
                    tablePartnerSettings.LastEventLogSyncId = tablePartnerUserAudit.Id;
                    tablePartnerSettings.LastEventLogSyncDate = now;
                    tablePartnerSettings.Update(_connection);

                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_SUCCEEDED");
                    ret.ErrorCode = (short)Constants.AuditResultCode.Success.Code;
                }
                else
                {
                    // Nothing to return
                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_SUCCEEDED");
                    // An empty pull keeps the SUCCEEDED message but returns
                    // SyncEventLogNothingToSync, so clients tell the two cases apart by code.
                    ret.ErrorCode = (short)Constants.AuditResultCode.SyncEventLogNothingToSync.Code;
                }

                // Ends the transaction request on both the found and not-found paths.
                _connection.SqlTransactionRequest(TransactionTypeEnum.No, 1);

            }
            catch (Exception ex)
            {
                ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_FAILED").Replace("%1", ex.Message);
                ret.ErrorCode = (short)Constants.AuditResultCode.SyncEventLogFailed.Code;

                // Rollback any transaction
                if (_connection != null)
                {
                    // Only the exception path requests a rollback; ret already holds the failure
                    // message at this point.
                    _connection.SqlTransactionRequest(TransactionTypeEnum.Rollback, 1);
                }
            }
            finally
            {
                if (_connection != null)
                {
                    // Close the connection
                    _connection.CloseConnection();
                }
            }

            return ret;
        }

        /// <summary>
        /// Opens the connection and authorizes the partner, leaving the connection open on success
        /// for the caller to use; it closes the connection itself only in its catch block.
        /// </summary>
        public SynchronizeResponse SynchronizeStart(string authServerPartnerLoginName, string authServerPartnerLoginPassword)
        {
            string errorMsg = string.Empty;
            Int16 errorCode = 0;
            SynchronizeResponse ret = new SynchronizeResponse();

            try
            {
                // Fill IP address data of the client connection attempt
                _authServerApi.IpAddressData = new SyleLioClassLib.Models.IpAddressData(GetClientIpAddress());

                // GetConnection returns false with errorCode 9900 when the connection could not be
                // opened.
                if (GetConnection(_connection, ref errorMsg, ref errorCode))
                {
                    // Authorized?
                    TablePartner tablePartner = _authServerApi.IsApiRequestAuthorized(_connection, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.EventLogSynchronization, Constants.AuditAction.EventLogSynchronization);

                    // A null partner is reported as PartnerLoginFailed with its own message key
                    // and audited at warning severity, and _partnerId stays -1.
                    if (tablePartner == null)
                    {
                        ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_LOGIN_FALURE");
                        ret.ErrorCode = (short)Constants.AuditResultCode.PartnerLoginFailed.Code;

                        #region Authentication Failed, Log It
                        _authServerApi.WriteAuditRecord(Constants.AuditAction.EventLogSynchronization, Constants.AuditResultCode.PartnerLoginFailed, Constants.AuditSeverity.Warning, Constants.AuditType.Transaction, ret.ErrorMsg);
                        return ret;
                        #endregion

                    }
                    else
                    {
                        // This id is what PullEventLog uses for the settings and audit lookups.
                        _partnerId = tablePartner.Id;
                    }
                }
                else
                {
                    // errorCode is 9900 here, and Find maps it to the audit result code written
                    // below.
                    ret.ErrorCode = errorCode;
                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_FAILURE").Replace("%1", errorMsg);

                    #region Authentication Failed, Log It
                    _authServerApi.WriteAuditRecord(Constants.AuditAction.EventLogSynchronization, Constants.AuditResultCode.Find(errorCode), Constants.AuditSeverity.Warning, Constants.AuditType.Transaction, ret.ErrorMsg);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_EVENTLOG_SYNC_FAILURE").Replace("%1", ex.Message);
                // The exception path reports AuditResultCode.SyncUserFailed as its code, paired
                // with the event log failure message.
                ret.ErrorCode = (short)Constants.AuditResultCode.SyncUserFailed.Code;

                #region Sync Failed, Log It
                _authServerApi.WriteAuditRecord(Constants.AuditAction.EventLogSynchronization, Constants.AuditResultCode.SyncUserFailed, Constants.AuditSeverity.Warning, Constants.AuditType.Transaction, ret.ErrorMsg);
                #endregion

                // Close the connection
                _connection.CloseConnection();
            }

            return ret;
        }

        private static string GetClientIpAddress()
        {
            // Same as in the directory sync service: a null endpoint property gives UNAVAILABLE
            // instead of an address.
            RemoteEndpointMessageProperty remoteEndpointMessageProperty = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
            return remoteEndpointMessageProperty == null ? "UNAVAILABLE" : remoteEndpointMessageProperty.Address;
        }

        /// <summary>
        /// Same two-step open as in the directory sync service: 9900 on any failure, with errorMsg
        /// set only when a step throws.
        /// </summary>
        private static bool GetConnection(Connection conn, ref string errorMsg, ref Int16 errorCode)
        {
            try
            {
                // Load default configurable settings
                if (conn.Connect(false))
                {
                    // Open connection with settings from above
                    conn.OpenConnection();
                    return true;
                }
                errorCode = 9900;
            }
            catch (Exception ex)
            {
                errorCode = 9900;
                errorMsg = ex.Message;
            }
            return false;
        }
    }

    /// <summary>
    /// Message and Severity carry the pulled event; AdditionalInfo is not assigned anywhere in this
    /// service.
    /// </summary>
    [DataContract]
    public class SynchronizeResponse
    {
        [DataMember]
        public short ErrorCode { get; set; }

        [DataMember]
        public string ErrorMsg { get; set; }


        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public short Severity { get; set; }

        [DataMember]
        public string AdditionalInfo { get; set; }
    }

    /// <summary>
    /// Returned by GetCount, which leaves Message and Count at their defaults.
    /// </summary>
    [DataContract]
    public class SynchronizeCountResponse
    {
        [DataMember]
        public short ErrorCode { get; set; }

        [DataMember]
        public string ErrorMsg { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public int Count { get; set; }
    }
}
