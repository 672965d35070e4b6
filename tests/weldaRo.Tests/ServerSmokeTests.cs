namespace weldaRo.Tests;

[Collection(ProviderServerCollection.Name)]
public sealed class ServerSmokeTests(ProviderServerFixture server)
{
    [Fact]
    public async Task StandInAnswers() => Assert.Equal("ok", await server.CreateClient().GetStringAsync("health"));
}
