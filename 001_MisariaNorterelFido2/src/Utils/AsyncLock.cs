/*
 * Provides a lock that async code can await, built on a one-slot SemaphoreSlim and a single
 * reusable Releaser whose Dispose frees the slot. A caller awaits LockAsync and holds the lock
 * until it disposes the returned object.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Misaria.Norterel.Fido2.Utils
{
    public sealed class AsyncLock
    {
        private readonly Task<System.IDisposable> m_releaser;
        private readonly SemaphoreSlim m_semaphore = new SemaphoreSlim( 1, 1 );

        public AsyncLock()
        {
            m_releaser = Task.FromResult( (System.IDisposable)new Releaser( this ) );
        }

        public Task<System.IDisposable> LockAsync()
        {
            Task wait = m_semaphore.WaitAsync();
            // When the slot is free, the wait is already complete, so the cached completed task is
            // returned without a continuation. Otherwise the continuation hands out the same
            // Releaser once the slot is granted.
            if ( wait.IsCompleted )
            {
                return m_releaser;
            }
            else
            {
                return wait.ContinueWith( ( _, state ) => ( System.IDisposable )state,
                    m_releaser.Result, CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default );
            }
        }

        /// <summary>
        /// Dispose once per acquisition: a second Dispose calls Release on a semaphore already at
        /// its maximum of one, which throws. The lock is not reentrant, so awaiting LockAsync again
        /// while holding it never completes.
        /// </summary>
        private sealed class Releaser : System.IDisposable
        {
            private readonly AsyncLock m_toRelease;

            internal Releaser( AsyncLock toRelease )
            {
                m_toRelease = toRelease;
            }

            public void Dispose()
            {
                m_toRelease.m_semaphore.Release();
            }
        }
    }
}
