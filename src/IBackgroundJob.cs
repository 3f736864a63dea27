/*
 * Contract for jobs: an identifier and an asynchronous, cancellable execution method.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Weltetor.Wildcat.BackgroundWorker
{
    public interface IBackgroundJob
    {
        Guid JobId { get; }

        Task ExecuteAsync(Guid jobId, CancellationToken cancellationToken);
    }
}
