/*
 * Pins down how ProviderUrl turns typed addresses into request URIs: it appends escaped query
 * pairs, normalises an Xtream base and maps a Stalker portal address to its API endpoint. Each
 * case compares AbsoluteUri, so the expected strings fix the scheme, port, path and trailing slash
 * exactly.
 */
using weldaRo.Protocols;

namespace weldaRo.Tests.Protocols;

public sealed class ProviderUrlTests
{
    [Fact]
    public void WithQueryEscapesAndAppends()
    {
        // The existing type=m3u_plus pair must survive, with the new pairs appended after it. The
        // space and the reserved &, = and ? in the password are percent-escaped so they cannot
        // split or end the query.
        var uri = ProviderUrl.WithQuery(new Uri("http://tv.example/get.php?type=m3u_plus"), new Dictionary<string, string?> { ["username"] = "a b", ["password"] = "p&=?" });
        Assert.Equal("http://tv.example/get.php?type=m3u_plus&username=a%20b&password=p%26%3D%3F", uri.AbsoluteUri);
    }

    [Fact]
    public void XtreamBaseIsNormalisedAndPlainHttpIsLocalOnly()
    {
        Assert.Equal("https://tv.example/", ProviderUrl.NormalizeBase("tv.example").AbsoluteUri);
        // Outer spaces, the player_api.php file and the query are dropped, while the port and the
        // iptv folder are kept.
        Assert.Equal("https://tv.example:8443/iptv/", ProviderUrl.NormalizeBase(" https://tv.example:8443/iptv/player_api.php?username=a&password=b ").AbsoluteUri);
        Assert.Equal("http://192.168.1.20:8080/", ProviderUrl.NormalizeBase("http://192.168.1.20:8080/get.php", allowInsecureLocalNetwork: true).AbsoluteUri);
        // Plain http passes only with the opt-in flag and a private-network host. A public host
        // fails even with the flag, and loopback fails without it.
        Assert.Throws<FormatException>(() => ProviderUrl.NormalizeBase("http://tv.example", allowInsecureLocalNetwork: true));
        Assert.Throws<FormatException>(() => ProviderUrl.NormalizeBase("http://127.0.0.1:8080"));
        Assert.Throws<FormatException>(() => ProviderUrl.NormalizeBase("  "));
        Assert.Throws<FormatException>(() => ProviderUrl.NormalizeBase("ftp://tv.example"));
        Assert.Throws<FormatException>(() => ProviderUrl.NormalizeBase("https://exa mple.com:port"));
    }

    [Fact]
    public void StalkerPortalAddressBecomesTheApiEndpoint()
    {
        Assert.Equal("http://portal.example:8080/portal.php", ProviderUrl.ParseStalkerPortal("http://portal.example:8080/c/").AbsoluteUri);
        Assert.Equal("https://portal.example/stalker_portal/server/load.php", ProviderUrl.ParseStalkerPortal("portal.example/stalker_portal/c").AbsoluteUri);
        Assert.Equal("http://portal.example/portal.php", ProviderUrl.ParseStalkerPortal("http://portal.example").AbsoluteUri);
        Assert.Equal("http://portal.example/stalker_portal/server/load.php", ProviderUrl.ParseStalkerPortal("http://portal.example/stalker_portal/server/load.php").AbsoluteUri);
        Assert.Throws<FormatException>(() => ProviderUrl.ParseStalkerPortal("ftp://portal.example/c/"));
    }
}
