/*
 * Hangfire job on the "default" queue that prunes old data through UnitiService in three passes:
 * non-recurring diversions that ended more than 14 days ago, CoreCdrEntity rows older than 12
 * months, and CallHistoryEntity rows older than 24 months. The two record passes read ordered
 * pages, delete rows one at a time, stop after 10000 deletions each and pause between batches.
 * Cancellation is checked between passes and pages, and any exception is logged rather than
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudDAL.Adapter54.EntityClasses;
using Lantelin.Cloud.Lib.MsSql;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace Lantelin.Cloud.Lib.Job.DataProcess
{
  [Queue("default")]
  public class RecordClean
  {
    public bool _processing = false;

    internal UnitiService _unitiService;
    internal readonly ILogger _logger;
    public RecordClean(UnitiService unitiService, ILogger<InboundRule> logger)
    {
      _unitiService = unitiService;
      _logger = logger;
    }

    public async Task Clean(CancellationToken token)
    {
      try
      {
        _logger.LogInformation($"Cleaning diversion from inactive custiomers");
        // Clean Diversions
        _logger.LogInformation($"Cleaning old diversions");
        // One call removes every diversion with Recurrence false whose DateTimeTo is before now
        // minus 14 days.
        await _unitiService.DeleteAll<DiversionEntity>(_ => _.Recurrence == false && _.DateTimeTo < DateTime.Now.AddDays(-14), true, true, "System");
        if (token.IsCancellationRequested) return;

        _logger.LogInformation($"Cleaning CoreCdrEntity");
        // Per-run cap: once 10000 rows are deleted the pass ends even if more old rows remain.
        int removeMax = 10000;
        int deleterRows = 0;
        int skipRows = 0;
        Stopwatch stopwatch = Stopwatch.StartNew();
        stopwatch.Start();
        while (deleterRows < removeMax)
        {
          // Unfiltered page of up to 50000 rows ordered by Created, starting at skipRows; a null
          // result or empty page ends the pass.
          var tableRecords = (await _unitiService.GetAllInclude<CoreCdrEntity>(null, null, 50000, skipRows, _ => _.Created))?.Data;
          if (tableRecords == null || tableRecords.Count == 0)
            break;
          // Rows from the last 12 months are added to skipRows so the next page starts further on.
          skipRows += tableRecords.Where(a => a.Created >= DateTime.Now.AddMonths(-12)).Count();
          foreach (var r in tableRecords.Where(a => a.Created < DateTime.Now.AddMonths(-12)))
          {
            if (r.Created < DateTime.Now.AddMonths(-12))
            {
              await _unitiService.Delete(r, false, false, "System");
              deleterRows++;
            }
            else
            {
              skipRows++;
            }
            // Every 1000th deletion (1000, 2000, …) logs progress and waits 30 seconds.
            if (deleterRows % 1000 == 0)
            {
              _logger.LogInformation($"Removed {deleterRows}st CoreCdrEntity records");
              await Task.Delay((int)TimeSpan.FromSeconds(30).TotalMilliseconds);
            }
            // Leaves only the foreach; the while condition then ends the pass.
            if (deleterRows == removeMax)
              break;
          }
          // Cancellation is seen only between pages, not during a page's deletions.
          if (token.IsCancellationRequested) return;
        }
        stopwatch.Stop();
        _logger.LogInformation($"Removed {deleterRows}st CoreCdrEntity records");
        _logger.LogInformation($"Summa tid: {stopwatch.Elapsed.TotalSeconds} ms");

        _logger.LogInformation($"Cleaning CallHistoryEntity");
        removeMax = 10000;
        deleterRows = 0;
        skipRows = 0;
        stopwatch.Reset();
        stopwatch.Start();
        while (deleterRows < removeMax)
        {
          // Filtered query: only rows with StartStamp over 24 months old, 500 per page, ordered by
          // StartStamp.
          var tableRecords = (await _unitiService.GetAllInclude<CallHistoryEntity>((_) => _.StartStamp < DateTime.Now.AddMonths(-24), null, 500, skipRows, _ => _.StartStamp))?.Data;
          if (tableRecords == null || tableRecords.Count == 0)
            break;
          foreach (var r in tableRecords)
          {
            if ((r.StartStamp) < DateTime.Now.AddMonths(-24))
            {
              await _unitiService.Delete(r, false, false, "System");
              deleterRows++;
            }
            else
            {
              skipRows++;
            }
            if (deleterRows == removeMax) break;
          }
          _logger.LogInformation($"Removed {deleterRows}st CallHistoryEntity records");
          // After each page the running total is logged and the loop waits 15 seconds.
          await Task.Delay((int)TimeSpan.FromSeconds(15).TotalMilliseconds);
          if (token.IsCancellationRequested) return;
        }
        stopwatch.Stop();
        _logger.LogInformation($"Summa tid: {stopwatch.Elapsed.TotalSeconds} ms");
        if (token.IsCancellationRequested) return;
      }
      catch (Exception ex)
      {
        // The job returns normally after logging, so a failure in one pass skips the later passes.
        _logger.LogError(ex, nameof(Clean));
      }
    }
  }
}
