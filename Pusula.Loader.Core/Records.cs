namespace Pusula.Loader.Core;
public sealed record User(string Id, string Username, string Role, bool Active);
/// <summary>A signed-in session; ExpiresAt is in Unix seconds.</summary>
public sealed record LoginResult(string Token, long ExpiresAt, User User);
/// <summary>This computer's admin record, written by another program into admin-login.bin.</summary>
public sealed record BootstrapLogin(string Username, string Password);
/// <summary>A release: its package with the package's SHA-256, and the SHA-256 of each file it installs.</summary>
public sealed record Release(string Version, string Notes, string Package, string Sha256, Dictionary<string, string> Files);
