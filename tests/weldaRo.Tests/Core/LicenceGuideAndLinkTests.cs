using weldaRo.Core.Domain;
using weldaRo.Core.Epg;

namespace weldaRo.Tests.Core;

public sealed class LicenceGuideAndLinkTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 20, 0, 0, TimeSpan.Zero);

    private static LicenseState State(LicenseStatus status, DateTimeOffset? expires = null, DateTimeOffset? grace = null, bool blocked = false) =>
        new(status, Now, expires, grace, Blocked: blocked);

    [Fact]
    public void PlaybackIsAllowedOnlyForPaidLiveTrialOrRunningGrace()
    {
        Assert.True(State(LicenseStatus.Paid).AllowsPlayback(Now));
        Assert.False(State(LicenseStatus.Paid, blocked: true).AllowsPlayback(Now));
        Assert.True(State(LicenseStatus.Trial).AllowsPlayback(Now));
        Assert.False(State(LicenseStatus.Trial, expires: Now.AddMinutes(-1)).AllowsPlayback(Now));
        Assert.True(State(LicenseStatus.OfflineGrace, grace: Now.AddDays(1)).AllowsPlayback(Now));
        Assert.False(State(LicenseStatus.OfflineGrace).AllowsPlayback(Now));
        Assert.False(State(LicenseStatus.Unknown).AllowsPlayback(Now));
        Assert.False(State(LicenseStatus.Expired).AllowsPlayback(Now));
    }

    [Fact]
    public void GuideShowsWhatIsOnNowAndWhatFollows()
    {
        EpgEntry[] entries =
        [
            new("Late news", null, Now.AddHours(1), Now.AddHours(2)),
            new("Evening film", null, Now.AddMinutes(-30), Now.AddMinutes(30)),
            new("Overlap", null, Now.AddMinutes(10), Now.AddMinutes(40)),
            new("Quiz", null, Now.AddMinutes(30), Now.AddHours(1)),
        ];
        var guide = EpgGuide.ResolveNowNext(entries, Now);
        Assert.Equal("Evening film", guide.Now!.Title);
        Assert.Equal("Quiz", guide.Next!.Title);
        Assert.Equal(0.5, guide.Now.ProgressAt(Now));

        var before = EpgGuide.ResolveNowNext(entries, Now.AddHours(-2));
        Assert.Null(before.Now);
        Assert.Equal("Evening film", before.Next!.Title);
    }

    [Fact]
    public void ActivationLinkCarriesTheUpperCasedMacAndTheCode()
    {
        var identity = new DeviceIdentity("install-1", "ABC123", "derived", ["not-a-mac", "aa:bb:cc:dd:ee:ff"]);
        Assert.Equal("https://www.device-portal.example/?mac=AA%3ABB%3ACC%3ADD%3AEE%3AFF&pin=ABC123#activate-device", ActivationLink.ForDevice(identity).AbsoluteUri);
        Assert.Throws<ArgumentException>(() => ActivationLink.ForDevice(" ", "ABC123"));
    }
}
