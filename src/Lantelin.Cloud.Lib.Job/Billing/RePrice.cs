using System.Collections;
using System.Collections.Generic;
using CloudDAL.Adapter54.EntityClasses;
using CloudDAL.Adapter54.FactoryClasses;
using CloudDAL.Adapter54.HelperClasses;
using Common.Logging;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Core.Results;
using Lantelin.Cloud.Lib.Database.Model.CDR;
using Hangfire;
using Hangfire.Console;
using Hangfire.Console.Progress;
using Hangfire.Server;
using MsLogger = Microsoft.Extensions.Logging.ILogger;
using Oldlogger = Common.Logging.ILog;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    /// <summary>
    /// Automatic Retry. Impact: Useless server resources wasting. When automatic retries are enabled, by default they are performed 10 times. After the first fail, all attempts are performed with an exponentially increasing delay: 15 seconds + 2n seconds (+0...30 seconds in random) + 1. From the example above, delays between attempts will be 1st: 15-45 seconds, 2nd: 16-46 seconds, 3rd: 31-61 seconds, 4th: 76-106 seconds, approximately 21 days since the initial job creation attempt. This means, that when the job is expired, all of its automatic retry attempts fail at once. Workarounds: if your background job is relatively fast and does not change the original state of the system, consider using JobAutomaticRetryAttempts.DefaultRetryAttempts = 0 or more lightweight retry policy. Otherwise, leave automatic retries enabled, and make sure to perform server maintenance every year or longer instead of shutting down server permanently.
    /// </summary>
    public partial class RePrice
    {
    }
}
