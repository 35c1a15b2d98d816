using DalsaRo.Configuration;


namespace CymeDor.Utility;

/// <summary>
/// The HTTP client the Twilio package sends through: Twilio's own API, or the gateway that
/// AppSettings:OTP:TwilioApiUrl names (the requests keep their path, only scheme, host and port
/// change).
/// </summary>
public static class TwilioGateway
{
    public static Twilio.Http.HttpClient HttpClient(IAppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.OTP.TwilioApiUrl))
        {
            return null;
        }
        var handler = new Redirect(new Uri(settings.OTP.TwilioApiUrl)) { InnerHandler = new System.Net.Http.HttpClientHandler() };
        return new Twilio.Http.SystemNetHttpClient(new System.Net.Http.HttpClient(handler));
    }

    private class Redirect : System.Net.Http.DelegatingHandler
    {
        private readonly Uri _baseUrl;

        public Redirect(Uri baseUrl)
        {
            _baseUrl = baseUrl;
        }

        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = new Uri(_baseUrl, request.RequestUri!.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
