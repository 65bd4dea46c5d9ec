// Stand-in for the product feed server of the product feed app (api/productfeed.json, api/productFeed/zustatky):
// the e-shop feed and its stock per warehouse from data/productfeed.json, served over https too.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torravio.Stubs.Servers;

public static class ProductFeedService
{
    /// <summary>The words of a product that a filter term may match: names, code, EAN, categories and parameter values.</summary>
    private static IEnumerable<string> Words(JsonNode item) =>
        new[] { "name", "name2", "code", "ean" }.Select(key => (string?)item[key] ?? "")
            .Concat(item["categories"]!.AsArray().Select(c => (string)c!))
            .Concat(item["parameters"]!.AsArray().Select(p => (string)p!["value"]!));

    public static void Map(WebApplication app, string dataDir)
    {
        var feed = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "productfeed.json")))!;
        var eshops = feed["eshops"]!.AsArray().Select(e => (string)e!).ToList();

        // Every term of the filter (split on spaces and '&') must match a word of the item.
        app.MapGet("api/productfeed.json", (string? name, bool? pictures, string? subjekt, string? filter) =>
        {
            if (!eshops.Contains(name ?? ""))
                return Results.NotFound();
            var terms = (filter ?? "").Split([' ', '&'], StringSplitOptions.RemoveEmptyEntries);
            var items = feed["items"]!.AsArray()
                .Where(item => terms.All(term => Words(item!).Any(word => word.Contains(term, StringComparison.CurrentCultureIgnoreCase))))
                .Select(item =>
                {
                    var copy = item!.DeepClone();
                    if (pictures == false)
                        copy["pictures"] = new JsonArray();
                    return copy;
                })
                .ToList();
            return Results.Json(new
            {
                subjekt = (string?)feed["subjekt"],
                created = DateTime.UtcNow,
                updated = DateTime.UtcNow,
                filter,
                feedName = name,
                itemsCount = items.Count,
                items,
            });
        });

        app.MapGet("api/productFeed/zustatky", (int oid, string? eshop) =>
            eshops.Contains(eshop ?? "")
                ? Results.Json(feed["stocks"]!.AsArray().Where(s => (int)s!["produktOid"]! == oid))
                : Results.NotFound());
    }
}
