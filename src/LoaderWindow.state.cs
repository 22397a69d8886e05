using Pusula.Loader.Core;
namespace Pusula.Loader;
public sealed partial class LoaderWindow
{
    async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closed) return;
        // Keep the window open until running work stops; _closed lets the later Close() through.
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        _cancelWork?.Cancel();
        if (_work is not null) try { await _work; } catch { }
        _api.Dispose();
        _closed = true;
        Close();
    }
}
