// Stand-in for Tautulli's API v2, get_history only: a user's plays from the data file's history,
// newest first, with the series and episode numbers looked up in the data file's library.
using System.Text.Json.Nodes;

namespace Stubs;

public static class Tautulli
{
    public static void Map(WebApplication app, Func<JsonNode> data)
    {
        app.MapGet("/api/v2", (string? apikey, string? cmd, string? user, int? length) =>
        {
            var d = data();
            if (apikey != (string?)d["tautulli_apikey"]) return Results.Unauthorized();
            if (cmd != "get_history") return Results.BadRequest();
            var rows = new JsonArray();
            var plays = d["history"]?[user ?? ""]?.AsArray() ?? [];
            foreach (var play in plays.OrderByDescending(p => (long)p!["started"]!).Take(length ?? 25))
            {
                var rk = (long)play!["rating_key"]!;
                foreach (var (series, show) in d["library"]!.AsObject())
                    foreach (var ep in show!["episodes"]!.AsArray().Where(e => (long)e!["ratingKey"]! == rk))
                        rows.Add(new JsonObject
                        {
                            ["grandparent_rating_key"] = long.Parse(series),
                            ["grandparent_title"] = (string?)show["title"],
                            ["rating_key"] = rk,
                            ["parent_media_index"] = (int)ep!["season"]!,
                            ["media_index"] = (int)ep["episode"]!,
                            ["started"] = (long)play["started"]!,
                            ["group_count"] = (int?)play["group_count"] ?? 1,
                        });
            }
            // Real Tautulli get_history also returns record counts, such as recordsTotal and
            // recordsFiltered, beside the rows. This stub returns only the rows.
            return Results.Json(new { response = new { result = "success", data = new { data = rows } } });
        });
    }
}
