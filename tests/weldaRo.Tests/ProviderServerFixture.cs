/*
 * Hosts the provider server application in-process and exposes its address. Through
 * ProviderServerCollection, xUnit shares one instance across the collection's test classes,
 * calling InitializeAsync before and DisposeAsync after them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using weldaRo.Stubs.ProviderServer;

namespace weldaRo.Tests;

/// <summary>
/// Starts the provider stand-in (stubs/ProviderServer) in-process on a free loopback port.
/// </summary>
public sealed class ProviderServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public Uri BaseUri { get; private set; } = null!;

    public HttpClient CreateClient() => new() { BaseAddress = BaseUri };

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is read back from
        // the server's address feature after start.
        _app = ProviderServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        var address = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash makes relative paths combine beneath the base address.
        BaseUri = new Uri(address.EndsWith('/') ? address : address + "/");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

[CollectionDefinition(Name)]
public sealed class ProviderServerCollection : ICollectionFixture<ProviderServerFixture>
{
    public const string Name = "ProviderServer";
}
