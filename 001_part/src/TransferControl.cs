/*
 * Lets another thread pause, resume or cancel a transfer. The transfer calls Wait between steps;
 * Wait blocks while paused and throws OperationCanceledException once cancelled. Cancel also sets
 * the event, so a paused waiter wakes at once.
 */
using System;

sealed class TransferControl : IDisposable
{
    readonly System.Threading.ManualResetEventSlim running =
        new System.Threading.ManualResetEventSlim(true);
    readonly System.Threading.CancellationTokenSource cancel =
        new System.Threading.CancellationTokenSource();

    public bool Cancelled { get { return cancel.IsCancellationRequested; } }
    public bool Paused { get { return !running.IsSet; } }
    public void Pause() { running.Reset(); }
    public void Resume() { running.Set(); }
    public void Cancel() { cancel.Cancel(); running.Set(); }
    public void Wait()
    {
        cancel.Token.ThrowIfCancellationRequested();
        running.Wait(cancel.Token);
    }
    public void Dispose() { cancel.Dispose(); running.Dispose(); }
}
