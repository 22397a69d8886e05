using System.Windows;
namespace Pusula.Loader;
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (!e.Args.Contains("--verify-layout")) { new LoaderWindow().Show(); return; }
        // Layout self-check: prints each passed check, or the failed one, and exits 0 or 1.
        try { foreach (var check in new LoaderWindow(true).VerifyLayout()) Console.WriteLine("✓ " + check); Shutdown(0); }
        catch (InvalidDataException failed) { Console.WriteLine("✗ " + failed.Message); Shutdown(1); }
    }
}
