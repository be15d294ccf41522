/*
 * Table tests for the licence rules and the scan gate. All time checks use one fixed Now, so
 * expiry and freshness results do not depend on when the tests run.
 */
using System.Text.Json.Nodes;
using BraleDex.Services;
using Xunit;

namespace BraleDex.Tests;

public class LicenseAndScanRulesTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// The status compare ignores case. An expiry can come from expires_at, valid_until or
    /// end_date, and a past or unparseable date makes the licence unusable. A status that is not a
    /// string is rejected.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"Active"}""", true)]
    [InlineData("""{"status":"trial","expires_at":"2026-06-02T00:00:00Z"}""", true)]
    [InlineData("""{"status":"active","valid_until":"2026-05-31T00:00:00Z"}""", false)]
    [InlineData("""{"status":"active","end_date":"not a date"}""", false)]
    [InlineData("""{"status":"suspended"}""", false)]
    [InlineData("""{"status":5}""", false)]
    public void UsableLicenseNeedsActiveOrTrialStatusAndNoPastExpiry(string license, bool usable) =>
        Assert.Equal(usable, LicensePolicy.IsCurrentlyUsable(Obj(license), Now));

    [Fact]
    public void CachedLicenseIsTrustedForUnderADayAndOnlyForTheSelectedKey()
    {
        // The cached check response nests the licence under data.license.
        var cached = Obj("""{"valid":true,"data":{"license":{"license_key":"KEY-1","status":"active"}}}""");

        // 23 hours old is fresh, exactly 24 hours is not, and a check time one minute in the
        // future is rejected. The key compare ignores case.
        Assert.True(LicensePolicy.IsFreshCachedLicenseValid(cached, "key-1", Now.AddHours(-23), Now));
        Assert.False(LicensePolicy.IsFreshCachedLicenseValid(cached, "key-1", Now.AddHours(-24), Now));
        Assert.False(LicensePolicy.IsFreshCachedLicenseValid(cached, "key-1", Now.AddMinutes(1), Now));
        Assert.False(LicensePolicy.IsFreshCachedLicenseValid(cached, "KEY-2", Now, Now));
        Assert.False(LicensePolicy.IsFreshCachedLicenseValid(cached, null, Now, Now));
        // An object without the valid flag and the data.license shape is never trusted.
        Assert.False(LicensePolicy.IsFreshCachedLicenseValid(Obj("""{"license_key":"KEY-1"}"""), "KEY-1", Now, Now));
        cached["data"]!["license"]!["status"] = "expired";
        Assert.False(LicensePolicy.IsFreshCachedLicenseValid(cached, "KEY-1", Now, Now));
    }

    /// <summary>
    /// The expected values show the order of lookup. max_resolution wins over quality (1080, not
    /// 4K), and the features list gives its highest entry (720p and 4K give 2160). Package features
    /// are read next, then the package slug, then the plan name. "1280x720" yields 720, and a bare
    /// "900" yields 1080.
    /// </summary>
    [Theory]
    [InlineData("""{"max_resolution":"1080p","quality":"4K"}""", 1080)]
    [InlineData("""{"features":["720p","4K"]}""", 2160)]
    [InlineData("""{"package":{"features":{"videoQuality":"QHD"}}}""", 1440)]
    [InlineData("""{"package":{"slug":"goi-sd"}}""", 480)]
    [InlineData("""{"plan":"Full HD"}""", 720)]
    [InlineData("""{"resolution":"900"}""", 1080)]
    [InlineData("""{"resolution":"1280x720"}""", 720)]
    public void QualityIsReadFromKeysFeaturesPackageThenPlanName(string license, int quality)
    {
        Assert.True(LicenseQualityResolver.TryGetQualityFromLicense(Obj(license), out var found));
        Assert.Equal(quality, found);
    }

    [Fact]
    public void MaxQualityCountsOnlyUsableLicensesOfTheSelectedKey()
    {
        var licenses = new JsonArray(
            Obj("""{"license_key":"A","status":"active","max_resolution":"1080"}"""),
            Obj("""{"license_key":"B","status":"active","max_resolution":"4K"}"""),
            Obj("""{"license_key":"C","status":"expired","max_resolution":"4K"}"""));
        // The cached, valid licence for key A carries 1440, which beats A's 1080 in the list.
        var cached = Obj("""{"valid":true,"license":{"license_key":"A","max_resolution":"1440"}}""");

        // Key "a" matches A regardless of case, so the cached 1440 is used.
        Assert.Equal(1440, LicenseQualityResolver.GetLicenseMaxQuality(cached, licenses, "a"));
        // With no cache and no key, the highest usable licence wins: B's 4K gives 2160, and the
        // expired C is ignored.
        Assert.Equal(2160, LicenseQualityResolver.GetLicenseMaxQuality(null, licenses, null));
        // C is expired, so nothing usable matches, and the result is 720.
        Assert.Equal(720, LicenseQualityResolver.GetLicenseMaxQuality(null, licenses, "C"));
        cached["valid"] = false;
        // Once valid is false the cache is skipped, and A's list entry gives 1080.
        Assert.Equal(1080, LicenseQualityResolver.GetLicenseMaxQuality(cached, licenses, "A"));
    }

    [Fact]
    public void ScanGateFiresOnTwoSightingsAfterTheCodeWasGone()
    {
        var gate = new ScanRecordingGate();
        gate.Start("ORDER-1");

        // Still in view from the start: not armed, and seeing it restarts the absence timer.
        Assert.False(gate.Observe("ORDER-1", 0));
        Assert.False(gate.Observe("", 100));
        Assert.False(gate.Observe("ORDER-1", 500));
        Assert.False(gate.Observe("", 600));
        Assert.False(gate.Observe("", 1500));
        // Armed: an interrupted pair or a slow second sighting does not fire.
        Assert.False(gate.Observe("order-1", 1600));
        Assert.False(gate.Observe("OTHER", 1700));
        Assert.False(gate.Observe("ORDER-1", 1800));
        // The sighting at 3400 comes 1600 ms after the one at 1800, too late to pair. The one at
        // 3500, 100 ms later, completes a pair and fires.
        Assert.False(gate.Observe("ORDER-1", 3400));
        Assert.True(gate.Observe("ORDER-1", 3500));
        // Firing resets the gate until it is started again.
        Assert.False(gate.Observe("ORDER-1", 3600));
        gate.Start("X");
        gate.Reset();
        // After Reset, even a long absence does not arm the gate again.
        Assert.False(gate.Observe("", 99999));
    }
}
