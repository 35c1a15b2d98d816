/*
 * Runs push authentication for tenant users: it sends an approval request by app push, SMS or
 * voice call, cancels it, records the mobile device's answer, and lets the caller poll for the
 * outcome. SendPushMessage resolves the tenant and user, writes a request key to PushToken, a
 * second key to Salt, an expiry to Smsemail and the method number to PushTokenType on the
 * PartnerUser row. It then posts a message to the configured push server or hands off to
 * SendPushSmsMessageOut. PushResponse later finds the user by that PushToken, checks signature,
 * FIDO assertion and expiry, and rewrites Smsemail as a session lifetime. CancelPushMessage and
 * IsUserAuthenticated read and clear the same fields, so the public methods share state only
 * through that database row and must agree on how it is encoded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using Castle.Core.Internal;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NuGet.Protocol;
using CymeDor.Constants;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Models.Push;
using CymeDor.Utility;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using ElsaRix.JSON.Type;
using ElsaRix.JsonObject.Push.PelreZa;
using SolvoVex.Constant;
using SolvoVex.Context;
using SolvoVex.Entity;
using Twilio;
using Twilio.Clients;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using FidoServiceResponse = CymeDor.Models.FidoServiceResponse;

namespace CymeDor.Services
{
    /// <summary>
    /// Implements IPushService. SendPushMessage, CancelPushMessage, PushResponse and
    /// IsUserAuthenticated each wrap their work in a catch-all that turns any exception into a
    /// BadRequest carrying the exception message, so callers see failures as ApiResponse values.
    /// GetPushTokensJson and SendPushRequestUpdate have no handler of their own and rely on their
    /// caller's.
    /// </summary>
    public class PushService : IPushService
    {
        /// <summary>
        /// All reads and writes go through this one context. Entities loaded by the static lookups
        /// are edited in memory and only reach the database through an explicit Update followed by
        /// SaveChanges, so the order of those pairs in each method decides what state survives an
        /// early return.
        /// </summary>
        private readonly SolvoVexContext _dbContext;
        /// <summary>
        /// Supplies Server.PushServerEndPoint, the URL that app push messages are posted to, and
        /// Authorization.ProxyServerURL and Authorization.ServerURL, from which the voice-call
        /// callback address is built.
        /// </summary>
        private readonly IAppSettings _config;
        /// <summary>
        /// Used only by PushResponse, to verify a FIDO assertion when the answering device's
        /// registration expects one.
        /// </summary>
        private readonly IFido2Service _fido2Service;
        private static readonly ILog _log = LogManager.GetLogger(typeof(PushService));
        public PushService(SolvoVexContext dbContext, IAppSettings config, IFido2Service fido2Service)
        {
            _dbContext = dbContext;
            _config = config;
            _fido2Service = fido2Service;
        }

        /// <summary>
        /// Starts a push authentication. It resolves the tenant and user, parses the delivery
        /// method, and checks device, phone and configuration prerequisites. It then either records
        /// a new request on the user row and posts it to the push server (app question, FIDO, OTP)
        /// or hands off to SendPushSmsMessageOut (SMS question, voice). A Created response quoting
        /// the new PushToken marks a posted app push.
        /// </summary>
        public ApiResponse SendPushMessage(SendPushMessageRequest request, PartnerUser authenticatedUser)
        {
            try
            {
                PartnerUser tokenUser = null;
                var message = string.Empty;
                int partnerId = authenticatedUser.Tenant.Id;
                // A caller holding the super admin role may act on another tenant by naming its
                // domain. Everyone else, and a super admin who leaves the domain blank, stays on
                // their own tenant. The resolved partnerId then scopes the settings and user
                // lookups below.
                if (authenticatedUser.HasRole("super admin") && !string.IsNullOrWhiteSpace(request.PartnerDomain))
                {
                    partnerId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);
                    // A non-positive id from the domain lookup is treated as an unknown domain and
                    // stops the request before any user data is read.
                    if (partnerId <= 0)
                    {
                        return ApiResponse.BadRequest($"Unknown tenant domain '{request.PartnerDomain}'.", ResponseStatusCode.GeneralError);
                    }
                }
                // Default used when the request names no method, so a request with deliveryMethod
                // omitted goes out as an SMS question.
                PushDeliveryMethod? deliveryMethod = PushDeliveryMethod.PushSmsQuestion;
                if (request.DeliveryMethod != null)
                {
                    try
                    {
                        // Use abbreviated or full name (i.e., PushSmsQuestion or PQ)
                        if (request.DeliveryMethod.Equals("pushsmsquestion", StringComparison.OrdinalIgnoreCase) || request.DeliveryMethod.Equals("pq", StringComparison.OrdinalIgnoreCase))
                        {
                            deliveryMethod = PushDeliveryMethod.PushSmsQuestion;
                        }
                        else if (request.DeliveryMethod.Equals("pushapp", StringComparison.OrdinalIgnoreCase) || request.DeliveryMethod.Equals("pa", StringComparison.OrdinalIgnoreCase))
                        {
                            deliveryMethod = PushDeliveryMethod.PushAppQuestion;
                        }
                        else if (request.DeliveryMethod.Equals("pushappu2f", StringComparison.OrdinalIgnoreCase) || request.DeliveryMethod.Equals("pauf2", StringComparison.OrdinalIgnoreCase))
                        {
                            deliveryMethod = PushDeliveryMethod.PushAppFidoU2F;
                        }
                        else if (request.DeliveryMethod.Equals("pushotp", StringComparison.OrdinalIgnoreCase) || request.DeliveryMethod.Equals("po", StringComparison.OrdinalIgnoreCase))
                        {
                            deliveryMethod = PushDeliveryMethod.PushOtp;
                        }
                        else if (request.DeliveryMethod.Equals("pushvoice", StringComparison.OrdinalIgnoreCase) || request.DeliveryMethod.Equals("pv", StringComparison.OrdinalIgnoreCase))
                        {
                            deliveryMethod = PushDeliveryMethod.PushVoice;
                        }
                        else if ((deliveryMethod = SendPushMessageDeliveryMethodUtil.ConvertToEnum(request.DeliveryMethod)) == null)
                        {
                            return ApiResponse.BadRequest("deliveryMethod '" + request.DeliveryMethod + "' is invalid", ResponseStatusCode.GeneralError);
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception from the comparisons or the conversion yields the same
                        // invalid-method response as a null conversion result.
                        return ApiResponse.BadRequest("deliveryMethod '" + request.DeliveryMethod + "' is invalid", ResponseStatusCode.GeneralError);
                    }
                }

                // Settings are loaded for the resolved tenant, which may differ from the caller's
                // own. They supply the request lifetime below and must exist even for methods that
                // use nothing else from them.
                var partnerSettings = PartnerSettings.GetByPartnerId(_dbContext, partnerId);
                if (partnerSettings == null)
                {
                    return ApiResponse.BadRequest("Tenant configuration not found.", ResponseStatusCode.GeneralError);
                }
                // The user is looked up by username or OAuth token within the resolved tenant
                // only, so a matching user in another tenant is not found.
                tokenUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, partnerId, request.Username);
                if (tokenUser == null)
                {
                    return ApiResponse.BadRequest("User login failure  for " + request.Username + ". Password is incorrect, account does not exist or account is disabled.", ResponseStatusCode.GeneralError);
                }
                // Stays -1 when no printed serial number is supplied, and is later passed as the
                // device filter to GetPushTokensJson for the app question and OTP pushes.
                int partnerDeviceId = -1; // Default
                var deviceDisabled = false;
                // Process request for a specific printed serial number if one was provided
                if (!string.IsNullOrEmpty(request.PrintedSerialNumber))
                {
                    // A printed serial number is first matched against printed serials for this
                    // user. If that finds nothing, the same text is tried as the device's unique
                    // identifier. When several devices match, only the first is used for the id
                    // and the disabled check.
                    var deviceList = Device.FindDeviceByPrintedSerialNumber(_dbContext, tokenUser.Id, request.PrintedSerialNumber);
                    if (deviceList == null || deviceList.Count == 0)
                    {
                        Device devTemp = Device.GetByUniqueIdentifier(_dbContext, tokenUser.Id, request.PrintedSerialNumber);
                        if (devTemp == null)
                        {
                            return ApiResponse.BadRequest("Token " + request.PrintedSerialNumber + " was not found.", ResponseStatusCode.GeneralError);
                        }
                        partnerDeviceId = devTemp.Id;
                        deviceDisabled = (devTemp.Status == DeviceEnabledStatus.Disabled);
                    }
                    else
                    {
                        partnerDeviceId = deviceList[0].Id;
                        deviceDisabled = (deviceList[0].Status == DeviceEnabledStatus.Disabled);
                    }
                }
                // deviceDisabled can only become true when a serial number was given, so requests
                // without one never stop here.
                if (deviceDisabled)
                {
                    return ApiResponse.BadRequest("Token " + request.PrintedSerialNumber + " is disabled.  You must enable the token first.", ResponseStatusCode.GeneralError);
                }

                // SMS and voice need a mobile number on the user and a gateway provider on the
                // caller's own tenant. That is also the tenant SendPushSmsMessageOut receives at
                // the end of this method.
                if (deliveryMethod == PushDeliveryMethod.PushSmsQuestion || deliveryMethod == PushDeliveryMethod.PushVoice)
                {
                    if (string.IsNullOrWhiteSpace(tokenUser.CellPhone))
                    {
                        return ApiResponse.BadRequest("Request cannot be processed. The mobile phone number is not specified for this user.", ResponseStatusCode.GeneralError);
                    }
                    if (authenticatedUser.Tenant.SmsGatewayProvider == null)
                    {
                        return ApiResponse.BadRequest("Message not sent. No mobile gateway provider specified.", ResponseStatusCode.GeneralError);
                    }
                    if (!string.IsNullOrWhiteSpace(request.AlternateAddress))
                    {
                        if (deliveryMethod == PushDeliveryMethod.PushSmsQuestion || deliveryMethod == PushDeliveryMethod.PushVoice)
                        {
                            // The alternate address replaces CellPhone only on the tracked entity.
                            // The SMS path never saves the user, and the voice path marks
                            // CellPhone unmodified before its SaveChanges, so the stored number is
                            // kept while the call goes to the alternate one.
                            tokenUser.CellPhone = request.AlternateAddress;
                        }
                    }
                }
                // Checked after the SMS and voice prerequisites, so a disabled user with no phone
                // number gets the phone message rather than this one.
                if (tokenUser.DisabledDate != null)
                {
                    return ApiResponse.BadRequest("User account for this token is disabled.", ResponseStatusCode.GeneralError);
                }
                var pushEndPoint = string.Empty;
                // App question, FIDO and OTP go through the push server, so they need an
                // application name, which becomes the notification text, and a configured
                // endpoint.
                if (deliveryMethod == PushDeliveryMethod.PushAppQuestion || deliveryMethod == PushDeliveryMethod.PushAppFidoU2F || deliveryMethod == PushDeliveryMethod.PushOtp)
                {
                    if (string.IsNullOrWhiteSpace(request.AppName))
                    {
                        return ApiResponse.BadRequest("Push message requires an application name and one was not provided.", ResponseStatusCode.GeneralError);
                    }
                    pushEndPoint = _config.Server.PushServerEndPoint;
                    if (string.IsNullOrWhiteSpace(pushEndPoint))
                    {
                        return ApiResponse.BadRequest("Push authentication requires an push server endpoint [Server.PushServerEndPoint missing] which is invalid.", ResponseStatusCode.GeneralError);
                    }
                }
                // Request lifetime in seconds: 60 unless the tenant sets SmsotplifeTimeSeconds.
                // With a setting of 120, a request sent at 10:00:00 expires at 10:02:00 local
                // time, and the same number goes into the JSON as timeoutSeconds.
                var smsOtpTimeValiditySeconds = 60;
                if (partnerSettings.SmsotplifeTimeSeconds != null)
                {
                    smsOtpTimeValiditySeconds = (int)partnerSettings.SmsotplifeTimeSeconds;
                }

                // This is the date and time that the push request will expire
                // The push message will be valid for a window of time specified by the configuration
                // value "smsOtpValidSeconds". So the user must approve or reject (slide right or left)
                // within the alloted amount of time.
                var pushExpireTime = DateTime.Now.AddSeconds(smsOtpTimeValiditySeconds);

                // Create the message to send to the push server
                string requestMessage = request.AppName;
                // Chooses the notification text for each method. App pushes show the application
                // name, the SMS question uses a fixed sentence, and voice uses the caller's
                // VoiceCallSendMessage. That text may be empty, in which case
                // SendPushSmsMessageOut substitutes a spoken default.
                switch (deliveryMethod)
                {
                    case PushDeliveryMethod.PushAppQuestion:
                    case PushDeliveryMethod.PushAppFidoU2F:
                    case PushDeliveryMethod.PushOtp:
                        requestMessage = request.AppName;
                        break;

                    case PushDeliveryMethod.PushSmsQuestion:
                        requestMessage = "Please approve or deny the authentication request.";
                        break;

                    case PushDeliveryMethod.PushVoice:
                        requestMessage = request.VoiceCallSendMessage;
                        break;

                    default:
                        break;
                }

                /* Push Application Options */
                if (deliveryMethod == PushDeliveryMethod.PushAppQuestion || deliveryMethod == PushDeliveryMethod.PushAppFidoU2F || deliveryMethod == PushDeliveryMethod.PushOtp)
                {
                    // The previous PushToken is kept aside, and all four push fields are cleared
                    // and saved before anything else, so an earlier pending request stops matching
                    // a lookup by PushToken. Because the save comes first, a blank previous token
                    // still leaves the fields cleared when the method then returns its failure.
                    var authPushMessage = tokenUser.PushToken;
                    tokenUser.Smsemail = string.Empty;
                    tokenUser.Salt = string.Empty;
                    tokenUser.PushToken = string.Empty;
                    tokenUser.PushTokenType = string.Empty;
                    try
                    {
                        _dbContext.PartnerUser.Update(tokenUser);
                        _dbContext.SaveChanges();
                    }
                    catch (Exception dbEx)
                    {
                        return ApiResponse.BadRequest("Push processing error= " + dbEx.Message, ResponseStatusCode.GeneralError);
                    }
                    if (string.IsNullOrWhiteSpace(authPushMessage))
                    {
                        return ApiResponse.BadRequest("Failed to push message.", ResponseStatusCode.GeneralError);
                    }
                    // This is a random access key that will identify the push request.  If the iOS/FCM device
                    // does not send this back, it will be rejected.
                    tokenUser.PushToken = Password.GenerateRandomAccessKey(3, 5, '-');
                    // 15 character random string which will be used if sliding the notification left (rejecting it) if
                    // the mobile device has a fingerprint enabled.  Essentially, if there is no fingerprint, simply slide
                    // the push notification and use the normal PushToken.  When sliding right, it asks for a pin and the
                    // application uses this key instead.  This prevents a replay attack of the notification left.
                    tokenUser.Salt = Password.GenerateRandomAccessKey(1, 15, '-');
                    // This is the date and time that the push request will expire
                    // The push message will be valid for a window of time specified by the configuration
                    // value "smsOtpValidSeconds". So the user must approve or reject (slide right or left)
                    // within the alloted amount of time.
                    tokenUser.Smsemail = pushExpireTime.ToBinary().ToString();
                    // This is the delivery method for this push.  The API is always set to a app push but the
                    // mobile application needs to know what the desired delivery method is.  If this field is
                    // modified, this needs to be checked in client code.
                    tokenUser.PushTokenType = ((int)deliveryMethod).ToString();

                    // Get the push message for the client
                    if (deliveryMethod != null)
                    {
                        // deliveryMethod is one of the three app methods inside this block, so the
                        // cases that run here build the body for the push server. That body is
                        // JSON for app question and OTP, and a single-quoted text object for FIDO.
                        switch (deliveryMethod)
                        {
                            case PushDeliveryMethod.PushVoice:
                                message = requestMessage;
                                break;

                            case PushDeliveryMethod.PushSmsQuestion:
                                message = requestMessage;
                                var userName = string.Empty;
                                if (!string.IsNullOrWhiteSpace(tokenUser.FirstName))
                                {
                                    userName = tokenUser.FirstName.ToString();
                                }
                                message = CommonUtility.UpdateMessageBodyPlaceHolder(message, "name", userName);
                                message = CommonUtility.UpdateMessageBodyPlaceHolder(message, "account", string.IsNullOrEmpty(request.AuthnAccount) ? tokenUser.LoginName.ToString() : request.AuthnAccount);
                                message = CommonUtility.UpdateMessageBodyPlaceHolder(message, "reason", request.AuthnReason);
                                message = CommonUtility.UpdateMessageBodyPlaceHolder(message, "appname", request.AppName);
                                message = CommonUtility.UpdateMessageBodyPlaceHolder(message, "crlf", "\n");
                                break;

                            case PushDeliveryMethod.PushAppQuestion:
                            case PushDeliveryMethod.PushOtp:
                                // Fetches the user's token lists, filtered by device: type 0 feeds
                                // the apnsTokens array and type 1 the regIds array. With no token
                                // of either type nothing can be delivered, so the request stops,
                                // though the user row was already cleared above.
                                var apnsToken = GetPushTokensJson(tokenUser.PartnerId, tokenUser.Id, 0, partnerDeviceId, string.Empty);
                                var fcmToken = GetPushTokensJson(tokenUser.PartnerId, tokenUser.Id, 1, partnerDeviceId, string.Empty);
                                if (apnsToken.Length == 0 && fcmToken.Length == 0)
                                {
                                    return ApiResponse.BadRequest("The authentication message cannot be pushed. The user's mobile phone is not registered or the token is disabled. ", ResponseStatusCode.GeneralError);
                                }

                                // The body is assembled by hand from RestJsonClientHelper property
                                // fragments. Its shape is {type, regIds, apnsTokens, payload:
                                // {pushRequest: {...}}}, and the three closing braces appended
                                // after requestId close pushRequest, payload and the outer object
                                // in that order.
                                var sb = new StringBuilder();
                                sb.Append("{");
                                sb.Append(RestJsonClientHelper.CreateJsonStringProperty("type", "send_push_message", false));
                                // SerializeObject turns each string array into JSON array text,
                                // for example ["a","b"], which CreateJsonArrayProperty embeds as
                                // the property value.
                                sb.Append(RestJsonClientHelper.CreateJsonArrayProperty("regIds", JsonConvert.SerializeObject(fcmToken), false));
                                sb.Append(RestJsonClientHelper.CreateJsonArrayProperty("apnsTokens", JsonConvert.SerializeObject(apnsToken), false));
                                sb.Append(RestJsonClientHelper.CreateJsonObjectBeginProperty("payload"));
                                sb.Append(RestJsonClientHelper.CreateJsonObjectBeginProperty("pushRequest"));
                                // The mobile app tells an approve/deny request from an OTP request
                                // by this type: tap_auth_push_request unless the method is
                                // PushOtp.
                                var pushRequestType = "tap_auth_push_request";   // iOS Format
                                if (deliveryMethod == PushDeliveryMethod.PushOtp)
                                {
                                    pushRequestType = "otp_push_request";
                                }
                                sb.Append(RestJsonClientHelper.CreateJsonStringProperty("type", pushRequestType, false));
                                sb.Append(RestJsonClientHelper.CreateJsonStringProperty("authnAccount", string.IsNullOrEmpty(request.AuthnAccount) ? tokenUser.LoginName : request.AuthnAccount, false));
                                sb.Append(RestJsonClientHelper.CreateJsonStringProperty("appName", request.AppName, false));
                                sb.Append(RestJsonClientHelper.CreateJsonIntProperty("timeoutSeconds", smsOtpTimeValiditySeconds, false));
                                // In this case the flag is true for PushAppQuestion, which sends
                                // the new PushToken as appReqId. PushOtp takes the else branch and
                                // sends a one-time code instead.
                                var isAppPushType = deliveryMethod == PushDeliveryMethod.PushAppQuestion || deliveryMethod == PushDeliveryMethod.PushAppFidoU2F ? true : false;
                                if (isAppPushType)
                                {
                                    // appReqId is the key PushResponse looks the user up by, so
                                    // the device must echo exactly this value.
                                    sb.Append(RestJsonClientHelper.CreateJsonStringProperty("appReqId", tokenUser.PushToken, false));
                                }
                                else
                                {
                                    // The OTP path looks devices up again by printed serial
                                    // number, even when none was given. A null list and an empty
                                    // list both stop the push, and so does a first device
                                    // belonging to another tenant.
                                    var deviceList = Device.FindDeviceByPrintedSerialNumber(this._dbContext, tokenUser.Id, request.PrintedSerialNumber);
                                    if (deviceList == null)
                                    {
                                        if (string.IsNullOrEmpty(request.PrintedSerialNumber))
                                        {
                                            return ApiResponse.BadRequest("No tokens defined.", ResponseStatusCode.GeneralError);
                                        }
                                        return ApiResponse.BadRequest("Token " + request.PrintedSerialNumber + " does not exist for this account.", ResponseStatusCode.GeneralError);
                                    }
                                    else if (deviceList.Count == 0)
                                    {
                                        return ApiResponse.BadRequest("No tokens defined.", ResponseStatusCode.GeneralError);
                                    }

                                    var device = deviceList[0];
                                    if (device.PartnerId != tokenUser.PartnerId)
                                    {
                                        return ApiResponse.BadRequest("No tokens defined.", ResponseStatusCode.GeneralError);
                                    }

                                    // Generate the otp.  This time valid callback OTP sent from the mobile device should
                                    // be compared to the TempOTP in the Device List and validated
                                    int otpLength = 6;
                                    // TOTP and HOTP devices always get a code of length 6; any
                                    // other OTP type uses the device's own OtpLength. For example,
                                    // a device of another type with OtpLength 8 gets a code of
                                    // length 8 from GenerateRandomOtp.
                                    if (device.OtpType != (int)OtpAuthenticationType.TOTP && device.OtpType != (int)OtpAuthenticationType.HOTP)
                                    {
                                        otpLength = device.OtpLength;
                                    }
                                    var tempOtp = Password.GenerateRandomOtp(otpLength);
                                    // TempOtpExpirationDate takes the same instant that is written
                                    // to Smsemail, so the code and the push request lapse
                                    // together.
                                    device.TempOtp = tempOtp;
                                    device.TempOtpExpirationDate = pushExpireTime;
                                    try
                                    {
                                        _dbContext.Device.Update(device);
                                        _dbContext.SaveChanges();
                                    }
                                    catch (Exception)
                                    {
                                        return ApiResponse.BadRequest("Updating token " + device.PrintedSerialNumber + " information failed.", ResponseStatusCode.GeneralError);
                                    }
                                    if (string.IsNullOrWhiteSpace(tempOtp))
                                    {
                                        return ApiResponse.BadRequest("Failed to send push message", ResponseStatusCode.GeneralError);
                                    }

                                    sb.Append(RestJsonClientHelper.CreateJsonStringProperty("otp", tempOtp, false));
                                }
                                sb.Append(RestJsonClientHelper.CreateJsonStringProperty("authnReason", request.AuthnReason, false));
                                // createdTimestamp carries the current Unix time written as a
                                // string value, not as a number.
                                sb.Append(RestJsonClientHelper.CreateJsonStringProperty("createdTimestamp", CommonUtility.GetCurrentUnixTime().ToString(), false));
                                sb.Append(RestJsonClientHelper.CreateJsonIntProperty("requestId", 1234567890, isLastJsonObjectProperty: true));
                                sb.Append("}");
                                sb.Append("}");
                                sb.Append("}");
                                message = sb.ToString();
                                break;

                            case PushDeliveryMethod.PushAppFidoU2F:
                                // For FIDO the body is plain concatenated text with single-quoted
                                // fields. authnReqId carries the new PushToken, and authnAccount
                                // is the request value as given, with no fallback to the login
                                // name as in the JSON body above.
                                message = "{ 'authnReqId': '" + tokenUser.PushToken + "', 'appName': '" + request.AppName;
                                message = message + "', 'authnAccount': '" + request.AuthnAccount + "', 'authnReason': '" + request.AuthnReason + "'}";
                                break;

                            default:
                                message = requestMessage;
                                break;
                        }
                    }

                    try
                    {
                        // This second save stores the new PushToken, Salt, expiry and method
                        // number. It happens before the HTTP post, so PushResponse can find the
                        // user by PushToken as soon as the device answers; if the post then fails,
                        // these values stay stored.
                        _dbContext.PartnerUser.Update(tokenUser);
                        _dbContext.SaveChanges();
                    }
                    catch (Exception dbEx)
                    {
                        return ApiResponse.BadRequest("Push processing error= " + dbEx.Message, ResponseStatusCode.GeneralError);
                    }
                    // deliveryMethod is non-null here because the enclosing condition matched one
                    // of three values; its string form is quoted in the success text.
                    var pushMethodStr = SendPushMessageDeliveryMethodExtension.ConvertToString((PushDeliveryMethod)deliveryMethod);
                    // The push request is about to be sent.
                    if (!SendPushAppMessageOut(message, pushEndPoint, out string pushErrorMessage))
                    {
                        return ApiResponse.BadRequest(pushErrorMessage, ResponseStatusCode.GeneralError);
                    }
                    // The new PushToken appears in brackets after [SENDPUSH]. With no tenant
                    // setting, the text ends with "valid for [60] seconds."
                    return ApiResponse.Created($"Create push message [SENDPUSH][{tokenUser.PushToken}][{pushMethodStr}] valid for [{smsOtpTimeValiditySeconds.ToString()}] seconds.");
                }

                // SMS and voice never reach the push server; SendPushSmsMessageOut sends them
                // through the caller's tenant gateway with the text chosen above.
                if (deliveryMethod == PushDeliveryMethod.PushSmsQuestion || deliveryMethod == PushDeliveryMethod.PushVoice)
                {
                    return SendPushSmsMessageOut(authenticatedUser.Tenant, tokenUser, partnerSettings, requestMessage, (PushDeliveryMethod)deliveryMethod, request.AppName);
                }

                // Reached only when ConvertToEnum returned a method that none of the branches
                // above handle; message still holds the empty string it started with.
                var success = SendPushAppMessageOut(message, pushEndPoint, out string returnPushMessage);
                if (success)
                {
                    return ApiResponse.OkSuccess("Push " + message + " canceled by API.");
                }
                return ApiResponse.BadRequest(returnPushMessage, ResponseStatusCode.GeneralError);
            }
            catch (Exception ex)
            {
                // Exceptions not caught by an inner handler end here, with their message appended
                // to the response text.
                return ApiResponse.BadRequest("Error occurred while processing the request. Error = " + ex.Message, ResponseStatusCode.GeneralError);
            }
        }

        /// <summary>
        /// Cancel an active push authentication
        /// </summary>
        /// <param name="request"></param>
        /// <param name="authenticatedUser"></param>
        /// <returns></returns>
        public ApiResponse CancelPushMessage(CancelPushMessageRequest request, PartnerUser authenticatedUser)
        {
            try
            {
                PartnerUser tokenUser = null;
                int partnerId = authenticatedUser.Tenant.Id;
                // Same tenant resolution as SendPushMessage: a super admin naming a domain acts on
                // that tenant, and a non-positive id rejects the domain.
                if (authenticatedUser.HasRole("super admin") && !string.IsNullOrWhiteSpace(request.PartnerDomain))
                {
                    partnerId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);
                    if (partnerId <= 0)
                    {
                        return ApiResponse.BadRequest($"Unknown tenant domain '{request.PartnerDomain}'.",
                            ResponseStatusCode.GeneralError);
                    }
                }

                tokenUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, partnerId, request.Username);
                if (tokenUser == null)
                {
                    return ApiResponse.BadRequest($"User login failure  for {request.Username}. Password is incorrect, account does not exist or account is disabled.", ResponseStatusCode.GeneralError);
                }
                // The caller must present the Salt generated when the push was sent, compared
                // without regard to case. A null Salt and any mismatch both report that nothing is
                // pending, and the row is left untouched.
                if (tokenUser.Salt == null || !tokenUser.Salt.Equals(request.AuthnUserReqId, StringComparison.OrdinalIgnoreCase))
                {
                    return ApiResponse.BadRequest("No push operation in progress to cancel for user.", ResponseStatusCode.GeneralError);
                }
                // As in SendPushMessage, the old PushToken is kept and the four fields are cleared
                // and saved first. The null check afterwards can only look at the kept value,
                // since the fields on the row are already empty.
                var authPushMessage = tokenUser.PushToken;
                tokenUser.Smsemail = string.Empty;
                tokenUser.Salt = string.Empty;
                tokenUser.PushToken = string.Empty;
                tokenUser.PushTokenType = string.Empty;
                try
                {
                    _dbContext.PartnerUser.Update(tokenUser);
                    _dbContext.SaveChanges();
                }
                catch (Exception dbEx)
                {
                    return ApiResponse.BadRequest("Push processing error= " + dbEx.Message, ResponseStatusCode.GeneralError);
                }
                if (authPushMessage == null)
                {
                    return ApiResponse.BadRequest("No push operation in progress to cancel for user.", ResponseStatusCode.GeneralError);
                }

                // The endpoint is read only after the row is cleared, so a missing setting still
                // leaves the request cancelled in the database.
                var authPushServerUrl = _config.Server.PushServerEndPoint;
                if (string.IsNullOrWhiteSpace(authPushServerUrl))
                {
                    return ApiResponse.BadRequest("Push authentication requires an push server endpoint [Server.PushServerEndPoint missing] which is invalid.",
                        ResponseStatusCode.GeneralError);
                }

                // Builds a Timedout status update for the user's registered devices, addressed by
                // the old PushToken, which is the appReqId the devices received. An empty device
                // token is passed in, so UpdatedByDevice is whatever FindMobileDeviceNameByToken
                // returns for it, or unknown.
                var updatePushMessageResponse = SendPushRequestUpdate(tokenUser, authPushMessage, PushStatusUpdate.Timedout, string.Empty);
                // With no registered push tokens there is no update to send
                if (updatePushMessageResponse.HttpStatusCode != HttpStatusCode.OK || updatePushMessageResponse.Data == null)
                    return updatePushMessageResponse;

                // Data is the SendPushMessage payload object built by SendPushRequestUpdate; its
                // string form is what gets posted to the push server.
                var pushMessage = updatePushMessageResponse.Data.ToString();
                var success = SendPushAppMessageOut(pushMessage, authPushServerUrl, out string returnPushMessage);

                if (success)
                {
                    // The success text quotes the old PushToken, not the Salt the caller supplied.
                    return ApiResponse.OkSuccess($"Push {authPushMessage} canceled by api.");
                }
                else
                {
                    return ApiResponse.BadRequest(returnPushMessage, ResponseStatusCode.GeneralError);
                }
            }
            catch (Exception ex)
            {
                return ApiResponse.BadRequest("Error occurred while processing the request. Error = " + ex.Message, ResponseStatusCode.GeneralError);
            }
        }

        /// <summary>
        /// Process the request from the mobile device for the push authentication call.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public ApiResponse PushResponse(PushResponseRequest request)
        {
            // Handles the device's answer. The user is found by AppReqId, and the signature and
            // any FIDO assertion are checked. The stored expiry then decides between expiry,
            // rejection and acceptance; acceptance resets the push fields and stores a fresh
            // session lifetime in Smsemail.
            _log.DebugWithContext($"START: TokenId:{request.TokenId}");

            try
            {
                // AppReqId must equal a PushToken written by SendPushMessage. Once that token has
                // been cleared or replaced, the answer finds no user and is audited as an unknown
                // id.
                var tokenUser = PartnerUser.GetByPushToken(_dbContext, request.AppReqId);
                if (tokenUser == null)
                {
                    var unknownAppReqIdAudit = new PartnerUserAudit(tokenUser)
                    {
                        Type = (int)AuditType.Default,
                        Action = (int)AuditAction.Check,
                        Severity = (int)AuditSeverity.Error,
                        ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                        Result = Resource.GetMessage("ASAPI_PARTNER_USER_INVALID_AUTHID", request.AppReqId, "")
                    };

                    Log.Audit(_dbContext, unknownAppReqIdAudit);
                    return ApiResponse.BadRequest("The push AppReqId was not found.", ResponseStatusCode.PushAuthIdFailure);
                }

                // Try to get the public key for the user associated with the app request
                var signingPublicKey = MobilePushNotification.GetSigningPublicKey(_dbContext, request.TokenId);
                // Signature checking happens only when a signing key is registered for this
                // TokenId; without one the request continues unsigned. The challenge is the user's
                // PushChallenge wrapped as Base64Url data, and the stored mobile device token is
                // passed to the validator.
                if (!signingPublicKey.IsNullOrEmpty())
                {
                    _log.DebugWithContext($"Validating signature for TokenId:{request.TokenId}");

                    // Validate the signature
                    var mobileDeviceToken = MobilePushNotification.GetMobileDevicetoken(_dbContext, request.TokenId);
                    if (!request.ValidateSignature(signingPublicKey, new Base64UrlData(tokenUser.PushChallenge), mobileDeviceToken))
                    {
                        // Signature verification failed
                        var failedSignatureMessage = Resource.GetMessage("ASAPI_INVALID_REQUEST_SIGNATURE");
                        CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                        {
                            Type = (int)AuditType.Default,
                            Action = (int)AuditAction.Check,
                            Severity = (int)AuditSeverity.Error,
                            ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                            Result = failedSignatureMessage
                        });
                        // A bad signature returns PreconditionFailed rather than BadRequest.
                        // Nothing on the user row changes, so the stored request stays as it was.
                        return ApiResponse.PreconditionFailed(failedSignatureMessage, ResponseStatusCode.PushAuthIdFailure);
                    }
                }

                // Process the FIDO assertion verification if the mobile client stated that the MFAPushRequest
                // included the FIDO creditial information.
                if (request.AuthnResponse == AuthnResponse.Accepted)
                {
                    // The FIDO check runs only for accepted answers, and only when the
                    // notification record for this TokenId expects FIDO; rejections never need an
                    // assertion.
                    var expectsFidoAuthenticaton = MobilePushNotification.ExpectsFidoAuthentication(_dbContext, request.TokenId);
                    if (expectsFidoAuthenticaton)
                    {
                        _log.DebugWithContext($"Processing FIDO Assertion Response for TokenId:{request.TokenId}");

                        // returned response from Fido2 validation
                        FidoServiceResponse AssertionResponse = _fido2Service.ProcessAssertionResponse(request.FidoCredential, null, "legacy", null);
                        // An assertion error fails the whole answer with PreconditionFailed and
                        // leaves the stored request untouched.
                        if (AssertionResponse.HasError)
                        {
                            var failedFidoAuthentication = Resource.GetMessage("ASAPI_FIDO_AUTHENTICATION_FAILED");
                            CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                            {
                                Type = (int)AuditType.Default,
                                Action = (int)AuditAction.Check,
                                Severity = (int)AuditSeverity.Error,
                                ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                                Result = failedFidoAuthentication
                            });
                            return ApiResponse.PreconditionFailed(failedFidoAuthentication, ResponseStatusCode.PushAuthIdFailure);
                        }
                    }
                }

                // Settings come through the user's tenant navigation here, not through a lookup by
                // id as in SendPushMessage; missing settings are audited and refused.
                var partnerSettings = tokenUser.Tenant.Settings;
                if (partnerSettings == null)
                {
                    var partnerSettingsNotFoundMessage = Resource.GetMessage("ASAPI_PARTNER_SETTINGS_NOT_FOUND");
                    CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                    {
                        Type = (int)AuditType.Default,
                        Action = (int)AuditAction.Check,
                        Severity = (int)AuditSeverity.Error,
                        ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                        Result = partnerSettingsNotFoundMessage
                    });
                    return ApiResponse.BadRequest(partnerSettingsNotFoundMessage, ResponseStatusCode.PushAuthIdFailure);
                }

                // Convert the 64bit integer that was parsed into a value into a DateTime GMT+0
                if (tokenUser.Smsemail.IsNullOrEmpty())
                {
                    // An empty Smsemail means no expiry is stored for this user, so the answer
                    // cannot be timed and is refused with an audit entry.
                    var noTimePreviousSession = Resource.GetMessage("ASAPI_PARTNER_USER_AUTHID_VALIDATION_ERROR", request.AppReqId, "Time Prevoiusly Expired.");
                    CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                    {
                        Type = (int)AuditType.Default,
                        Action = (int)AuditAction.Check,
                        Severity = (int)AuditSeverity.Error,
                        ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                        Result = noTimePreviousSession
                    });
                    return ApiResponse.BadRequest(noTimePreviousSession, ResponseStatusCode.PushAuthIdFailure);
                }
                DateTime expirationTime;
                // Smsemail holds the long produced by DateTime.ToBinary. FromBinary restores both
                // the ticks and the Kind, so the comparison below uses the same local clock as the
                // writer. Text that is not a long is audited as an invalid time.
                if (long.TryParse(tokenUser.Smsemail, out long expirationBinaryTime))
                {
                    // Convert the long expiration time into a datetime
                    expirationTime = DateTime.FromBinary(expirationBinaryTime);
                }
                else
                {
                    var invalidTimeFormat = Resource.GetMessage("ASAPI_PARTNER_USER_AUTHID_VALIDATION_ERROR", request.AppReqId, $"Invalid Time: {tokenUser.Smsemail}");
                    CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                    {
                        Type = (int)AuditType.Default,
                        Action = (int)AuditAction.Check,
                        Severity = (int)AuditSeverity.Error,
                        ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                        Result = invalidTimeFormat
                    });
                    return ApiResponse.BadRequest(invalidTimeFormat, ResponseStatusCode.PushAuthIdFailure);
                }

                var currentTime = DateTime.Now;
                // Anything other than an accepted answer, and any answer at or after the expiry,
                // ends the request. For example, with an expiry of 10:01:00, an Accepted answer
                // arriving at exactly 10:01:00 is treated as timed out.
                if (request.AuthnResponse != AuthnResponse.Accepted || currentTime >= expirationTime)
                {
                    _log.DebugWithContext($"The push request was not accepted or it expired: AuthnResponse={request.AuthnResponse}, Now={currentTime}, Expiration={expirationTime}");

                    // If user rejected or time has expired
                    // If the push message times out, then the session created for this operation needs to be
                    // cancelled.
                    string cancelSessionMessage;
                    PushStatusUpdate status;
                    // Only an explicit Rejected counts as a rejection; any other non-accepted
                    // value, and every late answer, is handled as a timeout.
                    if (request.AuthnResponse == AuthnResponse.Rejected)
                    {
                        status = PushStatusUpdate.Rejected;
                        cancelSessionMessage = Resource.GetMessage("ASAPI_PARTNER_PUSH_REJECTED_BY_USER");

                        // Set a value that will expire this session
                        tokenUser.Smsemail = currentTime.AddHours(-1).ToBinary().ToString();
                    }
                    else
                    {
                        status = PushStatusUpdate.Timedout;
                        cancelSessionMessage = Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_EXPIRED", expirationTime.ToString(CultureInfo.InvariantCulture));
                    }
                    // ResultCode is Accepted when an accepted answer arrived too late, since that
                    // case also enters this branch; otherwise it is PushAuthIdRejected.
                    CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                    {
                        Type = (int)AuditType.Default,
                        Action = (int)AuditAction.Check,
                        Severity = (int)AuditSeverity.Notice,
                        ResultCode = (ushort)(((int)request.AuthnResponse == (int)AuthnResponse.Accepted) ? ResponseStatusCode.Accepted : ResponseStatusCode.PushAuthIdRejected),
                        Result = cancelSessionMessage
                    });

                    // The reset is saved before the other devices are notified; a save failure
                    // returns at once and no update is sent.
                    tokenUser.ResetPushInfo();
                    try
                    {
                        _dbContext.PartnerUser.Update(tokenUser);
                        _dbContext.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorWithContext($"ERROR: TokenId:{request.TokenId} Error:{ex.Message}");

                        return ApiResponse.BadRequest("Error occurred while processing the request. Error = " + ex.Message, ResponseStatusCode.GeneralError);
                    }

                    // Notifies the user's other devices, passing the answering device's token; the
                    // status sent is Timedout for rejections as well as expiries. The result of
                    // the post is not checked.
                    var response = SendPushRequestUpdate(tokenUser, request.AppReqId, PushStatusUpdate.Timedout, request.MobileDeviceToken);
                    SendPushAppMessageOut(response.Data.ToJson(), _config.Server.PushServerEndPoint, out string pushMsg);

                    // The response follows the status: a timeout is a BadRequest quoting the
                    // expiry, while a rejection is a successful call reporting the user's refusal.
                    if (status == PushStatusUpdate.Timedout)
                    {
                        _log.DebugWithContext($"END: Push expired TokenId:{request.TokenId}");

                        return ApiResponse.BadRequest("VALIDATE PUSH [SENDPUSH] FAILED - Expired " + expirationTime.ToString(CultureInfo.InvariantCulture), ResponseStatusCode.GeneralError);
                    }
                    else  // Must of been rejected by the user.
                    {
                        _log.DebugWithContext($"END: Push rejected by user TokenId:{request.TokenId}");

                        return ApiResponse.OkSuccess("Push rejected by user.");
                    }
                }

                // Reset the previous pushtoken and session key since this is a new session now.
                tokenUser.ResetPushInfo();

                // Set the session alive time for the push session
                var smsOtpTimeValiditySeconds = partnerSettings.SmsotplifeTimeSeconds ?? 300;
                // The new session lifetime is counted from the request's expiry, not from now, and
                // defaults to 300 seconds here against 60 in SendPushMessage. Example: a request
                // sent at 10:00:00 with no tenant setting expires at 10:01:00; after acceptance
                // Smsemail holds 10:06:00.
                tokenUser.Smsemail = expirationTime.AddSeconds(smsOtpTimeValiditySeconds).ToBinary().ToString();
                // This save is outside the local try, so a failure here reaches the outer catch,
                // which reports the AppReqId as not validated.
                _dbContext.PartnerUser.Update(tokenUser);
                _dbContext.SaveChanges();

                try
                {
                    _log.DebugWithContext($"Updating MobilePushNotification last used date for TokenId:{request.TokenId}");

                    // Stamps the answering device's last-used date. A failure is audited and
                    // returned as PushAuthIdFailure even though the new session lifetime is
                    // already saved.
                    MobilePushNotification.UpdateMobilePushNotificationLastUsedDate(_dbContext, tokenUser, request.MobileDeviceToken);
                }
                catch (Exception ex)
                {
                    var mobileSessionUpdateFailed = Resource.GetMessage("ASAPI_REQUEST_PROCESSING_FAILED", ex.Message);
                    CymeDor.Utility.Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
                    {
                        Type = (int)AuditType.Default,
                        Action = (int)AuditAction.Check,
                        Severity = (int)AuditSeverity.Notice,
                        ResultCode = (ushort)ResponseStatusCode.PushAuthIdFailure,
                        Result = mobileSessionUpdateFailed
                    });
                    _log.ErrorWithContext($"ERROR: TokenId:{request.TokenId} Error:{ex.Message}");

                    return ApiResponse.BadRequest(mobileSessionUpdateFailed, ResponseStatusCode.PushAuthIdFailure);
                }

                _log.DebugWithContext($"END: Success TokenId:{request.TokenId}");

                return ApiResponse.OkSuccess("Authentication Id [" + request.AppReqId + "] has been validated.");
            }
            catch (Exception ex)
            {
                _log.ErrorWithContext($"ERROR: TokenId:{request.TokenId} Error:{ex.Message}");

                return ApiResponse.BadRequest("Authentication Id [" + request.AppReqId + "] cannot be validated. Error: " + ex.Message, ResponseStatusCode.GeneralError);
            }
        }

        /// <summary>
        /// Polling call for the outcome of a push. After the tenant, user, disabled and
        /// tenant-expiry checks, the result depends on whether PushToken is null. Only the null
        /// branch can return OK; a non-null token reports either expiry or waiting, both as
        /// BadRequest.
        /// </summary>
        public ApiResponse IsUserAuthenticated(IsUserPushAuthenticatedRequest request, PartnerUser authenticatedUser)
        {
            try
            {
                PartnerUser tokenUser = null;
                DateTime expirationTime;
                int partnerId = authenticatedUser.Tenant.Id;
                if (authenticatedUser.HasRole("super admin") && !string.IsNullOrWhiteSpace(request.PartnerDomain))
                {
                    partnerId = Partner.GetIdByDomainName(_dbContext, request.PartnerDomain);
                    if (partnerId <= 0)
                    {
                        return ApiResponse.BadRequest($"Unknown tenant domain '{request.PartnerDomain}'.", ResponseStatusCode.GeneralError);
                    }
                }
                var partnerSettings = PartnerSettings.GetByPartnerId(_dbContext, partnerId);
                if (partnerSettings == null)
                {
                    return ApiResponse.BadRequest("Tenant configuration not found.", ResponseStatusCode.GeneralError);
                }
                tokenUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, partnerId, request.Username);
                if (tokenUser == null)
                {
                    return ApiResponse.BadRequest("User login failure  for " + request.Username + ". Password is incorrect, account does not exist or account is disabled.", ResponseStatusCode.GeneralError);
                }
                if (tokenUser != null && tokenUser.DisabledDate != null)
                {
                    return ApiResponse.BadRequest("User account for this token is disabled.", ResponseStatusCode.GeneralError);
                }
                // The tenant's ExpirationDate, when set, is compared with local now, and a past
                // date refuses every poll for that tenant.
                if (partnerSettings.ExpirationDate != null && partnerSettings.ExpirationDate < DateTime.Now)
                {
                    return ApiResponse.BadRequest("Your account has expired on " + partnerSettings.ExpirationDate + ".  Please contact your PelreZa account representative.", ResponseStatusCode.GeneralError);
                }
                if (tokenUser.PushToken == null)  // No push token, no push session in progress...
                {
                    if (tokenUser.Smsemail != null) // Smsemail field is used to store the smsotp push information that was sent out, so if not empty and no token, something went wrong...
                    {
                        if (tokenUser.PushTokenType == null)  // The push type was not set, this should not happen, but this is a just in case.
                        {
                            return ApiResponse.BadRequest("Invalid token type " + tokenUser.PushTokenType + " for this operation.", ResponseStatusCode.GeneralError);
                        }
                        else
                        {
                            // PushTokenType holds the integer text that SendPushMessage wrote. For
                            // types 1 and 2, and for 0 when a request id is supplied,
                            // AuthnUserReqId must equal Salt exactly, including case, whereas
                            // CancelPushMessage ignores case. Other types skip this match.
                            if (tokenUser.PushTokenType.Equals("1") ||
                                tokenUser.PushTokenType.Equals("2") ||
                                (tokenUser.PushTokenType.Equals("0") && !string.IsNullOrWhiteSpace(request.AuthnUserReqId)))
                            {
                                if (!request.AuthnUserReqId.Equals(tokenUser.Salt))
                                {
                                    return ApiResponse.BadRequest("Invalid user token " + request.AuthnUserReqId, ResponseStatusCode.GeneralError);
                                }
                            }
                            // Just in case we are wating on push authentication, check the time...
                            try
                            {
                                // IsPushTokenExpired reads the binary time in Smsemail and also
                                // returns the decoded expiry for the message. An unexpired entry
                                // is consumed: the three fields are cleared and saved before the
                                // OK is returned.
                                if (CommonUtility.IsPushTokenExpired(tokenUser.Smsemail, out expirationTime))
                                {
                                    return ApiResponse.BadRequest($"VALIDATE PUSH [SENDPUSH] FAILED - Expired {expirationTime}", ResponseStatusCode.GeneralError);
                                }
                                tokenUser.Smsemail = string.Empty;
                                tokenUser.PushTokenType = string.Empty;
                                tokenUser.Salt = string.Empty;
                                try
                                {
                                    _dbContext.PartnerUser.Update(tokenUser);
                                    _dbContext.SaveChanges();
                                    return ApiResponse.OkSuccess("PUSH " + SendPushMessageDeliveryMethodUtil.ConvertToString(tokenUser.PushTokenType) + " OK");
                                }
                                catch (Exception dbEx)
                                {
                                    return ApiResponse.BadRequest("Push processing error= " + dbEx.Message, ResponseStatusCode.GeneralError);
                                }
                            }
                            catch (Exception dbEx)
                            {
                                return ApiResponse.BadRequest("Push processing error= " + dbEx.Message, ResponseStatusCode.GeneralError);
                            }
                        }
                    }
                    return ApiResponse.BadRequest("Push invalid at this time.", ResponseStatusCode.GeneralError);
                }

                // With a PushToken present the request is still outstanding; a blank Smsemail
                // means there is no expiry to judge it by.
                if (string.IsNullOrWhiteSpace(tokenUser.Smsemail))
                {
                    return ApiResponse.BadRequest("Push invalid at this time.", ResponseStatusCode.GeneralError);
                }
                // An expired entry has Smsemail, PushTokenType and Salt cleared and saved, but
                // PushToken is left as is. Later polls therefore land in this branch again, find
                // Smsemail blank and get the invalid response.
                if (CommonUtility.IsPushTokenExpired(tokenUser.Smsemail, out expirationTime))
                {
                    tokenUser.Smsemail = string.Empty;
                    tokenUser.PushTokenType = string.Empty;
                    tokenUser.Salt = string.Empty;
                    try
                    {
                        _dbContext.PartnerUser.Update(tokenUser);
                        _dbContext.SaveChanges();
                        return ApiResponse.BadRequest($"VALIDATE PUSH [SENDPUSH] FAILED - Expired {expirationTime}", ResponseStatusCode.GeneralError);
                    }
                    catch (Exception dbEx)
                    {
                        return ApiResponse.BadRequest("Push processing error= " + dbEx.Message, ResponseStatusCode.GeneralError);
                    }
                }
                // The request is still within its window, so the caller should poll again. This is
                // a BadRequest like the failures, so only the message text tells it apart.
                return ApiResponse.BadRequest("Waiting for user to authenticate themselves on thier mobile device.", ResponseStatusCode.GeneralError);
            }
            catch (Exception ex)
            {
                return ApiResponse.BadRequest("Error occurred while processing the request. Error = " + ex.Message, ResponseStatusCode.GeneralError);
            }
        }

        /// <summary>
        /// Returns one type of registered push token for a user, passing the device id and
        /// requesting token through to GetPushNotificationList. A null list from the lookup becomes
        /// a null array rather than an empty one.
        /// </summary>
        public string[] GetPushTokensJson(int partnerId, int partnerUserId, int pushType, int deviceId, string requestingMobileToken = null)
        {
            var tokenList = MobilePushNotification.GetPushNotificationList(_dbContext, partnerId, partnerUserId, null, pushType, deviceId, requestingMobileToken);
            if (tokenList == null)
            {
                return null;
            }
            return tokenList.ToArray();
        }

        #region Private Methods

        /// <summary>
        /// Generates the JSON payload for the PelreZa push server to send the mobile token a push message to the mobile device indicating
        /// that the authentication request was cancelled since it already exists on another device.
        /// </summary>
        /// <param name="tokenUser">The token user</param>
        /// <param name="appReqId">The push authentiation request ID</param>
        /// <param name="statusUpdate">The type of update status for the push auth request.</param>
        /// <param name="mobileDeviceToken">The device token that the push notification server knows the mobile device by. This device will not receive the notification because it is where the user canceled the request.</param>
        /// <returns>Returns a ApiResponse with the JSON request string.</returns>
        private ApiResponse SendPushRequestUpdate(PartnerUser tokenUser, string appReqId, PushStatusUpdate statusUpdate, string mobileDeviceToken)
        {
            // Builds, but does not send, a tap_auth_push_update message for every registered APNs
            // and FCM token of the user. CancelPushMessage and PushResponse post it through
            // SendPushAppMessageOut.
            _log.DebugWithContext($"START: AppReqId:{appReqId}, StatusUpdate:{statusUpdate}, MobileDeviceToken:{mobileDeviceToken}");

            var apnsTokenList = MobilePushNotification.GetApnsPushTokenList(_dbContext, tokenUser);
            var fcmTokenList = MobilePushNotification.GetFcmPushTokenList(_dbContext, tokenUser);

            // If there are no registered push tokens for this user, then there is nothing to send a message to and
            // it should be noted that it was not sent since no tokens exist.
            if (apnsTokenList.Count == 0 && fcmTokenList.Count == 0)
            {
                // With no tokens this returns success with no Data; CancelPushMessage detects that
                // by the null Data and returns this response as it is.
                return ApiResponse.OkSuccess("The user does not have any other registered push tokens.");
            }

            // Only send the push message to alert the other devices that the request is not necessary anymore.  This
            // is a best effort.
            var deviceName = MobilePushNotification.FindMobileDeviceNameByToken(_dbContext, mobileDeviceToken);
            // The update names the request by appReqId and carries the status text from
            // PushStatusUpdateExtension. UpdatedByDevice falls back to unknown when the token
            // matches no device name.
            var payload = new SendPushMessage
            {
                Type = "send_push_message",
                FcmRegistrationTokenList = fcmTokenList,
                ApnsDeviceTokenList = apnsTokenList,
                Payload = new SendPushMessagePayload
                {
                    PushRequest = new MfaPushRequest
                    {
                        Type = "tap_auth_push_update",
                        AppReqId = appReqId,
                        StatusUpdate = PushStatusUpdateExtension.ConvertToString(statusUpdate),
                        UpdatedByDevice = deviceName ?? "unknown"
                    }
                }
            };

            // The cancel-OK audit entry is written here, when the payload is built, before any
            // post to the push server has been tried.
            var message = Resource.GetMessage("ASAPI_PARTNER_CREATE_SENDPUSHCANCEL_OK");
            Log.Audit(_dbContext, new PartnerUserAudit(tokenUser)
            {
                Type = (int)AuditType.Default,
                Action = (int)AuditAction.Check,
                Severity = (int)AuditSeverity.Info,
                ResultCode = 0,
                Result = message
            });
            return ApiResponse.OkSuccess(message, payload);
        }

        /// <summary>
        /// Posts a message to the push server and reports the outcome through errorMessage, which
        /// every path assigns. On a 2xx reply the body is read into errorMessage and then parsed,
        /// and the call succeeds unless the parsed body has an errorCode other than 0.
        /// </summary>
        private bool
            SendPushAppMessageOut(string message, string authPushServerUrl, out string errorMessage)
        {
            try
            {
                dynamic responseToken;
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        var httpRequestMessage = new HttpRequestMessage();
                        httpRequestMessage.RequestUri = new Uri(authPushServerUrl);
                        httpRequestMessage.Method = HttpMethod.Post;
                        httpRequestMessage.Content = new StringContent(message, Encoding.UTF8, "application/json");
                        // SendAsync and ReadAsStringAsync are waited on synchronously through
                        // Result, so the calling thread blocks until the push server replies.
                        var httpResponseMessage = client.SendAsync(httpRequestMessage).Result;

                        if (httpResponseMessage.IsSuccessStatusCode)
                        {
                            errorMessage = httpResponseMessage.Content.ReadAsStringAsync().Result;
                        }
                        else
                        {
                            // A non-2xx status returns false with the URL and status code, without
                            // reading the body.
                            errorMessage =
                                $"Failure to connect to the push server.\n{authPushServerUrl}.\n(Status: {httpResponseMessage.StatusCode})";
                            return false;
                        }
                    }
                }
                catch (Exception connectEx)
                {
                    errorMessage = "Failure to connect to " + authPushServerUrl + "\n" + connectEx.Message;
                    return false;
                }

                // errorMessage holds the response body at this point. {"errorCode":0} succeeds,
                // and so does a body with no errorCode. {"errorCode":5,"errorMessage":"x"} returns
                // false with text ending "x (5)".
                responseToken = JsonConvert.DeserializeObject(errorMessage);

                if (responseToken["errorCode"] != null &&
                    (responseToken["errorCode"].ToString() != "0"))
                {
                    errorMessage =
                        $"Failure sending push message.\n{responseToken["errorMessage"]} ({responseToken["errorCode"]})";
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // Reached when the body cannot be parsed or indexed by name, for example plain
                // text or a JSON array.
                errorMessage = "Failure processing the push server response.";
                return false;
            }
        }

        /// <summary>
        /// Sends the SMS question or places the voice call through Twilio, using the tenant's
        /// gateway credentials and sender number. Voice calls also store a fresh code in the user's
        /// Iv field. The two app methods return an OK that states they are unsupported, and any
        /// other method returns BadRequest.
        /// </summary>
        private ApiResponse SendPushSmsMessageOut(Partner partner, PartnerUser tokenUser,
            PartnerSettings partnerSettings, string pushMessage, PushDeliveryMethod deliveryMethod, string appName)
        {
            var pushUrl = string.Empty;
            if (deliveryMethod == PushDeliveryMethod.PushSmsQuestion || deliveryMethod == PushDeliveryMethod.PushVoice)
            {
                try
                {
                    // SMS text is cut to its first 160 characters, so a 200-character question
                    // loses its last 40. Voice text is not cut.
                    if (deliveryMethod == PushDeliveryMethod.PushSmsQuestion && pushMessage.Length > 160)
                    {
                        pushMessage = pushMessage.Substring(0, 160);
                    }
                    // Only provider value 2 is accepted. Any other value, including none, returns
                    // the invalid-provider response before any URL or client is built.
                    int? smsProvider = (int?)partner.SmsGatewayProvider;
                    if (smsProvider != 2)
                    {
                        return ApiResponse.BadRequest("OTP SMS message failed. Invalid SMS provider.", ResponseStatusCode.GeneralError);
                    }
                    else
                    {
                        // When both URLs are configured, ServerURL is assigned last and wins. With
                        // neither set, the base stays empty and the next step turns it into "/".
                        if (_config.Authorization.ProxyServerURL != null) pushUrl = _config.Authorization.ProxyServerURL;
                        if (_config.Authorization.ServerURL != null) pushUrl = _config.Authorization.ServerURL;
                    }

                    // Ensures the base ends with a slash before the listener page name is
                    // appended.
                    pushUrl = pushUrl.EndsWith("/") ? pushUrl : pushUrl + "/";

                    // The REST client uses the tenant's gateway user name and password and an HTTP
                    // client built from the application settings. It is passed explicitly to both
                    // the message request and the call request.
                    var twilioRestClient = new TwilioRestClient(partner.SmsGatewayUserName, partner.SmsGatewayPassword, httpClient: TwilioGateway.HttpClient(_config));
                    var senderNumber = CommonUtility.StripSpecialCharsFromPhone(partner.SmsGatewayProviderSpecific2);
                    var receiverNumber = CommonUtility.StripSpecialCharsFromPhone(tokenUser.CellPhone);
                    if (deliveryMethod == PushDeliveryMethod.PushSmsQuestion)
                    {
                        // The SMS goes to the user's CellPhone, which holds the alternate address
                        // when one was given, and is sent from the tenant's
                        // SmsGatewayProviderSpecific2 number.
                        MessageResource.Create(to: new PhoneNumber(tokenUser.CellPhone),
                            from: new PhoneNumber(partner.SmsGatewayProviderSpecific2),
                            body: pushMessage,
                            client: twilioRestClient);
                    }
                    else
                    {
                        // Random code identifying this call; it goes into the listener URL as id
                        // and is saved in Iv after the call is placed.
                        var voiceCode = Password.GenerateRandomAccessKey(3, 5, '-');
                        var voiceNow = DateTime.Now.ToString(CultureInfo.InvariantCulture);

                        // Include the id parameter that the listener will use to pull down the session cookie.
                        pushUrl = pushUrl + "Listener.aspx?id=" + HttpUtility.UrlEncode(voiceCode);

                        // The signature covers the code, the tenant's string form and the
                        // timestamp text, joined in that order; the same timestamp text is also
                        // sent as dt.
                        var sig = EncryptionTools.CreateSignature(voiceCode + partner?.ToString() + voiceNow);

                        var voiceMessage = pushMessage;
                        if (string.IsNullOrEmpty(pushMessage))
                        {
                            voiceMessage = "Press # to approve access. Press 3 to cancel";
                        }

                        // dt and msg are ASCII bytes encoded as Base64Url, so the final URL has
                        // the shape base/Listener.aspx?id=…&sig=…&dt=…&msg=…&i=1. ASCIIEncoding
                        // turns characters outside ASCII in the message into question marks.
                        var encoder = new System.Text.ASCIIEncoding();
                        pushUrl = pushUrl + "&sig=" + sig;
                        pushUrl = pushUrl + "&dt=" + Base64Url.Encode(encoder.GetBytes(voiceNow));
                        pushUrl = pushUrl + "&msg=" + Base64Url.Encode(encoder.GetBytes(voiceMessage));
                        pushUrl = pushUrl + "&i=1";

                        // Also initialises the library's static default client with the same
                        // credentials, although the call below passes twilioRestClient explicitly.
                        Twilio.TwilioClient.Init(partner.SmsGatewayUserName, partner.SmsGatewayPassword);
                        // The call is placed from the tenant number to CellPhone, and the service
                        // fetches its call instructions from pushUrl.
                        CallResource.Create(new PhoneNumber(tokenUser.CellPhone),
                            new PhoneNumber(partner.SmsGatewayProviderSpecific2),
                            url: new Uri(pushUrl), client: twilioRestClient);

                        try
                        {
                            // Iv is saved only after the call request returns. If saving fails,
                            // the call has already been placed and the error response quotes the
                            // code.
                            tokenUser.Iv = voiceCode;
                            _dbContext.PartnerUser.Update(tokenUser);
                            // An alternate address serves this call only; the stored mobile number stays
                            _dbContext.Entry(tokenUser).Property(user => user.CellPhone).IsModified = false;
                            _dbContext.SaveChanges();
                        }
                        catch (Exception dbEx)
                        {
                            return ApiResponse.BadRequest("Push [VOICECALL] message failed. Error updating database with internal signature [" + voiceCode + "].  Error = " + dbEx.Message, ResponseStatusCode.GeneralError);
                        }
                    }
                    // The success text quotes CellPhone as used for this send, so an alternate
                    // address appears here instead of the stored number.
                    return ApiResponse.OkSuccess($"PUSH message sent to [{tokenUser.CellPhone}][{SendPushMessageDeliveryMethodExtension.ConvertToString(deliveryMethod)}].  Status = OK ");
                }
                catch (Exception)
                {
                    // Any exception from the gateway or from URL building is reduced to this
                    // generic text, and the exception message is not included.
                    return ApiResponse.BadRequest("Processing send message request failed.  See system log for details.", ResponseStatusCode.GeneralError);
                }
            }
            else if (deliveryMethod == PushDeliveryMethod.PushAppQuestion || deliveryMethod == PushDeliveryMethod.PushAppFidoU2F)
            {
                // The app methods are answered with an OK status that says they are unsupported,
                // not with an error.
                return ApiResponse.OkSuccess("This request [" + SendPushMessageDeliveryMethodExtension.ConvertToString(deliveryMethod) + "] is not supported.");
            }

            return ApiResponse.BadRequest("Processing send message request failed.  See system log for details.", ResponseStatusCode.GeneralError);
        }
        #endregion
    }
}
