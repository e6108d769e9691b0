using System.Collections;
using Common.Logging;
using Lantelin.Cloud.Core;
using Lantelin.Cloud.Core.Util;
using Lantelin.Cloud.Lib.Database.Core.Entity;
using Lantelin.Cloud.Lib.Database.Model.EntityClasses;
using Lantelin.Cloud.Lib.Database.Model.FactoryClasses;
using Lantelin.Cloud.Lib.Database.Model.HelperClasses;
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    [Queue("billing")]
    [AutomaticRetry(OnAttemptsExceeded = AttemptsExceededAction.Delete)]
    public class RePrice
    {
    }
}
