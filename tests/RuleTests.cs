/*
 * Checks the rules behind the till's jobs by driving a real Till, a Shop it links to, a LocalStore
 * on a temporary file and the static Updater checks, then asserting on the JSON they return. Sale
 * cleaning is checked through the till's HTTP-style Post. Outbox batching and failure sorting are
 * checked through NextBatch and Apply, with replies built by Accept. Offline and blocked behaviour
 * comes from stopping and restarting the shop. Version and download-link rules are checked through
 * Updater.Newer and Updater.Allowed.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace SybeNix.Tests;

/// <summary>The rules the jobs rest on: sale cleaning, the outbox, offline and blocked, update checks.</summary>
public class RuleTests
{
    [Fact]
    public void CleanSale_RebuildsAmountsAndRefusesBadInput()
    {
        // The shift must be opened first so that the sale posts below are taken as sales rather
        // than refused.
        using var till = new Till();
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        JsonObject Sale(string json) => till.Post("/api/sale", json);
        // The three lines total 2250: Tea cup 2 × 350 = 700, Cake 300, Milk 1250. The unit 1250.0
        // is accepted because it is whole. Extra fields are spliced in after the lines array.
        JsonNode Clean(string extra) => Sale($$"""{"lines":[{"name":"Tea\tcup","q":2,"unit":350},{"p":0,"b":" ٤٢ ","name":"Cake","q":1,"unit":300},{"p":3,"b":"9","name":"Milk","q":1,"unit":1250.0}],{{extra}}}""")["sale"]!["sale"]!;

        var delivery = Clean(""" "address":"Main St","table":"4","service":"delivery","delivery_fee":250,"discount":5000""");
        // The discount of 5000 is cut to the 2250 subtotal, so the total is 2250 − 2250 + 250 fee
        // = 250.
        Assert.Equal((2250L, 250L, 250L), ((long)delivery["discount"]!, (long)delivery["total"]!, (long)delivery["delivery_fee"]!));
        // The tab in the name becomes a space, and the padded barcode comes back trimmed as "42".
        // Milk's barcode "9" comes back null.
        Assert.Equal(("Tea cup", "42", null), ((string?)delivery["lines"]![0]!["name"], (string?)delivery["lines"]![1]!["b"], delivery["lines"]![2]!["b"]));
        // A delivery keeps its address and drops its table.
        Assert.Equal(("Main St", null), ((string?)delivery["address"], (string?)delivery["table"]));

        var dineIn = Clean(""" "address":"Main St","table":"4","service":"dine_in","delivery_fee":250,"discount":100""");
        // Dine-in drops the fee, so the total is 2250 − 100 = 2150, and the table is kept instead
        // of the address.
        Assert.Equal((0L, 2150L), ((long)dineIn["delivery_fee"]!, (long)dineIn["total"]!));
        Assert.Equal(("4", null), ((string?)dineIn["table"], (string?)dineIn["address"]));

        // Each of these lines alone is refused with bad_sale: a fractional, negative or string
        // unit, a quantity of 0 or 10000, a blank name, or a line that is not an object.
        foreach (var line in new[] { """{"name":"A","q":1,"unit":12.5}""", """{"name":"A","q":1,"unit":-1}""", """{"name":"A","q":1,"unit":"5"}""",
                     """{"name":"A","q":0,"unit":5}""", """{"name":"A","q":10000,"unit":5}""", """{"name":" ","q":1,"unit":5}""", "7" })
            Assert.Equal("bad_sale", (string?)Sale($$"""{"lines":[{{line}}]}""")["error"]);
    }

    /// <summary>
    /// Each store gets a fresh file named with a GUID, so tests share no outbox state.
    /// </summary>
    private static LocalStore NewStore() => new(Path.Combine(Path.GetTempPath(), "sybenix-store-" + Guid.NewGuid().ToString("N") + ".db"));

    /// <summary>The server's answer that takes every item of a batch.</summary>
    private static JsonObject Accept(JsonObject batch) => new()
    {
        ["products"] = new JsonArray(batch["products"]!.AsArray().Select(p => (JsonNode)new JsonObject { ["key"] = (string?)p!["key"], ["ok"] = true, ["id"] = 9L }).ToArray()),
        ["shifts"] = new JsonArray(batch["shifts"]!.AsArray().Select(s => (JsonNode)new JsonObject { ["key"] = (string?)s!["key"], ["ok"] = true, ["id"] = 1L }).ToArray()),
        ["sales"] = new JsonArray(batch["sales"]!.AsArray().Select(s => (JsonNode)new JsonObject { ["key"] = (string?)s!["key"], ["ok"] = true, ["id"] = 1L, ["number"] = 1L }).ToArray()),
        ["cancels"] = new JsonArray(batch["cancels"]!.AsArray().Select(c => (JsonNode)new JsonObject { ["key"] = (string?)c!["key"], ["ok"] = true }).ToArray()),
    };

    /// <summary>
    /// Returns the key of each item in one part of a batch, in batch order.
    /// </summary>
    private static string[] Keys(JsonObject batch, string part) => batch[part]!.AsArray().Select(x => (string)x!["key"]!).ToArray();

    [Fact]
    public void Outbox_HoldsAClosingBackUntilItsSalesAreSent()
    {
        using var store = NewStore();
        var shift = (string)store.StartShift("Mona", 0)["key"]!;
        // 101 sales are one more than the first batch below takes, so the closing must wait a
        // round.
        for (var i = 0; i < 101; i++) store.AddSale(shift, new JsonObject(), 100, "cash", false);
        store.EndShift(shift, 10100, null);
        // A cancelled sale in the batch rides in both sales and cancels but is one of the shift's sales.
        store.CancelSale((string)store.ShiftSales(shift)[^1]["key"]!);

        var first = store.NextBatch();
        Assert.Equal(100, first["sales"]!.AsArray().Count);
        Assert.Null(first["shifts"]![0]!["closed_at"]);
        // While any of the shift's sales remain unsent, the shift goes without closed_at.
        store.Apply(first, Accept(first));

        var second = store.NextBatch();
        Assert.Single(second["sales"]!.AsArray());
        // Only after the last sale rides along does the closing time go out.
        Assert.NotNull(second["shifts"]![0]!["closed_at"]);
        store.Apply(second, Accept(second));
        // The cancel was accepted with its sale, so nothing is left pending.
        Assert.Equal(0, store.Pending());
    }

    [Fact]
    public void Outbox_SendsACancelWithOrAfterItsSaleAndSortsFailures()
    {
        using var store = NewStore();
        var shift = (string)store.StartShift("Mona", 0)["key"]!;
        string Sale() => (string)store.AddSale(shift, new JsonObject(), 100, "cash", false)["key"]!;
        var sent = Sale();
        var batch = store.NextBatch();
        store.Apply(batch, Accept(batch));
        var unsent = Sale();
        store.CancelSale(sent);
        store.CancelSale(unsent);
        batch = store.NextBatch();
        // The sale already accepted is not resent; only the unsent one is.
        Assert.Equal([unsent], Keys(batch, "sales"));
        // Both cancels go: the one for a sent sale alone, the other in the same batch as its sale.
        // Order is ignored in the comparison.
        Assert.Equal(new[] { sent, unsent }.Order(), Keys(batch, "cancels").Order());
        store.Apply(batch, Accept(batch));

        // A permanent error marks the sale failed and its cancel never goes; any other is resent.
        var bad = Sale();
        var later = Sale();
        store.AddProduct("77", "Jam", 450);
        batch = store.NextBatch();
        // The reply has no products block, so the queued Jam product gets no answer.
        store.Apply(batch, new JsonObject
        {
            ["sales"] = new JsonArray(
                new JsonObject { ["key"] = bad, ["ok"] = false, ["error"] = "sync.bad_money" },
                new JsonObject { ["key"] = later, ["ok"] = false, ["error"] = "sync.busy" }),
        });
        store.CancelSale(bad);
        Assert.Equal(2, store.Failed()); // the sale, and the product an old server has no block for
        batch = store.NextBatch();
        // The busy sale is resent; the failed sale, its cancel and the failed product are not.
        Assert.Equal([later], Keys(batch, "sales"));
        Assert.Empty(batch["cancels"]!.AsArray());
        Assert.Empty(batch["products"]!.AsArray());
    }

    [Fact]
    public void OfflineWorkIsKeptAndABlockedTillStops()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        shop.Stop();
        // The first sale after the stop is still marked offline 0; once the till reports itself
        // offline, the next is marked 1.
        Assert.Equal(0, (long)till.Post("/api/sale", """{"lines":[{"name":"Tea","q":1,"unit":150}]}""")["sale"]!["offline"]!);
        till.Until(s => !(bool)s["online"]!);

        Assert.Equal(1, (long)till.Post("/api/sale", """{"lines":[{"name":"Tea","q":1,"unit":150}]}""")["sale"]!["offline"]!);
        var queued = till.Post("/api/product", """{"barcode":"88","name":"Tea","price":150}""");
        // A product added offline is queued with a negative local id yet shows in the catalogue at
        // once.
        Assert.True((bool)queued["queued"]! && (long)queued["item"]!["id"]! < 0);
        Assert.Contains(till.Get("/api/catalogue")["products"]!.AsArray(), p => (string?)p!["b"] == "88");

        // The restarted stand-in has forgotten this device: 401 blocks the till.
        shop.Start();
        till.Post("/api/sync");
        Assert.Equal("unlinked", (string?)till.Until(s => s["blocked"] != null)["blocked"]);
        Assert.Equal("unlinked", (string?)till.Post("/api/sale", """{"lines":[{"name":"Tea","q":1,"unit":150}]}""")["error"]);
        // The queued work (at least three items) is kept while blocked, not dropped.
        Assert.True((int)till.State()["pending"]! >= 3);

        // A forced unlink and a relink with a new code clear the block. The sync then sends the
        // kept work, and the product gets a positive server id.
        till.Post("/api/unlink", """{"force":true}""");
        Assert.True((bool)till.Link(shop, "654321")["ok"]!);
        till.Post("/api/sync");
        till.Until(s => (int)s["pending"]! == 0 && s["blocked"] == null);
        Assert.Contains(till.Get("/api/catalogue")["products"]!.AsArray(), p => (string?)p!["b"] == "88" && (long)p["id"]! > 0);
    }

    [Fact]
    public void Updater_OffersOnlyNewerVersionsFromTheSite()
    {
        // Parts compare as numbers, so 10 beats 9. An equal version, a two-part version or an
        // unparsable one is not offered.
        Assert.True(Updater.Newer("2.10.0", "2.9.5"));
        Assert.False(Updater.Newer("1.0.0", "1.0.0"));
        Assert.False(Updater.Newer("1.1", "1.0.0"));
        Assert.False(Updater.Newer("1.1.0", "bad"));

        // A link is allowed on the site's host or its www host, and over plain http only for
        // localhost. It must end in .exe, and with no site nothing is allowed.
        Assert.True(Updater.Allowed("https://www.shop.example/app/Setup.exe", "https://shop.example"));
        Assert.True(Updater.Allowed("http://localhost:5090/files/Setup.exe", "http://localhost:5090"));
        Assert.False(Updater.Allowed("https://other.example/Setup.exe", "https://shop.example"));
        Assert.False(Updater.Allowed("http://shop.example/Setup.exe", "http://shop.example"));
        Assert.False(Updater.Allowed("https://shop.example/Setup.zip", "https://shop.example"));
        Assert.False(Updater.Allowed("https://shop.example/Setup.exe", null));
    }
}
