/*
 * Maps the till's local JSON endpoints onto an ASP.NET Core app and turns each request into calls
 * on the shared Program.Store, Program.Sync, Program.Server and Program.Update objects. Handlers
 * read the body through Body and normalise every field with Cents, Text or Barcode. They answer
 * through Json; apart from the alert-sound 404, failures come back as an ok:false object with an
 * error code. Sales go through CleanSale, which rebuilds every amount from the lines before the
 * row is stored against the open shift. Most writes then call Sync.Wake so queued work is uploaded
 * promptly. Pairing fills the store keys that State reports, and unlink removes them again.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SybeNix;

/// <summary>
/// Cashier-side JSON API (everything under /api/). Money travels between app and
/// server as integer cents — the app never does float + or *.
/// </summary>
public static class LocalApi
{
    /// <summary>
    /// Accepted payment methods. CleanSale turns any other value into "cash", and Report puts every
    /// method other than terminal and wallet into the cash bucket.
    /// </summary>
    private static readonly string[] Methods = { "cash", "terminal", "wallet" };
    /// <summary>
    /// Accepted service types. Any other value becomes "counter". Only "delivery" keeps a delivery
    /// fee and an address, and only "dine_in" keeps a table.
    /// </summary>
    private static readonly string[] Services = { "counter", "dine_in", "takeaway", "delivery" };
    /// <summary>
    /// Upper bound, inclusive, for every amount parsed by Cents and for a whole sale total:
    /// 99,999,999,999 cents.
    /// </summary>
    private const long MaxCents = 99999999999L;

    /// <summary>
    /// Registers every /api/ route. The store reference is captured once and shared by all
    /// handlers.
    /// </summary>
    public static void Map(WebApplication app)
    {
        LocalStore s = Program.Store;

        app.MapGet("/api/state", () => Json(State()));

        app.MapPost("/api/update", async () =>
        {
            await Program.Sync.Once();
            // Sync runs before the install. Install returns a string only on failure, and that
            // string becomes the error code.
            return Json((await Program.Update.Install()) is string err ? Err(err) : new JsonObject { ["ok"] = true });
        });

        // ---- pairing: the cashier's keyboard replaces the phone's scanner ------
        // One-time code → the server creates THIS cashier device and hands back its key.
        app.MapPost("/api/link", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            // A device that is already paired must go through /api/unlink before it can pair
            // again.
            if (s.DeviceKey != null) return Json(Err("already_linked")); // unlink first

            // An unusable site yields bad_site. A missing code is sent as an empty string and left
            // for the server to reject.
            string? site = ServerClient.CleanSite((string?)b?["site"]);
            if (site == null) return Json(Err("bad_site"));
            string code = (string?)b?["code"] ?? "";

            (int status, JsonObject res) = await Program.Server.Call(HttpMethod.Post, "pair",
                new JsonObject { ["code"] = code, ["version"] = ServerClient.AppVersion }, site);

            // A non-200 reply reports the server's own error field, or "offline" when there is
            // none.
            if (status != 200) return Json(Err((string?)res["error"] ?? "offline"));

            s.Set("site", site);
            s.DeviceKey = (string?)res["key"];
            s.Set("shop_name", (string?)res["shop"]?["name"]);
            s.Set("shop_kind", (string?)res["shop"]?["kind"]);
            s.Set("device_name", (string?)res["device"]?["name"]);
            s.Set("mode", (string?)res["device"]?["mode"]);
            // Clears the blocked flag and the catalogue version left from any earlier link before
            // the new shop's catalogue is fetched.
            s.Remove("blocked");
            s.Remove("catalogue_version");
            await Program.Sync.FetchCatalogue();
            Program.Sync.Wake();
            return Json(new JsonObject { ["ok"] = true, ["state"] = State() });
        });

        app.MapPost("/api/unlink", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            // Refuses while unsent sales exist unless the body carries force: true.
            if (s.Pending() > 0 && !((bool?)b?["force"] ?? false)) return Json(Err("pending"));

            // Best-effort: ask the server to free the seat; if it is out of reach,
            // the device is unlinked locally anyway.
            await Program.Server.Call(HttpMethod.Post, "unlink", new JsonObject(), null, true);

            s.DeviceKey = null;
            foreach (string k in new[] { "site", "shop_name", "shop_kind", "device_name", "mode",
                                         "blocked", "catalogue", "catalogue_version", "catalogue_at" })
                s.Remove(k);

            return Json(new JsonObject { ["ok"] = true });
        }); // unsynced sales stay in the local shift so an accidental unlink doesn't orphan them

        // ---- catalogue ----------------------------------------------------------
        app.MapGet("/api/catalogue", () =>
        {
            // When nothing is queued locally, the cached server catalogue text is returned as
            // stored, without parsing.
            string? cached = s.Get("catalogue");
            if (cached == null) return Json(Err("no_catalogue"));

            var local = s.WaitingProducts();
            if (local.Count == 0) return Results.Text(cached, "application/json; charset=utf-8");

            JsonObject cat = JsonNode.Parse(cached)!.AsObject();
            var products = cat["products"]!.AsArray();
            // Queued local products are merged only when their barcode is not already in the
            // server list, keyed on "b". If barcode 123 was queued offline and the server
            // catalogue now has 123, only the server's entry is shown.
            var seen = new HashSet<string>(products.Select(p => (string?)p?["b"] ?? ""));
            foreach (var row in local)
                if (!seen.Contains((string)row["barcode"]!))
                    products.Add(LocalItem(row));
            return Json(cat);
        });

        // Add a product for a scanned barcode the catalogue doesn't know. Online, the
        // server creates it and returns the real one; when the server can't be reached,
        // a local copy (negative id) is queued instead.
        app.MapPost("/api/product", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            // Product creation needs a device key and a device the sync has not marked as
            // unlinked.
            if (s.DeviceKey == null || Program.Sync.Blocked == "unlinked") return Json(Err("unlinked"));

            string? barcode = Barcode((string?)b?["barcode"]);
            string? name = Text((string?)b?["name"], 128);
            long? price = Cents(b?["price"]);
            if (barcode == null) return Json(Err("bad_barcode"));
            if (name == null) return Json(Err("pos.need_name"));
            if (price == null) return Json(Err("error.price"));

            // The server is tried first only when the sync is online and nothing is blocking it.
            if (Program.Sync.Online && Program.Sync.Blocked == null)
            {
                (int st, JsonObject res) = await Program.Sync.Direct(HttpMethod.Post, "product",
                    new JsonObject { ["barcode"] = barcode, ["name"] = name, ["price"] = price });

                if (st == 200 && res["item"] is JsonObject item)
                {
                    AddToCatalogue(item);
                    return Json(new JsonObject
                    {
                        ["ok"] = true,
                        ["existing"] = (bool?)res["existing"] ?? false, // barcode already known → nothing was created
                        ["item"] = item.DeepClone()
                    });
                }
                if (st == 404) return Json(Err("server_old")); // no such endpoint on this server
                // Only status 0 goes on to the local queue. Any other status returns the server's
                // body unchanged.
                if (st != 0) return Json(res);
            }

            // Offline or no item came back: queue it locally.
            Dictionary<string, object?> p = s.AddProduct(barcode, name, price.Value);
            Program.Sync.Wake();
            return Json(new JsonObject { ["ok"] = true, ["queued"] = true, ["item"] = LocalItem(p) });
        });

        // The owner added products from their own phone: pull the catalogue again now
        // rather than waiting for the periodic check.
        app.MapPost("/api/refresh", async () =>
        {
            // ok reflects whether the fetch succeeded; the state is returned either way.
            bool ok = await Program.Sync.FetchCatalogue();
            Program.Sync.Wake();
            return Json(new JsonObject { ["ok"] = ok, ["state"] = State() });
        });

        // ---- shifts & sales -------------------------------------------------------
        app.MapPost("/api/shift/open", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            string? cashier = Text((string?)b?["cashier"], 64);
            if (cashier == null) return Json(Err("cashier_needed"));

            // A missing or invalid opening amount opens the shift with 0. StartShift reports
            // refusals as LocalError, and the message becomes the error code.
            long opening = Cents(b?["opening_cash"]) ?? 0L;
            try { s.StartShift(cashier, opening); }
            catch (LocalError e) { return Json(Err(e.Message)); }

            Program.Sync.Wake(); // register the shift with the server straight away
            return Json(new JsonObject { ["ok"] = true, ["state"] = State() });
        });

        app.MapPost("/api/shift/close", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            Dictionary<string, object?>? shift = s.OpenShift();
            if (shift == null) return Json(Err("no_shift"));

            // The report is built before EndShift, so its figures cover the shift as it stood. The
            // shift row is read again afterwards so the response carries the closing values. An
            // invalid counted_cash reaches EndShift as null.
            JsonObject report = Report((string)shift["key"]!);
            s.EndShift((string)shift["key"]!, Cents(b?["counted_cash"]), Text((string?)b?["note"], 255));

            Program.Sync.Wake();
            report["shift"] = Row(s.Shift((string)shift["key"]!));
            return Json(new JsonObject { ["ok"] = true, ["report"] = report, ["state"] = State() });
        });

        app.MapGet("/api/shift/report", () =>
        {
            Dictionary<string, object?>? shift = s.OpenShift();
            if (shift == null) return Json(Err("no_shift"));

            // Same figures as the closing report, but the shift stays open.
            JsonObject report = Report((string)shift["key"]!);
            report["shift"] = Row(shift);
            return Json(new JsonObject { ["ok"] = true, ["report"] = report });
        });

        app.MapPost("/api/sale", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            Dictionary<string, object?>? shift = s.OpenShift();
            if (shift == null) return Json(Err("no_shift"));
            if (Program.Sync.Blocked == "unlinked") return Json(Err("unlinked"));

            (JsonObject? sale, long total, string? problem) = CleanSale(b, (string)shift["cashier"]!);
            if (problem != null) return Json(Err(problem));

            // The final argument is true when the sync reports offline at the moment the sale is
            // recorded.
            Dictionary<string, object?> row = s.AddSale((string)shift["key"]!, sale!, total,
                (string)sale!["method"]!, !Program.Sync.Online);

            Program.Sync.Wake(); // upload straight away if possible
            return Json(new JsonObject { ["ok"] = true, ["sale"] = SaleJson(row) });
        });

        app.MapGet("/api/sales", () =>
        {
            Dictionary<string, object?>? shift = s.OpenShift();
            JsonArray list = new();
            if (shift != null)
                foreach (var row in s.ShiftSales((string)shift["key"]!).Take(300))
                    list.Add(SaleJson(row));
            return Json(new JsonObject { ["ok"] = true, ["sales"] = list });
        });

        app.MapPost("/api/sale/cancel", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            string key = (string?)b?["key"] ?? "";
            Dictionary<string, object?>? sale = s.Sale(key);
            Dictionary<string, object?>? shift = s.OpenShift();
            // A sale can be cancelled only while its own shift is the open one. A missing key is
            // looked up as an empty string.
            if (sale == null || shift == null || (string)sale["shift_key"]! != (string)shift["key"]!)
                return Json(Err("no_sale"));

            s.CancelSale(key);
            Program.Sync.Wake();
            // The row is read again so the response shows it as cancelled.
            return Json(new JsonObject { ["ok"] = true, ["sale"] = SaleJson(s.Sale(key)!) });
        });

        // ---- app orders: the cashier side of the online order queue ---------------
        app.MapGet("/api/orders", async () =>
        {
            (int st, JsonObject res) = await Program.Sync.Direct(HttpMethod.Get, "orders", null);
            // Orders are relayed straight from the server. Any non-200 reply becomes the server's
            // error or "offline".
            return Json(st == 200 ? res : Err((string?)res["error"] ?? "offline"));
        });

        app.MapPost("/api/orders/status", async (HttpContext ctx) =>
        {
            JsonObject? b = await Body(ctx);
            (int st, JsonObject res) = await Program.Sync.Direct(HttpMethod.Post, "order-status", new JsonObject
            {
                ["id"] = (long?)b?["id"] ?? 0L,
                ["status"] = (string?)b?["status"] ?? "",
            });
            return Json(st == 200 ? res : Err((string?)res["error"] ?? "offline"));
        });

        // The owner's alert sound, served from the local copy kept by SoundCache.
        app.MapGet("/api/alert-sound", async (HttpContext ctx) =>
        {
            (byte[] bytes, string type)? file =
                await SoundCache.Get((string?)ctx.Request.Query["u"], s.Get("site"));
            // A null result from SoundCache becomes an HTTP 404.
            return file == null ? Results.NotFound() : Results.Bytes(file.Value.bytes, file.Value.type);
        });

        app.MapPost("/api/sync", async () =>
        {
            // Forces one sync pass before reporting the state.
            await Program.Sync.Once();
            return Json(new JsonObject { ["ok"] = true, ["state"] = State() });
        });
    }

    // ---- helpers -----------------------------------------------------------------

    /// <summary>
    /// Remember a product the server just confirmed, so the very same barcode resolves
    /// through the normal path next time even before the next catalogue refresh.
    /// </summary>
    private static void AddToCatalogue(JsonObject item)
    {
        // Nothing is added when no catalogue is cached, or when an entry with the same id is
        // already present. Otherwise the whole cached JSON is rewritten.
        string? cached = Program.Store.Get("catalogue");
        if (cached == null) return;
        JsonObject cat = JsonNode.Parse(cached)!.AsObject();
        JsonArray products = cat["products"]!.AsArray();
        if (products.Any(p => (long?)p?["id"] == (long?)item["id"])) return;
        products.Add(item.DeepClone());
        Program.Store.Set("catalogue", cat.ToJsonString());
    }

    /// <summary>
    /// Barcode the way the server keeps it: trimmed, Arabic-Indic digits turned into
    /// Latin ones, only letters, digits and _ - . / + kept, at most 64 characters.
    /// </summary>
    private static string? Barcode(string? v)
    {
        if (v == null) return null;

        var sb = new StringBuilder();
        foreach (char raw in v.Trim())
        {
            char c = raw;
            // U+0665 minus 0x660 is 5, which becomes '5'.
            if (c is >= '\u0660' and <= '\u0669') c = (char)('0' + (c - 0x660));
            else if (c is >= '\u06F0' and <= '\u06F9') c = (char)('0' + (c - 0x6F0)); // Arabic-Indic digits → 0-9
            // Every other character is dropped, spaces included: " 12 34\n" becomes "1234".
            if (c is (>= '0' and <= '9') or (>= 'a' and <= 'z') or (>= 'A' and <= 'Z')
                  or '_' or '-' or '.' or '/' or '+')
                sb.Append(c);
        }

        string codes = sb.ToString();
        // An input with no kept characters gives null; anything longer is cut to its first 64.
        return codes.Length == 0 ? null : codes.Length <= 64 ? codes : codes[..64];
    }

    /// <summary>
    /// Builds an entry with the same short keys as server catalogue products. Stored row id 7
    /// becomes -7, and "local": true marks it as queued.
    /// </summary>
    private static JsonObject LocalItem(Dictionary<string, object?> row) => new()
    {
        ["id"] = -Convert.ToInt64(row["id"]), // never collides with a real (positive) id
        ["n"] = (string)row["name"]!,
        ["n2"] = "",
        ["c"] = 0,
        ["p"] = Convert.ToInt64(row["price"]),
        ["s"] = null,
        ["b"] = (string)row["barcode"]!,
        ["k"] = "",
        ["h"] = 0,
        ["img"] = "",
        ["local"] = true,
    };

    /// <summary>
    /// Snapshot of link, sync, update and shift status returned by several endpoints. Mode defaults
    /// to "store", and timestamps use the round-trip "o" format.
    /// </summary>
    private static JsonObject State()
    {
        LocalStore s = Program.Store;
        Dictionary<string, object?>? shift = s.OpenShift();
        return new JsonObject
        {
            ["app"] = ServerClient.AppVersion,
            ["update"] = Program.Update.Version,
            ["updating"] = Program.Update.Busy,
            ["linked"] = s.DeviceKey != null,
            ["site"] = s.Get("site"),
            ["shop"] = s.Get("shop_name"),
            ["kind"] = s.Get("shop_kind"),
            ["device"] = s.Get("device_name"),
            ["mode"] = s.Get("mode") ?? "store",
            ["online"] = Program.Sync.Online,
            ["blocked"] = Program.Sync.Blocked,
            ["pending"] = s.Pending(),
            ["failed"] = s.Failed(),
            ["last_sync"] = Program.Sync.LastSync?.ToString("o"),
            ["last_contact"] = Program.Sync.LastContact?.ToString("o"),
            ["catalogue_at"] = s.Get("catalogue_at"),
            ["has_catalogue"] = s.Get("catalogue") != null,
            ["shift"] = shift == null ? null : Row(shift),
        };
    }

    /// <summary>
    /// Tallies one shift's sales. Cancelled sales are counted apart and kept out of the total and
    /// the method buckets. For example, opening 5000 with cash sales of 1200 and 800 and a terminal
    /// sale of 1500 gives total 3500, cash 2000 and expected 7000.
    /// </summary>
    private static JsonObject Report(string shiftKey)
    {
        (long count, long total, long cash, long terminal, long wallet, long cancelled, long cancelledTotal, long waiting) =
            (0L, 0L, 0L, 0L, 0L, 0L, 0L, 0L);

        foreach (var row in Program.Store.ShiftSales(shiftKey))
        {
            long t = Convert.ToInt64(row["total"]);
            // Unsent rows count as waiting even when cancelled, because this check comes before
            // the cancelled branch.
            if (Convert.ToInt64(row["sent"]) == 0L) waiting++;

            if (Convert.ToInt64(row["cancelled"]) == 1L)
            {
                cancelled++;
                cancelledTotal += t;
                continue;
            }

            count++;
            total += t;
            switch ((string)row["method"]!)
            {
                case "terminal": terminal += t; break;
                case "wallet": wallet += t; break;
                default: cash += t; break;
            }
        }

        // The shift is assumed to exist, since callers pass the key of a shift they have just
        // read.
        long opening = Convert.ToInt64(Program.Store.Shift(shiftKey)!["opening_cash"]);
        return new JsonObject
        {
            ["count"] = count,
            ["total"] = total,
            ["cash"] = cash,
            ["terminal"] = terminal,
            ["wallet"] = wallet,
            ["cancelled"] = cancelled,
            ["cancelled_total"] = cancelledTotal,
            ["opening_cash"] = opening,
            ["expected"] = opening + cash,
            ["waiting"] = waiting,
        };
    }

    /// <summary>
    /// Validate + canonicalise a sale. Re-computes every total from the lines (never
    /// trusts client arithmetic) and returns the canonical JSON that the sync will send.
    /// </summary>
    private static (JsonObject? sale, long total, string? problem) CleanSale(JsonObject? input, string cashier)
    {
        if (input == null) return (null, 0, "bad_sale");

        JsonArray lines = new();
        long subtotal = 0;
        // A missing or non-array lines field, or one with 0 or more than 200 entries, gives
        // "empty".
        if (input["lines"] is not JsonArray raw || raw.Count == 0 || raw.Count > 200)
            return (null, 0, "empty");

        foreach (var l in raw)
        {
            JsonObject? line = l as JsonObject;
            if (line == null) return (null, 0, "bad_sale");

            long q = (long?)line["q"] ?? 0;
            long? unit = Cents(line["unit"]);
            string? name = Text((string?)line["name"], 128);
            // A quantity outside 1 to 9999, an invalid unit price or a blank name rejects the
            // whole sale.
            if (q < 1 || q > 9999 || unit == null || name == null)
                return (null, 0, "bad_sale");

            var clean = new JsonObject
            {
                ["p"] = (long?)line["p"] ?? 0,
                ["v"] = (long?)line["v"] ?? 0,
                ["name"] = name,
                ["vn"] = Text((string?)line["vn"], 128),
                ["q"] = q,
                ["unit"] = unit,
                ["total"] = unit * q,
                ["notes"] = Text((string?)line["notes"], 255),
            };
            // A barcode is kept only on lines without a positive product id, so items with no
            // server product can still be identified.
            if (((long?)line["p"] ?? 0) <= 0)
            {
                string? code = Barcode((string?)line["b"]);
                if (code != null)
                    clean["b"] = code;
            }

            // Up to 50 options are kept and non-object entries are skipped. Option prices are
            // cleaned but not added to the subtotal.
            if (line["o"] is JsonArray opts)
            {
                JsonArray os = new();
                foreach (var o in opts.OfType<JsonObject>().Take(50))
                    os.Add(new JsonObject { ["g"] = Text((string?)o["g"], 128), ["n"] = Text((string?)o["n"], 128), ["p"] = Cents(o["p"]) ?? 0 });
                clean["o"] = os;
            }

            // The largest line, 99,999,999,999 × 9999, is about 1e15, and 200 such lines reach
            // about 2e17. Both stay well inside a long before the MaxCents check.
            subtotal += unit!.Value * q;
            lines.Add(clean);
        }

        // The discount is capped at the subtotal. For example, lines of 2 × 350 and 1 × 300 give a
        // subtotal of 1000. A discount of 100 with a delivery fee of 250 gives a total of 1150,
        // and a discount of 1500 is cut to 1000.
        long discount = Math.Min(subtotal, Cents(input["discount"]) ?? 0);
        string service = Services.Contains((string?)input["service"]) ? (string)input["service"]! : "counter";
        long fee = service == "delivery" ? (Cents(input["delivery_fee"]) ?? 0) : 0;
        long total = subtotal - discount + fee;
        // The total is checked after the fee is added, so the fee alone can push it over the
        // limit.
        if (total > MaxCents) return (null, 0, "bad_sale");

        string method = Methods.Contains((string?)input["method"]) ? (string)input["method"]! : "cash";
        // cash_given is read only for cash sales. When it is missing there is no shortfall check;
        // when it is less than the total, the sale is refused as cash_short.
        long? cash = method == "cash" ? Cents(input["cash_given"]) : null;
        if (cash != null && cash < total) return (null, 0, "cash_short");

        var sale = new JsonObject
        {
            ["lines"] = lines,
            ["discount"] = discount,
            ["delivery_fee"] = fee,
            ["total"] = total,
            ["method"] = method,
            ["cash_given"] = cash,
            ["name"] = Text((string?)input["name"], 128),
            ["phone"] = Text((string?)input["phone"], 32),
            ["notes"] = Text((string?)input["notes"], 512),
            ["cashier"] = cashier,
            ["service"] = service,
            ["table"] = service == "dine_in" ? Text((string?)input["table"], 32) : null,
            ["address"] = service == "delivery" ? Text((string?)input["address"], 512) : null,
        };
        return (sale, total, null);
    }

    /// <summary>
    /// The stored body column holds the canonical sale as text. It is replaced by the parsed JSON
    /// under "sale".
    /// </summary>
    private static JsonObject SaleJson(Dictionary<string, object?> row)
    {
        JsonObject j = Row(row);
        j.Remove("body");
        j["sale"] = JsonNode.Parse((string)row["body"]!);
        return j;
    }

    /// <summary>
    /// Column values become JSON values. Null, long, string and double are kept as they are, and
    /// anything else is turned into its ToString text.
    /// </summary>
    private static JsonObject Row(Dictionary<string, object?> row)
    {
        var j = new JsonObject();
        foreach ((string k, object? v) in row)
            j[k] = v switch
            {
                null => null,
                long l => l,
                string st => st,
                double d => d,
                _ => v.ToString()
            };
        return j;
    }

    /// <summary>
    /// Accepts a JSON integer from 0 to MaxCents. The second attempt accepts a whole-valued double
    /// such as 1250.0, giving 1250. Fractions like 12.5, negatives, strings and out-of-range
    /// numbers give null, because each GetValue throws on the wrong kind.
    /// </summary>
    private static long? Cents(JsonNode? n)
    {
        if (n == null) return null;
        try
        {
            long v = n.GetValue<long>();
            return v < 0 || v > MaxCents ? null : v;
        }
        catch {}
        try
        {
            double d = n.GetValue<double>();
            return d >= 0 && d <= MaxCents && Math.Floor(d) == d ? (long)d : null;
        }
        catch {}
        return null;
    }

    private static string? Text(string? v, int max)
    {
        if (v == null) return null;
        // Strip control characters (newlines in a barcode, tabs in a name, …).
        v = Regex.Replace(v, @"[\x00-\x1F\x7F]+", " ").Trim();
        // Input made only of spaces or control characters gives null, and longer text is cut to
        // max. For example, "Tea\tcup" becomes "Tea cup".
        if (v.Length == 0) return null;
        return v.Length <= max ? v : v[..max];
    }

    /// <summary>
    /// The shared error shape. The HTTP status stays 200, so clients must check ok.
    /// </summary>
    private static JsonObject Err(string code) => new() { ["ok"] = false, ["error"] = code };

    /// <summary>
    /// Uses the same content type as the catalogue passthrough, so every JSON reply is typed alike.
    /// </summary>
    private static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json; charset=utf-8");

    private static async Task<JsonObject?> Body(HttpContext ctx)
    {
        // A declared length over 2,000,000 bytes gives null. An unknown length passes, because a
        // null ContentLength never compares greater. Malformed or non-object JSON also gives null,
        // and handlers then treat every field as missing.
        if (ctx.Request.ContentLength > 2_000_000) return null;
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; }
        catch { return null; }
    }
}
