/*
 * Text message whose outgoing submit_sm PDU gets a source address type of number and numbering
 * plan chosen from the sender address.
 */
using JamaaTech.Smpp.Net.Client;
using JamaaTech.Smpp.Net.Lib;
using JamaaTech.Smpp.Net.Lib.Protocol;
using System;

namespace Lantelin.Cloud.Lib.Job.Smpp.Service
{
    public class SMSMessage : TextMessage
    {
        protected override SubmitSm CreateSubmitSm(SmppEncodingService smppEncodingService,
            SmppAddress destAddress = null, SmppAddress srcAddress = null)
        {
            var submitSm = base.CreateSubmitSm(smppEncodingService, destAddress, srcAddress);
            // Addresses starting with 46 are marked international, 331011 and 331012 unknown, and
            // anything else alphanumeric; all three use the ISDN plan. The base PDU is built
            // first, so only these two fields change.
            if (SourceAddress.StartsWith("46"))
            {
                submitSm.SourceAddress.Ton = TypeOfNumber.International;
                submitSm.SourceAddress.Npi = NumberingPlanIndicator.ISDN;
            }
            else if (SourceAddress == "331011" || SourceAddress == "331012")
            {
                submitSm.SourceAddress.Ton = TypeOfNumber.Unknown;
                submitSm.SourceAddress.Npi = NumberingPlanIndicator.ISDN;
            }
            else
            {
                submitSm.SourceAddress.Ton = TypeOfNumber.Aphanumeric;
                submitSm.SourceAddress.Npi = NumberingPlanIndicator.ISDN;
            }

            return submitSm;
        }
    }
}
