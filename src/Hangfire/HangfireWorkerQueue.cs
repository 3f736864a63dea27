/*
 * Collects jobs in a thread-safe in-memory queue and writes them to Hangfire storage only when
 * Send is called. Each Queue overload turns its expression into a Job right away, so the target
 * method and argument values are fixed at queue time. Send drains the queue in FIFO order, creates
 * each job in the enqueued state and returns the new ids in that order.
 */
using Hangfire;
using Hangfire.States;
using Weltetor.Wildcat.Domain.Abstractions.Infrastructure.BackgroundWorkers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Hangfire.Common;

namespace Weltetor.Wildcat.BackgroundWorker.Hangfire
{
    public class HangfireWorkerQueue : IBackgroundWorkerQueue
    {
        private readonly ConcurrentQueue<Job> _backgroundJobs;
        public HangfireWorkerQueue()
        {
            _backgroundJobs = new ConcurrentQueue<Job>();
        }

        public async Task Queue(Expression<Action> methodCall, CancellationToken cancellationToken)
        {
            var job = Job.FromExpression(methodCall);
            _backgroundJobs.Enqueue(job);
            await Task.CompletedTask;
        }

        public async Task Queue(Expression<Func<Task>> methodCall, CancellationToken cancellationToken)
        {
            var job = Job.FromExpression(methodCall);
            _backgroundJobs.Enqueue(job);
            await Task.CompletedTask;
        }

        public async Task Queue<T>(Expression<Action<T>> methodCall, CancellationToken cancellationToken)
        {
            var job = Job.FromExpression(methodCall);
            _backgroundJobs.Enqueue(job);
            await Task.CompletedTask;
        }

        public async Task Queue<T>(Expression<Func<T, Task>> methodCall, CancellationToken cancellationToken)
        {
            var job = Job.FromExpression(methodCall);
            _backgroundJobs.Enqueue(job);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Jobs queued by other threads while Send runs are dequeued in the same loop; if Create
        /// throws, jobs already created remain in storage and the rest stay buffered.
        /// </summary>
        public Task<List<string>> Send(CancellationToken cancellationToken)
        {
            if (_backgroundJobs.IsEmpty)
            {
                // An empty queue returns an empty list without creating a client.
                return Task.FromResult(new List<string>());
            }

            var backgroundJobClient = new BackgroundJobClient();
            var jobIds = new List<string>();
            while (_backgroundJobs.TryDequeue(out var job))
            {
                jobIds.Add(backgroundJobClient.Create(job, new EnqueuedState()));
            }

            return Task.FromResult(jobIds);
        }
    }
}
