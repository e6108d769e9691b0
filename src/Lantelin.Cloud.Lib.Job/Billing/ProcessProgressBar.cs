/*
 * ProcessPriceResult names the outcomes of pricing a record, and ProcessProgressBar shows a
 * counted run as a percentage on a Hangfire console bar.
 */
using Hangfire.Console.Extensions;
using Hangfire.Console.Progress;

namespace Lantelin.Cloud.Lib.Job.Billing
{
    public enum ProcessPriceResult
    {
        Bundled,
        Priced,
        Unpriced,
        Duplicate,
        ServiceNotFound,
        DuplicateSkipped
    }

    // A progress bar over a counted run: Prepare starts it, each Processed++ moves it on.
    public class ProcessProgressBar(IProgressBarFactory progressBarFactory)
    {
        IProgressBar _bar;
        int _count, _processed;

        /// <summary>
        /// Call this before setting Processed; until then the bar is null and updates are dropped.
        /// </summary>
        public void Prepare(int count, string title)
        {
            (_count, _processed) = (count, 0);
            _bar = progressBarFactory.Create(title);
        }

        public int Processed
        {
            get => _processed;
            set
            {
                _processed = value;
                // Shows the percentage of count, so 25 of 200 gives 12.5. A zero count shows 100
                // rather than dividing by zero.
                _bar?.SetValue(_count == 0 ? 100 : 100d * value / _count);
            }
        }
    }
}
