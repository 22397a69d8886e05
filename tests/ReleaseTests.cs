/*
 * Runs UpdateInstaller against the collection's server, each test in its own temporary root. Every
 * access to Installer makes a new installer for the same app folder, so only the files on disk
 * carry state between calls. The tests cover install and repair, a tampered signature, a cancelled
 * reinstall and launching.
 */
using System.Security.Cryptography;
using Pusula.Loader.Core;
namespace Pusula.Loader.Tests;
[Collection("server")]
public class ReleaseTests
{
    readonly string _root = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Reports inline on the downloading thread, unlike Progress&lt;T&gt;, which posts to the
    /// captured context; so last is set, and Cancel fires, before InstallAsync moves on.
    /// </summary>
    sealed class Progress(Action<double> report) : IProgress<double> { public void Report(double value) => report(value); }
    UpdateInstaller Installer => new(Path.Combine(_root, "app"));

    [Fact]
    public async Task InstallsAndRepairsChangedFile()
    {
        using var api = await StandIn.SignIn();
        var signed = await api.LatestAsync(default);
        Assert.Null(await Installer.InstalledAsync());
        double last = 0;
        await Installer.InstallAsync(api, signed, new Progress(v => last = v), default);
        Assert.Equal(100, last);
        Assert.Equal(ReleaseVerifier.Decode(signed).Version, (await Installer.InstalledAsync())!.Version);
        File.AppendAllText(Path.Combine(_root, "app", "Pusula.exe"), "#");
        await Assert.ThrowsAsync<InvalidDataException>(() => Installer.InstalledAsync());
        await Installer.InstallAsync(api, signed, new Progress(_ => { }), default);
        Assert.NotNull(await Installer.InstalledAsync());
    }
    [Fact]
    public async Task AlteredSignedTextIsRefused()
    {
        using var api = await StandIn.SignIn();
        var signed = (await api.LatestAsync(default)).ToCharArray();
        // Index 10 lies in the base64 payload and both letters are base64 characters, so decoding
        // succeeds and only the signature check fails.
        signed[10] = signed[10] == 'A' ? 'B' : 'A';
        Assert.Throws<CryptographicException>(() => ReleaseVerifier.Decode(new(signed)));
    }
    [Fact]
    public async Task CancelledInstallKeepsPreviousInstall()
    {
        using var api = await StandIn.SignIn();
        var signed = await api.LatestAsync(default);
        await Installer.InstallAsync(api, signed, new Progress(_ => { }), default);
        File.WriteAllText(Path.Combine(_root, "app", "kept.txt"), "önceki kurulum");
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Installer.InstallAsync(api, signed, new Progress(_ => cancel.Cancel()), cancel.Token));
        // Only app remains: the download file was deleted on close, staging was removed by the
        // finally block, and no .old folder was left.
        Assert.Equal(["app"], Directory.GetFileSystemEntries(_root).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(_root, "app", "kept.txt")));
    }
    [Fact]
    public async Task LaunchStartsInstalledTool()
    {
        await Assert.ThrowsAsync<IOException>(() => Installer.LaunchAsync());
        using var api = await StandIn.SignIn();
        await Installer.InstallAsync(api, await api.LatestAsync(default), new Progress(_ => { }), default);
        await Installer.LaunchAsync();
        var started = Path.Combine(_root, "app", "started.txt");
        // Waits up to 50 × 100 ms for the launched program to create started.txt.
        for (var i = 0; i < 50 && !File.Exists(started); i++) await Task.Delay(100);
        Assert.True(File.Exists(started));
    }
}
