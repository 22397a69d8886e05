/*
 * Round-trips a LoginResult through SecureStore in a fresh temporary folder. It also checks that a
 * missing file loads as null and that a one-bit change is refused.
 */
using System.Security.Cryptography;
using Pusula.Loader.Core;
namespace Pusula.Loader.Tests;
public class StoreTests
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    [Fact]
    public void SessionRoundTripsAndMissingFileIsNull()
    {
        var session = new LoginResult("abc", 1_900_000_000, new("1", "kaptan", "admin", true));
        SecureStore.Save(Path.Combine(_dir, "loader", "session.bin"), session);
        Assert.Equal(session, SecureStore.Load<LoginResult>(Path.Combine(_dir, "loader", "session.bin")));
        Assert.Null(SecureStore.Load<LoginResult>(Path.Combine(_dir, "preferences.bin")));
    }
    [Fact]
    public void AlteredFileThrows()
    {
        var file = Path.Combine(_dir, "session.bin");
        SecureStore.Save(file, new BootstrapLogin("kaptan", "dumen-sende"));
        // Flipping the low bit of the last byte is enough; ThrowsAny also accepts exceptions
        // derived from CryptographicException.
        var data = File.ReadAllBytes(file); data[^1] ^= 1; File.WriteAllBytes(file, data);
        Assert.ThrowsAny<CryptographicException>(() => SecureStore.Load<BootstrapLogin>(file));
    }
}
