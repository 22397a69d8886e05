/*
 * Checks the release's ECDSA signature against the built-in public key before any parsing, so
 * unsigned or altered text never reaches the JSON reader. A bad encoding or a bad signature
 * surfaces as CryptographicException.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Pusula.Loader.Core;
/// <summary>Decodes a signed release: base64(release JSON) + "." + base64(ECDSA P-256 / SHA-256 signature).</summary>
public static class ReleaseVerifier
{
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEB2VDF0lYXOgajKJBWmnZMtMy6tOsU3GpZgZHqt0J/FSkXbfWDySekesA7PLyhl0tMZKpU0G/AEfcXBAG4M660Q==";
    /// <summary>
    /// Missing or null required fields throw JsonException instead of giving a Release with nulls.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true };
    public static Release Decode(string signed)
    {
        var parts = signed.Split('.');
        byte[] payload, signature;
        // Text with no dot yields one part, used for both payload and signature, and the length
        // check below then rejects it.
        try { payload = Convert.FromBase64String(parts[0]); signature = Convert.FromBase64String(parts[^1]); }
        catch (FormatException e) { throw new CryptographicException("Sürüm imzası okunamadı.", e); }
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        if (parts.Length != 2 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256)) throw new CryptographicException("Sürüm imzası geçersiz.");
        return JsonSerializer.Deserialize<Release>(payload, Json) ?? throw new JsonException("İmzalı metin bir sürüm değil.");
    }
}
