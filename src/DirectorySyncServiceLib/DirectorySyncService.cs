/*
 * Receives a partner's directory users in numbered groups and hands them to
 * AuthServerApi.SyncDirectory. SynchronizeUsers opens the session's connection through
 * GetConnection, records the client IP and authorizes the partner for user synchronization. It
 * then copies each incoming DirectoryUser into a SyncDirectoryUser and passes the array on with
 * the group number and last-group flag, and the API's ErrorCode and ErrorMsg become the response.
 * A connection failure or an exception yields the ASAPI_PARTNER_USER_SYNC_FAILURE message with the
 * reason in place of %1 and writes an audit record, and the finally block closes the connection on
 * every path.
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
using SyncDirectoryUser = SyleLioClassLib.AuthServerApi.SyncDirectoryUser;
using SyleLioClassLib.Database;

namespace DirectorySyncServiceLib
{
    /// <summary>
    /// Each per-session instance has its own API object and connection below, and calls within a
    /// session run one at a time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Single)]
    public class DirectorySyncService : IDirectorySyncService
    {
        /// <summary>
        /// Both objects live as long as the session instance, so a later call in the same session
        /// reuses the connection the previous call closed in its finally block and reopens it
        /// through GetConnection.
        /// </summary>
        private readonly AuthServerApi _authServerApi = new AuthServerApi();
        private readonly Connection _connection = new Connection();
        /// <summary>
        /// Readonly and not assigned anywhere else in the class, so it is -1 wherever it is passed,
        /// as in the audit record written from the catch block.
        /// </summary>
        private readonly int _partnerId = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        public DirectorySyncService()
        {
        }

        public SynchronizeResponse SynchronizeUsers(string authServerPartnerLoginName, string authServerPartnerLoginPassword, DirectoryUser[] adusers, Int16 groupNumber, bool lastGroup)
        {
            SynchronizeResponse ret = new SynchronizeResponse();
            string errorMsg = string.Empty;
            Int16 errorCode = 0;

            try
            {
                if (GetConnection(_connection, ref errorMsg, ref errorCode))
                {
                    // Fill IP address data of the client connection attempt - this must be after GetConnection()
                    _authServerApi.IpAddressData = new SyleLioClassLib.Models.IpAddressData(GetClientIpAddress());

                    // Authorized?
                    TablePartner tablePartner = _authServerApi.IsApiRequestAuthorized(_connection, authServerPartnerLoginName, authServerPartnerLoginPassword, ApiPermissionsEnum.UserSynchronization, Constants.AuditAction.UserSynchronization);

                    // A null partner means the request was not authorized; the API's code is
                    // narrowed to short, and the finally block still closes the connection after
                    // this return.
                    if (tablePartner == null)
                    {
                        ret.ErrorCode = (short)_authServerApi.ErrorCode.Code;
                        ret.ErrorMsg = _authServerApi.ErrorMsg;
                        return ret;
                    }

                    // Sized to the input, so a zero-length array gives an empty sync array; a null
                    // adusers throws here and is reported through the catch block.
                    SyncDirectoryUser[] syncDirectoryUserArr = new SyncDirectoryUser[adusers.Length];

                    int n = 0;
                    foreach (DirectoryUser adu in adusers)
                    {
                        // Only five fields are copied; Status and AdditionalStatusInfo from
                        // DirectoryUser are not carried into SyncDirectoryUser.
                        syncDirectoryUserArr[n] = new SyncDirectoryUser() { Username = adu.Username, GivenName = adu.GivenName, Email = adu.Email, MobileNumber = adu.MobileNumber, SirName = adu.SirName };
                        n++;
                    }

                    // The call returns nothing used here; its outcome is read from the API's
                    // ErrorMsg and ErrorCode just after.
                    _authServerApi.SyncDirectory(_connection, tablePartner, syncDirectoryUserArr, groupNumber, lastGroup);

                    ret.ErrorMsg = _authServerApi.ErrorMsg;
                    ret.ErrorCode = (Int16)_authServerApi.ErrorCode.Code;
                }
                else
                {
                    ret.ErrorCode = errorCode;
                    // When Connect returned false without throwing, errorMsg is still empty, so %1
                    // is replaced with nothing.
                    ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_USER_SYNC_FAILURE").Replace("%1", errorMsg);

                    #region Authentication Failed, Log It
                    // The audit code is looked up from ret.ErrorCode, which is 9900 when the
                    // connection could not be opened.
                    _authServerApi.WriteAuditRecord(Constants.AuditAction.UserSynchronization, Constants.AuditResultCode.Find(ret.ErrorCode), Constants.AuditSeverity.Error, Constants.AuditType.Transaction, ret.ErrorMsg);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                ret.ErrorMsg = _authServerApi.GetSystemMessage("ASAPI_PARTNER_USER_SYNC_FAILURE").Replace("%1", ex.Message);
                ret.ErrorCode = (short)Constants.AuditResultCode.SyncUserFailed.Code;

                #region Sync Failed, Log It
                _authServerApi.WriteAuditRecord(Constants.AuditAction.UserSynchronization, Constants.AuditResultCode.SyncUserFailed, Constants.AuditSeverity.Warning, Constants.AuditType.Transaction, ret.ErrorMsg, _partnerId);
                #endregion
            }
            finally
            {
                _connection.CloseConnection();
            }

            return ret;
        }

        private static string GetClientIpAddress()
        {
            // A null endpoint property gives the text UNAVAILABLE instead of an address.
            RemoteEndpointMessageProperty remoteEndpointMessageProperty = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
            return remoteEndpointMessageProperty == null ? "UNAVAILABLE" : remoteEndpointMessageProperty.Address;
        }

        /// <summary>
        /// Works in two steps: Connect(false) loads settings and OpenConnection opens the
        /// connection. It returns false with errorCode 9900 in two cases. If Connect returns false,
        /// errorMsg is left untouched. If either step throws, errorMsg holds the exception message.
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

    [DataContract]
    public class SynchronizeResponse
    {
        [DataMember]
        public short ErrorCode { get; set; }

        [DataMember]
        public string ErrorMsg { get; set; }
    }

    [DataContract]
    public class DirectoryUser
    {
        [DataMember]
        public string SirName { get; set; }

        [DataMember]
        public string GivenName { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string MobileNumber { get; set; }

        [DataMember]
        public short Status { get; set; }

        [DataMember]
        public string AdditionalStatusInfo { get; set; }
    }
}
