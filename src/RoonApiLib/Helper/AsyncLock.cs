/*
 * Provides an awaitable mutual-exclusion lock on top of a one-slot AsyncSemaphore: callers await
 * LockAsync and dispose the returned Releaser to free the slot, usually in a using block. When the
 * slot is free at once, a cached completed task is returned and no new Releaser is allocated.
 */
using System;
using System.Threading.Tasks;

namespace RoonApiLib.Helper
{
    public class AsyncLock
    {
        private readonly AsyncSemaphore _semaphore;
        private readonly Task<Releaser> _releaser;

        public AsyncLock()
        {
            _semaphore = new AsyncSemaphore(1);
            _releaser = Task.FromResult(new Releaser(this));
        }

        public Task<Releaser> LockAsync()
        {
            var wait = _semaphore.WaitAsync();
            return wait.IsCompleted ?
                _releaser :
                wait.ContinueWith((_, state) => new Releaser((AsyncLock)state),
                    this, System.Threading.CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public struct Releaser : IDisposable
        {
            private readonly AsyncLock _toRelease;

            internal Releaser(AsyncLock toRelease) { _toRelease = toRelease; }

            public void Dispose()
            {
                // A default Releaser has no lock, so disposing it does nothing.
                if (_toRelease != null)
                    _toRelease._semaphore.Release();
            }
        }
    }
}
