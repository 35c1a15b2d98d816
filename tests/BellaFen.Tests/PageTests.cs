/*
 * Checks site pages that answer without the 008 server. It checks that the health check returns
 * OK, that ChartQr returns a PNG of the expected width or, without chl, the HTML page, and that
 * the FIDO2 relay passes on path, key and body. It also checks that login with an empty user name
 * is refused.
 */
using System.Net.Http;
using Xunit;

namespace BellaFen.Tests
{
    /// <summary>The pages that answer without the 008 server.</summary>
    public class PageTests
    {
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new System.Uri(SiteClient.Site) };

        [Fact]
        public void HealthCheck_Answers()
        {
            var response = Http.GetAsync("HealthCheck.aspx").Result;
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal("OK", response.Content.ReadAsStringAsync().Result.Trim());
        }

        [Fact]
        public void ChartQr_RendersTheChlTextAsPng_AndThePageWithoutIt()
        {
            var response = Http.GetAsync("ChartQr.aspx?chl=" + System.Uri.EscapeDataString("otpauth://totp/alice?secret=JBFHX9CSUMMI2IFV")).Result;
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            var png = response.Content.ReadAsByteArrayAsync().Result;
            // The first four bytes of the PNG signature; after the 8-byte signature come the IHDR
            // chunk's length and type, so bytes 16 to 19 hold the image width, big-endian.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new[] { png[0], png[1], png[2], png[3] });
            // GetGraphic(20): 20 pixels a module; this text needs a 33-module code, so 660 + 2 * 4 * 20 quiet zone = 820.
            Assert.Equal(820, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);

            Assert.Contains("ImgQRCode", Http.GetStringAsync("ChartQr.aspx").Result);
        }

        [Fact]
        public void Fido2Relay_ForwardsBodyAndApiKeyToThe003Api()
        {
            // Stands in for the 003 API on its port when that isn't running; else the real API answers both ways.
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:5080/api/fido/v2/");
            // Start throws when the prefix cannot be taken, as when the real API already listens
            // there; a null listener picks the other branch of the assertion.
            try { listener.Start(); } catch (System.Exception) { listener = null; }
            // Only one request is answered; the relay's POST is the one expected to arrive.
            var served = listener?.GetContextAsync().ContinueWith(t =>
            {
                var c = t.Result;
                var body = new System.IO.StreamReader(c.Request.InputStream).ReadToEnd();
                // The body is inserted unquoted, so the relayed JSON body becomes a nested object
                // in the echo.
                var answer = System.Text.Encoding.UTF8.GetBytes("{\"path\":\"" + c.Request.Url.AbsolutePath + "\",\"key\":\"" + c.Request.Headers["X-Api-Key"] + "\",\"body\":" + body + "}");
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(answer, 0, answer.Length);
                c.Response.Close();
            });
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "api/fido/v2/attestation/options")
                {
                    Content = new StringContent("{\"username\":\"alice\"}", System.Text.Encoding.UTF8, "application/fido+json")
                };
                request.Headers.Add("X-Api-Key", "k1");
                var relayed = Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                // An exact match shows the relay kept the path suffix, the X-Api-Key header and
                // the body unchanged.
                if (listener != null)
                    Assert.Equal("{\"path\":\"/api/fido/v2/attestation/options\",\"key\":\"k1\",\"body\":{\"username\":\"alice\"}}", relayed);
                else // the 003 API refuses a request without a signed-in session
                    Assert.Contains("(401)", relayed);
            }
            finally
            {
                // Closing in finally frees the port even when an assertion fails.
                listener?.Close();
            }
        }

        [Fact]
        public void Login_WithoutUsername_IsRefusedOnThePage()
        {
            var site = new SiteClient();
            site.Get("default.aspx");
            site.PostBack(("btnLogin", "Log in"));
            Assert.Contains("Enter your user name.", site.Messages());
        }
    }
}
