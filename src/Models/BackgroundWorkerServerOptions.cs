/*
 * Settable options for a worker server: worker count, queue names and server name.
 */
namespace Weltetor.Wildcat.BackgroundWorker.Models
{
    public class BackgroundWorkerServerOptions
    {
        public int WorkerCount { get; set; }
        public string[] Queues { get; set; }
        public string ServerName { get; set; }
    }
}
