/*
 * Issues, delivers and checks one-time passcodes for a tenant's users and their token devices, and
 * binds a token to a user once the token's codes have been proven. OtpRequest generates a code and
 * stores it on the device with an expiry. It then sends the code by SMS or e-mail, or places a
 * voice call whose callback URL carries the code. OtpValidate and ValidateOtpInternal each walk a
 * set of devices in the same order: pending push approvals, stored sent or temporary codes, then
 * HOTP, TOTP, matrix or OCRA checks, writing audit rows and used-code records through the shared
 * database context. OtpActivate and OtpSync set two instance fields and then run
 * ValidateOtpInternal once or twice before marking the device enabled and assigned. Time-based
 * checks go through GetCurrentTimeCounter, which reads an NTP server when one is configured and
 * otherwise, or on any NTP error, uses the local UTC clock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using log4net;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Http;
using SolvoVex.Constant;
using System.Net.Http;
using Org.BouncyCastle.Utilities.Encoders;
using CymeDor.Utility;
using CymeDor.Logging;
using System.Security.Cryptography;
using System.Net;
using System.Web;
using Microsoft.EntityFrameworkCore;
using CymeDor.Constants;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.Asn1.Cms;
using SolvoVex.Entity;
using EncryptionTools = DalsaRo.Crypto.EncryptionTools;
using CymeDor.Models;
using DalsaRo.Configuration;
using DalsaRo.Extension;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using OathAuthenticationApi = DalsaRo.Crypto.OathAuthenticationApi;
using Password = DalsaRo.Crypto.Password;
using KeyManagement = DalsaRo.Crypto.KeyManagement;
using Twilio.Clients;
using Twilio.Rest.Lookups.V1;
using CymeDor.Models.Otp;

namespace CymeDor.Services
{
    /// <summary>
    /// Holds an injected database context and settings, plus two mutable fields that OtpActivate
    /// and OtpSync set before validating. Nothing in the class resets those fields, so one instance
    /// carries their values into later calls made on the same object.
    /// </summary>
    public class OtpService : CymeDor.Services.IOtpService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(OtpService));

        /// <summary>
        /// Unix epoch in UTC; GetCurrentEpoch subtracts it from DateTime.UtcNow, so both operands
        /// are UTC and the difference is plain seconds since 1970 with no time-zone offset mixed
        /// in.
        /// </summary>
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// EF Core context used for every read, write and audit entry in the class; entities
        /// attached or saved in one branch are tracked by the same context for the rest of that
        /// call.
        /// </summary>
        private readonly SolvoVex.Context.SolvoVexContext _dbContext;
        /// <summary>
        /// Supplies the OTP settings (NTP server, callback URLs, drift and max-use switches) and
        /// the default e-mail sender details. It is also handed to KeyMangement and to the Twilio
        /// HTTP client factory.
        /// </summary>
        private readonly IAppSettings appSettings;

        /// <summary>
        /// Forward and backward step count that replaces the default TOTP half-width of 5 in both
        /// TOTP branches when _validateWindowOverride is true.
        /// </summary>
        private readonly short _timeWindowOverideUnits;

        // Validate OTP override is used to determine if OTP is being validated as part of activation
        // or is being validated as part of an OTP authentication event (e.g. real-time authentication).
        private bool _validateAsPartOfActivate = false;
        /// <summary>
        /// When true, both TOTP branches take their window half-width from _timeWindowOverideUnits
        /// and ignore the device's TimeDrift value.
        /// </summary>
        private readonly bool _validateWindowOverride;

        // Validate OTP override is set by certain functions to override the default audit actions to
        // be specific to their function.
        private CymeDor.Constants.AuditAction _validateOtpOverride;


        /**
         * Constructor
         */
        public OtpService(
            SolvoVex.Context.SolvoVexContext dbContext,
            DalsaRo.Configuration.IAppSettings config
           )
        {
            // The context is supplied from outside and is not disposed anywhere in this class, so
            // its lifetime stays with whoever created it.
            _dbContext = dbContext;
            appSettings = config;
        }


        /*
         * Generate and send new OTP
         */
        public CymeDor.Models.ApiResponse OtpRequest(string deliveryMethod, CymeDor.Models.Otp.SendOtpRequest request, SolvoVex.Entity.Partner tenant)
        {
            // Checks run in a fixed order: tenant, username, device and user lookups, partner
            // settings, then user state. Each failure returns a BadRequest before any code is
            // generated or any push state is touched.
            if (tenant == null)
            {
                return Models.ApiResponse.BadRequest("Unauthorized", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }

            // Only a null Username is rejected here; an empty string passes this test and is left
            // to the LoginName lookup below.
            if (request.Username == null)
            {
                Models.ApiResponse response = Models.ApiResponse.BadRequest("Unauthorized", CymeDor.Constants.ResponseStatusCode.GeneralError);
                return response;
            }

            // The device is found by printed serial number within the tenant; if several rows
            // share that serial in the tenant, FirstOrDefault takes whichever row the database
            // returns first.
            var identifiedDevice = _dbContext.Device.FirstOrDefault<Device>(
                x => x.PrintedSerialNumber == request.DeviceSerialNumber
                  && x.PartnerId == tenant.Id);

            // The user must have the requested login name and must also be the device's assigned
            // user. A username paired with someone else's serial therefore yields null and the
            // Unidentified user response.
            PartnerUser identifiedUser = identifiedDevice == null ? null : _dbContext.PartnerUser.FirstOrDefault<PartnerUser>(
                x => x.LoginName == request.Username
                  && x.Id == identifiedDevice.AssignedPartnerUserId);

            // Partner settings supply the SMS and e-mail OTP lifetimes and the key manager used
            // for e-mail delivery, so a tenant with no settings row cannot request codes at all.
            PartnerSettings settings = _dbContext.PartnerSettings.FirstOrDefault<PartnerSettings>(x => x.PartnerId == tenant.Id);
            if (settings == null)
            {
                return CymeDor.Models.ApiResponse.BadRequest("No configuration present", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }

            // A missing device also ends here, because identifiedUser is looked up only when a
            // device was found.
            if (identifiedUser == null)
            {
                return Models.ApiResponse.BadRequest("Unidentified user", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }

            // Any non-null DisabledDate counts as disabled, whether that date lies in the past or
            // the future.
            if (identifiedUser.DisabledDate != null)
            {
                return Models.ApiResponse.BadRequest("User currently disabled", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }

            // Clear any pending push requests
            identifiedUser.ResetPushInfo(_dbContext);

            // Contact details start as the stored user values; the alternate-address step below
            // can replace one of them for this request without changing the user record.
            string cellphone = identifiedUser.CellPhone;
            string email = identifiedUser.Email;
            // Six digits is used for one-way e-mail and text-message devices. Every other OTP type
            // takes the device's configured OtpLength, for example 8 for a device stored with
            // length 8.
            int otpLength = 6;
            // Converts the stored integer to the enum through its string form; a numeric string
            // with no matching enum member still parses, giving an enum value with no name.
            OtpType otpType = (OtpType)Enum.Parse(typeof(OtpType), identifiedDevice.OtpType.ToString());

            if (identifiedDevice.OtpType != (int)OtpType.EmailOneWay && identifiedDevice.OtpType != (int)OtpType.TextMessageOneWay)
            {
                otpLength = identifiedDevice.OtpLength;
            }

            // The same generated code is used by whichever delivery branch runs and is the value
            // stored in the device's SendOtp field.
            string otp = CymeDor.Utility.CryptoUtility.GenerateOtp(otpLength);

            // The alternate address applies only to sms and email delivery; the call branch dials
            // identifiedUser.CellPhone directly.
            if (!string.IsNullOrEmpty(request.AlternateAddress))
            {
                if (deliveryMethod == "sms")
                {
                    if (request.AlternateAddress != null)
                    {
                        cellphone = request.AlternateAddress;
                    }
                }
                else if (deliveryMethod == "email")
                {
                    if (request.AlternateAddress != null)
                    {
                        email = request.AlternateAddress;
                    }
                }
            }

            // The key manager is built from partner settings plus the application settings; in
            // this method only the e-mail branch passes it on, to EmailUtility.SendEmail.
            KeyManagement keyMgr = settings.KeyMangement(appSettings);

            if (deliveryMethod == "sms")
            {
                // A provider value of -1 is answered with the no-provider error; Twilio is the
                // only provider with a sending path in this method.
                if (tenant.SmsGatewayProvider == -1)
                {
                    return CymeDor.Models.ApiResponse.BadRequest("No SMS provider configured.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }
                else if (tenant.SmsGatewayProvider == (int)SmsGatewayProvider.Twilio)
                {
                    //Calculates expiration for single-use OTPs.
                    var secondsOtpValid = 180;
                    // Lifetime falls back to 180 seconds when SmsotplifeTimeSeconds is null. A
                    // setting of 300 makes the code expire 300 seconds after this request.
                    if (settings.SmsotplifeTimeSeconds != null)
                        secondsOtpValid = (int)settings.SmsotplifeTimeSeconds;

                    // Expiry is computed from DateTime.Now, so the value stored in
                    // SendOtpExpirationDate is a local-time timestamp, not UTC.
                    var expirationDate = DateTime.Now;
                    expirationDate = expirationDate.AddSeconds(secondsOtpValid);

                    // The Twilio client is built from the tenant's gateway user name and password,
                    // and uses the HTTP client returned by TwilioGateway.HttpClient for the
                    // application settings.
                    var twilioClient = new TwilioRestClient(tenant.SmsGatewayUserName, tenant.SmsGatewayPassword, httpClient: CymeDor.Utility.TwilioGateway.HttpClient(appSettings));

                    //Sends the OTP to the customer's trusted number.
                    String fromNumber = tenant.SmsGatewayProviderSpecific2;
                    String toNumber = cellphone;
                    var dateTime = DateTime.Now;
                    string dateTimeStr = dateTime.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    // Template markers: %name% becomes the user's first name and %otp% becomes the
                    // code; %crlf% would become a newline, but this literal contains none.
                    string messageTemplate = "%name%, your OTP is %otp%";

                    // If FirstName is null, String.Replace with a null replacement removes the
                    // marker, so the text reads ", your OTP is " followed by the code.
                    messageTemplate = messageTemplate.Replace("%name%", identifiedUser.FirstName);
                    messageTemplate = messageTemplate.Replace("%otp%", otp);
                    messageTemplate = messageTemplate.Replace("%crlf%", "\n");

                    // The SMS goes out before the code is stored, so the device row is updated
                    // only when Create returns without throwing. An exception from Create leaves
                    // this method without saving.
                    MessageResource message = MessageResource.Create(
                         to: new Twilio.Types.PhoneNumber(toNumber),
                         @from: new Twilio.Types.PhoneNumber(fromNumber),
                         body: messageTemplate,
                         client: twilioClient); // pass in the custom client

                    // Attach followed by setting the state to Modified marks every column of the
                    // device as changed. SaveChanges therefore writes the whole row, not just
                    // SendOtp and its expiry.
                    _dbContext.Device.Attach(identifiedDevice);
                    identifiedDevice.SendOtp = otp;
                    identifiedDevice.SendOtpExpirationDate = expirationDate;
                    _dbContext.Entry(identifiedDevice).State = EntityState.Modified;
                    _dbContext.SaveChanges();
                }
            }
            else if (deliveryMethod == "email")
            {
                // E-mail is sent only for OTP types accepted by OtpTypeExtension.IsValidOtpType;
                // other types get an InvalidDeviceOtpType audit row instead.
                if (OtpTypeExtension.IsValidOtpType(otpType))
                {
                    //Calculates expiration for single-use OTPs.
                    var secondsOtpValid = 180;
                    // Same 180-second default as SMS, but taken from EmailOtplifeTimeSeconds when
                    // the partner has set it.
                    if (settings.EmailOtplifeTimeSeconds != null)
                        secondsOtpValid = (int)settings.EmailOtplifeTimeSeconds;

                    var expirationDate = DateTime.Now;
                    expirationDate = expirationDate.AddSeconds(secondsOtpValid);

                    // The replacement chain below handles both marker styles, <name/> with %name%
                    // and <otp/> with %otp%; with this literal only %otp% changes anything.
                    var emailTemplate = "Your OTP is %otp%";

                    // A null first name is replaced with an empty string explicitly before the
                    // name markers are substituted.
                    if (identifiedUser.FirstName != null)
                    {
                        var templateFieldValue = identifiedUser.FirstName;
                        emailTemplate = emailTemplate.Replace("<name/>", templateFieldValue);
                        emailTemplate = emailTemplate.Replace("%name%", templateFieldValue);
                    }
                    else
                    {
                        emailTemplate = emailTemplate.Replace("<name/>", "");
                        emailTemplate = emailTemplate.Replace("%name%", "");
                    }

                    // The search text is the bare word crlf, without percent signs, so each
                    // occurrence of those four letters in the template becomes a newline.
                    emailTemplate = emailTemplate.Replace("crlf", "\n");
                    emailTemplate = emailTemplate.Replace("<otp/>", otp);
                    emailTemplate = emailTemplate.Replace("%otp%", otp);

                    try
                    {
                        // ReceiverName joins first and last name with a space; with a null first
                        // name it begins with a space followed by the last name.
                        var message = new SendEmailRequest
                        {
                            ToEmailAddress = email,
                            ReceiverName = $"{identifiedUser.FirstName ?? string.Empty} {identifiedUser.LastName}",
                            SendEmailFormat = false,
                            EmailBody = emailTemplate,
                            EmailSubject = "Your One-Time Passcode",
                            SenderName = this.appSettings.Email.DefaultFromEmailName ?? "Administrator",
                            FromEmailAddress = this.appSettings.Email.DefaultFromEmailAddress ?? "noreply@otp-service.example"
                        };

                        // When the tenant has no SmtpServer, the application settings are passed
                        // to EmailUtility.SendEmail; when it has one, null is passed in their
                        // place.
                        if (tenant.SmtpServer == null)
                        {
                            CymeDor.Utility.EmailUtility.SendEmail(_dbContext, message, tenant.Id, keyMgr, appSettings);
                        }
                        else
                        {
                            CymeDor.Utility.EmailUtility.SendEmail(_dbContext, message, tenant.Id, keyMgr, null);
                        }

                        // The code is stored only after SendEmail returns. A send that throws
                        // leaves any earlier SendOtp and expiry on the device unchanged.
                        _dbContext.Device.Attach(identifiedDevice);
                        identifiedDevice.SendOtp = otp;
                        identifiedDevice.SendOtpExpirationDate = expirationDate;
                        _dbContext.Entry(identifiedDevice).State = EntityState.Modified;
                        _dbContext.SaveChanges();
                    }
                    catch (Exception exc)
                    {
                        // The caught exception may come from sending or from saving. Either way
                        // the message is logged, a severity-4 audit is written, and EmailSendError
                        // is returned.
                        _log.ErrorWithContext(exc.Message);
                        _dbContext.Audit(new PartnerUserAudit(identifiedUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)CymeDor.Constants.AuditAction.AuthenticatePartnerUserToken,
                            Severity = 4,
                            ResultCode = (int)ResponseStatusCode.EmailSendError,
                            Result = "Sending OTP via email failed."
                        });
                        return Models.ApiResponse.BadRequest("Sending OTP via email failed.", CymeDor.Constants.ResponseStatusCode.EmailSendError);
                    }

                    // The success audit is written only after the try block completes, that is
                    // after both sending and saving have succeeded.
                    _dbContext.Audit(new PartnerUserAudit(identifiedUser, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)CymeDor.Constants.AuditAction.AuthenticatePartnerUserToken,
                        Severity = 1,
                        ResultCode = (int)ResponseStatusCode.Success,
                        Result = "OTP Sent via email."
                    });
                }
                else
                {
                    // An OTP type that IsValidOtpType rejects is recorded with
                    // InvalidDeviceOtpType at severity 4, and no e-mail is sent.
                    _dbContext.Audit(new PartnerUserAudit(identifiedUser, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)CymeDor.Constants.AuditAction.AuthenticatePartnerUserToken,
                        Severity = 4,
                        ResultCode = (int)ResponseStatusCode.InvalidDeviceOtpType,
                        Result = "Invalid OTP Type."
                    });
                }
            }
            else if (deliveryMethod == "call")
            {
                //Prepares the call if all tests are passed.
                if (OtpTypeExtension.IsValidOtpType(otpType))
                {
                    // Call expiry reuses the SMS lifetime setting when present but defaults to 60
                    // seconds, not the 180 used by the SMS and e-mail branches.
                    DateTime expirationDate = DateTime.Now;

                    // callDateTime is the single timestamp used both inside the signature and,
                    // Base64Url-encoded, as the dt parameter, so the two always carry the same
                    // text.
                    string callDateTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    // Generate random user id
                    string fUserId = DalsaRo.Crypto.Password.GenerateRandomAccessKey(3, 5, '-');

                    // Example: with SmsotplifeTimeSeconds 120 the call's code expires 120 seconds
                    // after this request; with the setting null it expires after 60.
                    if (settings.SmsotplifeTimeSeconds != null)
                        expirationDate = expirationDate.AddSeconds((int)settings.SmsotplifeTimeSeconds);
                    else
                        expirationDate = expirationDate.AddSeconds(60);

                    // CallListenerUrl takes priority, and ServerUrl is used when it is null. The
                    // next line adds a trailing slash only when missing, so a base with or without
                    // a final slash gives the same Listener.aspx address.
                    string voiceCallAccessPointUrl = this.appSettings.OTP.CallListenerUrl ?? this.appSettings.OTP.ServerUrl;
                    voiceCallAccessPointUrl = voiceCallAccessPointUrl.EndsWith("/") ? voiceCallAccessPointUrl : voiceCallAccessPointUrl + "/";
                    // The random id is URL-encoded into the id parameter, which starts the query
                    // string; every later parameter is appended with an ampersand.
                    string voicecall_ws_url = voiceCallAccessPointUrl + "Listener.aspx?id=" + HttpUtility.UrlEncode(fUserId);

                    // The signature covers the random id, the gateway password, the tenant's
                    // AuthServerLoginName and the timestamp, concatenated without separators in
                    // that order. Changing the order or any part changes the signature.
                    string signature = EncryptionTools.CreateSignature(fUserId + tenant.SmsGatewayPassword + tenant.AuthServerLoginName + callDateTime);

                    // dt and msg are the ASCII bytes of the timestamp and the OTP,
                    // Base64Url-encoded so they can travel as query-string values without further
                    // escaping.
                    var encoding = new System.Text.ASCIIEncoding();
                    voicecall_ws_url += $"&sig={signature}";

                    // Client is expecting Listener.aspx?id=ABC123&sig=XYZ&dt=TIME_BASE64URL&msg=OTP_BASE64URL&i=0
                    voicecall_ws_url += $"&dt={CymeDor.Utility.Base64Url.Encode(encoding.GetBytes(callDateTime))}";
                    voicecall_ws_url += $"&msg={CymeDor.Utility.Base64Url.Encode(encoding.GetBytes(otp))}";
                    voicecall_ws_url += $"&i=0";

                    // Creates the call and saves the used OTP to the database
                    TwilioClient.Init(tenant.SmsGatewayUserName, tenant.SmsGatewayPassword);
                    // The call is placed through a new TwilioRestClient built from the tenant
                    // credentials. Twilio requests voicecall_ws_url when the call connects, so the
                    // URL must be complete before Create runs.
                    var call = CallResource.Create(
                        to: new Twilio.Types.PhoneNumber(identifiedUser.CellPhone),
                        from: new Twilio.Types.PhoneNumber(tenant.SmsGatewayProviderSpecific2),
                        url: new Uri(voicecall_ws_url),
                        client: new TwilioRestClient(tenant.SmsGatewayUserName, tenant.SmsGatewayPassword, httpClient: CymeDor.Utility.TwilioGateway.HttpClient(appSettings)));

                    // Database updates follow call creation. The device receives SendOtp and its
                    // expiry, then the user's Iv column receives the random id from the callback
                    // URL, each with its own SaveChanges.
                    try
                    {
                        _dbContext.Device.Attach(identifiedDevice);
                        identifiedDevice.SendOtp = otp;
                        identifiedDevice.SendOtpExpirationDate = expirationDate;
                        _dbContext.Entry(identifiedDevice).State = EntityState.Modified;
                        _dbContext.SaveChanges();

                        _dbContext.PartnerUser.Attach(identifiedUser);
                        identifiedUser.Iv = fUserId;
                        _dbContext.Entry(identifiedUser).State = EntityState.Modified;
                        _dbContext.SaveChanges();
                    }
                    catch (Exception)
                    {
                        return CymeDor.Models.ApiResponse.BadRequest($"Placing outgoing call failed.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                    }
                }
            }
            return Models.ApiResponse.OkSuccess("OTP Generated successfully", null);
        }


        /**
         * Validate OTP
         */
        public CymeDor.Models.ApiResponse OtpValidate(CymeDor.Models.Otp.ValidateOtpRequest request, SolvoVex.Entity.Partner tenant, int offlineCodeCount = 0)
        {
            // Logs the start of the OTP validation request at debug level.
            _log.DebugWithContext($"START");

            // At least one of Username or Psn is required. With a Username the user's devices are
            // searched; with only a Psn the tenant's devices are searched by serial number.
            if (string.IsNullOrWhiteSpace(request.Username) && string.IsNullOrWhiteSpace(request.Psn))
            {
                string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_LOGIN_DEVICE_FAILURE");
                _dbContext.Audit(new PartnerUserAudit(tenant.Id, null)
                {
                    Type = (int)AuditType.User,
                    Action = (int)AuditAction.ValidateOtp,
                    Severity = 2,
                    ResultCode = (int)ResponseStatusCode.PartnerUserLoginFailed,
                    Result = responseMessage.AppendIp(tenant.ConnectedServerIp)
                });
                return CymeDor.Models.ApiResponse.Unauthorized(responseMessage, Constants.ResponseStatusCode.PartnerUserLoginFailed);
            }

            // tenant.Settings is used below for the expiry check and the key manager, so a missing
            // settings object is rejected before either.
            if (tenant.Settings == null)
            {
                return CymeDor.Models.ApiResponse.BadRequest("Invalid partner", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }

            // An expired partner account is recorded with a severity-3 PartnerExpired audit entry
            // that includes the connected server IP.
            if (tenant.Settings.IsExpired())
            {
                string expMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_ACCOUNT_EXPIRED", tenant.Settings.ExpirationDate.ToString());
                _dbContext.Audit(new PartnerUserAudit(tenant.Id, null)
                {
                    Type = (int)AuditType.User,
                    Action = (int)AuditAction.ValidateOtp,
                    Severity = 3,
                    ResultCode = (int)ResponseStatusCode.PartnerExpired,
                    Result = expMsg.AppendIp(tenant.ConnectedServerIp)
                });
            }

            // The key manager derived from partner settings is passed to every HOTP, TOTP, OCRA
            // and offline-code generation call below.
            KeyManagement keyMgr = tenant.Settings.KeyMangement(appSettings);

            // Look up existing user.
            PartnerUser existingUser = null;
            if (!string.IsNullOrWhiteSpace(request.Username))
            {
                existingUser = PartnerUser.GetByUsername(_dbContext, tenant,
                    request.Username,
                    false);
                // Unknown and disabled users get different status codes, PartnerUserLoginFailed
                // and PartnerUserLoginDisabled. Only the unknown-user case is returned as
                // Unauthorized; the disabled case is a BadRequest.
                if (existingUser == null)
                {
                    string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_LOGIN_FALURE", request.Username);
                    _dbContext.Audit(new PartnerUserAudit(tenant.Id, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)AuditAction.ValidateOtp,
                        Severity = 4,
                        ResultCode = (int)ResponseStatusCode.PartnerUserLoginFailed,
                        Result = responseMessage
                    });
                    return CymeDor.Models.ApiResponse.Unauthorized(responseMessage, Constants.ResponseStatusCode.PartnerUserLoginFailed);
                }
                if (existingUser.IsDisabled())
                {
                    string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_ACCOUNT_DISABLED", request.Username);
                    _dbContext.Audit(new PartnerUserAudit(tenant.Id, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)AuditAction.ValidateOtp,
                        Severity = 3,
                        ResultCode = (int)ResponseStatusCode.PartnerUserLoginDisabled,
                        Result = responseMessage
                    });
                    return CymeDor.Models.ApiResponse.BadRequest(responseMessage, Constants.ResponseStatusCode.PartnerUserLoginDisabled);
                }
            }
            else
            {
                // If no user supplied, create dummy user so attached devices show up in the list below.
                existingUser = new PartnerUser();
                existingUser.Id = -1;  // No user (e.g. OATH soft tokens)
                existingUser.PartnerId = tenant.Id;
            }

            List<Device> devices;
            // Id -1 is the marker set just above for a request without a Username, so only
            // Psn-based lookup is possible.
            if (existingUser.Id == -1)
            {
                // Look up device(s) without the user.
                devices = Device.GetListByTenantAndPrintedSerialNumber(_dbContext, tenant, request.Psn);
            }
            else
            {
                // Look up devices for the user.
                devices = Device.GetListByUser(_dbContext, existingUser, request.Psn);
            }
            // An empty result is reported as DeviceNotFound when no Psn was given, and as
            // DeviceInvalid when a specific Psn matched nothing.
            if (devices == null || devices.Count == 0)
            {
                if (string.IsNullOrWhiteSpace(request.Psn))
                {
                    string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_NO_DEVICES", "");
                    _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)AuditAction.ValidateOtp,
                        Severity = 2,
                        ResultCode = (int)ResponseStatusCode.DeviceNotFound,
                        Result = responseMessage
                    });
                    return CymeDor.Models.ApiResponse.BadRequest(responseMessage, CymeDor.Constants.ResponseStatusCode.DeviceNotFound);
                }
                else
                {
                    string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_DEVICE_MISSING", request.Psn);
                    _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)AuditAction.ValidateOtp,
                        Severity = 2,
                        ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                        Result = responseMessage
                    });
                    return CymeDor.Models.ApiResponse.BadRequest(responseMessage, CymeDor.Constants.ResponseStatusCode.DeviceInvalid);
                }
            }

            // Push handling applies only to real users; the placeholder user with Id -1 goes
            // straight to the device loop.
            if (existingUser.Id != -1)
            {
                // The cancellation happens only when the OTP parses as a long; a push reply that
                // is not numeric keeps the pending request for the branch below.
                if (request.Otp.IsValidLong())
                {
                    if (!string.IsNullOrWhiteSpace(existingUser.PushToken) || !string.IsNullOrWhiteSpace(existingUser.Smsemail))
                    {
                        // User normal OTP validation. Cancel pending mobile push request.
                        existingUser.ResetPushInfo(_dbContext);
                    }
                }

                // Process mobile push
                if (string.IsNullOrWhiteSpace(existingUser.PushToken) && !string.IsNullOrWhiteSpace(existingUser.Smsemail))
                {
                    // This branch runs when a push is pending (Smsemail set) and no PushToken is
                    // held. Every path inside returns, so the device loop is not reached.
                    try
                    {
                        // An expired push is cleared and reported with the friendly message; the
                        // detailed audit text includes the stored PushExpirationDate.
                        if (existingUser.IsPushTokenExpired)
                        {
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.SendPushMessage,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                                Result = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_EXPIRED", existingUser.PushExpirationDate).AppendIp(tenant.ConnectedServerIp)
                            });

                            existingUser.ResetPushInfo(_dbContext);

                            return Models.ApiResponse.BadRequest(
                                CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_EXPIRED_FRIENDLY"),
                                Constants.ResponseStatusCode.PushExpiredFailure);
                        }
                        else if ((
                            existingUser.PushTokenType == "1" ||
                            existingUser.PushTokenType == "2") ||
                            (existingUser.PushTokenType == "0" && !string.IsNullOrEmpty(request.Otp)))
                        {
                            // For push types 1 and 2, and for type 0 when an OTP was sent, the
                            // reply must equal the user's Salt. A mismatch resets the push info
                            // through ResetPushInfo before returning.
                            if (request.Otp != existingUser.Salt)
                            {
                                string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_INVALID_USER_TOKEN", request.Otp);
                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.SendPushMessage,
                                    Severity = 2,
                                    ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                                    Result = responseMessage.AppendIp(tenant.ConnectedServerIp)
                                });
                                existingUser.ResetPushInfo(_dbContext);

                                return Models.ApiResponse.BadRequest(responseMessage, Constants.ResponseStatusCode.PushExpiredFailure);
                            }
                        }

                        // Offline HOTP codes are generated for all matched devices at once, using
                        // the requested offlineCodeCount.
                        string otpList = Device.GenerateOfflineHotpCodes(devices, keyMgr, offlineCodeCount);

                        // The success text names the delivery method through
                        // SendPushMessageDeliveryMethodUtil. The push info is reset before the
                        // audit row is written.
                        string succesMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_PUSH_OK", SolvoVex.Constant.SendPushMessageDeliveryMethodUtil.ConvertToString(existingUser.PushTokenType));
                        existingUser.ResetPushInfo(_dbContext);
                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.SendPushMessage,
                            Severity = 0,
                            ResultCode = (int)ResponseStatusCode.Success,
                            Result = succesMsg
                        });

                        return Models.ApiResponse.OkSuccess(succesMsg);
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the push branch becomes a GeneralError response, with
                        // the exception message in both the audit text and the reply.
                        string errMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_FAILED", ex.Message);
                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.SendPushMessage,
                            Severity = 3,
                            ResultCode = (int)ResponseStatusCode.GeneralError,
                            Result = errMessage.AppendIp(tenant.ConnectedServerIp)
                        });

                        return Models.ApiResponse.BadRequest(errMessage, Constants.ResponseStatusCode.GeneralError);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(existingUser.Smsemail))
                {
                    // Reaching this branch means Smsemail is set and PushToken is also set,
                    // because the previous condition failed only on the PushToken test.
                    if (existingUser.IsPushTokenExpired)
                    {
                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.SendPushMessage,
                            Severity = 2,
                            ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                            Result = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_EXPIRED", existingUser.PushExpirationDate).AppendIp(tenant.ConnectedServerIp)
                        });

                        existingUser.ResetPushInfo(_dbContext);

                        return Models.ApiResponse.BadRequest(
                            CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_EXPIRED_FRIENDLY"),
                            Constants.ResponseStatusCode.PushExpiredFailure);
                    }
                    else
                    {
                        // A pending, unexpired push returns PushBadTooEarly without touching the
                        // push info.
                        return Models.ApiResponse.BadRequest(
                            CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_PUSH_TOO_EARLY"),
                            Constants.ResponseStatusCode.PushBadTooEarly);
                    }
                }
            }

            // Iterate of all identified devices to find match
            for (int deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
            {
                Device device = devices[deviceIndex];

                // If seed list doesn't already contain this record OR if soft tokens
                if (device.AssignedPartnerUserId != null || string.IsNullOrWhiteSpace(device.PrintedSerialNumber))
                {
                    // Ownership checks apply only outside activation and only when a username was
                    // supplied; a Psn-only request skips them.
                    if (!request.validateForActivation)
                    {
                        if (!string.IsNullOrWhiteSpace(request.Username))
                        {
                            // An unassigned device, or one assigned to a different user, ends the
                            // whole request instead of moving on to the next device.
                            if (device.AssignedPartnerUserId == null)
                            {
                                string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_DEVICE_NOT_ASSIGNED", request.Psn);
                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceNotAssigned,
                                    Result = audMsg
                                });
                                return CymeDor.Models.ApiResponse.BadRequest(audMsg, CymeDor.Constants.ResponseStatusCode.DeviceNotAssigned);
                            }
                            else if (device.AssignedPartnerUserId != existingUser.Id)
                            {
                                string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_DEVICE_NOT_VALID", request.Psn);
                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = audMsg
                                });
                                return CymeDor.Models.ApiResponse.BadRequest(audMsg, CymeDor.Constants.ResponseStatusCode.DeviceInvalid);
                            }
                        }
                    }

                    // During activation only a Disabled device is skipped. Outside activation any
                    // status other than Enabled is skipped, unless the device is New and a Psn was
                    // given.
                    if (request.validateForActivation)
                    {
                        if (device.Status == SolvoVex.Constant.DeviceEnabledStatus.Disabled)
                        {
                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_DEVICE_DISABLED", request.Psn);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.DeviceIsDisabled,
                                Result = audMsg
                            });
                            continue;
                        }
                    }
                    else
                    {
                        // Example: a New device requested with a Psn passes. The same device
                        // requested by username alone (Psn empty) is skipped with a
                        // DeviceIsDisabled audit.
                        if (device.Status != SolvoVex.Constant.DeviceEnabledStatus.Enabled)
                        {
                            // Ok for new devices to Validate OTP for PSN
                            if (device.Status != SolvoVex.Constant.DeviceEnabledStatus.New || String.IsNullOrEmpty(request.Psn))
                            {
                                string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_DEVICE_NOT_ENABLED", request.Psn);
                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 2,
                                    ResultCode = (int)ResponseStatusCode.DeviceIsDisabled,
                                    Result = audMsg
                                });
                                continue;
                            }
                        }
                    }

                    // Send OTP overrides validation below
                    if (!string.IsNullOrWhiteSpace(device.SendOtp))
                    {
                        // An expired or wrong sent code is cleared by ResetSendOtp. The loop then
                        // falls through to the TempOtp and token checks, so a token code can still
                        // succeed for the same device.
                        if (device.IsSendOtpExpired)
                        {
                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_EXPIRED", request.Psn);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.SendOtpExpiredFailure,
                                Result = audMsg
                            });
                            device.ResetSendOtp(_dbContext);
                        }
                        else if (request.Otp != device.SendOtp)
                        {
                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_SEND_OTP_INVALID", request.Psn, request.Otp);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                Result = audMsg
                            });
                            device.ResetSendOtp(_dbContext);
                        }
                        else
                        {
                            // A match consumes the sent code through UpdateSendOtpSuccess and
                            // returns at once, skipping every token-based check below.
                            device.UpdateSendOtpSuccess(_dbContext);
                            string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_SENDOTP_OK", request.Psn);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 0,
                                ResultCode = (int)ResponseStatusCode.Success,
                                Result = audMsg
                            });

                            return CymeDor.Models.ApiResponse.OkSuccess(audMsg);
                        }
                    }

                    // Temp OTP (Supervisor) overrides validation below
                    if (!string.IsNullOrWhiteSpace(device.TempOtp))
                    {
                        // An expired temp code is cleared by ResetTempOtp. A wrong temp code is
                        // audited but left on the device, unlike the sent-code mismatch above.
                        if (device.IsTempOtpExpired)
                        {
                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_TEMPOTP_EXPIRED", request.Psn);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.SendOtpExpiredFailure,
                                Result = audMsg
                            });
                            device.ResetTempOtp(_dbContext);
                        }
                        else if (request.Otp != device.TempOtp)
                        {
                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_TEMP_OTP_INVALID", request.Psn, request.Otp);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                Result = audMsg
                            });
                        }
                        else
                        {
                            // A matching temp code is consumed through UpdateTempOtpSuccess,
                            // offline codes are generated, and the request succeeds without
                            // reaching the token checks.
                            device.UpdateTempOtpSuccess(_dbContext);
                            string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_TEMPOTP_OK", request.Psn);
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 0,
                                ResultCode = (int)ResponseStatusCode.Success,
                                Result = audMsg
                            });
                            return CymeDor.Models.ApiResponse.OkSuccess(audMsg);
                        }
                    }

                    // Skip over validation below for FIDO token types.
                    // We have handled all special case scenarios and previous validations already.
                    if (OtpTypeUtil.IsValueFidoType(device.OtpType))
                    {
                        continue;
                    }

                    // HOTP Validation
                    if (OtpTypeUtil.IsValueHotpType(device.OtpType))
                    {
                        _log.DebugWithContext($"Validate HOTP.");

                        // startingCounter holds NextCounterValue, the next expected counter, and
                        // counter holds StartingCounterValue, the device's first counter; the
                        // names do not follow those fields.
                        long startingCounter = device.NextCounterValue;
                        long maxUses = device.MaxUsesValue;
                        long counter = device.StartingCounterValue;

                        // The limit is StartingCounterValue plus MaxUsesValue: a start of 1000
                        // with 500 uses is over the limit once the next counter exceeds 1500. A
                        // MaxUses of 0 or Device.MAX_USES_DEFAULT turns the check off.
                        if (maxUses != 0 && maxUses != Device.MAX_USES_DEFAULT && startingCounter > maxUses + counter)
                        {
                            // OTP tokens do not care if we have validated there codes before.  We only care about maximum number of uses.
                            string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_DEVICE_EXCEEDED_MAX_USES", request.Psn, maxUses);
                            if (appSettings.OTP.ExceedTokenUsesWarningOnly)
                            {
                                audMsg += " WARNING ONLY";
                            }
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 3,
                                ResultCode = (int)ResponseStatusCode.OtpInvalidDeviceExceededMaxUses,
                                Result = audMsg
                            });
                            if (appSettings.OTP.ExceedTokenUsesWarningOnly)
                            {
                                continue;
                            }
                        }

                        // The used-code lookup is by OTP value and serial number, so a code
                        // already recorded for this serial is caught even if it would match a
                        // different counter.
                        bool checkPartnerUserCollection = PartnerUserOtp.IsOtpAlreadyUsedForPsn(_dbContext, request.Otp, device.PrintedSerialNumber);
                        // When the code was already used, this audit is written and the loop below
                        // still runs but generates nothing, so the request ends with the
                        // outside-window failure.
                        if (checkPartnerUserCollection)
                        {
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.AuthenticatePartnerUserToken,
                                Severity = 4,
                                ResultCode = (int)ResponseStatusCode.InvalidDeviceOtpType,
                                Result = "Event OTP failed, already used."
                            });
                        }

                        // Tries up to OtpWindowSize counters starting at the next expected one. A
                        // null window size makes the comparison false, so no counter is tried at
                        // all.
                        short thisValue = 0;
                        short? windowSize = device.OtpWindowSize;

                        // The stored secret is hex text and is decoded once before the loop, not
                        // on every counter.
                        byte[] secretKey = device.SecretKey.HexDecode();

                        while (thisValue < windowSize)
                        {
                            if (!checkPartnerUserCollection)
                            {
                                // Each candidate is a SHA1 HOTP value for the current counter,
                                // with the device's digit length, computed from the raw secret
                                // together with the key manager.
                                String eventOTP = OathAuthenticationApi.Hotp(keyMgr, secretKey, startingCounter, false, device.OtpLength, OathAuthenticationApi.OTPShaEnum.Sha1);

                                if (eventOTP == request.Otp)
                                {
                                    // Example: next counter 40, window 10, so counters 40 to 49
                                    // are tried. A match at 43 records counter 43 and moves the
                                    // device's next counter to 44, so 40 to 42 can no longer be
                                    // used.
                                    PartnerUserOtp newPartnerUserOtp = new PartnerUserOtp();

                                    newPartnerUserOtp.PartnerUserId = existingUser.Id;
                                    newPartnerUserOtp.Otp = request.Otp;
                                    newPartnerUserOtp.UsedDate = DateTime.Now;
                                    newPartnerUserOtp.Counter = startingCounter.ToString();
                                    newPartnerUserOtp.PrintedSerialNumber = device.PrintedSerialNumber;

                                    // Recording the used code, advancing the counter and updating
                                    // all the user's devices share one transaction, so a failure
                                    // in any of them rolls back all three.
                                    Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction = _dbContext.Database.BeginTransaction();
                                    try
                                    {
                                        _dbContext.PartnerUserOtp.Add(newPartnerUserOtp);
                                        // startingCounter holds the matched counter at this point;
                                        // the pre-increment sets it to the matched value plus one
                                        // before UpdateNextCounter stores it.
                                        startingCounter = ++startingCounter;
                                        device.UpdateNextCounter(_dbContext, startingCounter, false);

                                        Device.UpdateSuccessfulOtpAttemptsAllDevices(_dbContext, devices, false);
                                        _dbContext.SaveChanges();

                                        transaction.Commit();
                                    }
                                    catch (Exception ex)
                                    {
                                        // On failure the transaction is rolled back and the
                                        // exception text is appended to the audit and the
                                        // response. The returned status is DatabaseError while the
                                        // audit uses UpdateDatabaseSaveFailed.
                                        transaction.Rollback();

                                        string responseMessage = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_DEVICE_UPDATE_FAILED") + " " + CymeDor.Utility.Resource.GetMessage("GEN_DATABASE_ERROR") + " [device.UpdateNextCounter()] " + ex.Message;
                                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                        {
                                            Type = (int)AuditType.User,
                                            Action = (int)AuditAction.ValidateOtp,
                                            Severity = 3,
                                            ResultCode = (int)ResponseStatusCode.UpdateDatabaseSaveFailed,
                                            Result = responseMessage
                                        });
                                        return CymeDor.Models.ApiResponse.BadRequest(responseMessage, CymeDor.Constants.ResponseStatusCode.DatabaseError);
                                    }

                                    string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

                                    string audMsg = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_EVENT_OTP_OK", request.Psn);
                                    _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 0,
                                        ResultCode = (int)ResponseStatusCode.Success,
                                        Result = audMsg
                                    });

                                    return Models.ApiResponse.OkSuccess(audMsg);
                                }
                            }
                            thisValue++;
                            startingCounter++; // Increment counter to find the next one in case it is not current.
                        }

                        // Reached when no counter in the window matched, when the window size was
                        // null or zero, or when the code had already been used.
                        string audMsgOutsideWindow = CymeDor.Utility.Resource.GetMessage("ASAPI_PARTNER_USER_EVENT_OTP_OUTSIDE_WINDOW");
                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.ValidateOtp,
                            Severity = 2,
                            ResultCode = (int)ResponseStatusCode.OTPInvalid,
                            Result = audMsgOutsideWindow
                        });
                        return CymeDor.Models.ApiResponse.BadRequest(audMsgOutsideWindow, CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                    }
                    else if (OtpTypeUtil.IsValueTotpType(device.OtpType))
                    {
                        _log.DebugWithContext($"Validate TOTP.");

                        // t0 is the device's StartingCounterValue, used as the time origin, and
                        // OtpWindowSize is reused as the step length in seconds for
                        // GetCurrentTimeCounter.
                        long t0 = device.StartingCounterValue;
                        long currentTimeCounter = GetCurrentTimeCounter(t0, device.OtpWindowSize.Value, appSettings.OTP.NtpTimeServer);
                        _log.DebugFormat("OtpValidate: currentTimeCounter: {0}", currentTimeCounter);

                        // The use of delta for HOTP is not necessary, but doesn't matter. We need it for TOTP where the updates cause drift.
                        long timeCounterDelta = 0;
                        // The stored drift is applied to every device that is not a soft token,
                        // and to soft tokens too when UseDriftCorrectionForSoftTokens is on;
                        // otherwise the delta stays 0.
                        if (!SolvoVex.Constant.DeviceTypeUtil.IsValueSoftToken(device.DeviceType) ||     // this should provide backwards compatibility for Mobile Push apps 
                            appSettings.OTP.UseDriftCorrectionForSoftTokens)
                        {
                            timeCounterDelta = device.NextCounterValue; // Adjustment delta for previously "off by X" (e.g. Hardware Tokens with drift/rollover or soft tokens time they fall out of sync with server time).
                        }
                        _log.DebugFormat("OtpValidate: timeCounterDelta: {0}", timeCounterDelta);

                        // Example: t0 0, step 30 and a clock of 3000 seconds give
                        // currentTimeCounter 100; a stored delta of 2 then gives timeCounter 102.
                        long timeCounter = currentTimeCounter + timeCounterDelta;
                        _log.DebugFormat("OtpValidate: timeCounter: {0}", timeCounter);

                        //
                        // Sliding window OTP code checker
                        //
                        short numberOfTimeStepsToCheckForward = 5;
                        // Window half-width is chosen in this order: the override flag, then the
                        // device's TimeDrift, then the default of 5.
                        if (_validateWindowOverride)
                        {
                            numberOfTimeStepsToCheckForward = _timeWindowOverideUnits;
                        }
                        else if (device.TimeDrift != null)
                        {
                            numberOfTimeStepsToCheckForward = (short)device.TimeDrift;
                            // A TimeDrift below 3 is still used as given; for the two listed
                            // device types it is also audited as OtpTimeDriftWindowLow.
                            if (numberOfTimeStepsToCheckForward < 3)
                            {
                                if (device.DeviceType == (short)SolvoVex.Constant.DeviceType.PelreZa_TOTP_Hardware_FOB ||
                                    device.DeviceType == (short)SolvoVex.Constant.DeviceType.PelreZa_TOTP_Software_Token)
                                {
                                    _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 2,
                                        ResultCode = (int)ResponseStatusCode.OtpTimeDriftWindowLow,
                                        Result = "Time drift window low."
                                    });
                                }
                            }
                        }

                        // The window is shifted back so the loop can walk forward. With
                        // timeCounter 102 and 5 steps it starts at 97 and checks 97 to 107, eleven
                        // counters in all.
                        timeCounter = timeCounter - numberOfTimeStepsToCheckForward;
                        byte[] secretKey = device.SecretKey.HexDecode();

                        // A zero width is widened to 1 after the shift has already used 0. The
                        // loop then runs i from -1 to 1 starting at the unshifted counter,
                        // checking that counter and the next two.
                        if (numberOfTimeStepsToCheckForward == 0)
                        {
                            numberOfTimeStepsToCheckForward = 1;
                        }

                        for (short i = (short)(numberOfTimeStepsToCheckForward * -1); i <= numberOfTimeStepsToCheckForward; i++)
                        {
                            // OtpType 2 uses the HOTP overload that takes the device PIN, with an
                            // empty string when the PIN is null; every other type uses plain SHA1
                            // HOTP.
                            string generateCode = (device.OtpType != 2)
                                                  ? OathAuthenticationApi.Hotp(keyMgr, secretKey, timeCounter, false, device.OtpLength, OathAuthenticationApi.OTPShaEnum.Sha1)
                                                  : OathAuthenticationApi.Hotp(keyMgr, secretKey, timeCounter, device.Pin ?? string.Empty, false, device.OtpLength);
                            if (generateCode == request.Otp)
                            {
                                // For these OTP types, check whether this time step was already used.
                                if (device.OtpType == 1 ||
                                    device.OtpType == 2)
                                {
                                    // The replay check is by time counter and serial, so a time
                                    // step already recorded for this device is refused. break
                                    // leaves the loop and lands on the outside-window failure.
                                    PartnerUserOtp partnerUserOtp = _dbContext.PartnerUserOtp.FirstOrDefault(
                                        x => x.Counter == timeCounter.ToString() &&
                                             x.PrintedSerialNumber == device.PrintedSerialNumber);

                                    if (partnerUserOtp != null)
                                    {
                                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                        {
                                            Type = (int)AuditType.User,
                                            Action = (int)AuditAction.ValidateOtp,
                                            Severity = 2,
                                            ResultCode = (int)ResponseStatusCode.OtpAlreadyUsed,
                                            Result = "Time OTP validation failed, already in."
                                        });
                                        break;
                                    }
                                }

                                // The used-code row stores the matched time counter as text, which
                                // is exactly what the replay check above compares against.
                                PartnerUserOtp newPartnerUserOtp = new PartnerUserOtp();
                                newPartnerUserOtp.PartnerUserId = existingUser.Id;
                                newPartnerUserOtp.Otp = request.Otp;
                                newPartnerUserOtp.UsedDate = DateTime.Now;
                                newPartnerUserOtp.Counter = timeCounter.ToString();
                                newPartnerUserOtp.PrintedSerialNumber = device.PrintedSerialNumber;

                                _dbContext.PartnerUserOtp.Add(newPartnerUserOtp);

                                _dbContext.Device.Attach(device);
                                device.LastOtpValidation = DateTime.Now;
                                // NextCounter now holds the drift in steps, not a counter. With
                                // currentTimeCounter 100 and a match at 104 it stores 4, which
                                // becomes timeCounterDelta on the next validation.
                                device.NextCounter = (timeCounter - currentTimeCounter).ToString();
                                device.FailedOtpRequests = (short)0;
                                _dbContext.Entry(device).State = EntityState.Modified;
                                _dbContext.SaveChanges();

                                string defaultOtpTimeValid = "Time OTP Validated successfully";
                                // Drift wording compares the matched counter with the uncorrected
                                // current counter, so a stored delta on its own can make a match
                                // read as positive or negative drift.
                                if (currentTimeCounter < timeCounter)
                                    defaultOtpTimeValid = "Time OTP validated successfully with positive drift";
                                else if (currentTimeCounter > timeCounter)
                                    defaultOtpTimeValid = "Time OTP validated successfully with negative drift";

                                string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 1,
                                    ResultCode = (int)ResponseStatusCode.Success,
                                    Result = defaultOtpTimeValid
                                });

                                return Models.ApiResponse.OkSuccess("OTP validated successfully.");
                            }

                            timeCounter++;
                        }

                        // Wasn't found in sliding window. Outside.
                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.ValidateOtp,
                            Severity = 2,
                            ResultCode = (int)ResponseStatusCode.OTPInvalid,
                            Result = "Time OTP outside of window or invalid."
                        });
                        return Models.ApiResponse.BadRequest("OTP validation FAILED!", CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                    }
                    else if (device.OtpType == (int)OtpType.MatrixOTP)
                    {

                        // Matrix max uses compares the next counter directly with MaxUsesValue,
                        // with no starting offset unlike the HOTP check. Exceeding it skips to the
                        // next device.
                        long startingCounter = device.NextCounterValue;
                        long maxUses = device.MaxUsesValue;

                        // Check max uses
                        if (startingCounter > maxUses && maxUses != 0)
                        {
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 3,
                                ResultCode = (int)ResponseStatusCode.OtpInvalidDeviceExceededMaxUses,
                                Result = "Device exceeded max uses."
                            });
                            continue;
                        }

                        //Checks if there is an active device OTP to be used.

                        if (device.MatrixChallenge != null)
                        {
                            // The submitted OTP must equal MatrixChallenge exactly, by
                            // case-sensitive ordinal comparison. A correct answer clears the
                            // challenge to an empty string and resets FailedOtpRequests.
                            if (device.MatrixChallenge.Equals(request.Otp))
                            {

                                _dbContext.Device.Attach(device);
                                device.LastOtpValidation = DateTime.Now;
                                device.FailedOtpRequests = 0;
                                device.MatrixChallenge = "";
                                _dbContext.Entry(device).State = EntityState.Modified;
                                _dbContext.SaveChanges();

                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 1,
                                    ResultCode = (int)ResponseStatusCode.Success,
                                    Result = "Matrix OTP validated successfully."
                                });
                                return Models.ApiResponse.OkSuccess("OTP validated successfully.");
                            }
                            else
                            {
                                _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 2,
                                    ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                    Result = "Matrix OTP invalid."
                                });
                                return Models.ApiResponse.BadRequest("OTP invalid.",
                                    CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                            }
                        }
                        else
                        {
                            // With no challenge pending, the request fails at once instead of
                            // trying the remaining devices.
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                Result = "Matrix OTP invalid."
                            });
                            return Models.ApiResponse.BadRequest("OTP Invalid.",
                                CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                        }

                    }
                    else if (device.OtpType == (int)OtpType.Ocra || device.OtpType == (int)OtpType.OcraPin)
                    {
                        //Validates the OTP (challenge + OTP) depending on the device type and it's OCRA parameters. 
                        string serverCode = CalculateServerChallenge(keyMgr, device);

                        // Validate client code
                        if (VerifyClientChallenge(keyMgr, device, request.Otp))
                        {
                            // A matching OCRA response only resets FailedOtpRequests; no counter
                            // update or used-code record is written for OCRA.
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 0,
                                ResultCode = (int)ResponseStatusCode.Success,
                                Result = "OTP OCRA Validated successfully."
                            });

                            _dbContext.Device.Attach(device);
                            device.FailedOtpRequests = 0;
                            _dbContext.Entry(device).State = EntityState.Modified;
                            _dbContext.SaveChanges();
                            return Models.ApiResponse.OkSuccess("OTP OCRA " + request.Psn + " OK.");
                        }
                        else
                        {
                            // A failed OCRA check is audited and the loop moves on to the next
                            // device.
                            _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.ValidateOtp,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                Result = "OCRA OTP outside time window."
                            });
                        }
                    }
                    else
                    {
                        // An OTP type that matches none of the branches above is audited as
                        // DeviceInvalid and the loop continues.
                        _dbContext.Audit(new PartnerUserAudit(existingUser, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.ValidateOtp,
                            Severity = 4,
                            ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                            Result = "Device OTP Type invalid."
                        });
                    }
                }
            }

            // Reached when every device was skipped or failed without returning, for example a
            // Disabled device during activation or a failed OCRA check.
            return Models.ApiResponse.BadRequest("Error validating OTP.", CymeDor.Constants.ResponseStatusCode.GeneralError);
        }

        /// <summary>
        /// Reduces ValidateOtpInternal's response to a boolean: true only for an HTTP 200 status,
        /// false for null or any other status.
        /// </summary>
        private bool ValidateRequestOtp(ProcessOtpRequest processOtpRequest, int partnerId, int offlineCodeCount, string clientIpAddress = "")
        {
            var response = ValidateOtpInternal(processOtpRequest, partnerId, 0, clientIpAddress);
            if (response == null || !(response.HttpStatusCode == HttpStatusCode.OK)) return false;

            return true;
        }

        /**
         * Activate OTP
         */
        public CymeDor.Models.ApiResponse OtpActivate(ActivateOtpRequest request, PartnerUser authenticatedUser, string clientIpAddress)
        {
            CymeDor.Models.ApiResponse response = null;

            PartnerUser identifiedUser = null;

            // The token's tenant defaults to the caller's own. A super admin may name another
            // tenant by domain, and an id of 0 or less from that lookup is rejected.
            int tokenTenantId = authenticatedUser.Tenant.Id;
            if(authenticatedUser.HasRole("super admin") && !string.IsNullOrWhiteSpace(request.PartnerDomain))
            {
                tokenTenantId = SolvoVex.Entity.Partner.GetIdByDomainName(_dbContext, request.PartnerDomain, null);
                if (tokenTenantId <= 0)
                {
                    return ApiResponse.BadRequest($"Unknown tenant domain '{request.PartnerDomain}'.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }
            }

            // The Username field may hold a login name or an OAuth token; it is resolved within
            // the chosen tenant.
            identifiedUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, tokenTenantId, request.Username);
            if (identifiedUser == null)
            {
                return Models.ApiResponse.BadRequest($"The specified user '{request.Username}' was not found.", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }
            try
            {
                PartnerSettings settings = _dbContext.PartnerSettings.FirstOrDefault<PartnerSettings>(x => x.PartnerId == tokenTenantId);
                if (settings == null)
                {
                    return Models.ApiResponse.BadRequest("Partner configuration not found.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }

                Device device;
                // Find to be activated seed
                device = Device.GetByPrintedSerialNumber(_dbContext, request.PSN);
                // Device.GetByPrintedSerialNumber takes no tenant, so the PartnerId check below
                // rejects a token owned by another tenant, while a token with no PartnerId passes.
                if (device == null)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} not found",
                                                             Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                if (device.PartnerId != null && device.PartnerId != tokenTenantId)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} is assigned to different tenant",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                // Verify the device has not already been assigned to a different user
                if (device.AssignedPartnerUserId != null && device.AssignedPartnerUserId != identifiedUser.Id)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} is already assigned to another user",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                // Only Disabled blocks activation here; New and other statuses continue to the OTP
                // checks.
                if (device.Status == DeviceEnabledStatus.Disabled)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} is disabled. You must enable the token first.",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                // Test OTP, except for on-demand tokens
                _validateAsPartOfActivate = true;
                // Both fields stay set after this call. _validateOtpOverride becomes the audit
                // action for the window-exhausted entry in ValidateOtpInternal's counter-based
                // path.
                _validateOtpOverride = AuditAction.ActivateDevice;
                // Device type 6 goes straight to assignment without any OTP being checked.
                if (device.DeviceType != 6)
                {
                    // ParnterUserId selects whose devices ValidateOtpInternal loads, and
                    // ValidateInActivate switches it to the activation status rules.
                    ProcessOtpRequest validateOtpRequest = new ProcessOtpRequest()
                    {
                        PartnerId = tokenTenantId,
                        ParnterUserId = identifiedUser.Id,
                        DeviceSerialNumber = request.PSN,
                        Otp = request.Otp1,
                        ValidateInActivate = _validateAsPartOfActivate
                    };

                    // Validate OTP1
                    bool valid = ValidateRequestOtp(validateOtpRequest, tokenTenantId, 0, clientIpAddress);
                    if (valid == false)
                    {
                        response = Models.ApiResponse.BadRequest($"OTP is invalid for token {request.PSN}",
                                                                 Constants.ResponseStatusCode.GeneralError);
                        return response;
                    }

                    // Handle special case where OTP 2 is also required
                    if (device.OtpType == 0 ||
                        device.OtpType == 22 ||
                        device.OtpType == 14 ||
                        device.OtpType == 18 ||
                        device.OtpType == 10)
                    {
                        // The same request object is reused with Otp2, so Otp2 is checked against
                        // the state Otp1's success saved. For counter-based types Otp2 must lie
                        // past Otp1's counter within the window.
                        _validateAsPartOfActivate = true;
                        validateOtpRequest.Otp = request.Otp2;

                        valid = ValidateRequestOtp(validateOtpRequest, tokenTenantId, 0, clientIpAddress);
                        if (valid == false)
                        {
                            response = Models.ApiResponse.BadRequest($"OTP is invalid for token {request.PSN}",
                                                                     Constants.ResponseStatusCode.GeneralError);
                            return response;
                        }
                    }
                }

                // The device is read again after validation, which may have saved counter and
                // failure fields, before the assignment is applied.
                device = Device.GetByPrintedSerialNumber(_dbContext, request.PSN);
                if (device == null)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} not found",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                if (identifiedUser != null)
                {
                    device.AssignedPartnerUserId = identifiedUser.Id;
                }
                // The tenant, the assigned user and Enabled status are set together and written by
                // one SaveChanges.
                device.PartnerId = tokenTenantId;
                device.Status = DeviceEnabledStatus.Enabled;

                _dbContext.Device.Update(device);
                _dbContext.SaveChanges();

                response = Models.ApiResponse.OkSuccess($"Token {request.PSN} successfully activated");
            }
            catch (Exception e)
            {
                // Any exception inside the try block becomes a GeneralError response carrying the
                // exception message; validation failures return earlier with their own message.
                response = Models.ApiResponse.BadRequest($"Error occurred while updating token details. Error = {e.Message}",
                     Constants.ResponseStatusCode.GeneralError);
            }

            return response;
        }
        
        /// <summary>
        /// Performs the same lookups and checks as OtpActivate and ends by assigning and enabling
        /// the device, but requires both Otp1 and Otp2 to validate for every device type other than
        /// 6.
        /// </summary>
        public CymeDor.Models.ApiResponse OtpSync(ActivateOtpRequest request, PartnerUser authenticatedUser, string clientIpAddress)
        {
            CymeDor.Models.ApiResponse response = null;

            PartnerUser identifiedUser = null;

            // Tenant selection follows the same super-admin-by-domain rule as OtpActivate.
            int tokenTenantId = authenticatedUser.Tenant.Id;
            if (authenticatedUser.HasRole("super admin") && !string.IsNullOrWhiteSpace(request.PartnerDomain))
            {
                tokenTenantId = SolvoVex.Entity.Partner.GetIdByDomainName(_dbContext, request.PartnerDomain, null);
                if (tokenTenantId <= 0)
                {
                    return ApiResponse.BadRequest($"Unknown tenant domain '{request.PartnerDomain}'.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }
            }

            identifiedUser = PartnerUser.GetByUsernameOrOAuthToken(_dbContext, tokenTenantId, request.Username);
            if (identifiedUser == null)
            {
                return Models.ApiResponse.BadRequest($"The specified user '{request.Username}' was not found.", CymeDor.Constants.ResponseStatusCode.GeneralError);
            }
            try
            {
                PartnerSettings settings = _dbContext.PartnerSettings.FirstOrDefault<PartnerSettings>(x => x.PartnerId == tokenTenantId);
                if (settings == null)
                {
                    return Models.ApiResponse.BadRequest("Partner configuration not found.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }

                Device device;
                // Find the seed to be synchronised
                device = Device.GetByPrintedSerialNumber(_dbContext, request.PSN);
                if (device == null)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} not found",
                                                             Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                if (device.PartnerId != null && device.PartnerId != tokenTenantId)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} is assigned to different tenant",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                // Verify the device has not already been assigned to a different user
                if (device.AssignedPartnerUserId != null && device.AssignedPartnerUserId != identifiedUser.Id)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} is already assigned to another user",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                if (device.Status == DeviceEnabledStatus.Disabled)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} is disabled. You must enable the token first.",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                // Test both OTPs, except for on-demand tokens
                _validateAsPartOfActivate = true;
                _validateOtpOverride = AuditAction.ActivateDevice;
                // Unlike OtpActivate, Otp2 is checked for every device type except 6, not just the
                // listed OTP types.
                if (device.DeviceType != 6)
                {
                    ProcessOtpRequest validateOtpRequest = new ProcessOtpRequest()
                    {
                        PartnerId = tokenTenantId,
                        ParnterUserId = identifiedUser.Id,
                        DeviceSerialNumber = request.PSN,
                        Otp = request.Otp1,
                        ValidateInActivate = _validateAsPartOfActivate
                    };

                    // Validate OTP1
                    bool valid = ValidateRequestOtp(validateOtpRequest, tokenTenantId, 0, clientIpAddress);
                    if (valid == false)
                    {
                        response = Models.ApiResponse.BadRequest($"OTP is invalid for token {request.PSN}",
                                                                 Constants.ResponseStatusCode.GeneralError);
                        return response;
                    }

                    // Validate OTP2
                    _validateAsPartOfActivate = true;
                    // Otp2 is validated against whatever state Otp1's success saved, for example
                    // an HOTP next counter already advanced past Otp1.
                    validateOtpRequest.Otp = request.Otp2;

                    valid = ValidateRequestOtp(validateOtpRequest, tokenTenantId, 0, clientIpAddress);
                    if (valid == false)
                    {
                        response = Models.ApiResponse.BadRequest($"OTP is invalid for token {request.PSN}",
                                                                 Constants.ResponseStatusCode.GeneralError);
                        return response;
                    }
                }

                device = Device.GetByPrintedSerialNumber(_dbContext, request.PSN);
                if (device == null)
                {
                    response = Models.ApiResponse.BadRequest($"Token {request.PSN} not found",
                        Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                if (identifiedUser != null)
                {
                    device.AssignedPartnerUserId = identifiedUser.Id;
                }
                device.PartnerId = tokenTenantId;
                device.Status = DeviceEnabledStatus.Enabled;

                _dbContext.Device.Update(device);
                _dbContext.SaveChanges();

                // The success message is the same one OtpActivate returns.
                response = Models.ApiResponse.OkSuccess($"Token {request.PSN} successfully activated");
            }
            catch (Exception e)
            {
                response = Models.ApiResponse.BadRequest($"Error occurred while updating token details. Error = {e.Message}",
                     Constants.ResponseStatusCode.GeneralError);
            }

            return response;
        }
        


        /* Time step algorithm
        */
	    private long GetCurrentTimeCounter(long t0, int timeStep, string ntpServerUrl)
	    {
            long currentUnixTime = 0;

            //If NTP server is specified, the token server time is the time received from the NTP server.
            //Otherwise, it uses its local time.
            if (!string.IsNullOrEmpty(ntpServerUrl))
            {
                // An NTP failure of any kind falls back to the local clock instead of failing the
                // validation.
                try
                {
                    currentUnixTime = GetCurrentNtpUnixTime(ntpServerUrl);
                }
                catch
                {
                    currentUnixTime = (int)GetCurrentEpoch();
                }
            }
            else
            {
                currentUnixTime = GetCurrentEpoch();
            }

            // Integer division floors positive differences: t0 0, step 30 and time 95 give 3, and
            // every time from 90 to 119 also gives 3.
            var tCurrentDiff = (currentUnixTime - t0) / timeStep;

            return tCurrentDiff;
	    }

        /// <summary>
        /// Returns whole seconds since 1970 from the UTC clock; the cast to long drops the
        /// fractional part.
        /// </summary>
        private long GetCurrentEpoch()
        {
            return (long)(DateTime.UtcNow - epoch).TotalSeconds;
        }

        /// <summary>
        /// Connects to the given NTP server and returns its time as Unix seconds through
        /// NTPClient.EpochTime. Exceptions propagate to GetCurrentTimeCounter, which catches them.
        /// </summary>
        private long GetCurrentNtpUnixTime(string ntpServerUrl)
        {
            CymeDor.Utility.NTPClient client = new CymeDor.Utility.NTPClient(ntpServerUrl);
            client.Connect(false);

            return client.EpochTime;
        }


        /*
         * OCRA server challenge algorithm
         */

        private string CalculateServerChallenge(KeyManagement km, Device device)
        {
            // The OCRA time counter uses StartingCounter as t0 and OtpWindowSize as the step, the
            // same calculation as TOTP but with no drift delta.
            long t0 = Convert.ToInt64(device.StartingCounter);
            long currentTimeCounter = GetCurrentTimeCounter(t0, device.OtpWindowSize.Value, appSettings.OTP.NtpTimeServer);

            string sharedSecret = device.SecretKey;
            string strClientChallenge = device.SecretKeyChallengeClient;
            // The client and server challenge seeds are stored as hex text and decoded with
            // BouncyCastle's Hex decoder before use as HOTP keys.
            byte[] clientChallenge = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(strClientChallenge);

            string strServerChallenge = device.SecretKeyChallengeServer;
            byte[] serverChallenge = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(strServerChallenge);

            // The suite string embeds the device's digit length; for example, OtpLength 8 gives
            // OCRA-1:HOTP-SHA1-8:QN10.
            string ocraSuite = "OCRA-1:HOTP-SHA1-" + device.OtpLength.ToString() + ":QN10";

            // Each seed becomes a 10-digit HOTP value for the current time step, so both parts of
            // the question change together when the step changes.
            string clientCode = OathAuthenticationApi.Hotp(km, clientChallenge, currentTimeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);
            string serverCode = OathAuthenticationApi.Hotp(km, serverChallenge, currentTimeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);

            // The server side joins the client code and then the server code, the reverse of the
            // order used in CalculateClientChallenge.
            string strChallenge = clientCode + serverCode;

            // For now, ignore these
            string counter = "";
            string strPassword = "";
            string session = "";
            string timestamp = "";

            string ocraCode = OathAuthenticationApi.GenerateOcra(km, ocraSuite, sharedSecret, counter, strChallenge, strPassword, session, timestamp);

            return ocraCode;
        }


        /**
         * OCRA client challenge algorithm
         * Requires the exact same OCRA calculation as the client
         */
        public string CalculateClientChallenge(KeyManagement km, Device device)
        {

            long t0 = Convert.ToInt64(device.StartingCounter);
            long currentTimeCounter = GetCurrentTimeCounter(t0, device.OtpWindowSize.Value, appSettings.OTP.NtpTimeServer);

            string sharedSecret = device.SecretKey;
            string strClientChallenge = device.SecretKeyChallengeClient;
            byte[] clientChallenge = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(strClientChallenge);

            string strServerChallenge = device.SecretKeyChallengeServer;
            byte[] serverChallenge = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(strServerChallenge);

            string ocraSuite = "OCRA-1:HOTP-SHA1-" + device.OtpLength.ToString() + ":QN10";

            string clientCode = OathAuthenticationApi.Hotp(km, clientChallenge, currentTimeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);
            string serverCode = OathAuthenticationApi.Hotp(km, serverChallenge, currentTimeCounter, false, 10, OathAuthenticationApi.OTPShaEnum.Sha1);

            // The question is the server code followed by the client code. VerifyClientChallenge
            // compares the result with the submitted OTP, so the device has to join them in this
            // same order.
            string strChallenge = serverCode + clientCode;

            // For now, ignore these
            string counter = "";
            string strPassword = "";
            string session = "";
            string timestamp = "";

            // For OtpType 4 with a PIN, the SHA1 of the ASCII PIN is passed as a hex string in the
            // password slot; other cases pass an empty password.
            if (device.OtpType == 4 && device.Pin != null)
            {
                // Set this so pin is not sent to OCRA function below in hashed form...
                // But need to apply the SHA1 hash first.
                SHA1 sha1 = SHA1.Create();
                var hashBytes = sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(device.Pin));
                strPassword = Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(hashBytes);
            }

            string ocraCode = OathAuthenticationApi.GenerateOcra(km, ocraSuite, sharedSecret, counter, strChallenge, strPassword, session, timestamp);

            return ocraCode;
        }

        /// <summary>
        /// Recomputes the expected client response for the current time step and compares it by
        /// exact string equality; a code from a neighbouring step does not match.
        /// </summary>
        private bool VerifyClientChallenge(KeyManagement km, Device device, string clientCode)
        {
            string r = CalculateClientChallenge(km, device);

            return clientCode == r;
        }

        /// <summary>
        /// Validates an OTP against one user's devices with a given serial, taking a tenant id
        /// instead of a tenant object. It follows OtpValidate's push, sent-code, temp-code and
        /// token order with its own status rules, and returns null when no branch sets a response.
        /// </summary>
        public CymeDor.Models.ApiResponse ValidateOtpInternal(ProcessOtpRequest request, int partnerId, int offlineCodeCount, string clientIpAddress = "")
        {
            CymeDor.Models.ApiResponse response = null;

            SolvoVex.Entity.Partner tenant = SolvoVex.Entity.Partner.GetById(_dbContext, partnerId, clientIpAddress);
            if (tenant != null)
            {
                PartnerSettings settings = _dbContext.PartnerSettings.FirstOrDefault<PartnerSettings>(x => x.PartnerId == tenant.Id);
                if (settings == null)
                {
                    return Models.ApiResponse.BadRequest("Partner configuration not found.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }

                // Check expired partner account
                if (settings.ExpirationDate != null && settings.ExpirationDate < DateTime.Now)
                {
                    response = Models.ApiResponse.BadRequest($"Your account has expired on {settings.ExpirationDate}. Please contact your PelreZa account representative.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                }

                KeyManagement keyMgr = settings.KeyMangement(appSettings);
                // The user comes from ParnterUserId in the request, not from a name, so callers
                // must already have resolved the user.
                PartnerUser user = PartnerUser.GetById(_dbContext, request.ParnterUserId);

                if (user == null)
                {
                    response = Models.ApiResponse.BadRequest("Unidentified user.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

                // Any DisabledDate, past or future, makes the user invalid here.
                if (user.DisabledDate != null)
                {
                    response = Models.ApiResponse.BadRequest("Invalid user", CymeDor.Constants.ResponseStatusCode.GeneralError);
                    return response;
                }

				// Only devices with this serial that are assigned to this user are loaded, so a
				// token assigned to nobody yields Devices not found.
				List<Device> devices = _dbContext.Device.Where(x => x.PrintedSerialNumber == request.DeviceSerialNumber && x.AssignedPartnerUserId == user.Id).ToList();
				if (devices.Count == 0)
				{
					response = Models.ApiResponse.BadRequest("Devices not found", CymeDor.Constants.ResponseStatusCode.GeneralError);
					return response;
				}

                // Cancel pending push requests if OTP
                if (request.Otp.Length > 0 && request.Otp.Length <= 10 && CymeDor.Utility.CommonUtility.IsValidLong(request.Otp))
                {
                    // User normal OTP validation. Cancel pending mobile push request.
                    if (user.PushToken != null || user.Smsemail != null)
                    {
                        // A numeric OTP of 1 to 10 characters with a pending push resets the push
                        // info and sets a BadRequest response without returning; later steps may
                        // replace that response.
                        try
                        {
                            user.ResetPushInfo(_dbContext);
                            response = Models.ApiResponse.BadRequest("Push canceled by OTP request", CymeDor.Constants.ResponseStatusCode.GeneralError);
                        }
                        catch (Exception ex)
                        {
                            response = Models.ApiResponse.BadRequest("Push processing error " + ex.Message, CymeDor.Constants.ResponseStatusCode.GeneralError);
                        }
                    }
                }

                // Process mobile push
                if (user.PushToken == null && user.Smsemail != null)
                {
                    try
                    {
                        // Smsemail is read as the binary form of a DateTime, the push expiry. A
                        // value that is not numeric makes Convert.ToInt64 throw, which lands in
                        // the catch below.
                        bool didUpdateResponse = false;
						DateTime pushTokenExpiration = DateTime.FromBinary(Convert.ToInt64(user.Smsemail));
						DateTime currentTime = DateTime.Now;

                        // Expiry is compared against local DateTime.Now. An expired push is only
                        // flagged here; the push info is still reset below before the method
                        // returns.
                        if (currentTime > pushTokenExpiration)
                        {
                            _dbContext.Audit(new PartnerUserAudit(user, null)
                            {
                                Type = (int)AuditType.User,
                                Action = (int)AuditAction.SendPushMessage,
                                Severity = 2,
                                ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                                Result = "Validate push failed Time expired."
                            });

                            didUpdateResponse = true;
                            response = Models.ApiResponse.BadRequest("Push request expired or canceled by user.", CymeDor.Constants.ResponseStatusCode.PushExpiredFailure);
                        }
                        else if (
                            user.PushTokenType == "1" ||
                            user.PushTokenType == "2" ||
                            (user.PushTokenType == "0" && !string.IsNullOrEmpty(request.Otp)))
                        {
                            // Push types 1 and 2, and type 0 with a non-empty OTP, must send the
                            // user's Salt as the OTP. A mismatch resets the push and returns at
                            // once.
                            if (request.Otp != user.Salt)
                            {
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.SendPushMessage,
                                    Severity = 2,
                                    ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                                    Result = "Invalid push token."
                                });

                                user.ResetPushInfo(_dbContext);
                                response = Models.ApiResponse.BadRequest("Push expired.", CymeDor.Constants.ResponseStatusCode.PushExpiredFailure);
                                return response;
                            }
						}

		                user.ResetPushInfo(_dbContext); // Push validation is one-time use only. 

						if (didUpdateResponse)
						{
							response = Models.ApiResponse.BadRequest("Push expired", CymeDor.Constants.ResponseStatusCode.GeneralError);
							return response;
						}

                        _dbContext.Audit(new PartnerUserAudit(user, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.SendPushMessage,
                            Severity = 0,
                            ResultCode = (int)ResponseStatusCode.Success,
                            Result = "Push authentication succeeded."
                        });

						// Offline codes are generated for each loaded device with the requested
						// count before the success response is built.
						for (int i = 0; i < devices.Count; i++)
						{
							string otpList = devices.ElementAt(i).GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);
						}

						response = Models.ApiResponse.OkSuccess("Push authentication succeeded");
						return response;
					}
					catch (Exception e)
                    {
                        // Parsing or processing errors are audited as PushExpiredFailure and
                        // returned with the exception message appended.
                        _dbContext.Audit(new PartnerUserAudit(user, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.SendPushMessage,
                            Severity = 2,
                            ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                            Result = "Push processing error."
                        });

                        response = Models.ApiResponse.BadRequest("Push processing error " + e.Message, CymeDor.Constants.ResponseStatusCode.PushExpiredFailure);
                        return response;
                    }
                }
                else if (user.Smsemail != null)
                {
                    // check expiration of push token...
                    DateTime pushTokenExpiration = DateTime.FromBinary(Convert.ToInt64(user.Smsemail));
                    DateTime currentTime = DateTime.Now;

                    // PushToken is set here and a push is pending. An expired push is cleared;
                    // otherwise the request fails either way, with wording that depends on whether
                    // the OTP equals Salt.
                    if (currentTime > pushTokenExpiration)
                    {
                        _dbContext.Audit(new PartnerUserAudit(user, null)
                        {
                            Type = (int)AuditType.User,
                            Action = (int)AuditAction.SendPushMessage,
                            Severity = 2,
                            ResultCode = (int)ResponseStatusCode.PushExpiredFailure,
                            Result = "Push expired."
                        });

                        user.ResetPushInfo(_dbContext);
                        response = Models.ApiResponse.BadRequest($"Push failed", CymeDor.Constants.ResponseStatusCode.PushExpiredFailure);
                        return response;
                    }
                    else
                    {
                        if (request.Otp == user.Salt)
                        {
                            response = Models.ApiResponse.BadRequest($"Push failed", CymeDor.Constants.ResponseStatusCode.GeneralError);
                            return response;
                        }
                        else
                        {
                            response = Models.ApiResponse.BadRequest($"Waiting for user to authenticate themselves on thier mobile device.", CymeDor.Constants.ResponseStatusCode.GeneralError);
                            return response;
                        }
                    }
                }

                // Any OTP longer than 10 characters is rejected as BogusOTP before any device is
                // checked.
                if (request.Otp.Length > 10)
                {
                    _dbContext.Audit(new PartnerUserAudit(user, null)
                    {
                        Type = (int)AuditType.User,
                        Action = (int)AuditAction.SendPushMessage,
                        Severity = 2,
                        ResultCode = (int)ResponseStatusCode.BogusOTP,
                        Result = $"Authentication Id {request.Otp} is invalid."
                    });
                    return Models.ApiResponse.BadRequest($"Authentication Id {request.Otp} is invalid.", CymeDor.Constants.ResponseStatusCode.BogusOTP);
                }

                // Iterate of all identified devices to find match
                for (int deviceIndex = 0; deviceIndex < devices.Count; deviceIndex++)
                {
                    string audMsg = String.Empty;
                    Device device = devices.ElementAt(deviceIndex);
                    int? reqDeviceCounter = device.AssignedPartnerUserId;

                    // Only test seed assigned to user is authenticating
                    if (reqDeviceCounter != null || string.IsNullOrEmpty(device.PrintedSerialNumber))
                    {
                        // In activation mode a mismatched or missing assignment is only audited;
                        // these checks do not skip the device.
                        if(request.ValidateInActivate && request.ParnterUserId > 0)
                        {
                            if(device.AssignedPartnerUserId == null)
                            {
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.SendPushMessage,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "Serial number not assigned, cannot activate"
                                });
                            }
                            if(device.AssignedPartnerUserId != user.Id)
                            {
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.SendPushMessage,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "Serial number not valid for user."
                                });
                            }
                        }
                        // Activation mode skips any device that is not Enabled, New devices
                        // included; OtpValidate's activation rule skips only Disabled ones.
                        if (request.ValidateInActivate)
                        {
                            if (device.Status != DeviceEnabledStatus.Enabled)
                            {
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.SendPushMessage,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "Serial number disabled."
                                });
                                continue;
                            }
                        }
                        else
                        {
                            // Outside activation, a New device is accepted only when a
                            // DeviceSerialNumber was given; every other status that is not Enabled
                            // is skipped.
                            if (device.Status != DeviceEnabledStatus.Enabled)
                            {
                                // Ok for new devices to Validate OTP for PSN
                                if (device.Status != DeviceEnabledStatus.New || String.IsNullOrEmpty(request.DeviceSerialNumber))
                                {
                                    _dbContext.Audit(new PartnerUserAudit(user, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.SendPushMessage,
                                        Severity = 4,
                                        ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                        Result = "Serial number not enabled, must be activated."
                                    });
                                    continue;
                                }
                            }
                        }

                        bool bValidateInActivate = request.ValidateInActivate;
                        DateTime currentTime = DateTime.Now;

                        // Override with Send OTP (Edge Client Request)
                        if (device.SendOtp != null)
                        {
                            // An expired sent code records a failed request and ends the whole
                            // call with DeviceInvalid, unlike OtpValidate, which clears the code
                            // and falls through.
                            if (device.IsSendOtpExpired)
                            {
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "OTP Validation failed, OTP expired."
                                });
                                response = Models.ApiResponse.BadRequest($"OTP Validation failed, OTP expired.", CymeDor.Constants.ResponseStatusCode.DeviceInvalid);

                                device.UpdateSendOtpFailedRequest(_dbContext);
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "OTP Validation failed, OTP expired."
                                });
                                return response;
                            }
                            else if (request.Otp != device.SendOtp)
                            {
                                // A wrong sent code is audited and left on the device; the checks
                                // continue with TempOtp and then the token algorithms.
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "OTP Validation failed, OTP is incorrect."
                                });
                            }
                            else
                            {
                                // A matching sent code is consumed by nulling SendOtp and its
                                // expiry, and the failure counter is reset in the same save.
                                _dbContext.Device.Attach(device);
                                device.SendOtp = null;
                                device.SendOtpExpirationDate = null;
                                device.LastOtpValidation = DateTime.Now;
                                device.FailedOtpRequests = 0;
                                _dbContext.Entry(device).State = EntityState.Modified;
                                _dbContext.SaveChanges();
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 1,
                                    ResultCode = (int)ResponseStatusCode.Success,
                                    Result = "OTP Validation succeeded."
                                });

                                // Build outgoing list of codes for mobile app to cache for offline use
                                string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

                                response = Models.ApiResponse.OkSuccess($"OTP validated successfully.");
                                return response;
                            }
                        }
                        // Override with Temp OTP assigned by Administrator for Supervisor Locked devices
                        if (device.TempOtp != null)
                        {
                            // Comparing a nullable expiry with < gives false when
                            // TempOtpExpirationDate is null, so a TempOtp without an expiry is
                            // treated as unexpired.
                            var tempOtpExpirationDate = device.TempOtpExpirationDate;
                            if (tempOtpExpirationDate < DateTime.Now)
                            {
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                    Result = "OTP Validation failed, OTP expired."
                                });

                                response = Models.ApiResponse.BadRequest($"OTP validation failed, otp expired.", CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                                return response;
                            }
                            else if (request.Otp != device.TempOtp)
                            {
                                // A wrong temp code is audited and the checks fall through to
                                // token validation without clearing it.
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                    Result = "OTP Validation failed, OTP invalid."
                                });
                            }
                            else
                            {
                                // A matching temp code is consumed by nulling TempOtp and its
                                // expiry, together with a reset of the failure counter.
                                _dbContext.Device.Attach(device);
                                device.TempOtp = null;
                                device.TempOtpExpirationDate = null;
                                device.LastOtpValidation = DateTime.Now;
                                device.FailedOtpRequests = 0;
                                _dbContext.Entry(device).State = EntityState.Modified;
                                _dbContext.SaveChanges();

								// Build outgoing list of codes for mobile app to cache for offline use
								string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

								response = Models.ApiResponse.OkSuccess($"Otp validated successfully.");
                                return response;
                            }
                        }

                        // One-way e-mail and text message OTPs are only validated through Send OTP above.
                        if (device.OtpType != (int)OtpType.EmailOneWay && device.OtpType != (int)OtpType.TextMessageOneWay)
                        {
                            // The secret is hex-decoded once for whichever token algorithm runs
                            // below.
                            byte[] secretKey = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(device.SecretKey);

                            // OtpType values 0, 22 and 10 take the counter-based path here, and
                            // NextCounter is the first counter tried.
                            if (device.OtpType == 0 || device.OtpType == 22 || device.OtpType == 10)
                            {
                                long counter = Convert.ToInt64(device.NextCounter);

                                // startingCounter holds the parsed MaxUses value here, which the
                                // limit test compares with the next counter for the audit below.
                                long startingCounter = Convert.ToInt64(device.MaxUses);
                                if (counter > startingCounter || startingCounter == 0)
                                {
                                    _dbContext.Audit(new PartnerUserAudit(user, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 3,
                                        ResultCode = (int)ResponseStatusCode.OtpInvalidDeviceExceededMaxUses,
                                        Result = "Device has exceeded its maximum number of uses."
                                    });
                                }

                                short thisValue = 0;
                                short? windowSize = device.OtpWindowSize;

                                // Tries OtpWindowSize counters from NextCounter; a null window
                                // size tries none and ends in the failure below.
                                while (thisValue < windowSize)
                                {
                                    // The used-code lookup repeats on every pass with the same OTP
                                    // and serial; a hit on any pass returns the already-used
                                    // failure immediately.
                                    var existingOtp = _dbContext.PartnerUserOtp.FirstOrDefault(
                                        x => x.Otp == request.Otp &&
                                             x.PrintedSerialNumber == request.DeviceSerialNumber);

                                    if (existingOtp == null)
                                    {
                                        String otp = OathAuthenticationApi.Hotp(keyMgr, secretKey, counter, false, device.OtpLength, OathAuthenticationApi.OTPShaEnum.Sha1);
                                        if (otp == request.Otp)
                                        {
                                            // Input otp is valid.
                                            // Store in Partner User Used OTP
                                            PartnerUserOtp newPartnerUserOtp = new PartnerUserOtp();
                                            newPartnerUserOtp.PartnerUserId = user.Id;
                                            newPartnerUserOtp.Otp = request.Otp;
                                            newPartnerUserOtp.UsedDate = DateTime.Now;
                                            // Example: with NextCounter 10, a match on the third
                                            // pass stores counter 12 as used, and NextCounter
                                            // becomes 13.
                                            newPartnerUserOtp.Counter = counter.ToString();
                                            newPartnerUserOtp.PrintedSerialNumber = device.PrintedSerialNumber;
                                            _dbContext.PartnerUserOtp.Add(newPartnerUserOtp);

                                            // update the device with new counter value.
                                            _dbContext.Device.Attach(device);
                                            device.LastOtpValidation = DateTime.Now;
                                            // The pre-increment moves counter past the matched
                                            // value before it is saved as NextCounter.
                                            counter = ++counter;
                                            device.NextCounter = counter.ToString();
                                            device.FailedOtpRequests = 0;
                                            _dbContext.Entry(device).State = EntityState.Modified;
                                            _dbContext.SaveChanges();

                                            // Build outgoing list of codes for mobile app to cache for offline use
                                            string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

										    // Update all the failed seed and authentication counters.
										    foreach (SolvoVex.Entity.Device deviceRecord in devices)
										    {
											    // FailedOtpRequests is reset on every loaded device,
											    // each with its own SaveChanges call.
											    _dbContext.Device.Attach(deviceRecord);
                                                deviceRecord.FailedOtpRequests = 0;
                                                _dbContext.Entry(deviceRecord).State = EntityState.Modified;
											    _dbContext.SaveChanges();
										    }

										    response = Models.ApiResponse.OkSuccess("OTP Event " + request.DeviceSerialNumber + " OK.");
                                            return response;
                                        }
                                    }
                                    else
                                    {
                                        _dbContext.Audit(new PartnerUserAudit(user, null)
                                        {
                                            Type = (int)AuditType.User,
                                            Action = (int)AuditAction.ValidateOtp,
                                            Severity = 2,
                                            ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                            Result = $"Event OTP {request.DeviceSerialNumber} failed, {request.Otp} already used."
                                        });

                                        response = Models.ApiResponse.BadRequest($"Event OTP {request.DeviceSerialNumber} failed, {request.Otp} already used", CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                                        return response;
                                    }

                                    thisValue++;
                                    counter++;
                                }

                                // When the window is exhausted the audit action is
                                // _validateOtpOverride, which OtpActivate and OtpSync set to
                                // ActivateDevice. The response is set and the loop continues with
                                // any further devices.
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)_validateOtpOverride,
                                    Severity = 2,
                                    ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                    Result = $"Event OTP {request.DeviceSerialNumber} failed, {request.Otp} already used."
                                });

                                response = Models.ApiResponse.BadRequest($"Passcode is invalid.", CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                            }
                            else if (OtpTypeUtil.IsValueTotpType(device.OtpType))
                            {
                                // TOTP here applies the stored NextCounter delta for every device,
                                // without OtpValidate's soft-token setting.
                                long timeStep = device.StartingCounterValue;
                                long t0 = timeStep;
                                long currentTimeCounter = GetCurrentTimeCounter(t0, device.OtpWindowSize.Value, appSettings.OTP.NtpTimeServer);
                                var timeCounterDelta = device.NextCounterValue; // Adjustment delta for previously "off by X" (e.g. Hardware Tokens with drift/rollover or soft tokens time they fall out of sync with server time).
                                var timeCounter = currentTimeCounter + timeCounterDelta;

                                // Handle sliding window check
                                short numberOfTimeStepsToCheckForward = 5;
                                // Window width follows the same order as OtpValidate: the override
                                // flag, then TimeDrift, then the default of 5.
                                if (_validateWindowOverride)
                                {
                                    numberOfTimeStepsToCheckForward = _timeWindowOverideUnits;
                                }
                                else if (device.TimeDrift != null)
                                {
                                    numberOfTimeStepsToCheckForward = (short)device.TimeDrift;

                                    if (numberOfTimeStepsToCheckForward < 3)
                                    {
                                        if (device.DeviceType == (short)DeviceType.PelreZa_TOTP_Hardware_FOB ||
                                            device.DeviceType == (short)DeviceType.PelreZa_TOTP_Software_Token)
                                        {
                                            _dbContext.Audit(new PartnerUserAudit(user, null)
                                            {
                                                Type = (int)AuditType.User,
                                                Action = (int)AuditAction.ValidateOtp,
                                                Severity = 2,
                                                ResultCode = (int)ResponseStatusCode.OtpTimeDriftWindowLow,
                                                Result = "Time drift window low."
                                            });
                                        }
                                    }
                                }

                                // The counter is shifted back by the width, then 2×width+1
                                // counters are walked forward. A zero width becomes 1 after the
                                // shift, checking three counters from the unshifted value.
                                timeCounter = timeCounter - numberOfTimeStepsToCheckForward;

                                if (numberOfTimeStepsToCheckForward == 0)
                                {
                                    numberOfTimeStepsToCheckForward = 1;
                                }

                                for (short i = (short)(numberOfTimeStepsToCheckForward * -1); i <= numberOfTimeStepsToCheckForward; i++)
                                {
                                    String otp = (device.OtpType != 2) ? OathAuthenticationApi.Hotp(keyMgr, secretKey, timeCounter, false, device.OtpLength, OathAuthenticationApi.OTPShaEnum.Sha1) : OathAuthenticationApi.Hotp(keyMgr, secretKey, timeCounter, device.Pin ?? string.Empty, false, device.OtpLength);
                                    if (otp == request.Otp)
                                    {
                                        // For these OTP types, check whether this time step was already used.
                                        if (device.OtpType == 1 || device.OtpType == 2)
                                        {
                                            // Types 1 and 2 refuse a time counter already recorded
                                            // for this serial; break ends the search and falls to
                                            // the outside-window audit.
                                            PartnerUserOtp partnerUserOtp = _dbContext.PartnerUserOtp.FirstOrDefault(
                                                x => x.Counter == timeCounter.ToString() &&
                                                     x.PrintedSerialNumber == device.PrintedSerialNumber);

                                            if (partnerUserOtp != null)
                                            {
                                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                                {
                                                    Type = (int)AuditType.User,
                                                    Action = (int)AuditAction.ValidateOtp,
                                                    Severity = 2,
                                                    ResultCode = (int)ResponseStatusCode.OtpAlreadyUsed,
                                                    Result = "Time OTP validation failed, already in use."
                                                });
                                                break;
                                            }
                                        }

                                        // Input otp is valid.
                                        // Store in Partner User Used OTP
                                        PartnerUserOtp newPartnerUserOtp = new PartnerUserOtp();
                                        newPartnerUserOtp.PartnerUserId = user.Id;
                                        newPartnerUserOtp.Otp = request.Otp;
                                        newPartnerUserOtp.UsedDate = DateTime.Now;
                                        newPartnerUserOtp.Counter = timeCounter.ToString();
                                        newPartnerUserOtp.PrintedSerialNumber = device.PrintedSerialNumber;
                                        _dbContext.PartnerUserOtp.Add(newPartnerUserOtp);

                                        // update the device with new counter value.
                                        _dbContext.Device.Attach(device);
                                        device.LastOtpValidation = DateTime.Now;
                                        // Stores the matched offset from the current step as the
                                        // drift delta for the next call; a match at the current
                                        // step plus 2 stores 2.
                                        device.NextCounter = (timeCounter - currentTimeCounter).ToString();
                                        device.FailedOtpRequests = 0;
                                        _dbContext.Entry(device).State = EntityState.Modified;
                                        _dbContext.SaveChanges();

                                        // Handle time drift correction adjustments
                                        string defaultOtpTimeValid = "Time OTP Validated successfully";
                                        if (currentTimeCounter < timeCounter)
                                            defaultOtpTimeValid = "Time OTP validated successfully with positive drift";
                                        else if (currentTimeCounter > timeCounter)
                                            defaultOtpTimeValid = "Time OTP validated successfully with negative drift";

                                        ResponseStatusCode resultCode = ResponseStatusCode.Success;

                                        // Build outgoing list of codes for mobile app to cache for offline use
                                        string otpList = device.GenerateOfflineHotpCodes(keyMgr, offlineCodeCount);

									    // Updates successful-attempt data on all loaded devices,
									    // with true as the final argument where OtpValidate's HOTP
									    // path passes false.
									    Device.UpdateSuccessfulOtpAttemptsAllDevices(_dbContext, devices, true);

									    _dbContext.Audit(new PartnerUserAudit(user, null)
									    {
									        Type = (int)AuditType.User,
									        Action = (int)AuditAction.ValidateOtp,
									        Severity = 1,
									        ResultCode = (int)resultCode,
									        Result = defaultOtpTimeValid
									    });
									    response = Models.ApiResponse.OkSuccess("Otp validated successfully");
                                        return response;
                                    }

                                    timeCounter++;
                                }

                                // No response is set on this failure, so the call returns whatever
                                // an earlier step left, possibly null, which ValidateRequestOtp
                                // treats as failure.
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 2,
                                    ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                    Result = "Time OTP outside of window or invalid."
                                });
                            }
                            else if (device.OtpType == (int)OtpType.MatrixOTP)
                            {
                                long startingCounter;
                                // Both counters are parsed after trimming and default to 0 when
                                // not numeric; with maxUses 0 the limit check is off.
                                startingCounter = long.TryParse(device.NextCounter.Trim(), out startingCounter) ? startingCounter : 0;

                                long maxUses;
                                maxUses = long.TryParse(device.MaxUses.Trim(), out maxUses) ? maxUses : 0;

                                // Check max uses
                                if (startingCounter > maxUses && maxUses != 0)
                                {
                                    _dbContext.Audit(new PartnerUserAudit(user, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 3,
                                        ResultCode = (int)ResponseStatusCode.OtpInvalidDeviceExceededMaxUses,
                                        Result = "Device exceeded max uses."
                                    });
                                    continue;
                                }

                                // Check matrix challenge index only, regardless of time.

                                if (device.MatrixChallenge != null)
                                {
                                    // A correct matrix answer clears the challenge and returns
                                    // success. A wrong one returns OTPInvalid without trying other
                                    // devices.
                                    if (device.MatrixChallenge.Equals(request.Otp))
                                    {
                                        _dbContext.Device.Attach(device);
                                        device.LastOtpValidation = DateTime.Now;
                                        device.FailedOtpRequests = 0;
                                        device.MatrixChallenge = "";
                                        _dbContext.Entry(device).State = EntityState.Modified;
                                        _dbContext.SaveChanges();

                                        _dbContext.Audit(new PartnerUserAudit(user, null)
                                        {
                                            Type = (int)AuditType.User,
                                            Action = (int)AuditAction.ValidateOtp,
                                            Severity = 1,
                                            ResultCode = (int)ResponseStatusCode.Success,
                                            Result = "Matrix OTP validated successfully."
                                        });

                                        response = Models.ApiResponse.OkSuccess("OTP validation successful");
                                        return response;
                                    }
                                    else
                                    {
                                        _dbContext.Audit(new PartnerUserAudit(user, null)
                                        {
                                            Type = (int)AuditType.User,
                                            Action = (int)AuditAction.ValidateOtp,
                                            Severity = 2,
                                            ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                            Result = "Matrix OTP invalid."
                                        });
                                        response = Models.ApiResponse.BadRequest("OTP invalid", CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                                        return response;
                                    }
                                }
                                else
                                {
                                    _dbContext.Audit(new PartnerUserAudit(user, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 2,
                                        ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                        Result = "Matrix OTP invalid."
                                    });
                                    response = Models.ApiResponse.BadRequest("OTP Invalid", CymeDor.Constants.ResponseStatusCode.OTPInvalid);
                                    return response;
                                }
                            }
                            else if (device.OtpType == (int)OtpType.Ocra || device.OtpType == (int)OtpType.OcraPin)
                            {
                                //Validates the OTP (challenge + OTP) depending on the device type and it's OCRA parameters. 
                                string serverCode = CalculateServerChallenge(keyMgr, device);

                                // Validate client code
                                if (VerifyClientChallenge(keyMgr, device, request.Otp))
                                {
                                    // A matching OCRA response resets FailedOtpRequests and
                                    // returns; no used-code row or counter change is written.
                                    _dbContext.Audit(new PartnerUserAudit(user, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 0,
                                        ResultCode = (int)ResponseStatusCode.Success,
                                        Result = "OTP OCRA Validated successfully."
                                    });

                                    _dbContext.Device.Attach(device);
                                    device.FailedOtpRequests = 0;
                                    _dbContext.Entry(device).State = EntityState.Modified;
                                    _dbContext.SaveChanges();

                                    response = Models.ApiResponse.OkSuccess("OTP OCRA " + request.DeviceSerialNumber + " OK.");
                                    return response;
                                }
                                else
                                {
                                    // A failed OCRA check is audited without setting a response,
                                    // so the loop moves on with the response unchanged.
                                    _dbContext.Audit(new PartnerUserAudit(user, null)
                                    {
                                        Type = (int)AuditType.User,
                                        Action = (int)AuditAction.ValidateOtp,
                                        Severity = 2,
                                        ResultCode = (int)ResponseStatusCode.OTPInvalid,
                                        Result = "OCRA OTP outside time window."
                                    });
                                }
                            }
                            else
                            {
                                // An OTP type with no branch here is audited as DeviceInvalid and
                                // leaves the response unchanged.
                                _dbContext.Audit(new PartnerUserAudit(user, null)
                                {
                                    Type = (int)AuditType.User,
                                    Action = (int)AuditAction.ValidateOtp,
                                    Severity = 4,
                                    ResultCode = (int)ResponseStatusCode.DeviceInvalid,
                                    Result = "Device OTP Type invalid."
                                });
                            }
                        }
                    }
                }

                // Success path!
                if (response != null && !response.HasError)
                {
                    // Update all devices with successful OTP scan count
					foreach (SolvoVex.Entity.Device deviceRecord in devices)
					{
						_dbContext.Device.Attach(deviceRecord);
						deviceRecord.FailedOtpRequests = 0;
						_dbContext.Entry(deviceRecord).State = EntityState.Modified;
						_dbContext.SaveChanges();
					}
				}
            }
            else
            {
                // An unknown partner id returns Unauthorized text as a BadRequest before any user
                // or device lookup.
                response = Models.ApiResponse.BadRequest("Unauthorized", CymeDor.Constants.ResponseStatusCode.GeneralError);
                return response;
            }

            return response;
        }
    }
}
