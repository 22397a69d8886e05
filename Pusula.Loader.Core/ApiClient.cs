/*
 * Wraps one HttpClient for the account and release server. LoginAsync stores the returned token as
 * the default bearer header, which every later request sends until UseToken(null) or LogoutAsync
 * clears it. Every response passes through Check, which turns a failed status into
 * HttpRequestException, before Read parses its JSON.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace Pusula.Loader.Core;
/// <summary>The PUSULA account and release server; its address comes from PUSULA_API.</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Read once per client, so PUSULA_API must be set before construction. The trailing slash
    /// matters, because a relative path such as login replaces the last segment of a base address
    /// that lacks one.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new(Environment.GetEnvironmentVariable("PUSULA_API") ?? "https://accounts.example/api/") };
    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct)
    {
        var result = await Read<LoginResult>(await _http.PostAsJsonAsync("login", new { username, password }, ct), ct);
        // Reached only after Check passed, so a refused login keeps any earlier token.
        UseToken(result.Token);
        return result;
    }
    public void UseToken(string? token) => _http.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
    public async Task<User> MeAsync(CancellationToken ct = default) => await Read<User>(await _http.GetAsync("me", ct), ct);
    /// <summary>
    /// The token is dropped only after the server accepts the logout; a refusal throws first and
    /// keeps it.
    /// </summary>
    public async Task LogoutAsync() { (await Check(await _http.PostAsync("logout", null))).Dispose(); UseToken(null); }
    /// <summary>The signed release text, unchanged.</summary>
    public async Task<string> LatestAsync(CancellationToken ct)
    {
        using var response = await Check(await _http.GetAsync("releases/latest", ct));
        return await response.Content.ReadAsStringAsync(ct);
    }
    /// <summary>Downloads a release package into <paramref name="target"/>, reporting 0–100.</summary>
    public async Task DownloadAsync(string package, Stream target, IProgress<double> progress, CancellationToken ct)
    {
        using var response = await Check(await _http.GetAsync("releases/" + Uri.EscapeDataString(package), HttpCompletionOption.ResponseHeadersRead, ct));
        var total = response.Content.Headers.ContentLength ?? 0; long done = 0; var buffer = new byte[81920];
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct); done += read;
            // With no Content-Length nothing is reported; with 200000 bytes, the first 81920-byte
            // chunk reports 40.96 and the last reports exactly 100.
            if (total > 0) progress.Report(100d * done / total);
        }
    }
    static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using var ok = await Check(response);
        return await ok.Content.ReadFromJsonAsync<T>(ct) ?? throw new JsonException("Sunucu boş yanıt verdi.");
    }
    // A failed answer throws with the server's own error text where it sends one.
    static async Task<HttpResponseMessage> Check(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string? error = null;
            // A body without the error JSON falls back to a message carrying the numeric status
            // code, such as 401.
            try { error = (await response.Content.ReadFromJsonAsync<Failure>())?.Error; } catch (JsonException) { }
            throw new HttpRequestException(error ?? $"Sunucu isteği reddetti ({(int)response.StatusCode}).", null, response.StatusCode);
        }
    }
    sealed record Failure(string? Error);
    public void Dispose() => _http.Dispose();
}
