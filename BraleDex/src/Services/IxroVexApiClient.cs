/*
 * Talks to the member and license HTTP API and mirrors its answers into the shared SettingsStore
 * cache. Every public call goes through RequestAsync, which posts or gets JSON at ApiBaseUrl plus
 * an endpoint, parses the reply into a JsonObject and stamps it with statusCode. On an accepted
 * reply, each caller writes the parts it owns into cache keys such as cachedMemberData,
 * cachedLicensesData, cachedLicenseData and selectedLicenseKey, then calls Save. Login stores the
 * AuthToken that later calls send as a bearer token. A license check merges feature data from
 * cached licenses into its cached copy, so a reply without features keeps the ones already known.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraleDex.Services;

public sealed class IxroVexApiClient
{
    private readonly SettingsStore _settings;
    private readonly HttpClient _client;

    public IxroVexApiClient(SettingsStore settings)
    {
        _settings = settings;
        // The handler's custom connect logic prefers IPv4. The 30-second timeout covers the whole
        // request, while the handler caps only the connection phase at 10 seconds.
        _client = new HttpClient(CreateHandler()) { Timeout = TimeSpan.FromSeconds(30) };
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("BraleDex/2.0.6");
        _client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
    }

    /// <summary>
    /// RequestAsync is called with throwOnFailure left true, so a non-2xx reply throws with the
    /// server message instead of returning.
    /// </summary>
    public async Task<JsonObject> MemberLoginAsync(string email, string password)
    {
        var payload = new JsonObject
        {
            ["email"] = email.Trim(),
            ["password"] = password,
            ["device_id"] = DeviceInfoProvider.GetDeviceId(),
            ["device_name"] = DeviceInfoProvider.GetDeviceName()
        };
        var response = await RequestAsync(HttpMethod.Post, "/member/login", payload, null);
        if (response["success"]?.GetValue<bool>() == true && response["token"] is not null)
        {
            _settings.AuthToken = response["token"]?.GetValue<string>() ?? "";
            // The selected key and single-license cache are cleared on each successful login, so a
            // license chosen under the previous session is not carried over.
            _settings.SetString("selectedLicenseKey", null);
            _settings.SetNode("cachedMemberData", response["member"]?.DeepClone());
            _settings.SetNode("cachedLicenseData", null);
            // A reply without a licenses array stores an empty array, so later code can always
            // treat the cache as a list.
            _settings.SetNode("cachedLicensesData", response["licenses"]?.DeepClone() ?? new JsonArray());
            _settings.SetString("rememberedEmail", email.Trim());
            _settings.Save();
        }
        return response;
    }

    public async Task<JsonObject> MemberInfoAsync()
    {
        // This throws on non-2xx. A missing or expired token therefore surfaces as an exception
        // rather than a success-false object.
        var response = await RequestAsync(HttpMethod.Get, "/member/me", null, _settings.AuthToken);
        if (response["success"]?.GetValue<bool>() == true)
        {
            _settings.SetNode("cachedMemberData", response["member"]?.DeepClone());
            _settings.SetNode("cachedLicensesData", response["licenses"]?.DeepClone() ?? new JsonArray());
            // The "O" round-trip format keeps the offset, so the stored time parses back exactly.
            _settings.SetString("lastMemberInfoFetch", DateTimeOffset.Now.ToString("O"));
            _settings.Save();
        }
        return response;
    }

    public async Task<JsonObject> MemberLicensesAsync()
    {
        var response = await RequestAsync(HttpMethod.Get, "/member/licenses", null, _settings.AuthToken);
        if (response["success"]?.GetValue<bool>() == true)
        {
            // The list is taken from either top-level licenses or data.licenses, whichever the
            // reply uses.
            _settings.SetNode("cachedLicensesData", GetLicensesNode(response).DeepClone());
            _settings.Save();
        }
        return response;
    }

    public async Task<JsonObject> GetAppContactAsync()
    {
        // No token is sent, and failures come back as success=false instead of throwing.
        var response = await RequestAsync(HttpMethod.Get, "/app/contact", null, null, throwOnFailure: false);
        if (response["success"]?.GetValue<bool>() == true)
        {
            // The data object is cached when present; otherwise the whole reply is cached.
            _settings.SetNode("cachedContactData", (response["data"] ?? response).DeepClone());
            _settings.SetString("lastContactFetch", DateTimeOffset.Now.ToString("O"));
            _settings.Save();
        }
        return response;
    }

    public async Task<JsonObject> CheckUpdateAsync(string currentVersion)
    {
        // The version is escaped so characters such as spaces or '&' cannot break the query
        // string. For example, "2.0.6 beta" becomes "2.0.6%20beta".
        var encodedVersion = Uri.EscapeDataString(currentVersion);
        return await RequestAsync(HttpMethod.Get, $"/app/check-update?version={encodedVersion}&platform=win", null, null, throwOnFailure: false);
    }

    public async Task<JsonObject> LicenseCheckAsync(string? licenseKey = null)
    {
        // An explicit key is trimmed and used. Otherwise the currently selected key is checked.
        var keyToCheck = string.IsNullOrWhiteSpace(licenseKey)
            ? _settings.GetString("selectedLicenseKey", "")
            : licenseKey.Trim();
        if (string.IsNullOrWhiteSpace(keyToCheck))
        {
            return new JsonObject { ["valid"] = false, ["message"] = "Chưa chọn license." };
        }
        var response = await RequestAsync(HttpMethod.Post, "/license/check", new JsonObject
        {
            ["license_key"] = keyToCheck,
            ["device_id"] = DeviceInfoProvider.GetDeviceId()
        }, _settings.AuthToken, throwOnFailure: false);
        // The reply is cached even when the license is rejected, so the cache always reflects the
        // last check result for this key.
        _settings.SetNode("cachedLicenseData", MergeLicenseFeatures(response, keyToCheck).DeepClone());
        if (IsValidResponse(response))
        {
            _settings.SetString("lastLicenseCheck", DateTimeOffset.Now.ToString("O"));
            // A key becomes selected only when none is selected yet. Checking another key never
            // switches an existing selection.
            if (string.IsNullOrWhiteSpace(_settings.GetString("selectedLicenseKey", "")))
            {
                _settings.SetString("selectedLicenseKey", keyToCheck);
            }
        }
        _settings.Save();
        return response;
    }

    public async Task<JsonObject> LicenseActivateAsync(string? licenseKey = null, string? deviceName = null)
    {
        var keyToActivate = string.IsNullOrWhiteSpace(licenseKey) ? _settings.GetString("selectedLicenseKey", "") : licenseKey.Trim();
        if (string.IsNullOrWhiteSpace(keyToActivate))
        {
            return new JsonObject { ["success"] = false, ["message"] = "Chưa nhập license." };
        }
        // The activation payload is the full device description from GetDeviceInfo plus
        // license_key.
        var payload = DeviceInfoProvider.GetDeviceInfo(deviceName);
        payload["license_key"] = keyToActivate;
        var response = await RequestAsync(HttpMethod.Post, "/license/activate", payload, _settings.AuthToken, throwOnFailure: false);
        // Either an explicit success flag or a reply that LicensePolicy considers valid counts as
        // activated.
        if (response["success"]?.GetValue<bool>() == true || IsValidResponse(response))
        {
            _settings.SetNode("cachedLicenseData", response.DeepClone());
            _settings.SetString("selectedLicenseKey", keyToActivate);
            _settings.SetString("lastLicenseCheck", DateTimeOffset.Now.ToString("O"));
            _settings.Save();
        }
        return response;
    }

    public async Task<JsonObject> LicenseDeactivateAsync()
    {
        var licenseKey = _settings.GetString("selectedLicenseKey", "");
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new JsonObject { ["success"] = false, ["message"] = "Không có license để hủy kích hoạt." };
        }
        var payload = new JsonObject
        {
            ["license_key"] = licenseKey,
            ["device_id"] = DeviceInfoProvider.GetDeviceId()
        };
        var response = await RequestAsync(HttpMethod.Post, "/license/deactivate", payload, _settings.AuthToken, throwOnFailure: false);
        if (response["success"]?.GetValue<bool>() == true || IsValidResponse(response))
        {
            // Only the cached license and its check time are cleared here.
            _settings.SetNode("cachedLicenseData", null);
            _settings.SetString("lastLicenseCheck", null);
            _settings.Save();
        }
        return response;
    }

    public async Task<JsonObject> LicenseActivateManualAsync(string licenseKey)
    {
        var payload = new JsonObject { ["license_key"] = licenseKey.Trim() };
        var response = await RequestAsync(HttpMethod.Post, "/license/activate-manual", payload, _settings.AuthToken, throwOnFailure: false);
        // The reply is cached whether or not activation succeeded. The key becomes selected only
        // on success.
        _settings.SetNode("cachedLicenseData", response.DeepClone());
        if (response["success"]?.GetValue<bool>() == true)
        {
            _settings.SetString("selectedLicenseKey", licenseKey.Trim());
        }
        _settings.Save();
        return response;
    }

    public async Task<JsonObject> CreateTrialLicenseAsync()
    {
        // The trial request sends the same device description used for activation.
        var response = await RequestAsync(HttpMethod.Post, "/license/create-trial", DeviceInfoProvider.GetDeviceInfo(), _settings.AuthToken, throwOnFailure: false);
        if (response["success"]?.GetValue<bool>() != true)
        {
            return response;
        }

        var trialLicense = ExtractTrialLicenseNode(response);
        if (trialLicense is null)
        {
            return response;
        }

        _settings.SetNode("cachedLicenseData", trialLicense.DeepClone());
        // The trial is added to the front of the cached list unless an entry with the same key,
        // compared case-insensitively, is already there. A trial without a key is cached as the
        // current license but neither listed nor selected.
        var licenses = _settings.Data["cachedLicensesData"] as JsonArray ?? new JsonArray();
        var licenseKey = trialLicense["license_key"]?.GetValue<string>();
        var alreadyCached = !string.IsNullOrWhiteSpace(licenseKey)
            && licenses.OfType<JsonObject>().Any(item =>
                string.Equals(item["license_key"]?.GetValue<string>(), licenseKey, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(licenseKey) && !alreadyCached)
        {
            licenses.Insert(0, trialLicense.DeepClone());
            _settings.SetNode("cachedLicensesData", licenses);
        }
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            _settings.SetString("selectedLicenseKey", licenseKey);
        }
        _settings.Save();
        return response;
    }

    /// <summary>
    /// Lookups run in order: response.license, data.license, data when it holds a license_key, then
    /// the response itself when it has a license_key. As a last resort, the whole response is used
    /// if its type is "trial" or its status is "active". Null means no license could be found.
    /// </summary>
    private static JsonObject? ExtractTrialLicenseNode(JsonObject response)
    {
        if (response["license"] is JsonObject direct) return direct;
        if (response["data"]?["license"] is JsonObject nested) return nested;
        if (response["data"] is JsonObject data && !string.IsNullOrWhiteSpace(data["license_key"]?.GetValue<string>()))
        {
            return data;
        }
        if (!string.IsNullOrWhiteSpace(response["license_key"]?.GetValue<string>())) return response;
        var type = response["type"]?.GetValue<string>() ?? "";
        var status = response["status"]?.GetValue<string>() ?? "";
        if (string.Equals(type, "trial", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
        {
            return response;
        }
        return null;
    }

    /// <summary>
    /// An empty array is returned when neither shape is present, so callers never get null.
    /// </summary>
    public static JsonArray GetLicensesNode(JsonObject response)
    {
        if (response["licenses"] is JsonArray direct) return direct;
        if (response["data"]?["licenses"] is JsonArray nested) return nested;
        return new JsonArray();
    }

    public static bool IsValidResponse(JsonObject response) => LicensePolicy.IsValidResponse(response);

    /// <summary>
    /// Works on a deep clone so the caller's reply stays unchanged. The license_key is added only
    /// when the reply lacks one. Features are then filled in at three places the reply may carry a
    /// license: the top level, license and data.license.
    /// </summary>
    private JsonObject MergeLicenseFeatures(JsonObject response, string licenseKey)
    {
        var merged = response.DeepClone().AsObject();
        merged["license_key"] ??= licenseKey;

        var cachedLicense = FindCachedLicenseFeatures(licenseKey);
        if (cachedLicense is null)
        {
            return merged;
        }

        CopyFeaturesIfMissing(merged, cachedLicense);
        if (merged["license"] is JsonObject license)
        {
            CopyFeaturesIfMissing(license, cachedLicense);
        }
        if (merged["data"]?["license"] is JsonObject nestedLicense)
        {
            CopyFeaturesIfMissing(nestedLicense, cachedLicense);
        }

        return merged;
    }

    /// <summary>
    /// Returns the first cached list entry whose key matches case-insensitively and that
    /// LicenseQualityResolver says has feature data. If none is found, it falls back to the single
    /// cached license under the same conditions. A blank key would match any list entry with
    /// feature data.
    /// </summary>
    private JsonObject? FindCachedLicenseFeatures(string licenseKey)
    {
        var licenses = _settings.Data["cachedLicensesData"] as JsonArray ?? new JsonArray();
        foreach (var item in licenses.OfType<JsonObject>())
        {
            var key = item["license_key"]?.GetValue<string>() ?? "";
            if ((string.IsNullOrWhiteSpace(licenseKey) || string.Equals(key, licenseKey, StringComparison.OrdinalIgnoreCase))
                && LicenseQualityResolver.LicenseHasFeatureData(item))
            {
                return item;
            }
        }

        if (_settings.Data["cachedLicenseData"] is JsonObject cached
            && string.Equals(LicensePolicy.GetLicenseKey(cached), licenseKey, StringComparison.OrdinalIgnoreCase)
            && LicenseQualityResolver.LicenseHasFeatureData(cached))
        {
            return cached;
        }

        return null;
    }

    /// <summary>
    /// Copies both the top-level features and package.features. A package object is written to the
    /// target only if it ends up non-empty, so no empty package appears.
    /// </summary>
    private static void CopyFeaturesIfMissing(JsonObject target, JsonObject source)
    {
        CopyFeatureNodeIfMissing(target, source["features"]);
        if (source["package"] is not JsonObject sourcePackage)
        {
            return;
        }

        var targetPackage = target["package"] as JsonObject ?? new JsonObject();
        CopyFeatureNodeIfMissing(targetPackage, sourcePackage["features"]);
        if (targetPackage.Count > 0)
        {
            target["package"] = targetPackage;
        }
    }

    /// <summary>
    /// An existing features array or object on the target is never overwritten. Only array or
    /// object sources are copied, and scalar or null sources are ignored.
    /// </summary>
    private static void CopyFeatureNodeIfMissing(JsonObject target, JsonNode? features)
    {
        if (target["features"] is JsonArray or JsonObject || features is null)
        {
            return;
        }

        if (features is JsonArray or JsonObject)
        {
            target["features"] = features.DeepClone();
        }
    }

    private async Task<JsonObject> RequestAsync(HttpMethod method, string endpoint, JsonObject? data, string? token, bool throwOnFailure = true)
    {
        // The endpoint is appended directly to ApiBaseUrl, so endpoints start with "/" and the
        // base URL must not end with one.
        using var request = new HttpRequestMessage(method, _settings.ApiBaseUrl + endpoint);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (data is not null)
        {
            // The payload is sent as a UTF-8 JSON body only when one is supplied. GET calls pass
            // null and send no body.
            request.Content = new StringContent(data.ToJsonString(), Encoding.UTF8, "application/json");
        }
        using var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        JsonObject obj;
        try
        {
            // A body that is the JSON literal null becomes an empty object. Unparseable text is
            // replaced by an object carrying only an error message.
            obj = JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
        }
        catch (JsonException)
        {
            obj = new JsonObject { ["message"] = "Máy chủ trả về dữ liệu không hợp lệ." };
        }
        // The HTTP status is added to every reply so callers can tell, for example, 401 from 500.
        obj["statusCode"] = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            // The server's message is used when present. Otherwise the text is generic, such as
            // "API error 404".
            var message = obj["message"]?.GetValue<string>() ?? $"API error {(int)response.StatusCode}";
            if (throwOnFailure)
            {
                throw new InvalidOperationException(message);
            }
            obj["success"] = false;
            // On a returned failure, success is forced to false. Valid is set to false only if the
            // server did not supply its own value.
            obj["valid"] ??= false;
        }
        return obj;
    }

    private static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = static async (context, cancellationToken) =>
            {
                // DNS results are reordered so all IPv4 addresses are tried before IPv6 and any
                // other families, keeping their original order within each group.
                var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
                var orderedAddresses = addresses
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                    .Concat(addresses.Where(address => address.AddressFamily != AddressFamily.InterNetwork));

                Exception? lastError = null;
                foreach (var address in orderedAddresses)
                {
                    var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                    {
                        NoDelay = true
                    };
                    try
                    {
                        await socket.ConnectAsync(
                            new IPEndPoint(address, context.DnsEndPoint.Port),
                            cancellationToken);
                        // The first address that connects wins. ownsSocket makes disposing the
                        // stream also close the socket.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        // Each failed socket is disposed before the next address is tried, and its
                        // error is kept for reporting.
                        socket.Dispose();
                    }
                }

                // If every address failed, the last error is rethrown. If DNS returned no
                // addresses at all, a HostNotFound socket error is thrown instead.
                throw lastError ?? new SocketException((int)SocketError.HostNotFound);
            }
        };
    }
}
