/*
 * Posts one FcmMessage to FCM and turns the reply into an IFcmResponse. A success body parses as
 * the sent FcmMessage. A failure body parses as FcmErrorResponse when it holds an error object;
 * otherwise an FcmError is built from the HTTP status. EndPoint and AccessToken are static, so
 * every call shares them.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PushNotification.FIDO;

namespace PushNotification.Push.FCM
{
    /// <summary>
    /// Sends a message with the FCM HTTP v1 API: POST {EndPoint}/v1/projects/{projectId}/messages:send
    /// with {"message": ...}. The host program sets EndPoint (and AccessToken when FCM needs one).
    /// </summary>
    public static class FcmSend
    {
        /// <summary>
        /// One client serves every send, so connections are reused rather than opened for each
        /// message.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();

        public static string EndPoint { get; set; } = "https://fcm.googleapis.com";

        public static string AccessToken { get; set; }

        public static async Task<IFcmResponse> Send(FcmMessage message, string projectId)
        {
            string body = JsonConvert.SerializeObject(new { message });
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{EndPoint.TrimEnd('/')}/v1/projects/{projectId}/messages:send")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrEmpty(AccessToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
            }
            using HttpResponseMessage response = await Client.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<FcmMessage>(content);
            }
            try
            {
                // A body that is not JSON throws a JsonException subtype and falls through to the
                // error built below.
                var error = JObject.Parse(content).ToObject<FcmErrorResponse>();
                if (error?.Error != null)
                {
                    return error;
                }
            }
            catch (JsonException)
            {
            }
            // Code is the numeric status, for example 503, and Message is the raw body, so a
            // non-JSON error page still reaches the caller.
            return new FcmErrorResponse { Error = new FcmError { Code = (int)response.StatusCode, Message = content, Status = response.ReasonPhrase } };
        }
    }
}
