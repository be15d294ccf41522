/*
 * Decides whether license JSON from a licensing response can be used. A response counts only when
 * its valid flag is true, and a license needs an active or trial status and an unexpired date. A
 * cached response is trusted for under 24 hours, and only when its key matches the selected one.
 * Lookups go through a nested license node and a string read that turns missing or non-string
 * values into empty text.
 */
using System.Text.Json.Nodes;

namespace BraleDex.Services;

public static class LicensePolicy
{
    public static bool IsValidResponse(JsonObject response)
    {
        // A missing or null valid property yields false.
        return response["valid"]?.GetValue<bool>() ?? false;
    }

    public static bool IsCurrentlyUsable(JsonObject license, DateTimeOffset now)
    {
        // A missing status reads as empty text, which fails both comparisons, so the license is
        // not usable.
        var status = GetString(license, "status");
        if (!status.Equals("active", StringComparison.OrdinalIgnoreCase) &&
            !status.Equals("trial", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The first of these aliases that holds non-blank text wins, checked in the order listed.
        var expiresAt = FirstNonEmpty(
            license,
            "expires_at",
            "expired_at",
            "expire_at",
            "expiry_at",
            "end_date",
            "ends_at",
            "valid_until");
        // No expiry text means no end date, so the license counts as usable. An unparseable date
        // counts as not usable, and a parsed expiry must be strictly later than now.
        return string.IsNullOrWhiteSpace(expiresAt) ||
               DateTimeOffset.TryParse(expiresAt, out var parsedExpiry) && parsedExpiry > now;
    }

    public static bool IsFreshCachedLicenseValid(
        JsonObject license,
        string? selectedLicenseKey,
        DateTimeOffset lastCheck,
        DateTimeOffset now)
    {
        // The cache holds for under 24 hours: checked at 10:00, a call at 09:59 the next day is
        // 23h59m and passes, while 10:00 is exactly 24h and fails. A lastCheck later than now is
        // rejected, and the key match ignores case.
        if (!IsValidResponse(license) ||
            string.IsNullOrWhiteSpace(selectedLicenseKey) ||
            !string.Equals(GetLicenseKey(license), selectedLicenseKey, StringComparison.OrdinalIgnoreCase) ||
            lastCheck > now ||
            now - lastCheck >= TimeSpan.FromHours(24))
        {
            return false;
        }

        var licenseNode = GetLicenseNode(license);
        // A license node without any status is accepted without checking its expiry.
        return string.IsNullOrWhiteSpace(GetString(licenseNode, "status")) ||
               IsCurrentlyUsable(licenseNode, now);
    }

    public static string GetLicenseKey(JsonObject license) => GetString(GetLicenseNode(license), "license_key");

    private static JsonObject GetLicenseNode(JsonObject source)
    {
        // Prefers a top-level license object, then data.license, and otherwise treats the object
        // itself as the license.
        return source["license"] as JsonObject ?? source["data"]?["license"] as JsonObject ?? source;
    }

    private static string FirstNonEmpty(JsonObject source, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = GetString(source, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return "";
    }

    private static string GetString(JsonObject source, string key)
    {
        try
        {
            // GetValue throws InvalidOperationException when the value is not a string; the catch
            // turns that into empty text. Results are trimmed.
            return source[key]?.GetValue<string>()?.Trim() ?? "";
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }
}
