/*
 * Sends FIDO authentication requests to a user's registered phones as push notifications. The U2F
 * route first asks the configured FIDO server for a pre-sign request using the tenant's Basic
 * credentials. The UAF route gets its request from the UAF authentication service instead. Either
 * request is stored on the push request and handed to SendPushRequestAsync, which looks up the
 * tenant's device tokens for the account and sends one FCM message per device. Each route returns
 * HTTP 200, with success or failure carried in the response code and message.
 */
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PushNotification.FIDO;
using CymeDor.FIDO.U2F;
using CymeDor.FIDO.UAF;
using CymeDor.Logging;
using CymeDor.Models;
using CymeDor.Services;
using DalsaRo.Configuration;
using ElsaRix.JSON;
using SolvoVex.Context;
using SolvoVex.Entity;
using System.Net.Http.Headers;
using System.Text;

namespace CymeDor.Controllers;

/// <summary>
/// Every route here relies on the inherited ApiKeyTenant to pick the tenant whose FIDO server
/// credentials and device tokens are used.
/// </summary>
[Route("api/fido/push")]
[Consumes("application/json")]
public class FidoPushController : SyleLioBaseController
{
    readonly IUafAuthenticationService _uafAuthenticationService;
    readonly IFido2AuthenticationService _fido2AuthenticationService;
    private static readonly ILog _log = LogManager.GetLogger(typeof(FidoPushController));

    public FidoPushController(IHttpContextAccessor accessor,
        IUafAuthenticationService uafAuthenticationService,
        IFido2AuthenticationService fido2AuthenticationService,
        SolvoVexContext dbContext,
        IAppSettings config) : base(accessor, dbContext, config)
    {
        _uafAuthenticationService = uafAuthenticationService;
        this._fido2AuthenticationService = fido2AuthenticationService;
    }

    [HttpPost("u2f")]
    public async Task<IActionResult> U2fPushAsync([FromBody] MfaPushRequest pushRequest)
    {
        ServerResponse response = new()
        {
            ResponseMessage = "U2F Authentication"
        };

        // This runs before anything is sent, so a push goes out only when the FIDO server supplies
        // a request without an error code.
        U2fRequest? u2fRequest = await ProcessPreSign(pushRequest, ApiKeyTenant);

        // ProcessPreSign can return null when the pre-sign reply is an error or does not parse.
        if (u2fRequest == null)
        {
            _log.ErrorWithContext("U2F pre-sign returned no request");
            response.ResponseCode = 9999;
            response.ResponseMessage = "U2F pre-sign failed";
            return Ok(response);
        }

        // A non-zero ErrorCode from the FIDO server is passed straight through as the response
        // code, so callers see the server's own code and message rather than 9999.
        if (u2fRequest.ErrorCode != 0)
        {
            _log.ErrorWithContext(u2fRequest.ErrorMessage + " (" + u2fRequest.ErrorCode + ")");
            response.ResponseCode = u2fRequest.ErrorCode;
            response.ResponseMessage = u2fRequest.ErrorMessage;
        }
        else
        {
            pushRequest.FidoRequest = u2fRequest;
            // The "U2F Authentication" message set above is kept; the default response this
            // returns is not used.
            await SendPushRequestAsync("CATEGORY_U2F", pushRequest, ApiKeyTenant);
        }

        return Ok(response);
    }

    /// <summary>
    /// Posts a pre_sign request for the push's account to the FIDO server URL from AppSettings and
    /// parses the reply body into a U2fRequest. Network or URI exceptions are not caught here and
    /// reach the caller, but the finally block still disposes the client and the content.
    /// </summary>
    private async Task<U2fRequest?> ProcessPreSign(MfaPushRequest pushRequest, Partner tenant)
    {
        U2fServerRequest preSignRequest = new()
        {
            Type = "pre_sign",
            Username = pushRequest.AuthnAccount,
        };

        string requestBody = preSignRequest.ToJson(Formatting.Indented);

        HttpContent requestContent = new StringContent(requestBody, Encoding.UTF8, "application/json");

        HttpClient client = new();

        try
        {
            // Basic authentication encodes "login:password" as UTF-8 and then Base64; for a login
            // of a and a password of b the header value is Basic YTpi.
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(tenant.AuthServerLoginName + ":" + tenant.AuthServerLoginPassword));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

            string uri = AppSettings.FIDO.Common.FidoServerUrl;

            HttpResponseMessage response = await client.PostAsync(new Uri(uri), requestContent);

            string responseContent = await response.Content.ReadAsStringAsync();

            // The HTTP status is not checked here; U2fPushAsync detects failure only through the
            // parsed ErrorCode or a null result.
            U2fRequest? u2fRequest = JsonObject<U2fRequest>.FromJson(responseContent);

            return u2fRequest;
        }
        finally
        {
            client.Dispose();
            requestContent.Dispose();
        }
    }

    [HttpPost("uaf")]
    public async Task<IActionResult> UafPushAsync([FromBody] MfaPushRequest pushRequest)
    {
        // ResponseCode and ResponseMessage are set on both branches below: 1491 with the service
        // message on failure, and 1200 on success.
        ServerResponse response = new();

        string? transaction = null;


        UafRequestContext requestContext = new()
        {
            Operation = "Auth",
            Transaction = null
        };

        if (requestContext != null)
        {
            if (!string.IsNullOrEmpty(requestContext.Transaction))
            {
                transaction = requestContext.Transaction;
            }
        }


        FidoServiceResponse serviceResponse = _uafAuthenticationService.InitializeTransaction(ApiKeyTenant, transaction);
        if (serviceResponse.HasError)
        {
            _log.ErrorWithContext(serviceResponse.Message);
            response.ResponseCode = 1491;
            response.ResponseMessage = serviceResponse.Message;
        }
        else
        {
            response.ResponseCode = 1200;
            response.ResponseMessage = "UAF Authentication";
            // On success the service's Data is the UAF message (an array of requests); the push
            // carries its one authentication request.
            pushRequest.FidoRequest = ((IFidoRequest[])serviceResponse.Data)[0];
            // The 1200 code and message set above are kept; the default response this returns
            // is not used.
            await SendPushRequestAsync("CATEGORY_UAF", pushRequest, ApiKeyTenant);
        }

        return Ok(response);
    }

    /// <summary>
    /// Accepts a UafServerRequest body but ignores it, and always returns HTTP 200 with status
    /// 9999.
    /// </summary>
    [HttpPost("fido2")]
    public IActionResult UafPush(
        [FromBody] UafServerRequest request)
    {
        UafServerResponse response = new()
        {
            StatusCode = 9999,
            Message = "FIDO2 Authentication Not Implemented"
        };

        return Ok(response);
    }

    /// <summary>
    /// Returns a default ServerResponse whatever happens, and delivery results are only logged per
    /// device. When the account has no stored tokens, the loop does nothing and no message is sent.
    /// </summary>
    async Task<ServerResponse> SendPushRequestAsync(string apnsCategory, MfaPushRequest pushRequest, Partner tenant)
    {
        ServerResponse response = new();

        // Tokens are matched on both the tenant id and the account name, so the same account name
        // under another tenant gets no push.
        List<MobilePushNotification> mobilePushNotificationTokens = DbContext.MobilePushNotification
            .Where(mobile => mobile.PartnerId == tenant.Id && mobile.PartnerUser == pushRequest.AuthnAccount)
            .ToList();

        string alertTitleKey = "FIDO_ALERT_TITLE";
        string alertBodyKey = "FIDO_ALERT_BODY";
  
        PushNotification.Push.FCM.FcmMessage fcmMessage = new();

        // Both platform configurations are built once and shared by every device in the loop, so
        // each message carries the same payload.
        PushNotification.Push.FCM.ApnsConfig apnsConfig = CreateApnsConfig(pushRequest, apnsCategory, alertTitleKey, alertBodyKey);

        PushNotification.Push.FCM.AndroidConfig androidConfig = CreateAndroidConfig(pushRequest);

        // A single FcmMessage is reused. Each pass overwrites Token and sets the platform block
        // that does not apply to null, so the previous device's configuration is not sent along.
        foreach (MobilePushNotification mobile in mobilePushNotificationTokens)
        {
            fcmMessage.Token = mobile.Token;

            switch (mobile.PushType)
            {
                //iOS
                case 0:
                    fcmMessage.Apns = apnsConfig;
                    fcmMessage.Android = null;
                    break;
                //Android
                case 1:
                    fcmMessage.Apns = null;
                    fcmMessage.Android = androidConfig;
                    break;
                // A PushType other than 0 or 1 is logged and skipped with continue, so no send is
                // attempted for that token.
                default:
                    _log.ErrorWithContext("Invalid push type (" + mobile.PushType + ") for mobile token: " + mobile.Token);
                    continue;
            }

            // Sends are awaited one after another. An error response for one device is logged, and
            // the loop goes on to the next device.
            IFcmResponse fcmResponse = await PushNotification.Push.FCM.FcmSend.Send(fcmMessage, "YOUR_FCM_PROJECT_ID");

            if (fcmResponse is PushNotification.Push.FCM.FcmMessage)
            {
                _log.InfoWithContext("response.Name: " + ((PushNotification.Push.FCM.FcmMessage)fcmResponse).Name);
            }
            else if (fcmResponse is PushNotification.Push.FCM.FcmErrorResponse)
            {
                _log.ErrorWithContext("response.Error.Code: " + ((PushNotification.Push.FCM.FcmErrorResponse)fcmResponse).Error.Code);
                _log.ErrorWithContext("response.Error.Message: " + ((PushNotification.Push.FCM.FcmErrorResponse)fcmResponse).Error.Message);
                _log.ErrorWithContext("response.Error.Status: " + ((PushNotification.Push.FCM.FcmErrorResponse)fcmResponse).Error.Status);
                _log.ErrorWithContext(((PushNotification.Push.FCM.FcmErrorResponse)fcmResponse).Error.Message + " - (" + ((PushNotification.Push.FCM.FcmErrorResponse)fcmResponse).Error.Code + ":" + ((PushNotification.Push.FCM.FcmErrorResponse)fcmResponse).Error.Status + ")\nToken:" + mobile.Token);
            }
        }

        return response;
    }

    /// <summary>
    /// Android gets a high-priority message that expires after 60 seconds. The whole push request,
    /// including FidoRequest, travels as indented JSON under the data key pushRequest, since Data
    /// takes only string values.
    /// </summary>
    static PushNotification.Push.FCM.AndroidConfig CreateAndroidConfig(MfaPushRequest pushRequest)
    {
        PushNotification.Push.FCM.AndroidConfig androidConfig = new()
        {
            Priority = PushNotification.Push.FCM.AndroidMessagePriority.HIGH,
            TTL = "60s",
            Notification = new PushNotification.Push.FCM.AndroidNotification
            {
                NotificationPriority = PushNotification.Push.FCM.NotificationPriority.PRIORITY_MAX
            },
            Data = new Dictionary<string, string>()
            {
                { "pushRequest", pushRequest.ToJson(Formatting.Indented) }
            }
        };

        return androidConfig;
    }

    /// <summary>
    /// iOS gets a localized alert: the title and body keys name strings in the app, and the
    /// argument list fills their placeholders in the order AppName, AuthnAccount, AuthnReason, so
    /// reordering the list changes the text shown.
    /// </summary>
    static PushNotification.Push.FCM.ApnsConfig CreateApnsConfig(MfaPushRequest pushRequest, string apnsCategory, string alertTitleKey, string alertBodyKey)
    {
        // ThreadId groups notifications per app and account, for example MyApp:user1.
        // ContentAvailable set to 1 marks the notification as one the app can process in the
        // background.
        PushNotification.Push.APNs.Aps aps = new()
        {
            Alert = new PushNotification.Push.APNs.Alert()
            {
                TitleLocalizedKey = alertTitleKey,
                LocalizedKey = alertBodyKey,
                LocalizedArgList = new List<string>()
                {
                    pushRequest.AppName,
                    pushRequest.AuthnAccount,
                    pushRequest.AuthnReason
                }
            },
            Badge = 0,
            Sound = "default",
            Category = apnsCategory,
            ThreadId = pushRequest.AppName + ":" + pushRequest.AuthnAccount,
            ContentAvailable = 1
        };

        // Unlike on Android, the push request goes into the APNs payload as an object next to aps,
        // not as a JSON string.
        PushNotification.Push.FCM.ApnsConfig apnsConfig = new()
        {
            Payload = new PushNotification.Push.APNs.Payload
            {
                { "aps", aps },
                { "pushRequest", pushRequest }
            }
        };

        return apnsConfig;
    }
}
