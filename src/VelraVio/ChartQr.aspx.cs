/*
 * Serves a QR code as a PNG for the text in the "chl" query string on the first, non-postback
 * request. SetControls reads the value, RenderQrCode turns it into PNG bytes, and the bytes are
 * written straight to the response before it is ended.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using System.Drawing.Imaging;
using System.Web.UI;
using QRCoder;
using SyleLioClassLib.Extensions;

namespace VelraVio {
    public partial class ChartQr : spCommonPage {
        protected void Page_Load(object sender, EventArgs e) {
            if (!IsPostBack) {
                SetControls();
            }
        }

        /// <summary>
        /// Writes the QR code image for the "chl" query string value
        /// </summary>
        private void SetControls() {
            string codeForQRImage = Request.QueryString["chl"];
            try {
                // A missing or empty "chl" writes nothing. An exception while rendering is
                // swallowed, so no image bytes are sent.
                if (!codeForQRImage.IsNullOrEmpty()) {
                    Response.BinaryWrite(RenderQrCode(codeForQRImage));
                    Response.ContentType = "image/png";
                    Response.End();
                }
            } catch (Exception) {
            }
        }

        private static byte[] RenderQrCode(string qrCodeUrl) {
            var qrGen = new QRCodeGenerator();
            // ECC level Q is the QR standard's second-highest error correction. Roughly a quarter
            // of the symbol can be damaged and still decoded.
            var qrCodeData = qrGen.CreateQrCode(qrCodeUrl, QRCodeGenerator.ECCLevel.Q);
            var qrCode = new QRCoder.QRCode(qrCodeData);
            // GetGraphic(20) draws 20 pixels per module. For example, a 21-module version 1 symbol
            // comes out at several hundred pixels square.
            using (var bitmap = qrCode.GetGraphic(20)) {
                using (var memoryStream = new MemoryStream()) {
                    bitmap.Save(memoryStream, ImageFormat.Png);
                    return memoryStream.ToArray();
                }
            }
        }

    }
}
