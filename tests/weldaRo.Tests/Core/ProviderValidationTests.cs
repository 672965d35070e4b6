using weldaRo.Core.Domain;
using weldaRo.Core.Validation;

namespace weldaRo.Tests.Core;

public sealed class ProviderValidationTests
{
    private static ProviderProfile Profile(ProviderKind kind, string endpoint, string name = "Home") =>
        new(Guid.NewGuid(), name, kind, new Uri(endpoint));

    [Fact]
    public void XtreamNeedsNameUsernameAndPassword()
    {
        Assert.Empty(ProviderValidation.Validate(Profile(ProviderKind.Xtream, "http://tv.example"), new ProviderCredentials("user", "pass")));
        var problems = ProviderValidation.Validate(Profile(ProviderKind.Xtream, "http://tv.example", " "), new ProviderCredentials());
        Assert.Equal(3, problems.Count);
    }

    [Fact]
    public void StalkerNeedsAWellFormedMac()
    {
        Assert.Empty(ProviderValidation.Validate(Profile(ProviderKind.Stalker, "http://portal.example/c/"), new ProviderCredentials(PortalMac: "00:1A:79:12:34:56")));
        Assert.Single(ProviderValidation.Validate(Profile(ProviderKind.Stalker, "http://portal.example/c/"), new ProviderCredentials(PortalMac: "00:1A:79")));
    }

    [Fact]
    public void M3uNeedsAWebUrlOrAnExistingFile()
    {
        var file = Path.GetTempFileName();
        try
        {
            Assert.Empty(ProviderValidation.Validate(Profile(ProviderKind.M3U, "https://tv.example/list.m3u"), new ProviderCredentials()));
            Assert.Empty(ProviderValidation.Validate(Profile(ProviderKind.M3U, new Uri(file).AbsoluteUri), new ProviderCredentials()));
            Assert.Single(ProviderValidation.Validate(Profile(ProviderKind.M3U, "ftp://tv.example/list.m3u"), new ProviderCredentials()));
            Assert.Single(ProviderValidation.Validate(Profile(ProviderKind.M3U, new Uri(file + ".missing").AbsoluteUri), new ProviderCredentials()));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
