// Stand-in for the ESPLEX bridge: enrolment, whoami, feeds, insights, tailor tiles and poster art,
// answered from the data file and the request. Issued tokens live in this process only.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs;

public static class Bridge
{
    private sealed record Grant(string DeviceId, string HouseholdId, string[] Devices, string[] Users);

    private static readonly ConcurrentDictionary<string, Grant> _tokens = new();

    public static void Map(WebApplication app, Func<JsonNode> data, Func<DateTime> generated)
    {
        app.Use(async (ctx, next) =>
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            // With auth off, enrolment is staged (404) and every other route takes any caller.
            if (ctx.Request.Path != "/v1/auth/enroll" && !AuthOff(data()))
            {
                if (!auth.StartsWith("Bearer ") || !_tokens.TryGetValue(auth[7..], out var grant))
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                ctx.Items[nameof(Grant)] = grant;
            }
            await next();
        });

        app.MapPost("/v1/auth/enroll", async (HttpContext ctx) =>
        {
            var d = data();
            if (AuthOff(d)) return Results.NotFound();
            if (ctx.Request.Headers["X-Bootstrap-Secret"] != (string?)d["bootstrap_secret"]) return Results.Unauthorized();
            var body = await JsonNode.ParseAsync(ctx.Request.Body);
            var household = (string)d["household_id"]!;
            if ((string?)body?["household_id"] is { } asked && asked != household)
                return Results.Json(new { error = "household_mismatch" }, statusCode: 403);
            var device = (string?)body?["device_id"] ?? "";
            foreach (var old in _tokens.Where(t => t.Value.DeviceId == device)) _tokens.TryRemove(old.Key, out _);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _tokens[token] = new Grant(device, household, Strings(body?["devices"]), Strings(body?["users"]));
            Console.WriteLine($"bridge: enrolled device={device}");
            return Results.Json(new { token, household_id = household }, statusCode: 201);
        });

        app.MapGet("/v1/auth/whoami", (HttpContext ctx) =>
            Results.Json(new { household_id = Caller(ctx)?.HouseholdId ?? (string?)data()["household_id"] }));

        app.MapGet("/v1/feed", (HttpContext ctx, string? user, string? mood) =>
        {
            var d = data();
            var origin = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            if (user is null) return Results.Json(new { generated = generated().ToString("o"), items = Items(d["feed"], origin) });
            if (OutOfScope(ctx, user)) return Refused();
            var u = User(d, user);
            if (mood is null) return Results.Json(new { generated = generated().ToString("o"), items = Items(u?["feed"], origin) });
            var items = Items(u?["moods"]?[mood], origin);
            return Results.Json(new { available = items.Count > 0, items });
        });

        app.MapGet("/v1/tailor", (HttpContext ctx, string? user) =>
        {
            if (OutOfScope(ctx, user)) return Refused();
            var moods = User(data(), user ?? "")?["moods"]?.AsObject() ?? new JsonObject();
            var tiles = moods.Select(m => new { id = m.Key, available = m.Value?.AsArray().Count > 0 });
            var json = System.Text.Json.JsonSerializer.Serialize(new { tiles });
            ctx.Response.Headers.ETag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..12] + "\"";
            ctx.Response.Headers.CacheControl = "max-age=60";
            return Results.Content(json, "application/json");
        });

        app.MapGet("/v1/art/{key}", (string key) =>
        {
            if (!Strings(data()["art"]).Contains(key)) return Results.NotFound();
            // A JPEG start marker, a comment segment naming the key, and the end marker.
            var name = Encoding.ASCII.GetBytes(key);
            byte[] bytes = [0xFF, 0xD8, 0xFF, 0xFE, 0, (byte)(name.Length + 2), .. name, 0xFF, 0xD9];
            return Results.Bytes(bytes, "image/jpeg");
        });

        app.MapGet("/v1/insights", (string? user) =>
        {
            var users = data()["users"]!.AsObject();
            if (user is null)
                return Results.Json(new { users = users.Select(u => new { identity = new { plex_user = u.Key } }) });
            if (!users.TryGetPropertyValue(user, out var found))
                return Results.Json(new { available = false, reason = "no_history" });
            var packet = new JsonObject { ["user"] = user };
            if (found?["continue"] is { } list) packet["continue"] = list.DeepClone();
            return Results.Content(packet.ToJsonString(), "application/json");
        });
    }

    private static bool AuthOff(JsonNode d) => d["auth_enabled"]?.GetValue<bool>() == false;

    private static Grant? Caller(HttpContext ctx) => ctx.Items[nameof(Grant)] as Grant;

    private static bool OutOfScope(HttpContext ctx, string? user)
    {
        var users = Caller(ctx)?.Users ?? [];
        return user is not null && users.Length > 0 && !users.Contains(user, StringComparer.OrdinalIgnoreCase);
    }

    private static IResult Refused() => Results.Json(new { error = "out_of_scope", param = "user" }, statusCode: 403);

    private static JsonNode? User(JsonNode d, string name) =>
        d["users"]!.AsObject().FirstOrDefault(u => string.Equals(u.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    private static string[] Strings(JsonNode? list) => list?.AsArray().Select(n => (string)n!).ToArray() ?? [];

    private static JsonArray Items(JsonNode? list, string origin)
    {
        var items = new JsonArray();
        foreach (var item in list?.AsArray() ?? [])
        {
            var copy = item!.DeepClone();
            copy["poster_uri"] = origin + "/v1/art/" + (string?)item["poster_key"];
            items.Add(copy);
        }
        return items;
    }
}
