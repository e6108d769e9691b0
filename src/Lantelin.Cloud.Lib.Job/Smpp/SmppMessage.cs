/*
 * Turns one data-usage row into one of a fixed set of Swedish SMS texts and queues it for SMPP
 * sending. SendDataUsage loads the ServiceUsage row by id through UnitiService. Render then fills
 * the chosen template's placeholders from the row's data and bill-shock figures. The finished
 * SMSMessage goes to the background queue with a delivery receipt requested. The public constant
 * texts are not used by the methods here.
 */
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Core.Extensions;
using Lantelin.Cloud.Core.Tools;
using Lantelin.Cloud.Lib.Job.Smpp.Service;
using Lantelin.Cloud.Lib.MsSql;

namespace Lantelin.Cloud.Lib.Job.Smpp
{
    // The SMS texts and the job that sends a data-usage notice to a subscriber.
    public class SmppMessage
    {
        public const string BillShockReset = "Hej. Din spärr för surf utomlands är nu hävd och du kan surfa igen.";
        public const string SharedDataDoNotAllowExtra = "Hej. Ditt abonnemang tillåter inte köp av extra data. Kontakta din administratör.";
        public const string OrderConfirmed = "Hej. Tack för din beställning! Den extra datamängden är nu tillagd och gäller månaden ut.";
        public const string Invalid = "Hej. Vi förstod inte ditt meddelande. Skicka DATA för att se din förbrukning eller 1GB, 2GB eller 5GB för att köpa extra data.";

        /// <summary>
        /// Each value needs an entry in Texts; Render looks the text up by key and throws
        /// KeyNotFoundException for a value that has none.
        /// </summary>
        public enum MessageTemplate { SharedDataAllDataUsedNoExtra, Used80Procent, AllDataUsedNoExtra, AllDataUsed, BillShockBlocked, BillShock80Procent }

        /// <summary>
        /// The brace names must match the keys Render builds, with the same casing: used,
        /// Available, Percentage, Amount and Limit.
        /// </summary>
        static readonly Dictionary<MessageTemplate, string> Texts = new()
        {
            [MessageTemplate.SharedDataAllDataUsedNoExtra] = "Hej. Företagets delade data är slut för månaden ({used} GB av {Available} GB). Kontakta din administratör för mer data.",
            [MessageTemplate.Used80Procent] = "Hej. Du har nu förbrukat {Percentage}% av månadens data ({used} GB av {Available} GB).",
            [MessageTemplate.AllDataUsedNoExtra] = "Hej. Månadens data är slut ({used} GB av {Available} GB) och hastigheten är nu sänkt.",
            [MessageTemplate.AllDataUsed] = "Hej. Månadens data är slut ({used} GB av {Available} GB) och hastigheten är nu sänkt. Skicka 1GB, 2GB eller 5GB till 331011 för att köpa mer.",
            [MessageTemplate.BillShockBlocked] = "Hej. Du har surfat utomlands för {Amount} kr och nått din spärrgräns på {Limit} kr. Surf utomlands är spärrad, skicka MERSURF till 331011 för att häva spärren.",
            [MessageTemplate.BillShock80Procent] = "Hej. Du har surfat utomlands för {Amount} kr av din spärrgräns på {Limit} kr."
        };

        private readonly UnitiService _unitiService;
        private readonly ISmppBackgroundQueue _smppQueue;

        public SmppMessage(UnitiService unitiService, ISmppBackgroundQueue smppQueue)
        {
            _unitiService = unitiService;
            _smppQueue = smppQueue;
        }

        public async Task SendDataUsage(int serviceUsageId, string msisdn, MessageTemplate template)
        {
            // If Data comes back null, Render dereferences it and throws before anything is
            // queued.
            var usage = (await _unitiService.Get<ServiceUsageEntity>(_ => _.ServiceUsageId == serviceUsageId)).Data;
            _smppQueue.QueueBackgroundWorkItem(new SMSMessage
            {
                SourceAddress = "331011",
                DestinationAddress = msisdn,
                RegisterDeliveryNotification = true,
                Text = Render(usage, template)
            });
        }

        // The template's text filled in from the usage row; args fill {0}, {1}, ...
        internal static string Render(ServiceUsageEntity usage, MessageTemplate template, params object[] args)
        {
            // A missing value becomes 0 through GetValueOrDefault. Gigabyte figures keep two
            // decimals. Percentage and Amount are rounded to whole numbers with Math.Round's
            // default round-half-to-even, so 80.5 gives 80 and 81.5 gives 82. Limit is passed as
            // stored, unrounded.
            var values = new Dictionary<string, object>
            {
                ["used"] = Math.Round(usage.MegabytesUsage.GetValueOrDefault().ConvertMegabytesToGigabytes(), 2),
                ["Available"] = Math.Round(usage.AvailableData.GetValueOrDefault().ConvertMegabytesToGigabytes(), 2),
                ["Percentage"] = Math.Round(usage.UsagePercentage.GetValueOrDefault()),
                ["Amount"] = Math.Round(usage.BillshockAmount.GetValueOrDefault()),
                ["Limit"] = usage.BillshockLimit
            };
            // Positional args are keyed "0", "1" and so on, so they never replace the named
            // values. None of the Texts uses such a placeholder, and SendDataUsage passes no args.
            for (int i = 0; i < args.Length; i++)
                values[i.ToString()] = args[i];
            return Template.Render(Texts[template], values);
        }
    }
}
