/*
 * Exercises ApiClient against the server that the server collection starts. A refused login keeps
 * the server's message, and a record stored through SecureStore signs in. A token moved to a
 * second client stays valid until a logout through that client ends it for the first.
 */
using Pusula.Loader.Core;
namespace Pusula.Loader.Tests;
[Collection("server")]
public class AccountTests
{
    [Fact]
    public async Task WrongPasswordShowsServerMessage()
    {
        using var api = new ApiClient();
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync("kaptan", "yanlış", default));
        Assert.Equal("Kullanıcı adı veya parola hatalı.", e.Message);
    }
    [Fact]
    public async Task AdminRecordSignsIn()
    {
        // The secrets folder does not exist yet, so Save must create it.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "secrets", "admin-login.bin");
        SecureStore.Save(file, new BootstrapLogin("kaptan", "dumen-sende"));
        var admin = SecureStore.Load<BootstrapLogin>(file)!;
        using var api = new ApiClient();
        var result = await api.LoginAsync(admin.Username, admin.Password, default);
        Assert.Equal("kaptan", result.User.Username);
        Assert.Equal(result.User, await api.MeAsync());
    }
    [Fact]
    public async Task SavedTokenRestoresUntilLogout()
    {
        using var first = new ApiClient();
        var session = await first.LoginAsync("tayfa", "pruva-42", default);
        using var restored = new ApiClient();
        restored.UseToken(session.Token);
        Assert.Equal("tayfa", (await restored.MeAsync()).Username);
        await restored.LogoutAsync();
        // Both clients hold one token, so the server-side logout makes the first client's call
        // fail too.
        await Assert.ThrowsAsync<HttpRequestException>(() => first.MeAsync());
    }
}
