/*
 * Declares the WCF client contract for the U2F authentication service: listing facets, enrolling
 * and signing with a security key, deleting keys, adding and validating users, and sending and
 * checking one-time passwords and push messages. Every operation takes the partner login name and
 * password as its first two arguments, so each call carries the partner credentials itself and the
 * contract keeps no session state between calls. Enrollment and signing each have an Init
 * operation and a completing operation, and the completing calls pass their session, browser and
 * key data as plain strings. Each operation pins its SOAP action and reply action, and these must
 * match what the service expects.
 */
using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace DalriTra
{
    /// <summary>
    /// ConfigurationName links this contract to the client endpoint entry of the same name in
    /// configuration, so renaming only one side stops the channel from being built.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "DalriTra.ISyleLioAuthServiceU2F")]
    public interface ISyleLioAuthServiceU2F
    {

        /// <summary>
        /// Takes no user identity, only the partner credentials and the app id, and returns the
        /// facet list in its own response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/GetFacetU2FList", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/GetFacetU2FListResponse")]
        AuthServerU2FResponseGetFacetList GetFacetU2FList(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string appId);

        /// <summary>
        /// The user login name comes before the app id here. SignAppU2FInit takes them in the
        /// reverse order, and because both are strings, swapped positional arguments still compile.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/EnrollAppU2FInit", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/EnrollAppU2FInitResponse")]
        AuthServerU2FResponseEnrollAppU2FInit EnrollAppU2FInit(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string appId);
        
        /// <summary>
        /// Completes enrollment with a printed serial number, a key name, the three b64-prefixed
        /// values and a version string, all typed as plain strings.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/EnrollAppU2F", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/EnrollAppU2FResponse")]
        AuthServerU2FResponseEnrollAppU2F EnrollAppU2F(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string printedSerialNumber,
            string securityKeyName,
            string b64RegistrationData,
            string b64SessionId,
            string b64BrowserData,
            string version);

        /// <summary>
        /// The app id comes before the user login name here, the reverse of EnrollAppU2FInit.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/SignAppU2FInit", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/SignAppU2FInitResponse")]
        AuthServerU2FResponseSignAppU2FInit SignAppU2FInit(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string appId,
            string authServerPartnerUserLoginName);

        /// <summary>
        /// Unlike EnrollAppU2F, this takes no key name or version, and the signature data is the
        /// last argument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/SignAppU2F", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/SignAppU2FResponse")]
        AuthServerU2FResponseSignAppU2F SignAppU2F(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string printedSerialNumber,
            string b64SessionId,
            string b64BrowserData,
            string b64SignData);

        /// <summary>
        /// keyIdentifierType is a short sent alongside keyIdentifier. Its allowed values are not
        /// fixed by this contract, so callers must use the codes the service accepts.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/DeleteSecurityKey", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/DeleteSecurityKeyResponse")]
        AuthServerU2FResponse DeleteSecurityKey(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string appId,
            string keyIdentifier,
            short keyIdentifierType);

        /// <summary>
        /// Takes the same arguments as DeleteSecurityKey without the key identifier and its type,
        /// and also returns the base response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/DeleteAllSecurityKeys", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/DeleteAllSecurityKeysResponse")]
        AuthServerU2FResponse DeleteAllSecurityKeys(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string appId);

        /// <summary>
        /// The new user's own login name and password are separate from the partner credentials.
        /// onlyAddDevice and notificationMethod are passed through unchanged.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/AddU2FUser", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/AddU2FUserResponse")]
        AuthServerU2FResponseAddUser AddU2FUser(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string firstName,
            string lastName,
            string loginName,
            string loginPassword,
            string email,
            string mobilePhone,
            bool onlyAddDevice,
            short notificationMethod);

        /// <summary>
        /// Checks a user login name and password under the partner credentials and returns only the
        /// base response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/ValidateU2FUser", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/ValidateU2FUserResponse")]
        AuthServerU2FResponse ValidateU2FUser(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string authServerPartnerUserPassword);

        /// <summary>
        /// deliveryMethod is a short code. Unlike SendOTP in IPribeRio, this version has no
        /// alternate delivery location argument.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/SendOTP", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/SendOTPResponse")]
        AuthServerU2FResponse SendOTP(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string printedSerialNumber,
            short deliveryMethod);

        /// <summary>
        /// Adds an app name, account, reason and relying party URL to the SendOTP arguments, and
        /// returns its own response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/SendPushMessage", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/SendPushMessageResponse")]
        AuthServerU2FResponseSendPush SendPushMessage(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string printedSerialNumber,
            short deliveryMethod,
            string appName,
            string account,
            string reason,
            string relyingPartyUrl);

        /// <summary>
        /// The OTP comes before the printed serial number. Both are strings, so swapping them still
        /// compiles.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/ValidateOTP", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/ValidateOTPResponse")]
        AuthServerU2FResponse ValidateOTP(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string authOtp,
            string printedSerialNumber);

        /// <summary>
        /// authnReqId is the only argument beyond the partner and user identity, and the result is
        /// the base response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/ISyleLioAuthServiceU2F/IsUserPushAuthenticated", ReplyAction = "http://tempuri.org/ISyleLioAuthServiceU2F/IsUserPushAuthenticatedResponse")]
        AuthServerU2FResponse IsUserPushAuthenticated(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string authnReqId);
    }
}
