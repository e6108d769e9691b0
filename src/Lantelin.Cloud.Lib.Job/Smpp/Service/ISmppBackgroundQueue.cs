/*
 * Queues SMPP text messages: producers add them without waiting, and a consumer awaits each one,
 * cancellably.
 */
using JamaaTech.Smpp.Net.Client;
using System.Threading;
using System.Threading.Tasks;

namespace Lantelin.Cloud.Lib.Job.Smpp.Service
{
	public interface ISmppBackgroundQueue
	{
		void QueueBackgroundWorkItem(TextMessage workItem);
		Task<TextMessage> DequeueAsync(CancellationToken cancellationToken);
	}
}
