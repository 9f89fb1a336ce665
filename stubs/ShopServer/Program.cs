/*
 * Stand-in for the shop's server, another program that can't be had here. It serves, under
 * /api/till/ on 127.0.0.1, only the paths the till calls, plus the alert sound and the update
 * file under /files/. Its state starts from shop.json (or the file named by --Data) and lives in
 * memory, so a restart forgets every paired device. Start: dotnet run --project stubs/ShopServer
 * [--Port=5090].
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:" + (builder.Configuration["Port"] ?? "5090"));
var app = builder.Build();

var dataFile = Path.GetFullPath(builder.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "shop.json"));
var folder = Path.GetDirectoryName(dataFile)!;
var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
var codes = data["codes"]!.AsObject();
var products = data["products"]!.AsArray();
var orders = data["orders"]!.AsArray();
var sound = (string?)data["sound"];
var update = data["update"] as JsonObject;
// The published hash of the update file, taken once at start as a release would be.
var updateSha = update == null ? null
    : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, (string)update["file"]!)))).ToLowerInvariant();

var devices = new Dictionary<string, JsonObject>();   // device key → {name, mode, sales}
var shifts = new Dictionary<string, long>();          // shift key → server id
var sales = new Dictionary<string, JsonObject>();     // sale key → {id, number, cancelled}
var nextProduct = products.Max(p => (long)p!["id"]!) + 1;
long version = 1;
var gate = new object();

JsonObject? Device(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    return auth.StartsWith("Bearer ") && devices.TryGetValue(auth[7..], out var device) ? device : null;
}

IResult Error(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

async Task<JsonObject> Body(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
    catch { return new JsonObject(); }
}

// Creates the product for a barcode, or hands back the one the catalogue already has.
(JsonObject item, bool existing) AddProduct(JsonNode request)
{
    var barcode = (string?)request["barcode"] ?? "";
    if (products.FirstOrDefault(p => (string?)p!["b"] == barcode) is JsonObject known) return (known, true);
    var item = new JsonObject
    {
        ["id"] = nextProduct++, ["n"] = (string?)request["name"] ?? "", ["n2"] = "", ["c"] = 0,
        ["p"] = (long?)request["price"] ?? 0, ["s"] = null, ["b"] = barcode, ["k"] = "", ["h"] = 0, ["img"] = "",
    };
    products.Add(item);
    version++;
    return (item, false);
}

JsonObject Answer(string? key, string? error, JsonObject? fields = null)
{
    var answer = fields ?? new JsonObject();
    answer["key"] = key;
    answer["ok"] = error == null;
    if (error != null) answer["error"] = error;
    return answer;
}

var api = app.MapGroup("/api/till");

api.MapPost("/pair", async (HttpContext ctx) =>
{
    var code = (string?)(await Body(ctx))["code"] ?? "";
    lock (gate)
    {
        if (codes[code] is not JsonObject offer) return Error(400, "pair.bad_code");
        codes.Remove(code);
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        var device = devices[key] = new JsonObject { ["name"] = (string?)offer["device"], ["mode"] = (string?)offer["mode"], ["sales"] = 0L };
        return Results.Json(new JsonObject
        {
            ["key"] = key,
            ["shop"] = data["shop"]!.DeepClone(),
            ["device"] = new JsonObject { ["name"] = device["name"]!.DeepClone(), ["mode"] = device["mode"]!.DeepClone() },
        });
    }
});

api.MapPost("/unlink", (HttpContext ctx) =>
{
    lock (gate)
    {
        if (Device(ctx) == null) return Error(401, "unlinked");
        devices.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
        return Results.Json(new JsonObject { ["ok"] = true });
    }
});

api.MapGet("/ping", (HttpContext ctx) =>
{
    lock (gate)
    {
        if (Device(ctx) is not JsonObject device) return Error(401, "unlinked");
        var answer = new JsonObject { ["mode"] = device["mode"]!.DeepClone(), ["version"] = version.ToString() };
        if (update != null)
            answer["app"] = new JsonObject
            {
                ["version"] = update["version"]!.DeepClone(),
                ["url"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/files/{update["file"]}",
                ["sha256"] = updateSha,
            };
        return Results.Json(answer);
    }
});

api.MapGet("/catalogue", (HttpContext ctx, string? v) =>
{
    lock (gate)
    {
        if (Device(ctx) == null) return Error(401, "unlinked");
        return Results.Json(v == version.ToString()
            ? new JsonObject { ["same"] = true }
            : new JsonObject { ["version"] = version.ToString(), ["products"] = products.DeepClone() });
    }
});

api.MapPost("/product", async (HttpContext ctx) =>
{
    var request = await Body(ctx);
    lock (gate)
    {
        if (Device(ctx) == null) return Error(401, "unlinked");
        var (item, existing) = AddProduct(request);
        return Results.Json(new JsonObject { ["existing"] = existing, ["item"] = item.DeepClone() });
    }
});

api.MapPost("/sync", async (HttpContext ctx) =>
{
    var batch = await Body(ctx);
    lock (gate)
    {
        if (Device(ctx) is not JsonObject device) return Error(401, "unlinked");
        JsonArray done = new(), openings = new(), recorded = new(), cancelled = new();
        IEnumerable<JsonNode> Items(string name) => (batch[name] as JsonArray ?? new JsonArray()).OfType<JsonNode>();

        foreach (var p in Items("products"))
        {
            var (item, taken) = AddProduct(p);
            done.Add(Answer((string?)p["key"], taken ? "barcode.taken" : null,
                taken ? null : new JsonObject { ["id"] = item["id"]!.DeepClone() }));
        }
        foreach (var s in Items("shifts"))
        {
            var key = (string?)s["key"] ?? "";
            if (!shifts.TryGetValue(key, out var id)) shifts[key] = id = shifts.Count + 1;
            openings.Add(Answer(key, null, new JsonObject { ["id"] = id }));
        }
        foreach (var s in Items("sales"))
        {
            var key = (string?)s["key"] ?? "";
            if (!sales.TryGetValue(key, out var sale))
            {
                // The total must be the lines less the discount plus the delivery fee.
                var lines = (s["lines"] as JsonArray ?? new JsonArray()).Sum(l => ((long?)l!["q"] ?? 0) * ((long?)l["unit"] ?? 0));
                if (lines - ((long?)s["discount"] ?? 0) + ((long?)s["delivery_fee"] ?? 0) != (long?)s["total"])
                {
                    recorded.Add(Answer(key, "sync.bad_money"));
                    continue;
                }
                var number = (long)device["sales"]! + 1;
                device["sales"] = number;
                sales[key] = sale = new JsonObject { ["id"] = sales.Count + 1, ["number"] = number, ["cancelled"] = false };
            }
            recorded.Add(Answer(key, null, new JsonObject { ["id"] = sale["id"]!.DeepClone(), ["number"] = sale["number"]!.DeepClone() }));
        }
        foreach (var c in Items("cancels"))
        {
            var key = (string?)c["key"] ?? "";
            if (sales.TryGetValue(key, out var sale)) sale["cancelled"] = true;
            cancelled.Add(Answer(key, sale == null ? "sync.no_sale" : null));
        }
        return Results.Json(new JsonObject { ["products"] = done, ["shifts"] = openings, ["sales"] = recorded, ["cancels"] = cancelled });
    }
});

api.MapGet("/orders", (HttpContext ctx) =>
{
    lock (gate)
    {
        if (Device(ctx) == null) return Error(401, "unlinked");
        // An order leaves the queue once it is done or cancelled.
        var waiting = orders.Where(o => (string?)o!["status"] is not ("done" or "cancelled")).Select(o => o!.DeepClone());
        return Results.Json(new JsonObject { ["ok"] = true, ["orders"] = new JsonArray(waiting.ToArray()) });
    }
});

api.MapPost("/order-status", async (HttpContext ctx) =>
{
    var request = await Body(ctx);
    lock (gate)
    {
        if (Device(ctx) == null) return Error(401, "unlinked");
        if (orders.FirstOrDefault(o => (long?)o!["id"] == (long?)request["id"]) is not JsonObject order) return Error(404, "order.not_found");
        if (string.IsNullOrEmpty((string?)request["status"])) return Error(400, "order.bad_status");
        order["status"] = (string?)request["status"];
        return Results.Json(new JsonObject { ["ok"] = true, ["order"] = order.DeepClone() });
    }
});

// The alert sound and the offered update file, read from disk at each request.
app.MapGet("/files/{name}", (string name) =>
{
    if (name != sound && name != (string?)update?["file"]) return Results.NotFound();
    new FileExtensionContentTypeProvider().TryGetContentType(name, out var type);
    return Results.File(File.ReadAllBytes(Path.Combine(folder, name)), type ?? "application/octet-stream");
});

app.Run();
