// Stand-in for the PUSULA account and release server, which cannot be had here. Users come from
// users.json beside it; tokens live in memory; the release is built at start from the highest-version
// folder under releases/ and signed with signing-key.pem, whose public half is in ReleaseVerifier.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

await AccountServer.Create(args).RunAsync();

public static class AccountServer
{
    sealed record Account(string Id, string Username, string Password, string Role, bool Active);

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var home = AppContext.BaseDirectory;
        var accounts = JsonSerializer.Deserialize<Account[]>(File.ReadAllText(Path.Combine(home, "users.json")), JsonSerializerOptions.Web)!;
        var sessions = new ConcurrentDictionary<string, (Account Account, long ExpiresAt)>();
        var (signed, packageName, package) = BuildRelease(Path.Combine(home, "releases"), File.ReadAllText(Path.Combine(home, "signing-key.pem")));

        IResult Refuse(string error) => Results.Json(new { error }, statusCode: 401);
        object Public(Account a) => new { a.Id, a.Username, a.Role, a.Active };
        string? Token(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
        Account? Live(HttpContext c) => Token(c) is { } t && sessions.TryGetValue(t, out var s) && s.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? s.Account : null;
        const string Expired = "Oturum geçersiz veya süresi dolmuş; yeniden giriş yapın.";

        app.MapPost("/login", (Credentials c) =>
        {
            var account = accounts.FirstOrDefault(a => a.Username == c.Username && a.Password == c.Password);
            if (account is null) return Refuse("Kullanıcı adı veya parola hatalı.");
            if (!account.Active) return Refuse("Bu hesap devre dışı.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds();
            sessions[token] = (account, expiresAt);
            return Results.Ok(new { token, expiresAt, user = Public(account) });
        });
        app.MapGet("/me", (HttpContext c) => Live(c) is { } a ? Results.Ok(Public(a)) : Refuse(Expired));
        app.MapPost("/logout", (HttpContext c) => Live(c) is not null && sessions.TryRemove(Token(c)!, out _) ? Results.NoContent() : Refuse(Expired));
        app.MapGet("/releases/latest", (HttpContext c) => Live(c) is null ? Refuse(Expired) : Results.Text(signed));
        app.MapGet("/releases/{name}", (HttpContext c, string name) => Live(c) is null ? Refuse(Expired)
            : name == packageName ? Results.Bytes(package, "application/zip") : Results.Json(new { error = "Paket bulunamadı." }, statusCode: 404));
        return app;
    }

    sealed record Credentials(string Username, string Password);

    static (string Signed, string PackageName, byte[] Package) BuildRelease(string releases, string privateKey)
    {
        var folder = Directory.GetDirectories(releases).MaxBy(d => Version.Parse(Path.GetFileName(d)))!;
        var version = Path.GetFileName(folder);
        var files = new Dictionary<string, string>();
        var zipped = new MemoryStream();
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
            foreach (var path in Directory.GetFiles(folder).Where(p => Path.GetFileName(p) != "notes.txt"))
            {
                var name = Path.GetFileName(path);
                zip.CreateEntryFromFile(path, name);
                files[name] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
            }
        var package = zipped.ToArray();
        var packageName = $"pusula-{version}.zip";
        var json = JsonSerializer.SerializeToUtf8Bytes(new { version, notes = File.ReadAllText(Path.Combine(folder, "notes.txt")).Trim(), package = packageName, sha256 = Convert.ToHexStringLower(SHA256.HashData(package)), files });
        using var key = ECDsa.Create();
        key.ImportFromPem(privateKey);
        return (Convert.ToBase64String(json) + "." + Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256)), packageName, package);
    }
}
