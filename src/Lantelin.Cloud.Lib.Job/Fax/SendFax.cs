/*
 * Sends a fax job through FreeSWITCH. It loads a fax message and its account from the database,
 * converts a PDF to a multi-page fax TIFF or passes other content through unchanged, and uploads
 * the file to the NAS over SFTP. It then connects to the event socket on the customer's server and
 * issues an originate command that runs txfax on the uploaded file. MQTT messages report the
 * Sending status and, in the stored-blob variant, the originate response. Any failure is logged
 * and rethrown so the Hangfire job fails.
 */
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.Database.Core;
using Lantelin.Cloud.Lib.MsSql;
using Lantelin.Cloud.Lib.Mqtt;
using Hangfire;
using Hangfire.Server;
using MQTTnet;
using NEventSocket;
using NEventSocket.FreeSwitch;
using Microsoft.Extensions.Logging;
using MuPDFCore;
using PhoneNumbers;
using Renci.SshNet;
using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.Memory;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VectSharp;
using VectSharp.Raster.ImageSharp;

namespace Lantelin.Cloud.Lib.Job.Fax;

/// <summary>
/// Hangfire places jobs for this class on the "default" queue.
/// </summary>
[Queue("default")]
public class SendFax
{
	private UnitiService _unitiService;

	private readonly ILogger _logger;

	private readonly MqttClientService _mqttClient;

	/// <summary>
	/// Read from the app settings once per instance; it is prefixed to the relative file name when
	/// uploading over SFTP.
	/// </summary>
	private string nas_path = Startup.AppSettings.NasPath;

	/// <summary>
	/// Root under which FreeSWITCH looks up the same relative file name that was uploaded beneath
	/// nas_path.
	/// </summary>
	private string freeswitch_path = "/usr/local/freeswitch/storage/voicemail";

	public SendFax(UnitiService unitiService, ILogger<SendFax> logger, MqttClientService mqttClient)
	{
		_unitiService = unitiService;
		_logger = logger;
		_mqttClient = mqttClient;
	}

	/// <summary>
	/// Sends a fax whose content arrives as base64 in the job arguments, with cType deciding
	/// whether PDF conversion is needed.
	/// </summary>
	public async Task Send(string cType, string Base64String, int FaxMessageId)
    {
        // Decoding happens before the try block, so invalid base64 throws without the "sendfax"
        // error log.
        byte[] fileBytes = Convert.FromBase64String(Base64String);
        // A new GUID per call keeps concurrent jobs from overwriting each other's files in
        // /fax/tmp.
        string filename = $"/fax/tmp/FAX-{Guid.NewGuid()}.tif";
        try
        {
            Result<CloudDAL.Adapter54.EntityClasses.FaxMessageEntity> faxMessage = await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.FaxMessageEntity>(_ => _.FaxMessageId == FaxMessageId, p => p.Prefetch<CloudDAL.Adapter54.EntityClasses.FaxAccountEntity>(s => s.FaxAccount));
            CloudDAL.Adapter54.EntityClasses.FaxMessageEntity entity = faxMessage?.Data;
            // If no fax message matches the id, the method returns without uploading, dialling or
            // throwing.
            if (entity != null)
            {
                // This status publish is not awaited, so the upload starts without waiting for the
                // broker.
                _mqttClient.PublishAsync($"fax/{entity.FaxAccountId}/status/{entity.FaxMessageId}", JsonSerializer.Serialize(new d<string>("Sending")));
                // FreeSWITCH channel variables are set inside the leading {…} block, and single
                // quotes delimit the header and ident values. Those values are sanitized so they
                // cannot end the quote or the block. FaxMessageId is attached to the call.
                string defaultGateway = $"{{ignore_early_media=true,fax_header='{SanitizeChannelVariable(entity.FaxAccount.Header)}',fax_ident='{SanitizeChannelVariable(entity.FaxAccount.Ident)}',FaxMessageId={entity.FaxMessageId}}}sofia/gateway/system.Tele2Proxy/";
                CloudDAL.Adapter54.EntityClasses.CustomerEntity customer = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.CustomerEntity>(_ => _.CustomerId == entity.FaxAccount.CustomerId, p => p.Prefetch(s => s.Server)))?.Data;
                // The event socket connection goes to the server linked to the account's customer,
                // not to a fixed host.
                string destinationAddress = customer.Server.Ipaddress;

                using (SftpClient sftp = new(Startup.AppSettings.NasHost, Startup.AppSettings.NasUser, Startup.AppSettings.NasPassword))
                {
                    sftp.Connect();
                    // The substring test is case-sensitive, so "application/pdf" is converted
                    // while "PDF" is uploaded unchanged.
                    if (cType.Contains("pdf"))
                    {
                        var file = MuPDFToTiff(fileBytes);
                        sftp.UploadFile(file, nas_path + filename);
                    }
                    else
                    {
                        // Non-PDF content is uploaded byte for byte, and txfax receives it as it
                        // is.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ms.Write(fileBytes, 0, fileBytes.Length);
                            ms.Position = 0;
                            sftp.UploadFile(ms, nas_path + filename);
                        }
                    }
                    _logger.LogInformation("Write fax to send");

                    PhoneNumberUtil instance = PhoneNumberUtil.GetInstance();
                    // Numbers without a country prefix are read as region SE, then formatted as
                    // E.164: a plus sign, the country code and the national digits.
                    PhoneNumber numberProto = instance.Parse(entity.PhoneNumber, "SE");
                    string destinationNumber = instance.Format(numberProto, PhoneNumberFormat.E164);

                    // The new LoggerFactory has no providers, so NEventSocket's own log output is
                    // not written anywhere.
                    NEventSocket.Logging.Logger.Configure(new LoggerFactory());

                    using (var socket = await InboundSocket.Connect(destinationAddress, 8021, Startup.AppSettings.FreeSwitchPassword))
                    {
                        _logger.LogInformation($"originate {defaultGateway}{destinationNumber} & txfax({freeswitch_path + filename})");
                        // The SFTP client is still connected while the call is placed. txfax reads
                        // the file under freeswitch_path, so that path must point at the same
                        // storage the upload just wrote to.
                        var response = await socket.SendApi($"originate {defaultGateway}{destinationNumber} &txfax({freeswitch_path + filename})");
                        _logger.LogInformation(response.BodyText);
                        // Any response body containing "ERR" counts as failure; the whole response
                        // is logged and then thrown as the exception message.
                        if (response.BodyText.Contains("ERR"))
                        {
                            _logger.LogError(JsonSerializer.Serialize(response));
                            throw new Exception(response.BodyText);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "sendfax");
            // Rethrowing keeps the original stack trace and lets Hangfire mark the job as failed.
            throw;
        }
    }

	/// <summary>
	/// Sends a fax whose content is stored in the message's BlobStorage record, which is prefetched
	/// together with the account.
	/// </summary>
	public async Task Send(int FaxMessageId)
	{
		string filename = $"/fax/tmp/FAX-{Guid.NewGuid()}.tif";
		try
		{
			PhoneNumberUtil instance = PhoneNumberUtil.GetInstance();
			Result<CloudDAL.Adapter54.EntityClasses.FaxMessageEntity> faxMessage = await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.FaxMessageEntity>(_ => _.FaxMessageId == FaxMessageId, p => p.Prefetch<CloudDAL.Adapter54.EntityClasses.FaxAccountEntity>(s => s.FaxAccount).Prefetch(_ => _.BlobStorage));
			CloudDAL.Adapter54.EntityClasses.FaxMessageEntity entity = faxMessage?.Data;
			if (entity != null)
			{
				_mqttClient.PublishAsync($"fax/{entity.FaxAccountId}/status/{entity.FaxMessageId}", JsonSerializer.Serialize(new d<string>("Sending")));
				// The account's Ident, formatted as E.164, becomes origination_caller_id_number.
				// This is the only difference in the dial string from the other overload.
				PhoneNumber numberProto = instance.Parse(entity.FaxAccount.Ident, "SE");
				string callerNumber = instance.Format(numberProto, PhoneNumberFormat.E164);
				CloudDAL.Adapter54.EntityClasses.CustomerEntity customer = (await _unitiService.Get<CloudDAL.Adapter54.EntityClasses.CustomerEntity>(_ => _.CustomerId == entity.FaxAccount.CustomerId, p => p.Prefetch(s => s.Server)))?.Data;
				string defaultGateway = $"{{origination_caller_id_number={callerNumber},ignore_early_media=true,fax_header='{SanitizeChannelVariable(entity.FaxAccount.Header)}',fax_ident='{SanitizeChannelVariable(entity.FaxAccount.Ident)}',FaxMessageId={entity.FaxMessageId}}}sofia/gateway/system.Tele2Proxy/";
				string destinationAddress = customer.Server.Ipaddress;
                using SftpClient sftp = new SftpClient(Startup.AppSettings.NasHost, Startup.AppSettings.NasUser, Startup.AppSettings.NasPassword);
                sftp.Connect();
                // Only an exact "PDF" file type is converted; any other value, including "pdf", is
                // uploaded unchanged.
                if (entity.BlobStorage.FileType == "PDF")
                {
                    MemoryStream file = MuPDFToTiff(entity.BlobStorage.Data);
                    sftp.UploadFile(file, nas_path + filename);
                }
                else
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ms.Write(entity.BlobStorage.Data, 0, entity.BlobStorage.Data.Length);
                        ms.Position = 0;
                        sftp.UploadFile(ms, nas_path + filename);
                    }
                }

				_logger.LogInformation("Write fax to send");
				PhoneNumber numberProto2 = instance.Parse(entity.PhoneNumber, "SE");
				string destinationNumber = instance.Format(numberProto2, PhoneNumberFormat.E164);

				// Configure logger for EventSocket
				NEventSocket.Logging.Logger.Configure(new Microsoft.Extensions.Logging.LoggerFactory());

				// Connect with EventSocket connection credentials (the settings, the defaults unless set)
				using (var socket = await InboundSocket.Connect($"{destinationAddress}", 8021, Startup.AppSettings.FreeSwitchPassword))
				{
					_logger.LogInformation($"originate {defaultGateway}{destinationNumber} & txfax({freeswitch_path + filename})");
					var response = await socket.SendApi($"originate {defaultGateway}{destinationNumber} &txfax({freeswitch_path + filename})");
					_logger.LogInformation(response.BodyText);
                    if (response.BodyText.Contains("ERR"))
                    {
                        _logger.LogError(JsonSerializer.Serialize(response));
                        throw new Exception(response.BodyText);
                    }

					// After a successful originate, the raw response body is published on
					// fax/{account}/send, and unlike the Sending status this publish is awaited.
					MqttApplicationMessage message=new MqttApplicationMessageBuilder()
						.WithTopic($"fax/{entity.FaxAccountId}/send")
						.WithPayload(response.BodyText)
						.Build();
                    await _mqttClient.Client.PublishAsync(message, CancellationToken.None);
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "sendfax");
            throw;
		}
	}

	/// <summary>
	/// Removes single quotes, braces, CR and LF so a value cannot break out of the quoted channel
	/// variable block. For example, "Sales{Dept}'\n" becomes "SalesDept". Null and empty values are
	/// returned unchanged.
	/// </summary>
	private static string SanitizeChannelVariable(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return value;
		}
		return value.Replace("'", "").Replace("{", "").Replace("}", "").Replace("\r", "").Replace("\n", "");
	}

	/// <summary>
	/// Converts any image ImageSharp can decode into a one-page bilevel TIFF with CCITT Group 4
	/// compression, using the same size and resolution as the PDF path.
	/// </summary>
	private MemoryStream SetTiffFormat(byte[] source)
    {
        var ms = new MemoryStream();
        using (Image image = Image.Load(source))
        {
            image.Mutate(x => x
                 .Resize(1728, 4584)); ;
            image.Metadata.HorizontalResolution = 204;
            image.Metadata.VerticalResolution = 392;
            image.SaveAsTiff(ms, new TiffEncoder
            {
                Compression = TiffCompression.CcittGroup4Fax,
                BitsPerPixel = TiffBitsPerPixel.Bit1,
            });
            image.Dispose();
        }
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Renders each PDF page with MuPDF into unmanaged RGB tile buffers, then reassembles the tiles
    /// through VectSharp. Each page is stretched to the fax size and the result is encoded as a
    /// multi-frame CCITT Group 4 TIFF. The returned stream is rewound to position 0.
    /// </summary>
    private MemoryStream MuPDFToTiff(byte[] source)
    {
        try
        {
            var ThreadCount = 2;
            var ScalingEnabled = true;

            // Create a MuPDFContext and dimension it
            MuPDFContext ctx = new MuPDFContext(0x10000000);

            MuPDFDocument doc = new MuPDFDocument(ctx, source, InputFileTypes.PDF);

            // Every array is indexed by page so the parallel render and the later assembly loop
            // can find each page's renderer, size, tiles and buffers.
            MuPDFMultiThreadedPageRenderer[] Renderers = new MuPDFMultiThreadedPageRenderer[doc.Pages.Count];

            RoundedSize[] RenderedPageSizes = new RoundedSize[doc.Pages.Count];

            RoundedRectangle[][] Tiles = new RoundedRectangle[doc.Pages.Count][];

            IntPtr[][] Destinations = new IntPtr[doc.Pages.Count][];

            for (int pagecounter = 0; pagecounter < doc.Pages.Count; pagecounter++)
            {
                Renderers[pagecounter] = doc.GetMultiThreadedRenderer(pagecounter, ThreadCount, ScalingEnabled);
                // The page bounds, rounded with argument 4, set the pixel size the page is
                // rendered at and later the size of the VectSharp page.
                var PageSize = doc.Pages[pagecounter].Bounds.Round(4);
                RenderedPageSizes[pagecounter] = new RoundedSize(PageSize.Width, PageSize.Height);

                Tiles[pagecounter] = RenderedPageSizes[pagecounter].Split(Renderers[pagecounter].ThreadCount);
                Destinations[pagecounter] = new IntPtr[Renderers[pagecounter].ThreadCount];

                for (int t = 0; t < Renderers[pagecounter].ThreadCount; t++)
                {
                    // Each tile buffer holds three bytes per pixel to match PixelFormats.RGB; a
                    // 600×400 tile needs 600*400*3 = 720000 bytes.
                    Destinations[pagecounter][t] = Marshal.AllocHGlobal(Tiles[pagecounter][t].Height * Tiles[pagecounter][t].Width * 3);
                }
            }
            // Pages render concurrently, and each renderer also splits its page across ThreadCount
            // threads, writing each tile into its own buffer.
            Parallel.For(0, doc.Pages.Count, i =>
            {
                Renderers[i].Render(RenderedPageSizes[i], doc.Pages[i].Bounds, Destinations[i], PixelFormats.RGB);
            });

            MemoryStream ms = new MemoryStream();
            
            // A new Image starts with one blank frame, which the loop removes after the first page
            // frame is added.
            using var faxPage = new Image<Rgba32>(1728, 4584);
            faxPage.Metadata.HorizontalResolution = 204;
            faxPage.Metadata.VerticalResolution = 392;

            for (int pagecounter = 0; pagecounter < doc.Pages.Count; pagecounter++)
            {
                var page = new Page(RenderedPageSizes[pagecounter].Width, RenderedPageSizes[pagecounter].Height);
                for (int t = 0; t < Renderers[pagecounter].ThreadCount; t++)
                {
                    RasterImage Render = new RasterImage(Destinations[pagecounter][t], Tiles[pagecounter][t].Width, Tiles[pagecounter][t].Height, false, true);

                    // Tiles are drawn at their own X0/Y0 offsets, so together they rebuild the
                    // full page.
                    page.Graphics.DrawRasterImage(Tiles[pagecounter][t].X0, Tiles[pagecounter][t].Y0, Render);
                }

                ms = new MemoryStream();
                _logger.LogInformation("Saved as MemoryStream");

                // The assembled page is rasterized at scale 1, then stretched to the fax size and
                // given the same resolution as faxPage.
                var faxablePage = page.SaveAsImage(1);

                faxablePage.Mutate(x => x
                     .Resize(1728, 4584));
                faxablePage.Metadata.HorizontalResolution = 204;
                faxablePage.Metadata.VerticalResolution = 392;

                faxPage.Frames.AddFrame(faxablePage.Frames.RootFrame);
                // Removing frame 0 only after the first page is added keeps the image from ever
                // being left without frames. With a zero-page PDF the loop never runs, and the
                // output is the single blank frame.
                if (pagecounter == 0)
                {
                    faxPage.Frames.RemoveFrame(0);
                }

                faxablePage.Dispose();
            }

            // Bilevel 1-bit CCITT Group 4 output is applied to every frame of the multi-page
            // image.
            faxPage.Save(ms, new TiffEncoder
            {
                Compression = TiffCompression.CcittGroup4Fax,
                BitsPerPixel = TiffBitsPerPixel.Bit1,
            });
            faxPage.Dispose();

            // Unmanaged tile buffers are freed only after the TIFF is encoded, because the
            // RasterImage objects read directly from them.
            for (int pageCounter = 0; pageCounter < doc.Pages.Count; pageCounter++)
            {
                for (int t = 0; t < Renderers[pageCounter].ThreadCount; t++)
                {
                    Marshal.FreeHGlobal(Destinations[pageCounter][t]);
                }
                Renderers[pageCounter].Dispose();
            }

            doc.Dispose();
            ctx.Dispose();

            // Rewinding is required because SFTP UploadFile reads from the stream's current
            // position.
            ms.Position = 0;

            return ms;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Convert");
            throw;
        }
    }

    /// <summary>
    /// Builds a multi-frame fax TIFF by letting MuPDF write each page as a PNG at scale 1. Unlike
    /// MuPDFToTiff, it does not resize the pages to the fax size.
    /// </summary>
    private MemoryStream MuPDFToPng(byte[] source)
    {
        try
        {
            int pageCount = 0;

            // Create a MuPDFContext and dimension it
            MuPDFContext ctx = new MuPDFContext(0x10000000);

            MuPDFDocument doc = new MuPDFDocument(ctx, source, InputFileTypes.PDF);
            pageCount = doc.Pages.Count;

            var ms = new MemoryStream();
            using var faxPage = new Image<Rgba32>(1728, 4584);
            for (int pagecounter = 0; pagecounter < pageCount; pagecounter++)
            {
                var pageStream = new MemoryStream();
                // Each page is encoded into its own stream and rewound so Image.Load reads from
                // the start.
                doc.WriteImage(pagecounter, 1, MuPDFCore.PixelFormats.RGB, pageStream, RasterOutputFileTypes.PNG, true);
                pageStream.Position = 0;
                using var img = Image.Load(pageStream);
                img.Metadata.HorizontalResolution = 204;
                img.Metadata.VerticalResolution = 392;

                // The frame handling matches MuPDFToTiff: the first added page displaces the
                // initial blank frame.
                faxPage.Frames.AddFrame(img.Frames.RootFrame);
                if (pagecounter == 0)
                {
                    faxPage.Frames.RemoveFrame(0);
                }

                img.Dispose();
            }

            // Pages keep their rendered pixel size here, with only the resolution metadata set to
            // 204×392.
            faxPage.SaveAsTiff(ms, new TiffEncoder
            {
                Compression = TiffCompression.CcittGroup4Fax,
                BitsPerPixel = TiffBitsPerPixel.Bit1,
            });
            faxPage.Dispose();

            doc.Dispose();
            ctx.Dispose();

            ms.Position = 0;

            return ms;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Convert");
            throw;
        }
    }
}
