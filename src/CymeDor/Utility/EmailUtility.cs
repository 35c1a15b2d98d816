/*
 * Builds one SMTP message from the request and sends it at once, taking server, port, login and
 * SSL either all from the app settings or all from the tenant's Partner row. When settings is
 * non-null, db, partnerId and keyManagement are not touched.
 */
using System.Net;
using System.Net.Mail;
using CymeDor.Models;
using DalsaRo.Configuration;
using DalsaRo.Crypto;
using SolvoVex.Context;
using SolvoVex.Entity;

namespace CymeDor.Utility;

public static class EmailUtility
{
    /// <summary>
    /// Sends the mail through the server's SMTP settings when they are given, else through the
    /// tenant's own SMTP server ("host" or "host:port"), whose password is stored under the
    /// tenant's key provider.
    /// </summary>
    public static void SendEmail(SolvoVexContext db, SendEmailRequest request, int partnerId, KeyManagement keyManagement, IAppSettings settings)
    {
        string host;
        int port;
        string username;
        string password;
        bool ssl;
        if (settings != null)
        {
            host = settings.Email.SmtpServer;
            port = settings.Email.SmtpPort;
            username = settings.Email.SmtpUsername;
            password = settings.Email.SmtpPassword;
            ssl = settings.Email.EnableSsl;
        }
        else
        {
            // First throws when no Partner has this id, so a missing tenant stops the send before
            // any message is built.
            var tenant = db.Partner.First(partner => partner.Id == partnerId);
            var server = tenant.SmtpServer.Split(':');
            host = server[0];
            // "smtp.host:587" gives host "smtp.host" and port 587; with no colon the port is 25; a
            // non-numeric port makes int.Parse throw.
            port = server.Length > 1 ? int.Parse(server[1]) : 25;
            username = tenant.SmtpServerUsername;
            password = string.IsNullOrEmpty(tenant.SmtpServerPassword) ? null : keyManagement.DecryptVariableStringFromBase64(tenant.SmtpServerPassword);
            // Port 25 sends without SSL, while any other port, such as 587 or 465, turns SSL on.
            ssl = port != 25;
        }

        using var message = new MailMessage(new MailAddress(request.FromEmailAddress, request.SenderName),
            new MailAddress(request.ToEmailAddress, request.ReceiverName))
        {
            Subject = request.EmailSubject,
            Body = request.EmailBody,
            IsBodyHtml = request.SendEmailFormat
        };
        using var client = new SmtpClient(host, port) { EnableSsl = ssl };
        // With no username no credentials are set, even if a password exists.
        if (!string.IsNullOrEmpty(username))
        {
            client.Credentials = new NetworkCredential(username, password);
        }
        client.Send(message);
    }
}
