using System.Collections;
using Common.Logging;
using Lantelin.Cloud.Core;
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public partial class RePrice
    {
    }
}
