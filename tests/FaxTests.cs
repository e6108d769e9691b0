/*
 * Integration tests for the SendFax job. NewFax stores a server, customer, fax account, blob and
 * message. The job is then run, either through Hangfire or directly. The tests check the originate
 * command captured by the fixture, and they read the uploaded TIFF back over SFTP using the NAS
 * settings from Startup.AppSettings. The MQTT probe checks the status and send messages that a
 * successful send publishes.
 */
using System.Text;
using System.Text.RegularExpressions;
using CloudDAL.Adapter54.EntityClasses;
using Hangfire;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Lib.Job.Fax;
using Lantelin.Cloud.Lib.MsSql;
using Renci.SshNet;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;

namespace Lantelin.Cloud.Tests
{
    [Collection("worker")]
    public class FaxTests(WorkerFixture fixture)
    {
        readonly UnitiService db = fixture.Job<UnitiService>();

        /// <summary>
        /// A minimal two-page PDF with each page 72 × 144 points. The test expects it rendered as a
        /// two-frame, 1-bit, Group 4 TIFF of 1728 × 4584.
        /// </summary>
        static readonly byte[] TwoPagePdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 72 144]>>endobj\n4 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 72 144]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");

        async Task<FaxMessageEntity> NewFax(string fileType, byte[] data, string phoneNumber)
        {
            var server = (await db.Save(new ServerEntity { Ipaddress = "127.0.0.1" })).Data;
            var customer = (await db.Save(new CustomerEntity { DomainName = $"fax{Guid.NewGuid():N}.example", ServerId = server.ServerId })).Data;
            var account = (await db.Save(new FaxAccountEntity { CustomerId = customer.CustomerId, Header = "Acme {AB}", Ident = "08-123 456 78" })).Data;
            var blob = (await db.Save(new BlobStorageEntity { FileType = fileType, Data = data })).Data;
            return (await db.Save(new FaxMessageEntity { FaxAccountId = account.FaxAccountId, PhoneNumber = phoneNumber, BlobStorageId = blob.BlobStorageId })).Data;
        }

        (string Command, string Reply) Originate(int faxMessageId)
        {
            // Takes the lock on the fixture's Agents before reading Commands. The closing brace in
            // the pattern, e.g. "FaxMessageId=12}", keeps message 1 from matching the command for
            // message 12, and Single requires exactly one originate.
            lock (fixture.FreeSwitch.Agents)
                return fixture.FreeSwitch.Commands.Single(c => c.Command.StartsWith("originate") && c.Command.Contains($"FaxMessageId={faxMessageId}}}"));
        }

        static byte[] Uploaded(string originate)
        {
            var s = Startup.AppSettings;
            using var sftp = new SftpClient(s.NasHost, s.NasUser, s.NasPassword);
            sftp.Connect();
            // Group 1 takes the /fax/tmp/FAX-….tif path inside the command's trailing &txfax(...),
            // and that path is appended to NasPath for the SFTP read.
            return sftp.ReadAllBytes(s.NasPath + Regex.Match(originate, @"&txfax\(.*(/fax/tmp/FAX-[^)]+\.tif)\)$").Groups[1].Value);
        }

        [Fact]
        public async Task PdfAndTiffAreUploadedAndOriginated()
        {
            var pdf = await NewFax("PDF", TwoPagePdf, "070-123 45 67");
            await using var mqtt = await MqttProbe.Subscribe($"fax/{pdf.FaxAccountId}/#");

            BackgroundJob.Enqueue<SendFax>(_ => _.Send(pdf.FaxMessageId));
            await fixture.Drain();

            var (command, reply) = Originate(pdf.FaxMessageId);
            Assert.StartsWith("originate {origination_caller_id_number=+46812345678,ignore_early_media=true,fax_header='Acme AB',fax_ident='08-123 456 78',", command);
            Assert.Contains("sofia/gateway/system.Tele2Proxy/+46701234567 &txfax(", command);
            var tiff = Uploaded(command);
            using (var image = Image.Load(tiff))
            {
                var frame = image.Frames.RootFrame.Metadata.GetTiffMetadata();
                Assert.Equal((2, 1728, 4584), (image.Frames.Count, image.Width, image.Height));
                Assert.Equal((TiffBitsPerPixel.Bit1, TiffCompression.CcittGroup4Fax), (frame.BitsPerPixel, frame.Compression));
            }
            // Exactly two messages must arrive in order: a "Sending" status for the message, then
            // the originate reply on the send topic.
            Assert.Equal(new[] { ($"fax/{pdf.FaxAccountId}/status/{pdf.FaxMessageId}", "{\"Data\":\"Sending\"}"), ($"fax/{pdf.FaxAccountId}/send", reply) }, await mqtt.Wait(2));

            // A TIFF input must be uploaded byte for byte as given.
            var tif = await NewFax("TIFF", tiff, "070-123 45 67");
            await fixture.Job<SendFax>().Send(tif.FaxMessageId);
            Assert.Equal(tiff, Uploaded(Originate(tif.FaxMessageId).Command));

            var sent = await NewFax("TIFF", [], "070-765 43 21");
            // This overload takes a content type and base64 data instead of the stored blob, which
            // is empty here. The number "070-765 43 21" must be dialled as +46707654321.
            await fixture.Job<SendFax>().Send("image/tiff", Convert.ToBase64String(tiff), sent.FaxMessageId);
            var (byContent, _) = Originate(sent.FaxMessageId);
            Assert.Contains("sofia/gateway/system.Tele2Proxy/+46707654321 &txfax(", byContent);
            Assert.Equal(tiff, Uploaded(byContent));
        }

        [Fact]
        public async Task RefusedOriginateFailsTheJob()
        {
            var fax = await NewFax("TIFF", [1, 2, 3], "081234567890123");

            // Bytes that are no TIFF and a 15-digit number lead to a refused originate. The job
            // must throw with the exact "-ERR" reply it received.
            var error = await Assert.ThrowsAsync<Exception>(() => fixture.Job<SendFax>().Send(fax.FaxMessageId));

            Assert.StartsWith("-ERR", error.Message);
            Assert.Equal(error.Message, Originate(fax.FaxMessageId).Reply);
        }
    }
}
