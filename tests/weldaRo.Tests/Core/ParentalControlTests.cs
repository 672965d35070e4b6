using weldaRo.Core.Security;

namespace weldaRo.Tests.Core;

public sealed class ParentalControlTests
{
    [Fact]
    public void PinIsHashedWithSaltAndOnlyTheRightPinVerifies()
    {
        var (hash, salt) = ParentalControl.HashPin("1234");
        Assert.DoesNotContain("1234", hash);
        Assert.True(ParentalControl.VerifyPin("1234", hash, salt));
        Assert.False(ParentalControl.VerifyPin("4321", hash, salt));
        Assert.False(ParentalControl.VerifyPin("1234", null, null));
        Assert.False(ParentalControl.VerifyPin("", hash, salt));
        // A second hash of the same PIN gets its own salt.
        Assert.NotEqual(hash, ParentalControl.HashPin("1234").Hash);
    }

    [Fact]
    public void PinMustBeExactlyFourDigits()
    {
        Assert.True(ParentalControl.IsValidPin("0007"));
        Assert.False(ParentalControl.IsValidPin("123"));
        Assert.False(ParentalControl.IsValidPin("12345"));
        Assert.False(ParentalControl.IsValidPin("12a4"));
        Assert.False(ParentalControl.IsValidPin(null));
    }

    [Fact]
    public void AdultCategoriesAreRestrictedWhateverTheirCase()
    {
        Assert.True(ParentalControl.IsRestrictedCategory("XXX Movies"));
        Assert.True(ParentalControl.IsRestrictedCategory("adult | VOD"));
        Assert.True(ParentalControl.IsRestrictedCategory("Channels 18+"));
        Assert.False(ParentalControl.IsRestrictedCategory("Sports"));
        Assert.False(ParentalControl.IsRestrictedCategory("Top 180 Movies"));
    }
}
