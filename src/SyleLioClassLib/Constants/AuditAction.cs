/*
 * Defines a closed set of audit actions as static instances, and each one adds itself to a shared
 * list when it is constructed. Find maps a stored number back to its instance by scanning that
 * list. Touching any static member runs all field initializers in textual order, so the list is
 * full before Find reads it. ForgotPassword and ChangePassword reuse existing instances instead of
 * building new ones, so they add no entries. For example, Find(11) returns the instance named
 * PasswordRecovery.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyleLioClassLib.Constants
{
    /// <summary>
    /// What an audit row records as done: [PartnerUserAudit].[Action] holds the Id.
    /// </summary>
    public sealed class AuditAction
    {
        /// <summary>
        /// This list must stay declared above every instance field. Static initializers run in
        /// textual order, so a constructor running before the list exists would fail on the Add
        /// call.
        /// </summary>
        private static readonly List<AuditAction> _all = new List<AuditAction>();

        /// <summary>
        /// Find matches on this number, and no two instances below share one.
        /// </summary>
        public int Id { get; }
        public string Name { get; }

        /// <summary>
        /// The constructor is private, so the fields below are the only instances.
        /// </summary>
        private AuditAction(int id, string name)
        {
            Id = id;
            Name = name;
            // Registration happens inside the constructor, so every field built with new becomes
            // findable by Id without a separate table to keep in step.
            _all.Add(this);
        }

        /// <summary>The action of this Id (null when there is none).</summary>
        public static AuditAction Find(int id)
        {
            // Scans in registration order and returns the first match. An unknown Id such as 99
            // yields null, while -1 yields All. If two instances ever shared an Id, the one
            // declared first would win, so a new action needs an unused number.
            return _all.FirstOrDefault(action => action.Id == id);
        }

        /// <summary>The action's name.</summary>
        public override string ToString()
        {
            // Formatting an action prints its name, for example AdminLogin for Id 1.
            return Name;
        }

        /// <summary>No action filter (the audit trail's "all").</summary>
        public static readonly AuditAction All = new AuditAction(-1, "All");
        /// <summary>
        /// Ids run from 1 upward with no gaps. The number, not the name, is what gets stored, so
        /// renumbering an existing action would change which action old rows map to.
        /// </summary>
        public static readonly AuditAction AdminLogin = new AuditAction(1, "AdminLogin");
        public static readonly AuditAction AdminLogoff = new AuditAction(2, "AdminLogoff");
        public static readonly AuditAction LoginFailed = new AuditAction(3, "LoginFailed");
        public static readonly AuditAction OTPValidation = new AuditAction(4, "OTPValidation");
        public static readonly AuditAction EnrollUser = new AuditAction(5, "EnrollUser");
        public static readonly AuditAction FindUser = new AuditAction(6, "FindUser");
        public static readonly AuditAction FindUsers = new AuditAction(7, "FindUsers");
        public static readonly AuditAction UpdateUser = new AuditAction(8, "UpdateUser");
        public static readonly AuditAction DeleteUser = new AuditAction(9, "DeleteUser");
        public static readonly AuditAction ChangeUserPassword = new AuditAction(10, "ChangeUserPassword");
        public static readonly AuditAction PasswordRecovery = new AuditAction(11, "PasswordRecovery");
        /// <summary>The name the portal's user pages give a password change mailed to the user.</summary>
        public static readonly AuditAction ForgotPassword = PasswordRecovery;
        public static readonly AuditAction ActivateDevice = new AuditAction(12, "ActivateDevice");
        public static readonly AuditAction ReSyncDevice = new AuditAction(13, "ReSyncDevice");
        public static readonly AuditAction AssignDevice = new AuditAction(14, "AssignDevice");
        public static readonly AuditAction DeleteDevice = new AuditAction(15, "DeleteDevice");
        public static readonly AuditAction FindDevice = new AuditAction(16, "FindDevice");
        public static readonly AuditAction UpdateDeviceStatus = new AuditAction(17, "UpdateDeviceStatus");
        public static readonly AuditAction UpdateDeviceUserDefinedName = new AuditAction(18, "UpdateDeviceUserDefinedName");
        public static readonly AuditAction DeviceProvisioning = new AuditAction(19, "DeviceProvisioning");
        public static readonly AuditAction SendDeviceActivation = new AuditAction(20, "SendDeviceActivation");
        public static readonly AuditAction SendOTP = new AuditAction(21, "SendOTP");
        public static readonly AuditAction CreateServerChallenge = new AuditAction(22, "CreateServerChallenge");
        public static readonly AuditAction SendPushMessage = new AuditAction(23, "SendPushMessage");
        public static readonly AuditAction PushAuthValidation = new AuditAction(24, "PushAuthValidation");
        public static readonly AuditAction AuthVerifyPushLogin = new AuditAction(25, "AuthVerifyPushLogin");
        public static readonly AuditAction ReceiveSmsReply = new AuditAction(26, "ReceiveSmsReply");
        public static readonly AuditAction CreateSessionToken = new AuditAction(27, "CreateSessionToken");
        public static readonly AuditAction ExpireSessionToken = new AuditAction(28, "ExpireSessionToken");
        public static readonly AuditAction EnrollAppFido2 = new AuditAction(29, "EnrollAppFido2");
        public static readonly AuditAction ValidateAppFido2 = new AuditAction(30, "ValidateAppFido2");
        public static readonly AuditAction DeleteKeyU2F = new AuditAction(31, "DeleteKeyU2F");
        public static readonly AuditAction DeleteStaleKeys = new AuditAction(32, "DeleteStaleKeys");
        public static readonly AuditAction GetVerifiedMethods = new AuditAction(33, "GetVerifiedMethods");
        public static readonly AuditAction UserSynchronization = new AuditAction(34, "UserSynchronization");
        public static readonly AuditAction EventLogSynchronization = new AuditAction(35, "EventLogSynchronization");
        public static readonly AuditAction ServerConfiguration = new AuditAction(36, "ServerConfiguration");
        public static readonly AuditAction Trace = new AuditAction(37, "Trace");
        public static readonly AuditAction AddObject = new AuditAction(38, "AddObject");
        public static readonly AuditAction UpdateObject = new AuditAction(39, "UpdateObject");
        public static readonly AuditAction DeleteObject = new AuditAction(40, "DeleteObject");
        public static readonly AuditAction ViewObject = new AuditAction(41, "ViewObject");
        public static readonly AuditAction TransactionStatus = new AuditAction(42, "TransactionStatus");
        public static readonly AuditAction ProvisionSSO = new AuditAction(43, "ProvisionSSO");
        // the SSO / identity-provider site's sign-in and sign-out
        public static readonly AuditAction IdentityProviderLogin = new AuditAction(44, "IdentityProviderLogin");
        public static readonly AuditAction IdentityProviderLogoff = new AuditAction(45, "IdentityProviderLogoff");
        public static readonly AuditAction EnrollCompany = new AuditAction(46, "EnrollCompany");
        public static readonly AuditAction ApiAccessCheck = new AuditAction(47, "ApiAccessCheck");
        // the portal's sign-in pages
        public static readonly AuditAction LicenseAcknowledgment = new AuditAction(48, "LicenseAcknowledgment");
        /// <summary>
        /// This is the highest Id in use. The alias that follows adds nothing, so the next new
        /// action would take 50.
        /// </summary>
        public static readonly AuditAction AdminFidoPasswordlessLogin = new AuditAction(49, "AdminFidoPasswordlessLogin");
        /// <summary>The name the portal's own password page gives a password change.</summary>
        public static readonly AuditAction ChangePassword = ChangeUserPassword;
    }
}
