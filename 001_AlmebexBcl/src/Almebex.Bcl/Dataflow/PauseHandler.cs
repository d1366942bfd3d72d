using System;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Bcl.Dataflow
{
    /// <summary>
    /// This class provides functionality to controll a processor to pause. Its intended to be used by connection implementations. It works by signaling a pause request. The pause request will be active until a continuation is signaled.
    /// </summary>
    /// <remarks>
    /// Processors constantly running a loop checking for the IsPauseSignaled flag. If its set, orderly execution shall be aborted, until a continuation is signaled by controlling thread.
    /// </remarks>
    public class PauseHandler : IDisposable
    {
        /// <summary>
        /// Flag indicating that a pause request was siganled which has not been continued.
        /// </summary>
        /// <remarks>
        /// Processing components that provide pausing should enter an idle loop while this flag is active.
        /// </remarks>
        public bool IsPauseSignaled { get; protected set; }

        /// <summary>
        /// Flag indicating that the processing element is currently in the process of pausing or already paused.
        /// </summary>
        /// <remarks>
        /// The flag has no functional effect it can be used for information purpose.
        /// </remarks>
        public bool IsCurrentlyPaused { get; protected set; }

        /// <summary>
        /// Task-Completition-Source instance used internally to signal pause continuation and to provide task cancellation.
        /// </summary>
        protected TaskCompletionSource<object> ContinuationSource { get; set; }

        /// <remarks>
        /// Cancellation token.
        /// </remarks>
        protected CancellationToken Cancel { get; }

        /// <summary>
        /// Registration of the continuation's cancellation on <see cref="Cancel"/>.
        /// </summary>
        protected CancellationTokenRegistration CancelRegistration { get; }

        /// <summary>
        /// Creates a new pause handler instance.
        /// </summary>
        /// <param name="Cancel">
        /// Cancellation token associated with this pause handler instance.
        /// </param>
        public PauseHandler(CancellationToken Cancel)
        {
            this.Cancel = Cancel;

            // If the token is already canceled, Register runs this callback at once, while
            // ContinuationSource is still null, so nothing is canceled here. Later it cancels
            // whatever continuation is current, releasing a waiter blocked in
            // AwaitContinuationAsync.
            CancelRegistration = this.Cancel.Register(() =>
            {
                ContinuationSource?.TrySetCanceled();
            });

            IsPauseSignaled = false;
        }

        /// <summary>
        /// Signals a processor to pause execution. 
        /// </summary>
        public void SignalPause()
        {
            // A repeated SignalPause during an active pause keeps the existing source, so one
            // continuation releases every waiter of that pause.
            if (!IsPauseSignaled)
            {
                // A fresh source is needed per pause because a completed TaskCompletionSource
                // cannot be reset; reusing one would let later waits return immediately.
                ContinuationSource = new TaskCompletionSource<object>();
                IsPauseSignaled = true;
            }
        }

        /// <summary>
        /// Signals a processor to continue execution.
        /// </summary>
        public void SignalContinuation()
        {
            if (IsPauseSignaled)
            {
                // TrySetResult is used because the source may already be canceled by the token, in
                // which case SetResult would throw.
                ContinuationSource.TrySetResult(null);
                IsPauseSignaled = false;
            }
        }

        /// <summary>
        /// Signals a processor to continue execution by throwing a exception.
        /// </summary>
        /// <param name="Error">
        /// Exception that is to be thrown in the processor instance.
        /// </param>
        public void SignalError(Exception Error)
        {
            if (Error is null) throw new ArgumentNullException(nameof(Error));

            if (IsPauseSignaled)
            {
                // Awaiting processors receive this exception from their await. When no pause is
                // active the call has no effect.
                ContinuationSource.TrySetException(Error);
                IsPauseSignaled = false;
            }
        }

        /// <summary>
        /// Asynchronously waits for pause continuation.
        /// </summary>
        public async Task AwaitContinuationAsync()
        {
            if(IsPauseSignaled)
            {
                // After cancellation the method returns without waiting. If cancellation happens
                // after this check, the await ends with a TaskCanceledException from the canceled
                // source.
                if(!Cancel.IsCancellationRequested)
                {
                    await ContinuationSource.Task.ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Sets the pause state to paused.
        /// </summary>
        /// <remarks>
        /// This method has no functional effect. It may be used to inform other components about the pause state beeing active.
        /// </remarks>
        public void SetPaused() => IsCurrentlyPaused = true;

        /// <summary>
        /// Sets the pause state to running.
        /// </summary>
        /// <remarks>
        /// This method has no functional effect. It may be used to informm other components about the pause state beeing inactive.
        /// </remarks>
        public void SetUnPaused() => IsCurrentlyPaused = false;

        /// <summary>
        /// Releases the registration on the cancellation token.
        /// </summary>
        public void Dispose() => CancelRegistration.Dispose();
    }
}
