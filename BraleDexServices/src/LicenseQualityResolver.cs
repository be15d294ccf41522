/*
 * Works out the highest video resolution the usable licenses allow, as a vertical pixel count, and
 * falls back to 720 when none is found. GetLicenseMaxQuality gathers the cached response and the
 * license list, filtered by the selected key. It passes each through ConsiderLicenseNode, which
 * reads the node and its nested license objects via TryGetQualityFromLicense. That method tries
 * explicit resolution fields, then feature lists, then package fields, and finally plan names.
 * Each string goes through TryParseQuality, which maps keywords or digits to one of the tiers 480,
 * 720, 1080, 1440 or 2160.
 */
using System.Text.Json.Nodes;

namespace BraleDex.Services;

public static class LicenseQualityResolver
{
    /// <summary>
    /// Returned when nothing yields a positive quality; it is also the tier that 720 or hd text
    /// maps to.
    /// </summary>
    public const int DefaultFallbackQuality = 720;

    /// <summary>
    /// Checked one at a time in this order; the first key whose text parses decides the quality,
    /// even if a later key would give more.
    /// </summary>
    private static readonly string[] ResolutionKeys =
    [
        "max_resolution",
        "maxResolution",
        "video_quality",
        "videoQuality",
        "quality",
        "resolution"
    ];

    /// <summary>
    /// Adds plan naming fields, so a package name or slug carrying text such as 1080p can decide
    /// the quality.
    /// </summary>
    private static readonly string[] PackageResolutionKeys =
    [
        "max_resolution",
        "maxResolution",
        "video_quality",
        "videoQuality",
        "quality",
        "resolution",
        "name",
        "title",
        "slug"
    ];

    public static int GetLicenseMaxQuality(
        JsonObject? cachedLicenseData,
        JsonArray? licenses,
        string? selectedLicenseKey)
    {
        // Zero means nothing found yet; ConsiderLicenseNode only ever raises it.
        var maxQuality = 0;
        if (cachedLicenseData != null && LicensePolicy.IsValidResponse(cachedLicenseData))
        {
            // With no selected key the cached data always counts; otherwise its key must match,
            // ignoring case.
            if (string.IsNullOrWhiteSpace(selectedLicenseKey) ||
                string.Equals(LicensePolicy.GetLicenseKey(cachedLicenseData), selectedLicenseKey, StringComparison.OrdinalIgnoreCase))
            {
                ConsiderLicenseNode(cachedLicenseData, ref maxQuality);
            }
        }

        // Non-object entries are skipped and a null list is treated as empty. With no selected key
        // every usable license counts, so the result is the highest across all of them.
        foreach (var license in licenses?.OfType<JsonObject>() ?? [])
        {
            var licenseKey = GetStringProperty(license, "license_key");
            var selected = !string.IsNullOrWhiteSpace(selectedLicenseKey) &&
                           string.Equals(licenseKey, selectedLicenseKey, StringComparison.OrdinalIgnoreCase);
            // Each list entry must also pass the status and expiry check against the current UTC
            // time.
            if ((string.IsNullOrWhiteSpace(selectedLicenseKey) || selected) &&
                LicensePolicy.IsCurrentlyUsable(license, DateTimeOffset.UtcNow))
            {
                ConsiderLicenseNode(license, ref maxQuality);
            }
        }

        return maxQuality > 0 ? maxQuality : DefaultFallbackQuality;
    }

    public static bool TryGetQualityFromLicense(JsonObject license, out int quality)
    {
        foreach (var key in ResolutionKeys)
        {
            if (TryParseQuality(FirstNonEmpty(license, key), out quality))
            {
                return true;
            }
        }

        // Feature lists are consulted only when no direct resolution key parses.
        if (TryGetMaxQualityFromFeaturesNode(license["features"], out quality))
        {
            return true;
        }

        if (license["package"] is JsonObject package)
        {
            if (TryGetMaxQualityFromFeaturesNode(package["features"], out quality))
            {
                return true;
            }

            foreach (var key in PackageResolutionKeys)
            {
                if (TryParseQuality(FirstNonEmpty(package, key), out quality))
                {
                    return true;
                }
            }
        }

        // Joins the first plan-like field with the plan name as a last resort. For example, type
        // "premium" and package name "UHD" give "premium UHD", which parses as 2160.
        var planText = string.Join(
            ' ',
            FirstNonEmpty(license, "package_name", "package", "type", "plan", "name", "title", "slug"),
            GetLicensePlanName(license));
        quality = QualityFromPlanName(planText);

        // Plan text with no recognised tier gives 0, and so false.
        return quality > 0;
    }

    public static bool TryParseQuality(string? value, out int quality)
    {
        quality = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Matches lowercase substrings from the highest tier down. The order matters because uhd
        // and fhd also contain hd, so they must be caught first; "Full HD 1080p" hits 1080 before
        // the hd test is reached.
        var text = value.Trim().ToLowerInvariant();
        if (text.Contains("2160", StringComparison.Ordinal) || text.Contains("4k", StringComparison.Ordinal) ||
            text.Contains("uhd", StringComparison.Ordinal))
        {
            quality = 2160;
            return true;
        }

        if (text.Contains("1440", StringComparison.Ordinal) || text.Contains("2k", StringComparison.Ordinal) ||
            text.Contains("qhd", StringComparison.Ordinal))
        {
            quality = 1440;
            return true;
        }

        if (text.Contains("1080", StringComparison.Ordinal) || text.Contains("fhd", StringComparison.Ordinal) ||
            text.Contains("fullhd", StringComparison.Ordinal))
        {
            quality = 1080;
            return true;
        }

        // A bare hd matches anywhere in the text, and so does sd in the next test.
        if (text.Contains("720", StringComparison.Ordinal) || text.Contains("hd", StringComparison.Ordinal))
        {
            quality = DefaultFallbackQuality;
            return true;
        }

        if (text.Contains("480", StringComparison.Ordinal) || text.Contains("sd", StringComparison.Ordinal))
        {
            quality = 480;
            return true;
        }

        // With no keyword, all digits are joined and rounded up to a tier: "1200p" gives 1200 and
        // then 1440. No digits, a value of zero, or more digits than an int holds give false.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var numeric) && NormalizeQuality(numeric, out quality);
    }

    public static bool LicenseHasFeatureData(JsonObject license)
    {
        // True when features is an array or an object, either on the license or on its package.
        return license["features"] is JsonArray or JsonObject ||
               license["package"] is JsonObject package &&
               package["features"] is JsonArray or JsonObject;
    }

    private static void ConsiderLicenseNode(JsonObject license, ref int maxQuality)
    {
        if (license == null)
        {
            return;
        }

        // The node, its license child and its data.license child can each contribute, and the
        // largest wins, so both wrapped and unwrapped responses work.
        if (TryGetQualityFromLicense(license, out var quality))
        {
            maxQuality = Math.Max(maxQuality, quality);
        }

        if (license["license"] is JsonObject nestedLicense &&
            TryGetQualityFromLicense(nestedLicense, out quality))
        {
            maxQuality = Math.Max(maxQuality, quality);
        }

        if (license["data"]?["license"] is JsonObject dataLicense &&
            TryGetQualityFromLicense(dataLicense, out quality))
        {
            maxQuality = Math.Max(maxQuality, quality);
        }
    }

    private static bool TryGetMaxQualityFromFeaturesNode(JsonNode? featuresNode, out int quality)
    {
        quality = 0;
        if (featuresNode is JsonArray featuresArray)
        {
            var bestQuality = 0;
            foreach (var item in featuresArray)
            {
                // Each item is read as text with surrounding quotes removed. The best tier across
                // all items wins, so ["720p", "4k"] gives 2160.
                var text = item is JsonValue jsonValue ? jsonValue.ToString().Trim('"') : item?.GetValue<string>();
                if (TryParseQuality(text, out var parsedQuality))
                {
                    bestQuality = Math.Max(bestQuality, parsedQuality);
                }
            }

            if (bestQuality > 0)
            {
                quality = bestQuality;
                return true;
            }
        }

        // An object of features is read like a license, through ResolutionKeys in order.
        if (featuresNode is JsonObject featuresObject)
        {
            foreach (var key in ResolutionKeys)
            {
                if (TryParseQuality(FirstNonEmpty(featuresObject, key), out quality))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static int QualityFromPlanName(string planText)
    {
        return TryParseQuality(planText, out var quality) ? quality : 0;
    }

    private static bool NormalizeQuality(int value, out int quality)
    {
        // Rounds up to the next tier: anything from 481 to 720 becomes 720, and anything above
        // 1440 becomes 2160. A tier is assigned even for zero, but only positive values return
        // true.
        quality = value switch
        {
            <= 480 => 480,
            <= 720 => 720,
            <= 1080 => 1080,
            <= 1440 => 1440,
            _ => 2160
        };

        return value > 0;
    }

    private static string GetLicensePlanName(JsonObject license)
    {
        if (license["package"] is JsonObject package)
        {
            var packageName = FirstNonEmpty(package, "name", "title");
            if (!string.IsNullOrWhiteSpace(packageName))
            {
                return packageName;
            }
        }

        var packageValue = FirstNonEmpty(license, "package_name", "package", "type");
        // With no package name or type, a fixed default plan name is used.
        return packageValue == "" ? "Gói IxroVex" : packageValue;
    }

    private static string? GetStringProperty(JsonObject source, string key, string? fallback = "")
    {
        // A missing key, a non-value node or a non-string value such as a number gives the
        // fallback, and so does a null string.
        return source.TryGetPropertyValue(key, out var value) && value is JsonValue jsonValue
            ? jsonValue.TryGetValue<string>(out var text) ? text ?? fallback : fallback
            : fallback;
    }

    private static string FirstNonEmpty(JsonObject source, params string[] keys)
    {
        foreach (var key in keys)
        {
            var value = GetStringProperty(source, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }
}
