// Stand-in for a Plex Media Server's library, allLeaves only: a series' episodes from the data
// file's library.
using System.Text.Json.Nodes;

namespace Stubs;

public static class Plex
{
    public static void Map(WebApplication app, Func<JsonNode> data)
    {
        // Plex Media Server answers in XML unless the request asks for JSON. This stub always
        // answers JSON, with four fields per episode.
        app.MapGet("/library/metadata/{id}/allLeaves", (HttpContext ctx, string id) =>
        {
            var d = data();
            if (ctx.Request.Headers["X-Plex-Token"] != (string?)d["plex_token"]) return Results.Unauthorized();
            if (d["library"]?[id]?["episodes"] is not JsonArray episodes) return Results.NotFound();
            var leaves = episodes.Select(e => new
            {
                ratingKey = ((long)e!["ratingKey"]!).ToString(),
                parentIndex = (int)e["season"]!,
                index = (int)e["episode"]!,
                title = (string?)e["title"],
            }).ToArray();
            return Results.Json(new { MediaContainer = new { size = leaves.Length, Metadata = leaves } });
        });
    }
}
