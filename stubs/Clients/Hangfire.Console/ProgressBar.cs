// Stand-in for Hangfire.Console (+ .Extensions, .Progress): progress bars that write to the job's log instead of the dashboard console.
using Hangfire.Console.Progress;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Hangfire.Console.Progress
{
    public interface IProgressBar
    {
        void SetValue(double value);
        Task SetMaxValueAsync(double maxValue);
    }

    class ProgressBar(string name, ILogger logger) : IProgressBar
    {
        double _max = 100;
        int _percent = -1;

        public void SetValue(double value)
        {
            // Unlike Hangfire.Console's dashboard bar, this stub logs only when the value enters a
            // new 10% step: 37 of 100 logs 30%, and a following 38 logs nothing.
            int percent = (int)Math.Clamp(value * 100 / _max, 0, 100) / 10 * 10;
            if (Interlocked.Exchange(ref _percent, percent) != percent)
                logger.LogInformation("{ProgressBar}: {Percent}%", name, percent);
        }

        public Task SetMaxValueAsync(double maxValue)
        {
            _max = maxValue > 0 ? maxValue : 1;
            return Task.CompletedTask;
        }
    }

    public static class ProgressBarExtensions
    {
        internal static ILogger Logger { get; set; } = NullLogger.Instance;

        public static IProgressBar WriteProgressBar(this PerformContext context, string name) =>
            new ProgressBar($"{name} (job {context.BackgroundJob.Id})", Logger);
    }
}

namespace Hangfire.Console.Extensions
{
    public interface IProgressBarFactory
    {
        IProgressBar Create(string name, int value = 0, string color = null);
    }

    public class ProgressBarFactory : IProgressBarFactory
    {
        readonly ILogger _logger;

        public ProgressBarFactory(ILogger<IProgressBarFactory> logger) => ProgressBarExtensions.Logger = _logger = logger;

        public IProgressBar Create(string name, int value = 0, string color = null)
        {
            var bar = new ProgressBar(name, _logger);
            bar.SetValue(value);
            return bar;
        }
    }
}
