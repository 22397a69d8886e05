/*
 * Saves values as JSON sealed by DPAPI for the current Windows user; a missing file loads as
 * default.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Pusula.Loader.Core;
/// <summary>JSON files protected with DPAPI for the current Windows user.</summary>
public static class SecureStore
{
    public static T? Load<T>(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)) : default;
    public static void Save<T>(string path, T value)
    {
        // GetFullPath gives a bare file name its folder, so CreateDirectory never gets an empty
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser));
    }
}
