namespace BellaFen
{
    using QRCoder;
    using BellaFen.Extensions;
    using System;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public partial class ChartQr : spCommonPage
    {
        /// <summary>
        /// Handles the Load event of the Page control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsPostBack)
                return;
            SetControls();
        }

        /// <summary>
        /// Renders the qr code.
        /// </summary>
        /// <param name="qrCodeUrl">The qr code URL.</param>
        /// <returns>System.Byte[].</returns>
        private static byte[] RenderQrCode(string qrCodeUrl)
        {
            // Error-correction level Q lets a part of the symbol be damaged and still scan.
            // GetGraphic(20) draws each module as 20 by 20 pixels, so a 25-module code gives a 500
            // by 500 pixel image.
            using (var qrGenerator = new QRCodeGenerator())
            using (var qrCodeData = qrGenerator.CreateQrCode(qrCodeUrl, QRCodeGenerator.ECCLevel.Q))
            using (var qrCode = new QRCode(qrCodeData))
            using(var qrCodeImage = qrCode.GetGraphic(20))
            using (var stream = new MemoryStream())
            {
                qrCodeImage.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Sets the controls.
        /// </summary>
        private void SetControls()
        {
            // The text to encode comes straight from the "chl" query value. Without it, the normal
            // page markup is rendered instead of an image.
            var lValue = Request.QueryString["chl"];
            try
            {
                if (!lValue.IsNullOrEmpty())
                {
                    Response.BinaryWrite(RenderQrCode(lValue));
                    Response.ContentType = "image/png";
                    // Response.End stops the page so no markup is added after the PNG bytes. It
                    // does this by throwing a thread-abort exception, which the empty catch below
                    // also takes in; any other error is swallowed too.
                    Response.End();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
