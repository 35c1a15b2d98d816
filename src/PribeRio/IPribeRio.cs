/*
 * Declares the WCF client contract for the main authentication service: user transactions,
 * enrollment, device provisioning and activation, OTP and push delivery and validation, QR code
 * provisioning, server challenges, password recovery email and the server clock. Every operation
 * except ProvisionDevice and GetSystemTime starts with the partner login name and password.
 * ProvisionDevice starts with a user login name and password instead, and GetSystemTime takes no
 * arguments. Parameter names mix PascalCase and camelCase, sometimes within one operation. WCF
 * uses parameter names as message element names, so they must stay exactly as declared.
 */
using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

namespace PribeRio
{
    /// <summary>
    /// ConfigurationName must match the contract name in the client endpoint configuration, or the
    /// channel cannot be built.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName = "PribeRio.IPribeRio")]
    public interface IPribeRio
    {

        /// <summary>
        /// sendSms and sendEmail are independent flags, and referenceCode is a caller-supplied
        /// string sent with the message.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/CreateUserTransaction", ReplyAction = "http://tempuri.org/IPribeRio/CreateUserTransactionResponse")]
        AuthServerResponseCreateTransaction CreateUserTransaction(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string loginName,
            string transactionMessage,
            string referenceCode,
            bool sendSms,
            bool sendEmail);

        /// <summary>
        /// Takes the same login name, reference code and notification flags as
        /// CreateUserTransaction, plus an approval code and an Approve flag. Its parameter names
        /// are PascalCase and must be kept that way.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/UpdateUserTransactionStatus", ReplyAction = "http://tempuri.org/IPribeRio/UpdateUserTransactionStatusResponse")]
        AuthServerResponse UpdateUserTransactionStatus(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string LoginName,
            string ApprovalCode,
            string ReferenceCode,
            bool SendSMS,
            bool SendEmail,
            bool Approve);

        /// <summary>
        /// Has sixteen arguments in a fixed order. DeviceType, OTPType, OTPLength and OTPWindow are
        /// four adjacent shorts, so a misordered positional call still compiles.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/EnrollUser", ReplyAction = "http://tempuri.org/IPribeRio/EnrollUserResponse")]
        AuthServerResponseEnrollUser EnrollUser(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string FirstName,
            string LastName,
            string LoginName,
            string LoginPassword,
            string Email,
            string CellPhone,
            short DeviceType,
            short OTPType,
            short OTPLength,
            short OTPWindow,
            string OTPPIN,
            string DeviceId,
            bool OnlyAddDevice,
            short NotificationMethod);

        /// <summary>
        /// This is the only operation with no arguments, so it sends no partner credentials.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/GetSystemTime", ReplyAction = "http://tempuri.org/IPribeRio/GetSystemTimeResponse")]
        AuthServerResponseGetSystemTime GetSystemTime();

        /// <summary>
        /// AlternateDeliveryLocation sits between the serial number and the delivery method, unlike
        /// SendOTP in the U2F contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/SendOTP", ReplyAction = "http://tempuri.org/IPribeRio/SendOTPResponse")]
        AuthServerResponse SendOTP(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string PrintedSerialNumber,
            string AlternateDeliveryLocation,
            short DeliveryMethod);

        /// <summary>
        /// Takes user credentials in place of partner credentials, plus two separate string
        /// identifiers, DeviceID and PhysicalDeviceId.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/ProvisionDevice", ReplyAction = "http://tempuri.org/IPribeRio/ProvisionDeviceResponse")]
        AuthServerResponseProvisionDevice ProvisionDevice(
            string AuthServerPartnerUserLoginName,
            string AuthServerPartnerUserPassword,
            string DeviceID,
            string PhysicalDeviceId);

        /// <summary>
        /// noAuth is a flag sent with the user's login name and password. What it changes is
        /// decided by the service, not by this contract.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/ValidateUser", ReplyAction = "http://tempuri.org/IPribeRio/ValidateUserResponse")]
        AuthServerResponseValidateUser ValidateUser(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string AuthServerPartnerUserPassword,
            bool noAuth);

        /// <summary>
        /// The ReplyAction string is split over two lines only for width. The concatenated constant
        /// is one unbroken action name.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/SendPasswordRecoveryEmail", ReplyAction = "http://tempuri.org/IPribeRio/SendPasswordRecoveryEmailRespon" +
            "se")]
        AuthServerResponse SendPasswordRecoveryEmail(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName);

        /// <summary>
        /// Returns AuthServerResponseValidate, the same response type that ValidateOTPPinMode uses.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/ValidateOTP", ReplyAction = "http://tempuri.org/IPribeRio/ValidateOTPResponse")]
        AuthServerResponseValidate ValidateOTP(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string AuthOTP,
            string PrintedSerialNumber);

        /// <summary>
        /// Takes the same arguments as ValidateOTP with Pin added last.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/ValidateOTPPinMode", ReplyAction = "http://tempuri.org/IPribeRio/ValidateOTPPinModeResponse")]
        AuthServerResponseValidate ValidateOTPPinMode(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string AuthOTP,
            string PrintedSerialNumber,
            string Pin);

        /// <summary>
        /// The last parameter is named relyingParty, while the U2F contract uses relyingPartyUrl.
        /// These are wire names and cannot be swapped for each other.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/SendPushMessage", ReplyAction = "http://tempuri.org/IPribeRio/SendPushMessageResponse")]
        AuthServerResponseSendPush SendPushMessage(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string printedSerialNumber,
            short deliveryMethod,
            string appName,
            string account,
            string reason,
            string relyingParty);

        /// <summary>
        /// Has the same signature as the U2F contract's IsUserPushAuthenticated, but uses this
        /// contract's action names.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/IsUserPushAuthenticated", ReplyAction = "http://tempuri.org/IPribeRio/IsUserPushAuthenticatedResponse")]
        AuthServerResponse IsUserPushAuthenticated(
            string authServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string authnReqId);

        /// <summary>
        /// Only the first parameter is PascalCase and the rest are camelCase. Each name must stay
        /// as written because it is part of the message.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/ProvisionQRCode", ReplyAction = "http://tempuri.org/IPribeRio/ProvisionQRCodeResponse")]
        AuthServerResponseProvisionQRCode ProvisionQRCode(
            string AuthServerPartnerLoginName,
            string authServerPartnerLoginPassword,
            string authServerPartnerUserLoginName,
            string deviceID,
            string accountName);

        /// <summary>
        /// Takes the partner and user identity plus a printed serial number, and returns the
        /// challenge in its own response type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/CreateServerChallenge", ReplyAction = "http://tempuri.org/IPribeRio/CreateServerChallengeResponse")]
        AuthServerResponseCreateServerChallenge CreateServerChallenge(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string PrintedSerialNumber);

        /// <summary>
        /// OTP1 and OTP2 are two separate codes for one device. ActivateDevice and
        /// SynchronizeDevice have identical signatures and differ only in their action names.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/ActivateDevice", ReplyAction = "http://tempuri.org/IPribeRio/ActivateDeviceResponse")]
        AuthServerResponse ActivateDevice(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string OTP1,
            string OTP2,
            string PrintedSerialNumber);

        /// <summary>
        /// Because its signature matches ActivateDevice exactly, a call made to the wrong one of
        /// the two still compiles.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://tempuri.org/IPribeRio/SynchronizeDevice", ReplyAction = "http://tempuri.org/IPribeRio/SynchronizeDeviceResponse")]
        AuthServerResponse SynchronizeDevice(
            string AuthServerPartnerLoginName,
            string AuthServerPartnerLoginPassword,
            string AuthServerPartnerUserLoginName,
            string OTP1,
            string OTP2,
            string PrintedSerialNumber);
    }
}
