
namespace VelraVio.Tests;

/// <summary>One test a purpose, each through one of the site's doors.</summary>
public class DoorTests
{
    [Fact]
    public void ServerTimeComesFromTheHtmlDoorAndTheLegacyJsonRoute()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var lines = Site.Html("GetSystemTime", "");
        Assert.Equal("0000", lines[0]);
        Assert.InRange(long.Parse(lines[2]), now - 60, now + 60);

        var json = Site.Json("api/mfa/v1", "get_system_time", login: null, key: null);
        Assert.Equal(0, Site.Code(json));
        Assert.InRange((long)json["systemTime"], now - 60, now + 60);
    }

    [Fact]
    public void EnrolledTokenValidatesItsOtpThroughBothDoors()
    {
        Site.Enroll("door-otp");
        Assert.Equal("0000", Site.Html("ValidateOtp", $"PUL=door-otp&O={Site.Hotp(0)}")[0]);
        var json = Site.Json(Site.Oath, "validate_oath_otp", new { username = "door-otp", otp = Site.Hotp(1) });
        Assert.Equal(0, Site.Code(json));
    }
}
