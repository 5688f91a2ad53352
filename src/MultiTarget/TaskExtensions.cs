using System.Threading;
using System.Threading.Tasks;

namespace Sage.CloudID.OAuthClient.AsyncHelpers
{
    /// <summary>
    /// Task helper extensions
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for either the task to complete or the cancellation token to be
        /// signaled. If the cancellation token is signal before the task
        /// completes, an OperationCanceledException will be thrown.
        /// </summary>
        /// <typeparam name="TResult">The type of the task result.</typeparam>
        /// <param name="task">Target task</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The result of the supplied task</returns>
        public static async Task<TResult> WithCancellation<TResult>(this Task<TResult> task, CancellationToken cancellationToken) {
            // No token can signal, so the method awaits directly and skips the registration.
            if (cancellationToken == CancellationToken.None) {
                return await task;
            }

            var completionSource = new TaskCompletionSource<bool>();
            // Disposing the registration when the wait ends stops the callback from keeping the
            // completion source alive.
            using (cancellationToken.Register(tcs => ((TaskCompletionSource<bool>)tcs).TrySetResult(true), completionSource)) {
                // If the task was cancelled, throw...
                if (task != await Task.WhenAny(task, completionSource.Task)) {
                    // The original task is not cancelled. It keeps running, and its result or
                    // exception is never observed here.
                    throw new System.OperationCanceledException(cancellationToken);
                }
            }

            // The task has already finished, so this returns its result or rethrows its exception.
            return await task;
        }
    }
}
