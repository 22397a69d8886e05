/*
 * Installs a signed release into one folder and re-checks it on demand. InstallAsync verifies the
 * signature and downloads the package to a sibling temporary file, then checks the package hash.
 * It unpacks into a sibling staging folder, checks every listed file, stores the signed text and
 * swaps the folders. InstalledAsync later re-verifies that stored text and each file, and
 * LaunchAsync starts the program only when that check passes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
namespace Pusula.Loader.Core;
/// <summary>Installs signed releases into one folder, replaced whole, and checks them against their file hashes.</summary>
public sealed class UpdateInstaller(string dir)
{
    const string SignedFile = "release.signed";
    /// <summary>Null when nothing is installed; throws InvalidDataException when a listed file is missing or changed.</summary>
    public async Task<Release?> InstalledAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(dir)) return null;
        var signed = Path.Combine(dir, SignedFile);
        // A folder without its signed record counts as damaged, not absent.
        if (!File.Exists(signed)) throw new InvalidDataException("Sürüm kaydı eksik.");
        var release = ReleaseVerifier.Decode(await File.ReadAllTextAsync(signed, ct));
        await Verify(dir, release, ct);
        return release;
    }
    public async Task InstallAsync(ApiClient api, string signed, IProgress<double> progress, CancellationToken ct)
    {
        var release = ReleaseVerifier.Decode(signed);
        // The temporary names sit beside the install folder, so the moves below stay within one
        // parent directory.
        string package = dir + ".download", staging = dir + ".staging", old = dir + ".old";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dir))!);
            // A staging folder left by an earlier failed run is removed, since extraction does not
            // overwrite existing files.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            // DeleteOnClose removes the package when this block ends, whether it succeeds or
            // throws.
            await using (var file = new FileStream(package, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose))
            {
                await api.DownloadAsync(release.Package, file, progress, ct);
                file.Position = 0;
                if (await Sha256(file, ct) != release.Sha256) throw new InvalidDataException("İndirilen paket bozuk.");
                file.Position = 0;
                await ZipFile.ExtractToDirectoryAsync(file, staging, ct);
            }
            await Verify(staging, release, ct);
            // The signed text is added after hashing and is not among the listed files;
            // InstalledAsync checks it by its signature instead.
            await File.WriteAllTextAsync(Path.Combine(staging, SignedFile), signed, ct);
            if (Directory.Exists(old)) Directory.Delete(old, true);
            // Between these moves the previous install exists only as the .old folder.
            if (Directory.Exists(dir)) Directory.Move(dir, old);
            Directory.Move(staging, dir);
            if (Directory.Exists(old)) Directory.Delete(old, true);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }
    public async Task LaunchAsync()
    {
        _ = await InstalledAsync() ?? throw new IOException("PUSULA kurulu değil; önce Sürümü kontrol et ile yükleyin.");
        Process.Start(new ProcessStartInfo(Path.Combine(dir, "Pusula.exe")) { WorkingDirectory = dir })?.Dispose();
    }
    static async Task Verify(string folder, Release release, CancellationToken ct)
    {
        foreach (var (name, hash) in release.Files)
        {
            var path = Path.Combine(folder, name);
            if (!File.Exists(path)) throw new InvalidDataException("Dosyalar değişmiş: " + name + " eksik.");
            await using var file = File.OpenRead(path);
            if (await Sha256(file, ct) != hash) throw new InvalidDataException("Dosyalar değişmiş: " + name + " bozuk.");
        }
    }
    static async Task<string> Sha256(Stream stream, CancellationToken ct) => Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
}
