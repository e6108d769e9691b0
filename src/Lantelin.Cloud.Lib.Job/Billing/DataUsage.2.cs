using Hangfire;
using System.Text.Encodings.Web;

using Lantelin.Cloud.Core.Extenzions;
using CloudDAL.Adapter54.EntityClasses;
using Microsoft.Extensions.Logging;
using Lantelin.Cloud.Lib.MsSql;
using Hangfire.Console.Extensions;
using Lantelin.Cloud.Lib.Job.SmppService;
using System.Threading;
using System.Threading.Tasks;
using System;
using Renci.SshNet.Security;
using Lantelin.Cloud.Core.Logger;
using System.Data.SqlTypes;
using System.Threading.Tasks.Dataflow;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System.Collections.Generic;
using MQTTnet.Client;
using CloudDAL.Adapter54.DaoClasses;
using Microsoft.Data.SqlClient;
using Lantelin.Cloud.Lib.Database.RavenDB;
using Lantelin.Cloud.Core.Segment;
using Lantelin.Cloud.Core.AllClasses;
using SD.LLBLGen.Pro.LinqSupportClasses;
using Lantelin.Cloud.Lib.Database.Model.DTOs;
using Lantelin.Cloud.Core.Types;
using static Lantelin.Cloud.Lib.Job.SmppService.SMPPService;
using System.Security.Policy;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    [Queue("billing")]
    [AutomaticRetry(OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public class RePrice
    {
        public bool _processing;
        
        private  UnitiService _unitiService;
        private readonly ILogger _logger;
        private readonly IProgressBarFactory progressBarFactory;

        private PriceCalculator priceCalculator;

        public RePrice( UnitiService unitiService, ILogger<Lantelin.Cloud.Lib.Job.Billing.DataUsage> logger, IProgressBarFactory progressBarFactory)           
        {
            _unitiService = unitiService;
            _logger = logger;
            this.progressBarFactory = progressBarFactory;
            priceCalculator = new PriceCalculator(unitiService, logger);

        }

       
        public async Task ReCountUsage(CancellationToken token, int? CustomerId, DateTime? date = null)
        {

           
        }

        public async Task RePriced(CancellationToken token)
        {
            await RePriced(token, null, null, null);
        }
        public async Task RePriced(CancellationToken token, int? CustomerId, DateTime? Start = null, DateTime? End = null)
        {               
            
        }


     

    }

}
