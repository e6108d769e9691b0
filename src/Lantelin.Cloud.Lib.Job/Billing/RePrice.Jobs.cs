/*
 * Hangfire job entry points on the billing queue for re-pricing calls and SMS and for recounting
 * usage; each public method only forwards its arguments to another method, filling null for any
 * filter it does not take. The constructor stores the injected services and builds one
 * PriceCalculator from them.
 */
using Hangfire;
using System.Text.Encodings.Web;

using Lantelin.Cloud.Core.Extensions;
using CloudDAL.Adapter54.EntityClasses;
using Microsoft.Extensions.Logging;
using Lantelin.Cloud.Lib.MsSql;
using Hangfire.Console.Extensions;
using System.Threading;
using System.Threading.Tasks;
using System;
using Renci.SshNet.Security;
using System.Data.SqlTypes;
using System.Threading.Tasks.Dataflow;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System.Collections.Generic;
using CloudDAL.Adapter54.DaoClasses;
using SD.LLBLGen.Pro.LinqSupportClasses;
using Lantelin.Cloud.Core.Types;
using System.Security.Policy;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    [Queue("billing")]
    [AutomaticRetry(OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public partial class RePrice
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
            // The calculator gets the same service and logger instances that this job holds.
            priceCalculator = new PriceCalculator(unitiService, logger);

        }

       
        public async Task ReCountUsage(CancellationToken token, int? CustomerId, DateTime? date = null)
        {
            // Passes null as the first argument, then the token, customer and date unchanged.
            await ReCountUsage(null, token, CustomerId, date);
           
        }

        public async Task RePriced(CancellationToken token)
        {
            // Token-only variant with customer, start and end all null.
            await RePriced(token, null, null, null);
        }
        public async Task RePriced(CancellationToken token, int? CustomerId, DateTime? Start = null, DateTime? End = null)
        {               
            // The token moves from first to last place in this call.
            await RePriceCallsAndSms(CustomerId, Start, End, token);
        }


     

    }

}
