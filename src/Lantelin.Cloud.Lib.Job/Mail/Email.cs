/*
 * Sends text mail through MailKit to the SMTP host in the settings. SendDataUsage first loads a
 * service usage row, then sends a header line built from it with a rendered SMPP template as the
 * body.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Lib.Job.Smpp;
using Lantelin.Cloud.Lib.MsSql;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Lantelin.Cloud.Lib.Job.Mail
{
    // E-mail notices over the settings' SMTP server.
    public class Email
    {
        private readonly UnitiService _unitiService;

        public Email(UnitiService unitiService)
        {
            _unitiService = unitiService;
        }

        public async Task Send(string to, string subject, string text1, string text2, string mimeType)
        {
            var settings = Startup.AppSettings;
            // The body is a single text part of the subtype in mimeType, holding text1 and text2
            // joined by a newline.
            var message = new MimeMessage { Subject = subject, Body = new TextPart(ContentType.Parse(mimeType).MediaSubtype) { Text = text1 + Environment.NewLine + text2 } };
            message.From.Add(MailboxAddress.Parse(settings.SmtpFrom));
            message.To.Add(MailboxAddress.Parse(to));
            using var smtp = new SmtpClient();
            // SecureSocketOptions.None connects without TLS.
            await smtp.ConnectAsync(settings.SmtpHost, settings.SmtpPort, SecureSocketOptions.None);
            await smtp.SendAsync(message);
            // Passing true sends QUIT before closing the connection.
            await smtp.DisconnectAsync(true);
        }

        public async Task SendDataUsage(int serviceUsageId, string to, string subject, SmppMessage.MessageTemplate template, params object[] args)
        {
            // Reads the row through the UnitiService passed to the constructor.
            var usage = (await _unitiService.Get<ServiceUsageEntity>(_ => _.ServiceUsageId == serviceUsageId)).Data;
            // The first line reads like "ServiceUsageId: 5 Userid: 7 (2024-03)", with the month
            // padded to two digits.
            await Send(to, subject, $"ServiceUsageId: {serviceUsageId} Userid: {usage.UserId} ({usage.Year}-{usage.Month:00})", SmppMessage.Render(usage, template, args), MimeType.Text);
        }
    }
}
