/*
 * Serializes the window's asynchronous operations and makes closing wait for the active one to
 * finish.
 */
using Pusula.Loader.Core;
namespace Pusula.Loader;
public sealed partial class LoaderWindow
{
    /// <summary>Runs one piece of work at a time with its own cancellation; its failure is shown in _message.</summary>
    async Task Run(Func<CancellationToken, Task> work)
    {
        // A second request while busy or closing is dropped, not queued.
        if (_busy || _closing) return;
        // The finally clears _cancelWork before the using disposes the source, so the cancel
        // button does not reach a disposed source.
        _busy = true; using var cancel = _cancelWork = new();
        try { _work = work(cancel.Token); await _work; }
        catch (OperationCanceledException) { _message.Text = "İşlem iptal edildi."; }
        catch (Exception e) { _message.Text = e.Message; }
        finally { _busy = false; _cancelWork = null; _work = null; }
    }
    /// <summary>
    /// The first close request is cancelled, the active work is cancelled and awaited, and the API
    /// client is disposed; _closed then lets the repeated Close succeed, while further requests
    /// during the wait are ignored.
    /// </summary>
    async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closed) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        _cancelWork?.Cancel();
        // Errors are ignored here because Run has already reported them.
        if (_work is not null) try { await _work; } catch { }
        _api.Dispose();
        _closed = true;
        Close();
    }
}
