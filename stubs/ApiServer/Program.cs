// Stand-in for the vendor's web API, which cannot be had here: a plain sign-in service and a
// licence server that always refuses, written from IxroVexApiClient's calls. Members, contact data
// and the latest version come from apidata.json beside it. Start it on loopback only:
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
// and point the app at it with "apiBaseUrl": "http://127.0.0.1:5080/api" in settings.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "apidata.json")))!.AsObject();
var sessions = new ConcurrentDictionary<string, JsonObject>();
var api = app.MapGroup("/api");

JsonObject? FindMember(string email, string password)
{
    var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    return data["members"]!.AsArray().OfType<JsonObject>().FirstOrDefault(member =>
        string.Equals((string?)member["email"], email, StringComparison.OrdinalIgnoreCase) &&
        (string?)member["password_sha256"] == hash);
}

JsonObject PublicMember(JsonObject member)
{
    var copy = member.DeepClone().AsObject();
    copy.Remove("password_sha256");
    return copy;
}

IResult Unauthorized() => Results.Json(new JsonObject { ["success"] = false, ["message"] = "Phiên đăng nhập không hợp lệ." }, statusCode: 401);

IResult WithMember(HttpRequest request, Func<JsonObject, IResult> answer)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) && sessions.TryGetValue(header[7..].Trim(), out var member)
        ? answer(member)
        : Unauthorized();
}

api.MapPost("/member/login", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
    var member = FindMember((string?)body["email"] ?? "", (string?)body["password"] ?? "");
    if (member is null)
    {
        return Results.Json(new JsonObject { ["success"] = false, ["message"] = "Email hoặc mật khẩu không đúng." }, statusCode: 401);
    }
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    sessions[token] = member;
    return Results.Json(new JsonObject
    {
        ["success"] = true,
        ["token"] = token,
        ["member"] = PublicMember(member),
        ["licenses"] = new JsonArray()
    });
});

api.MapGet("/member/me", (HttpRequest request) => WithMember(request, member =>
    Results.Json(new JsonObject { ["success"] = true, ["member"] = PublicMember(member), ["licenses"] = new JsonArray() })));

api.MapGet("/member/licenses", (HttpRequest request) => WithMember(request, _ =>
    Results.Json(new JsonObject { ["success"] = true, ["licenses"] = new JsonArray() })));

// A licence server's stand-in refuses every request: no member, key or setting makes a licence valid.
foreach (var route in new[] { "/license/check", "/license/activate", "/license/activate-manual", "/license/deactivate", "/license/create-trial" })
{
    api.MapPost(route, () => Results.Json(new JsonObject
    {
        ["success"] = false,
        ["valid"] = false,
        ["message"] = "Máy chủ license không khả dụng: license không được chấp nhận."
    }));
}

api.MapGet("/app/contact", () => Results.Json(new JsonObject { ["success"] = true, ["data"] = data["contact"]!.DeepClone() }));

api.MapGet("/app/check-update", (string? version) =>
{
    var update = data["update"]!.AsObject();
    var latest = (string)update["latest_version"]!;
    var hasUpdate = Version.TryParse(version, out var current) && current < Version.Parse(latest);
    return Results.Json(new JsonObject
    {
        ["success"] = true,
        ["has_update"] = hasUpdate,
        ["latest_version"] = latest,
        ["current_version"] = version ?? "",
        ["download_url"] = hasUpdate ? update["download_url"]!.DeepClone() : "",
        ["changelog"] = hasUpdate ? update["changelog"]!.DeepClone() : ""
    });
});

app.Run();
