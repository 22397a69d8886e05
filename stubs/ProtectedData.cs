// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on builds off Windows.
// Data is encrypted and authenticated with AES-GCM under a random key kept in ~/.pusula-dpapi.key,
// created on first use and readable only by this user. On Windows the real package is used.
#pragma warning disable CA1416 // compiled only off Windows
namespace System.Security.Cryptography;
internal enum DataProtectionScope { CurrentUser, LocalMachine }
internal static class ProtectedData
{
    static readonly string KeyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pusula-dpapi.key");
    // The key is written beside its place and moved in, so concurrent first uses agree on one key.
    static byte[] Key()
    {
        if (!File.Exists(KeyFile))
        {
            var temp = KeyFile + "." + Guid.NewGuid().ToString("N");
            using (var file = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite })) file.Write(RandomNumberGenerator.GetBytes(32));
            try { File.Move(temp, KeyFile); } catch (IOException) { File.Delete(temp); }
        }
        return File.ReadAllBytes(KeyFile);
    }
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var sealedData = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(sealedData.AsSpan(0, 12));
        using var aes = new AesGcm(Key(), 16);
        aes.Encrypt(sealedData.AsSpan(0, 12), userData, sealedData.AsSpan(28), sealedData.AsSpan(12, 16), optionalEntropy);
        return sealedData;
    }
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is too short to be protected data.");
        var data = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), data, optionalEntropy);
        return data;
    }
}
