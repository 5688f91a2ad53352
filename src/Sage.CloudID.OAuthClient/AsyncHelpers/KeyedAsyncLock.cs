/*
 * Serialises asynchronous work per key. KeyedAsyncLock maps each key to an AsyncSemaphore with one
 * slot, LockAsync returns a Releaser once that key's slot is acquired, and disposing the Releaser
 * releases it. Waiters are queued first-in first-out and are completed outside the lock. An entry
 * is removed from the map when a release leaves its semaphore idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Sage.CloudID.OAuthClient.AsyncHelpers
{
	[DebuggerDisplay("InitialCount = {_initialCount}, CurrentCount = {_currentCount}, IsInUse = {IsInUse}")]
	[DebuggerTypeProxy(typeof(AsyncSemaphore.DebugView))]
	public class AsyncSemaphore
	{
		private readonly int _initialCount;
		private int _currentCount;
		public bool IsInUse => _currentCount < _initialCount;
		private readonly Queue<TaskCompletionSource<bool>> _waiters = new();
		private readonly object _waitersLock = new();
		private static readonly Task _completedTask = Task.FromResult(true);

		public AsyncSemaphore(int initialCount = 1)
		{
			if (initialCount <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(initialCount));
			}
			// _currentCount counts free slots, so IsInUse is true while any slot is taken or
			// handed to a waiter.
			_currentCount = _initialCount = initialCount;
		}

		public Task WaitAsync()
		{
			lock (_waitersLock)
			{
				if (_currentCount > 0)
				{
					_currentCount--;
					// Reusing one completed task avoids an allocation when a slot is free.
					return _completedTask;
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
			TaskCompletionSource<bool> toRelease = null;
			lock (_waitersLock)
			{
				if (_waiters.Count > 0)
				{
					// The slot passes straight to the waiter, so _currentCount stays unchanged:
					// with one slot held by A and B queued, A's release wakes B and the count
					// stays 0.
					toRelease = _waiters.Dequeue();
				}
				else if (_currentCount < _initialCount)
				{
					_currentCount++;
				}
				else
				{
					// Reached only when nothing waits and every slot is already free.
					throw new InvalidOperationException("Semaphore released too many times");
				}
			}

			if (toRelease != null)
			{
				// Completing outside the lock keeps the waiter's continuation from running while
				// _waitersLock is held.
				toRelease.SetResult(true);
			}
		}

		[DebuggerNonUserCode]
		private sealed class DebugView
		{
			private readonly AsyncSemaphore _semaphore;

			public DebugView(AsyncSemaphore semaphore)
			{
				_semaphore = semaphore;
			}

			public int InitialCount => _semaphore._initialCount;

			public int CurrentCount => _semaphore._currentCount;

			public bool IsInUse => _semaphore.IsInUse;

			public Queue<TaskCompletionSource<bool>> WaitQueue => _semaphore._waiters;
		}
	}

	public class KeyedAsyncLock<TKey>
	{
		private readonly Dictionary<TKey, AsyncSemaphore> _asyncSemaphores = new();
		private readonly object _asyncSemaphoresLock = new();

		public KeyedAsyncLock()
		{
		}

		public Task<Releaser> LockAsync(TKey key)
		{
			lock (_asyncSemaphoresLock)
			{
				if (!_asyncSemaphores.TryGetValue(key, out AsyncSemaphore semaphore))
				{
					semaphore = new AsyncSemaphore(1);
					_asyncSemaphores.Add(key, semaphore);
				}

				Task wait = semaphore.WaitAsync();
				// ExecuteSynchronously lets the Releaser be built on the thread that calls
				// SetResult.
				return wait.IsCompleted
					? Task.FromResult(new Releaser(this, key))
					: wait.ContinueWith(
						(_, state) => new Releaser((KeyedAsyncLock<TKey>)state, key),
						this,
						CancellationToken.None,
						TaskContinuationOptions.ExecuteSynchronously,
						TaskScheduler.Default);
			}
		}

		private void Release(TKey key)
		{
			lock (_asyncSemaphoresLock)
			{
				if (_asyncSemaphores.TryGetValue(key, out AsyncSemaphore semaphore))
				{
					semaphore.Release();
					// After a handoff the count stays below its initial value, so the entry is
					// kept for the new holder.
					if (!semaphore.IsInUse)
					{
						_asyncSemaphores.Remove(key);
					}
				}
			}
		}

		public struct Releaser : IDisposable
		{
			private readonly KeyedAsyncLock<TKey> _manager;
			private readonly TKey _keyToRelease;

			internal Releaser(KeyedAsyncLock<TKey> manager, TKey keyToRelease)
			{
				_manager = manager;
				_keyToRelease = keyToRelease;
			}

			public void Dispose()
			{
				// A default Releaser has no manager, so disposing it does nothing.
				if (_manager != null)
				{
					_manager.Release(_keyToRelease);
				}
			}
		}
	}
}
