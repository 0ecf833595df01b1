/*
 * Runs work on one STA thread through a hidden Control, and installs a SynchronizationContext so
 * that awaits inside that work resume on the same thread. Initialize must run first on that STA
 * thread. Before it does, RunOnUIThread runs actions inline for STA callers, and
 * RunOnUIThreadAsync returns a faulted task. Shutdown sets a one-way stop flag and cancels async
 * calls still pending, after which the entry points do nothing or return canceled tasks. The sync
 * lock guards the pending set, which RunOnUIThreadAsync and Shutdown share.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ralmevik.Core.Utils
{
    public static class UIThreadInvoker
    {
        /// <summary>
        /// Stays -1 until Initialize, so IsOnUIThread is false everywhere before then.
        /// </summary>
        private static int uiThreadId = -1;
        private static SynchronizationContext uiSynchronizationContext;
        private static readonly object sync = new object();
        private static readonly HashSet<Action> pending = new HashSet<Action>();
        /// <summary>
        /// An int, so that Interlocked can set it. It is never reset to 0.
        /// </summary>
        private static int stopping;

        public static Control UIMarshalControl { get; private set; }

        public static bool IsStopping => Volatile.Read(ref stopping) != 0;
        public static bool IsInitialized => !IsStopping && UIMarshalControl != null && UIMarshalControl.IsHandleCreated && !UIMarshalControl.IsDisposed;
        public static int UIThreadId => uiThreadId;
        public static int CurrentThreadId => Thread.CurrentThread.ManagedThreadId;
        public static ApartmentState CurrentApartmentState => Thread.CurrentThread.GetApartmentState();
        public static bool IsCurrentThreadSta => CurrentApartmentState == ApartmentState.STA;
        public static bool IsOnUIThread => uiThreadId == CurrentThreadId && IsCurrentThreadSta;

        public static void Initialize()
        {
            // Does nothing on an MTA thread, after Shutdown, or once initialized, so a second call
            // from another STA thread keeps the first thread.
            if (!IsCurrentThreadSta || IsStopping || IsInitialized) return;
            uiThreadId = CurrentThreadId;
            UIMarshalControl = new Control();
            // Reading Handle forces the window handle to be created, which Invoke and BeginInvoke
            // need.
            _ = UIMarshalControl.Handle;
            uiSynchronizationContext = new OfficeSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(uiSynchronizationContext);
        }

        public static void Shutdown()
        {
            // Only the first caller passes the exchange. Later calls return at once.
            if (Interlocked.Exchange(ref stopping, 1) != 0) return;
            Action[] canceled;
            // Copies and clears the set under the lock, but runs the cancel actions outside it.
            lock (sync)
            {
                canceled = new Action[pending.Count];
                pending.CopyTo(canceled);
                pending.Clear();
            }

            foreach (Action cancel in canceled)
                cancel();
        }

        /// <summary>
        /// Runs synchronously. On the UI thread it runs inline. From other threads, Invoke blocks
        /// until the action is done. When not initialized, it runs inline only on an STA thread and
        /// otherwise drops the action.
        /// </summary>
        public static void RunOnUIThread(Action action)
        {
            if (action == null || IsStopping) return;
            if (IsOnUIThread)
            {
                action();
                return;
            }
            if (IsInitialized)
            {
                // Checks the stop flag again inside, because Shutdown may have run while the call
                // was queued.
                try { UIMarshalControl.Invoke(new Action(() => { if (!IsStopping) action(); })); }
                catch (ObjectDisposedException) { Shutdown(); }
                catch (InvalidOperationException) when (!IsInitialized) { Shutdown(); }
                return;
            }
            if (IsCurrentThreadSta && !IsStopping)
                action();
        }

        public static Task RunOnUIThreadAsync(Func<Task> action)
        {
            if (action == null) return Task.CompletedTask;
            return RunOnUIThreadAsync(async () =>
            {
                await action();
                return true;
            });
        }

        public static Task<T> RunOnUIThreadAsync<T>(Func<Task<T>> action)
        {
            if (action == null) return Task.FromResult(default(T));
            if (IsStopping) return Task.FromCanceled<T>(new CancellationToken(true));
            if (!IsInitialized || uiSynchronizationContext == null)
                return Task.FromException<T>(new InvalidOperationException("The Office UI thread has not been initialized."));
            // RunContinuationsAsynchronously keeps awaiters from running inside the lock or inside
            // Shutdown's cancel loop.
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action cancel = () => completion.TrySetCanceled();
            lock (sync)
            {
                if (IsStopping)
                {
                    cancel();
                    return completion.Task;
                }
                // Registered so that Shutdown can cancel the task if it stops before completion.
                pending.Add(cancel);
            }
            Action invoke = () =>
            {
                if (IsStopping)
                {
                    cancel();
                    return;
                }
                // Copies the task's outcome (canceled, faulted or result) onto the returned task,
                // and unregisters the cancel action under the lock.
                InvokeOnUIThreadAsync(action).ContinueWith(task =>
                {
                    lock (sync)
                        pending.Remove(cancel);
                    if (task.IsCanceled) completion.TrySetCanceled();
                    else if (task.IsFaulted) completion.TrySetException(task.Exception.InnerExceptions);
                    else completion.TrySetResult(task.Result);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            };
            try
            {
                // On the UI thread the work starts inline. Otherwise BeginInvoke queues it without
                // blocking.
                if (IsOnUIThread) invoke();
                else UIMarshalControl.BeginInvoke(invoke);
            }
            catch (ObjectDisposedException) { Shutdown(); }
            catch (InvalidOperationException) when (!IsInitialized) { Shutdown(); }
            catch (Exception ex)
            {
                lock (sync)
                    pending.Remove(cancel);
                completion.TrySetException(ex);
            }
            return completion.Task;
        }

        /// <summary>
        /// Sets the UI context before starting the action, so awaits inside it capture that context
        /// and resume through Post.
        /// </summary>
        private static async Task<T> InvokeOnUIThreadAsync<T>(Func<Task<T>> action)
        {
            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(uiSynchronizationContext);
            try { return await action(); }
            finally { SynchronizationContext.SetSynchronizationContext(previousContext); }
        }

        /// <summary>
        /// CreateCopy returns this, so every capture shares one instance.
        /// </summary>
        private sealed class OfficeSynchronizationContext : SynchronizationContext
        {
            public override SynchronizationContext CreateCopy() => this;

            /// <summary>
            /// Blocks through RunOnUIThread. Throws once stopping.
            /// </summary>
            public override void Send(SendOrPostCallback callback, object state)
            {
                if (IsStopping) throw new OperationCanceledException();
                RunOnUIThread(() => callback(state));
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Posts after stopping are dropped silently. A lost or disposed control is treated
                // as a shutdown.
                if (IsStopping) return;
                if (!IsInitialized)
                {
                    Shutdown();
                    return;
                }
                try
                {
                    UIMarshalControl.BeginInvoke(new Action(() =>
                    {
                        if (IsStopping) return;
                        var previousContext = Current;
                        SetSynchronizationContext(this);
                        try { callback(state); }
                        finally { SetSynchronizationContext(previousContext); }
                    }));
                }
                catch (ObjectDisposedException) { Shutdown(); }
                catch (InvalidOperationException) { Shutdown(); }
            }
        }
    }
}
