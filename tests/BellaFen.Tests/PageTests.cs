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
            var response = Http.GetAsync("ChartQr.aspx?chl=" + System.Uri.EscapeDataString("otpauth://totp/alice?secret=JBSWY3DPEHPK3PXP")).Result;
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            var png = response.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new[] { png[0], png[1], png[2], png[3] });
            // GetGraphic(20): 20 pixels a module; this text needs a 33-module code, so 660 + 2 * 4 * 20 quiet zone = 820.
            Assert.Equal(820, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);

            Assert.Contains("ImgQRCode", Http.GetStringAsync("ChartQr.aspx").Result);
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
