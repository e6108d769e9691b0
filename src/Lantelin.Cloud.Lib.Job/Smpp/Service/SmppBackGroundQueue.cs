/*
 * A producer-consumer queue of SMPP text messages, plus a static property for sharing one
 * instance.
 */
using JamaaTech.Smpp.Net.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.Smpp.Service
{
    public static class SmppBackGroundQueue
    {
        public static ISmppBackgroundQueue Queue { get; set; }
    }

    public class SmppBackgroundQueue : ISmppBackgroundQueue
    {
        private ConcurrentQueue<TextMessage> _workItems = new();
        /// <summary>
        /// The semaphore count tracks queued items: each enqueue releases once and each dequeue
        /// waits once, so a woken caller always finds an item in the queue.
        /// </summary>
        private SemaphoreSlim _signal = new(0);

        public void QueueBackgroundWorkItem(TextMessage workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }
            _workItems.Enqueue(workItem);
            _signal.Release();
        }

        public async Task<TextMessage> DequeueAsync(CancellationToken cancellationToken)
        {
            // Waiting honours the token; a cancellation throws from WaitAsync before any item is
            // taken.
            await _signal.WaitAsync(cancellationToken);
            _workItems.TryDequeue(out var workItem);
            return workItem;
        }
    }
}
