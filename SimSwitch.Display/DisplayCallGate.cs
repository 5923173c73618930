using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace SimSwitch.Display;

/// <summary>
/// Process-wide serialization for native display work. The single-writer NVAPI path and
/// the native CCD access (<c>QDC_ONLY_ACTIVE_PATHS</c>) must never overlap — concurrent
/// NvAPI work from a UI action, a plugin call, a keep-alive retry and a session lifecycle
/// switch has repeatedly hard-frozen Windows. Acquire before any NvAPI or display-config
/// call; the gate only releases once the native call has actually returned.
/// </summary>
public static class DisplayCallGate
{
    private static readonly ILogger Logger = Log.ForContext(typeof(DisplayCallGate));
    /// <summary>
    /// Capacity one: at most one flow, or one abandoned native task, may be inside the driver at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim Semaphore = new(1, 1);
    /// <summary>
    /// AsyncLocal so nested calls on the same async flow find the lease already held instead of
    /// deadlocking on the semaphore.
    /// </summary>
    private static readonly AsyncLocal<Lease?> Current = new();

    public static readonly TimeSpan DefaultAcquireTimeout = TimeSpan.FromSeconds(30);
    public const string BusyMessage = "A previous display operation is still running inside the NVIDIA driver. " +
                                      "Please wait a minute and try again. If this keeps happening, reboot before switching again.";

    /// <summary>
    /// Tracks a single <see cref="RunNative"/> call, so a timed-out native call can
    /// keep the gate by the task that is blocked instead of the caller that gave up.
    /// </summary>
    private sealed class CallState
    {
        public const int Running = 0;
        public const int Completed = 1;
        public const int Abandoned = 2;
        public int State;
    }

    /// <summary>
    /// Busy if the permit is taken or an abandoned native task is still tracked as running.
    /// </summary>
    public static bool IsBusy => Semaphore.CurrentCount == 0 || NvApiTaskRegistry.HasActiveTasks;

    /// <summary>
    /// Acquires the gate, ambient-aware: nested calls on the same async flow reuse the
    /// held gate. Returns <c>null</c> when another flow holds it.
    /// </summary>
    public static Lease? TryEnter(TimeSpan timeout, string operation)
    {
        var ambient = Current.Value;
        if (ambient is { Disposed: false })
        {
            // Same flow already holds the permit, so the caller gets the shared Nested lease,
            // whose Dispose does nothing; the outer lease stays the only one that releases.
            if (ambient.Owns)
            {
                return Lease.Nested;
            }

            // This flow's lease lost ownership to an abandoned native task; it must wait for the
            // permit again before reusing the lease.
            return ambient.Reacquire(timeout, operation) ? Lease.Nested : null;
        }

        if (!Semaphore.Wait(timeout))
        {
            Logger.Warning("Display call gate busy — {Operation} could not start within {Timeout}s",
                operation, (int)timeout.TotalSeconds);
            return null;
        }

        // Stored in the ambient context so nested TryEnter and RunNative calls on this flow can
        // find it.
        var lease = new Lease(nested: false) { Owns = true };
        Current.Value = lease;
        return lease;
    }

    /// <summary>
    /// Ensures the gate is held by the ambient flow, re-acquiring if an abandoned native
    /// call released it while this flow was waiting. Returns false when it cannot.
    /// </summary>
    public static bool EnsureHeld(TimeSpan timeout, string operation)
    {
        var ambient = Current.Value;
        if (ambient is not { Disposed: false })
        {
            return false;
        }

        return ambient.Owns || ambient.Reacquire(timeout, operation);
    }

    /// <summary>
    /// Runs a native (NvAPI) call on a worker thread under a bound. The gate stays held by
    /// the flow until the call actually returns — even past the bound — so a second native
    /// call can never reach the driver while the first is still blocked there. If the bound
    /// expires first, ownership of the gate transfers to the running task, which releases
    /// it on return.
    /// </summary>
    /// <returns>True if the call finished within the bound; false if the gate is now held by
    /// the abandoned native task and must be treated as busy.</returns>
    public static bool RunNative(Action action, TimeSpan timeout, string operation, out Task task)
    {
        var ambient = Current.Value;
        // RunNative never takes the gate itself; the caller must already own it, otherwise two
        // native calls could overlap.
        if (ambient is not { Owns: true, Disposed: false })
        {
            throw new DisplayGateBusyException(operation);
        }

        var state = new CallState();
        task = Task.Run(() =>
        {
            try
            {
                action();
            }
            finally
            {
                // Only the side that wins the exchange acts: if the caller already marked the call
                // Abandoned, this task now owns the permit and must release it exactly once.
                if (Interlocked.CompareExchange(ref state.State, CallState.Completed, CallState.Running) ==
                    CallState.Abandoned)
                {
                    Semaphore.Release();
                    Logger.Information("Abandoned native call {Operation} has returned — display call gate released", operation);
                }
            }
        });

        if (WaitUnwrapped(task, timeout))
        {
            return true;
        }

        // Running to Abandoned hands the permit to the task; losing this exchange means the task
        // finished first and released nothing.
        if (Interlocked.CompareExchange(ref state.State, CallState.Abandoned, CallState.Running) ==
            CallState.Running)
        {
            // The lease no longer owns the permit, so its Dispose will not release it a second
            // time.
            ambient.Owns = false;
            NvApiTaskRegistry.Track(task);
            Logger.Warning("{Operation} timed out after {Timeout}s — gate stays held until the native call returns",
                operation, (int)timeout.TotalSeconds);
            return false;
        }

        // The call completed in the same instant the bound expired — it is not abandoned.
        // Surface its result (and any exception) as a normal completion.
        WaitUnwrapped(task, Timeout.InfiniteTimeSpan);
        return true;
    }

    private static bool WaitUnwrapped(Task task, TimeSpan timeout)
    {
        try
        {
            return task.Wait(timeout);
        }
        catch (AggregateException exception) when (exception.InnerException is not null)
        {
            // Rethrows the original exception with its stack trace instead of the
            // AggregateException wrapper; the throw below only satisfies the compiler.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(exception.InnerException);
            throw;
        }
    }

    /// <summary>
    /// Callers are single-owner and release explicitly on every path. Disposing clears the
    /// ambient lease, so that a later gated call on a flow that captured the ambient context
    /// (for example <c>ThreadPool.QueueUserWorkItem</c>) does not reuse a lease it does not own.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        /// <summary>
        /// Shared instance returned for reentrant acquires; _nested makes its Dispose do nothing.
        /// </summary>
        internal static readonly Lease Nested = new(nested: true);
        private readonly bool _nested;

        internal volatile bool Owns;
        internal volatile bool Disposed;

        internal Lease(bool nested) => _nested = nested;

        internal bool Reacquire(TimeSpan timeout, string operation)
        {
            // The native call that abandoned the gate may still be blocked. Refuse rather
            // than letting a caller give up silently.
            Logger.Information("{Operation}: waiting up to {Timeout}s for an abandoned native call to return...",
                operation, (int)timeout.TotalSeconds);
            // Blocks until the abandoned task releases the permit on return, or until the timeout.
            if (!Semaphore.Wait(timeout))
            {
                Logger.Error("{Operation}: abandoned native call still running after {Timeout}s — refusing further display calls",
                    operation, (int)timeout.TotalSeconds);
                return false;
            }

            Owns = true;
            return true;
        }

        public void Dispose()
        {
            // Guards against double release; a second Dispose does nothing.
            if (_nested || Disposed)
            {
                return;
            }

            Disposed = true;
            if (Owns)
            {
                Owns = false;
                Semaphore.Release();
            }

            // Cleared even when not owning, so a flow that captured this context cannot reuse a
            // dead lease.
            Current.Value = null;
        }
    }
}

/// <summary>A native display call could not run because another flow holds the gate.</summary>
public sealed class DisplayGateBusyException : InvalidOperationException
{
    public DisplayGateBusyException(string operation)
        : base($"{operation}: {DisplayCallGate.BusyMessage}")
    {
    }
}
