using System.Text.Json.Nodes;
using BraleDex.Services;
using Xunit;

namespace BraleDex.Tests;

/// <summary>IxroVexApiClient's jobs against the API stand-in.</summary>
public class ApiClientTests : IClassFixture<ApiStubServer>
{
    private const string Email = "demo@ixrovex.example";
    private const string Password = "matkhau123";
    private readonly ApiStubServer _server;

    public ApiClientTests(ApiStubServer server) => _server = server;

    /// <summary>
    /// The trailing slash is added to the base URL before it is stored as apiBaseUrl.
    /// </summary>
    private SettingsStore Settings()
    {
        var settings = new SettingsStore();
        settings.SetString("apiBaseUrl", _server.BaseUrl + "/");
        return settings;
    }

    [Fact]
    public async Task SignInSavesTheSessionAndWrongCredentialsShowTheServersMessage()
    {
        using var home = new TempHome();
        var settings = Settings();
        var api = new IxroVexApiClient(settings);
        settings.SetString("selectedLicenseKey", "OLD-KEY");

        // A refused login surfaces as an InvalidOperationException that carries the server's own
        // message, and it leaves the token empty.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => api.MemberLoginAsync(Email, "wrong-password"));
        Assert.Equal("Email hoặc mật khẩu không đúng.", wrong.Message);
        Assert.Equal("", settings.AuthToken);

        // The email is padded with spaces; the remembered email is expected to come back trimmed.
        var response = await api.MemberLoginAsync(" " + Email + " ", Password);
        Assert.True(response["success"]!.GetValue<bool>());
        var reloaded = new SettingsStore();
        Assert.Equal(response["token"]!.GetValue<string>(), reloaded.AuthToken);
        Assert.Equal(Email, reloaded.GetString("rememberedEmail"));
        Assert.Equal("", reloaded.GetString("selectedLicenseKey"));
        Assert.Equal("Nguyễn Văn Demo", reloaded.Data["cachedMemberData"]!["name"]!.GetValue<string>());
        // The cached member copy must not keep the password hash field that the server returns.
        Assert.Null(reloaded.Data["cachedMemberData"]!["password_sha256"]);

        var me = await api.MemberInfoAsync();
        Assert.Equal(Email, me["member"]!["email"]!.GetValue<string>());
        // An unknown token makes MemberInfoAsync throw instead of returning data.
        settings.AuthToken = "not-a-session";
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.MemberInfoAsync());
    }

    [Fact]
    public async Task LicenceServerRefusalIsCachedWithoutMakingTheLicenceValid()
    {
        using var home = new TempHome();
        var settings = Settings();
        var api = new IxroVexApiClient(settings);
        await api.MemberLoginAsync(Email, Password);
        // Both values are seeded so the assertions below can show what a refused check does and
        // does not change.
        settings.SetString("selectedLicenseKey", "KEY-SELECTED");
        settings.SetNode("cachedLicensesData", new JsonArray(new JsonObject { ["license_key"] = "KEY-1", ["features"] = new JsonArray("1080p") }));

        var check = await api.LicenseCheckAsync("KEY-1");

        Assert.False(IxroVexApiClient.IsValidResponse(check));
        var cached = Assert.IsType<JsonObject>(settings.Data["cachedLicenseData"]);
        Assert.Equal("KEY-1", cached["license_key"]!.GetValue<string>());
        Assert.Equal("1080p", cached["features"]![0]!.GetValue<string>());
        // A refused check records no check time and leaves the selected key alone.
        Assert.Equal("", settings.GetString("lastLicenseCheck"));
        Assert.Equal("KEY-SELECTED", settings.GetString("selectedLicenseKey"));

        settings.SetNode("cachedLicenseData", null);
        // A refused trial request writes no licence to the cache and leaves the licence list at
        // its one entry.
        var trial = await api.CreateTrialLicenseAsync();
        Assert.False(trial["success"]!.GetValue<bool>());
        Assert.Null(settings.Data["cachedLicenseData"]);
        Assert.Single(Assert.IsType<JsonArray>(settings.Data["cachedLicensesData"]));
    }

    [Fact]
    public async Task ContactIsCachedAndUpdatesAreFoundOnlyForOlderVersions()
    {
        using var home = new TempHome();
        var api = new IxroVexApiClient(Settings());

        await api.GetAppContactAsync();
        // A new SettingsStore reads the contact data back from disk.
        var contact = new SettingsStore().Data["cachedContactData"]!;
        Assert.Equal("support@vendor-site.example", contact["email"]!.GetValue<string>());

        // Version 2.0.6 is older than the server's 2.0.7, so an update is offered; asking with
        // 2.0.7 itself reports none.
        var older = await api.CheckUpdateAsync("2.0.6");
        Assert.True(older["has_update"]!.GetValue<bool>());
        Assert.Equal("2.0.7", older["latest_version"]!.GetValue<string>());
        Assert.StartsWith("http", older["download_url"]!.GetValue<string>());
        var latest = await api.CheckUpdateAsync("2.0.7");
        Assert.False(latest["has_update"]!.GetValue<bool>());
    }
}
