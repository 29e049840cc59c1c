/*
 * Counts free slots and hands them out as tasks. WaitAsync takes a slot at once when the count is
 * above zero. Otherwise it queues a TaskCompletionSource, and Release completes the waiters in
 * first-in, first-out order. When a waiter is queued, Release passes the slot straight to it and
 * leaves the count unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RoonApiLib.Helper
{
    public class AsyncSemaphore
    {
        private static readonly Task _completed = Task.FromResult(true);
        private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();
        private int _currentCount;

        public AsyncSemaphore(int initialCount)
        {
            if (initialCount < 0) throw new ArgumentOutOfRangeException("initialCount");
            _currentCount = initialCount;
        }

        public Task WaitAsync()
        {
            lock (_waiters)
            {
                if (_currentCount > 0)
                {
                    --_currentCount;
                    return _completed;
                }
                else
                {
                    var waiter = new TaskCompletionSource<bool>();
                    _waiters.Enqueue(waiter);
                    return waiter.Task;
                }
            }
        }

        public void Release()
        {
            TaskCompletionSource<bool>? toRelease = null;
            lock (_waiters)
            {
                if (_waiters.Count > 0)
                    toRelease = _waiters.Dequeue();
                else
                    ++_currentCount;
            }
            // Completed outside the lock so the waiter's continuation does not run while _waiters
            // is still locked.
            if (toRelease != null)
                toRelease.SetResult(true);
        }
    }
}
