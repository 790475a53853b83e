using System;
using System.Threading;
using System.Threading.Tasks;

namespace ThaiGameTranslator.App.Services
{
    /// <summary>
    /// Route-scoped owner of the SINGLE active extension DOM-translation operation.
    ///
    /// Why this exists (P9C race-SAFE route lifecycle): route-leave used to be headless. The page
    /// renderer clears its own run-token and <b>resolves</b> a pending auto-stop the instant it
    /// detects a route change, so it stops answering — yet a Mac auto-translate / ignored rescan /
    /// tooltip-styles write can still be mid-flight and commit AFTER the user left the v2 detail
    /// tree. The fix needs an owner that outlives the page: this coordinator. It is the ONLY place
    /// that mints / retires / cancels the active operation, so a question of "is this result fresh"
    /// always resolves to "does its operation still own the current generation".
    ///
    /// Generation is monotonic and purely local to this instance (no cross-process clock assumption):
    ///   * <see cref="Begin"/> increments the generation and mints a fresh CTS.
    ///   * Every commit (styles write, item apply, session counter bump) must be checked against the
    ///     generation it was minted under. A callback from an earlier generation is DROPPED.
    ///   * <see cref="Retire"/> is generation-checked: a stale operation cannot retire a newer one.
    /// </summary>
    public sealed class ExtensionDomTranslationCoordinator : IDisposable
    {
        /// <summary>One active operation. Treat as immutable once minted.</summary>
        public sealed class Operation : IDisposable
        {
            public int Generation { get; }
            public CancellationTokenSource Cts { get; }
            public Task? Task { get; internal set; }

            internal Operation(int generation, CancellationToken linked)
            {
                Generation = generation;
                // The operation owns its own linked source, so cancelling it does not cancel the
                // caller's token, but cancelling the caller's token cancels it.
                Cts = CancellationTokenSource.CreateLinkedTokenSource(linked);
            }

            public CancellationToken Token => Cts.Token;
            public bool IsCancellationRequested => Cts.IsCancellationRequested;
            public void Cancel() { try { Cts.Cancel(); } catch (ObjectDisposedException) { } }
            public void Dispose() { try { Cts.Dispose(); } catch { /* ignore */ } }
        }

        private readonly object _lock = new object();
        private Operation? _active;
        private int _generation;

        /// <summary>True while an operation is in flight (it may have been cancelled but not retired yet).</summary>
        public bool HasActiveOperation
        {
            get { lock (_lock) return _active != null; }
        }

        /// <summary>
        /// Mint a new operation, cancelling + replacing any prior one. Caller owns retiring it.
        /// The new operation's token is linked to <paramref name="linked"/> (e.g. the host
        /// dispatcher token) so shutdown still tears it down.
        /// </summary>
        public Operation Begin(CancellationToken linked = default)
        {
            lock (_lock)
            {
                // The prior operation is only cancelled, not disposed, because its owner still
                // needs the instance to call Retire.
                _active?.Cancel(); // supersede any prior run
                // unchecked lets the counter wrap past int.MaxValue instead of throwing; freshness
                // is decided by reference in Retire, not by comparing numbers.
                var op = new Operation(unchecked(++_generation), linked);
                _active = op;
                return op;
            }
        }

        /// <summary>Attach the task running the operation, so callers can await a prior run and wait it out.</summary>
        public void AttachTask(Operation op, Task task)
        {
            if (op == null) throw new ArgumentNullException(nameof(op));
            lock (_lock) { op.Task = task; }
        }

        /// <summary>
        /// Generation-checked retire. Returns false when <paramref name="op"/> has been superseded
        /// (a newer Begin ran) — a stale owner must NOT tear the newer run's run-token / handle down.
        /// </summary>
        public bool Retire(Operation op)
        {
            if (op == null) return false;
            bool wasCurrent;
            lock (_lock)
            {
                // Comparing by reference means an operation that was superseded returns false even
                // if its generation number somehow matched.
                wasCurrent = ReferenceEquals(_active, op);
                if (wasCurrent) _active = null;
            }
            // Disposed in both cases because the caller owns the operation it received from Begin.
            op.Dispose();
            return wasCurrent;
        }

        /// <summary>Snapshot the current operation + task (for callers that wait the prior run out).</summary>
        public (Operation? Op, Task? Task) SnapshotActive()
        {
            // Both values are read under one lock so the task returned belongs to the operation
            // returned.
            lock (_lock) return (_active, _active?.Task);
        }

        /// <summary>Cancel the active operation without minting a replacement (explicit stop / route leave).</summary>
        public (Operation? Op, Task? Task) CancelActive()
        {
            lock (_lock)
            {
                var op = _active;
                var task = op?.Task;
                op?.Cancel();
                // Deliberately NOT clearing _active here: the finishing task still owns the slot and
                // retires itself (generation-checked) once its work unwinds. Clearing it now would let
                // a quick restart mint a second concurrent operation.
                return (op, task);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _active?.Cancel();
                _active?.Dispose();
                _active = null;
            }
        }
    }
}
