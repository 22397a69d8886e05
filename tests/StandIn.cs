using Microsoft.AspNetCore.Builder;
using Pusula.Loader.Core;
namespace Pusula.Loader.Tests;
/// <summary>Starts stubs/Server in the test process on a free loopback port and points PUSULA_API at it.</summary>
public sealed class StandIn : IAsyncLifetime
{
    readonly WebApplication _app = AccountServer.Create(["--urls", "http://127.0.0.1:0"]);
    public async Task InitializeAsync() { await _app.StartAsync(); Environment.SetEnvironmentVariable("PUSULA_API", _app.Urls.First() + "/"); }
    public async Task DisposeAsync() => await _app.DisposeAsync();
    public static async Task<ApiClient> SignIn() { var api = new ApiClient(); await api.LoginAsync("kaptan", "dumen-sende", default); return api; }
}
[CollectionDefinition("server")] public sealed class ServerCollection : ICollectionFixture<StandIn>;
