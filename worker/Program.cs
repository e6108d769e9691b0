/*
 * Builds the worker host through WorkerHost and runs it until the process is told to stop.
 */
using Lantelin.Cloud.Worker;
using Microsoft.Extensions.Hosting;

await WorkerHost.Build(args).RunAsync();
