// Stand-in for the inventory API of the stock-taking app (routes api/katalog, api/inventura, api/scanner):
// the catalogue, stock-takings, users and counted lines of data/inventory.json; counts and error reports
// are kept in memory while it runs.
using System.Text.Json;

namespace Torravio.Stubs.Servers;

public sealed record InventoryBox(int Oid, int ProduktOid, string Nazev, string Ean, int Poradi);
public sealed record InventoryProduct(int Oid, string Kod, string Ean, string Nazev, string? Text1, string? KodDodavatele, double MnozstviSkladem, List<InventoryBox>? Krabice);
public sealed record InventoryLine(int Oid, int InventuraOid, int ProduktOid, double MnozstviEvidencni, double MnozstviSkutecne);
public sealed record InventoryUserLine(int Oid, int InventuraOid, int UzivatelOid, int ProduktOid, int KrabiceOid, double Mnozstvi);
public sealed record InventoryUser(int Oid, string Name);
public sealed record StockTaking(int Oid, string ThisString, DateTime Datum, string Popis);
public sealed record InventoryData(List<InventoryUser> Users, List<StockTaking> StockTakings, List<InventoryProduct> Products,
    List<InventoryLine> Lines, List<InventoryUserLine> UserLines);

public static class InventoryService
{
    public static InventoryData Data { get; private set; } = new(new(), new(), new(), new(), new());

    /// <summary>Error reports (product oid, text) sent with POST api/katalog.</summary>
    public static List<(int ProduktOid, string Hlaska)> Reports { get; } = new();

    private static int _nextOid = 800000;

    private static StockTaking? Find(int oid) => Data.StockTakings.FirstOrDefault(s => s.Oid == oid);

    private static IResult Unknown(int oid) => Results.Text($"Inventura {oid} neexistuje.", statusCode: 404);

    private static bool Matches(InventoryProduct p, string term) =>
        new[] { p.Kod, p.Ean, p.Nazev, p.Text1, p.KodDodavatele }
            .Concat(p.Krabice?.Select(k => k.Ean) ?? [])
            .Any(text => text?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true);

    public static void Map(WebApplication app, string dataDir)
    {
        Data = JsonSerializer.Deserialize<InventoryData>(File.ReadAllText(Path.Combine(dataDir, "inventory.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        // The catalogue, or with a filter the oids of the products whose every word matches.
        app.MapGet("api/katalog", (int oid, string? filter) =>
        {
            if (Find(oid) is null)
                return Unknown(oid);
            if (filter is null)
                return Results.Json(Data.Products);
            var terms = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return Results.Json(Data.Products.Where(p => terms.All(t => Matches(p, t))).Select(p => p.Oid));
        });

        app.MapPost("api/katalog", (int oid, string hlaska) =>
        {
            if (Data.Products.All(p => p.Oid != oid))
                return Results.NotFound();
            lock (Reports) Reports.Add((oid, hlaska));
            return Results.Ok();
        });

        app.MapGet("api/inventura", (int oid, int uzivatel) =>
        {
            var header = Find(oid);
            if (header is null)
                return Unknown(oid);
            lock (Data.UserLines)
                return Results.Json(new
                {
                    inventura = header,
                    radky = Data.Lines.Where(l => l.InventuraOid == oid),
                    mobil = Data.UserLines.Where(l => l.InventuraOid == oid && l.UzivatelOid == uzivatel).ToList(),
                });
        });

        // Saves the user's count of a product (and box): a new line gets an Oid, a known one is replaced.
        app.MapPost("api/inventura", (InventoryUserLine line) =>
        {
            if (Find(line.InventuraOid) is null || Data.Products.All(p => p.Oid != line.ProduktOid))
                return Results.BadRequest();
            lock (Data.UserLines)
            {
                var oid = line.Oid > 0 ? line.Oid : Interlocked.Increment(ref _nextOid);
                Data.UserLines.RemoveAll(l => l.Oid == oid);
                Data.UserLines.Add(line with { Oid = oid });
                return Results.Json(oid);
            }
        });

        // A box EAN gives the box and its product, a product EAN or code the product; else produktOid 0.
        app.MapGet("api/scanner", (int oid, string barcode) =>
        {
            if (Find(oid) is null)
                return Unknown(oid);
            var box = Data.Products.SelectMany(p => p.Krabice ?? []).FirstOrDefault(k => k.Ean == barcode);
            var product = box is not null
                ? Data.Products.First(p => p.Oid == box.ProduktOid)
                : Data.Products.FirstOrDefault(p => p.Ean == barcode || string.Equals(p.Kod, barcode, StringComparison.OrdinalIgnoreCase));
            return Results.Json(new { kod = barcode, produktOid = product?.Oid ?? 0, baleniOid = box?.Oid ?? 0, jeViceKodu = false });
        });

        app.MapGet("api/inventura/getUsers", () => Results.Json(Data.Users));
        app.MapGet("api/inventura/getStockTakings", () => Results.Json(Data.StockTakings));
    }
}
