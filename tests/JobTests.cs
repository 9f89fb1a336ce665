using System.Text.Json.Nodes;
using Xunit;

namespace SybeNix.Tests;

/// <summary>One test a job of the till, each through the program as its start command runs it.</summary>
public class JobTests
{
    /// <summary>
    /// Two loaves at 250 make a total of 500. The 1000 given covers it; 499 given, as in the sale
    /// test, does not.
    /// </summary>
    private const string Bread = """{"lines":[{"p":1,"name":"White bread","q":2,"unit":250}],"method":"cash","cash_given":1000}""";

    [Fact]
    public void Start_MakesItsFilesAnswersAndRunsTheSyncLoop()
    {
        using var shop = new Shop();
        using var till = new Till();
        // A new till is unlinked, yet its database and log already exist in its data folder.
        Assert.False((bool)till.State()["linked"]!);
        Assert.True(File.Exists(Path.Combine(till.Dir, "sybenix.db")));
        Assert.True(File.Exists(Path.Combine(till.Dir, "sybenix.log")));

        till.Link(shop);
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        // No /api/sync here: only the background loop can send the shift.
        till.Until(s => (int)s["pending"]! == 0);
    }

    [Fact]
    public void State_ShowsLinkShiftCountsAndTheUpdateOffer()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        till.Post("/api/shift/open", """{"cashier":"Mona","opening_cash":5000}""");
        // The update offer reaches the state only through a later ping by the sync loop, so the
        // test polls for it.
        var state = till.Until(s => s["update"] != null);
        Assert.Equal("Corner Bakery", (string?)state["shop"]);
        Assert.Equal("Till 1", (string?)state["device"]);
        Assert.Equal("1.1.0", (string?)state["update"]);
        Assert.Equal(5000, (long)state["shift"]!["opening_cash"]!);
        Assert.Equal(0, (int)state["failed"]!);
    }

    [Fact]
    public void Link_PairsOnceAndReportsEachError()
    {
        using var shop = new Shop();
        using var till = new Till();
        // The test expects an `ftp` address to be refused before any request is made.
        Assert.Equal("bad_site", (string?)till.Post("/api/link", """{"site":"ftp://shop","code":"123456"}""")["error"]);
        // An unknown code gets the shop's own error code back.
        Assert.Equal("pair.bad_code", (string?)till.Link(shop, "999999")["error"]);
        // With the shop down the call fails to connect, which `ServerClient` reports as status 0
        // and the till as `offline`.
        shop.Stop();
        Assert.Equal("offline", (string?)till.Link(shop)["error"]);
        // The restarted shop has the same port and reloads its data file, so code 123456 can pair
        // again.
        shop.Start();

        var linked = till.Link(shop);
        Assert.True((bool)linked["ok"]!);
        Assert.Equal("bakery", (string?)linked["state"]!["kind"]);
        Assert.True((bool)linked["state"]!["has_catalogue"]!);
        // A second pairing is refused once the till is linked, even with a valid code.
        Assert.Equal("already_linked", (string?)till.Link(shop, "654321")["error"]);
    }

    [Fact]
    public void Link_KeepsTheDeviceKeyProtectedAcrossARestart()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        till.Stop();
        var file = Path.Combine(till.Dir, "sybenix.db");
        string stored;
        using (var store = new LocalStore(file))
        {
            // Read straight from the database while the till is stopped.
            stored = store.Get("device_key")!;
            Assert.Matches("^[0-9a-f]{48}$", store.DeviceKey);
            Assert.DoesNotContain(store.DeviceKey!, stored);
        }

        till.Start();
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        // After a restart the same protected key still authorises the sync.
        till.Until(s => (int)s["pending"]! == 0 && s["last_sync"] != null);
        till.Stop();

        using (var store = new LocalStore(file))
            store.Set("device_key", stored[..^8] + "AAAAAAA=");
        till.Start();
        Assert.False((bool)till.State()["linked"]!);
    }

    [Fact]
    public void Unlink_IsRefusedWhileWorkIsPendingUnlessForced()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        shop.Stop();
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        // With the shop down the opened shift stays pending, and a plain unlink is refused.
        Assert.Equal("pending", (string?)till.Post("/api/unlink")["error"]);

        Assert.True((bool)till.Post("/api/unlink", """{"force":true}""")["ok"]!);
        var state = till.State();
        Assert.False((bool)state["linked"]!);
        Assert.Null(state["site"]);
        Assert.Null(state["shop"]);
        // A forced unlink drops the link and shop, but the open shift stays on the till.
        Assert.NotNull(state["shift"]);
    }

    [Fact]
    public void Catalogue_IsTheServersOnceFetched()
    {
        using var shop = new Shop();
        using var till = new Till();
        // Before any link the till has no cached catalogue to give.
        Assert.Equal("no_catalogue", (string?)till.Get("/api/catalogue")["error"]);
        till.Link(shop);
        var products = till.Get("/api/catalogue")["products"]!.AsArray();
        // The three products of the shop's data file, in its order.
        Assert.Equal(["6001001", "6001002", "6002001"], products.Select(p => (string?)p!["b"]));
    }

    [Fact]
    public void Product_IsCreatedOnTheServerAndCached()
    {
        using var shop = new Shop();
        using var till = new Till();
        Assert.Equal("unlinked", (string?)till.Post("/api/product", """{"barcode":"77","name":"Jam","price":450}""")["error"]);
        till.Link(shop);
        Assert.Equal("bad_barcode", (string?)till.Post("/api/product", """{"barcode":" ","name":"Jam","price":450}""")["error"]);
        Assert.Equal("pos.need_name", (string?)till.Post("/api/product", """{"barcode":"77","price":450}""")["error"]);
        Assert.Equal("error.price", (string?)till.Post("/api/product", """{"barcode":"77","name":"Jam","price":-1}""")["error"]);

        // The barcode in Arabic-Indic digits is found in the catalogue as "77".
        var made = till.Post("/api/product", """{"barcode":"٧٧","name":"Jam","price":450}""");
        Assert.False((bool)made["existing"]!);
        Assert.True((long)made["item"]!["id"]! > 0);
        Assert.Contains(till.Get("/api/catalogue")["products"]!.AsArray(), p => (string?)p!["b"] == "77");
        // A barcode the catalogue already has gives back that product, with `existing` set.
        Assert.True((bool)till.Post("/api/product", """{"barcode":"6001001","name":"Bread","price":1}""")["existing"]!);
    }

    [Fact]
    public void Refresh_FetchesWhatAnotherTillAdded()
    {
        using var shop = new Shop();
        using var till = new Till();
        using var other = new Till();
        till.Link(shop);
        // Each pairing code works once, so the second till needs the other code.
        other.Link(shop, "654321");
        other.Post("/api/product", """{"barcode":"88","name":"Tea","price":300}""");

        Assert.True((bool)till.Post("/api/refresh")["ok"]!);
        Assert.Contains(till.Get("/api/catalogue")["products"]!.AsArray(), p => (string?)p!["b"] == "88");
        // The shop's catalogue version is unchanged, so it answers `same` and the cache is kept.
        // That leaves 3 listed products plus Tea.
        Assert.True((bool)till.Post("/api/refresh")["ok"]!); // same version: the cache stays
        Assert.Equal(4, till.Get("/api/catalogue")["products"]!.AsArray().Count);
    }

    [Fact]
    public void ShiftOpen_NeedsACashierAndAllowsOneShift()
    {
        // No shop here: opening a shift needs no server. A cashier of only whitespace is refused.
        using var till = new Till();
        Assert.Equal("cashier_needed", (string?)till.Post("/api/shift/open", """{"cashier":" \t"}""")["error"]);
        Assert.Equal("Mona", (string?)till.Post("/api/shift/open", """{"cashier":"Mona"}""")["state"]!["shift"]!["cashier"]);
        Assert.Equal("shift_open", (string?)till.Post("/api/shift/open", """{"cashier":"Ali"}""")["error"]);
    }

    [Fact]
    public void ShiftReport_BucketsTheSalesAndExpectsTheCash()
    {
        using var till = new Till();
        Assert.Equal("no_shift", (string?)till.Get("/api/shift/report")["error"]);
        till.Post("/api/shift/open", """{"cashier":"Mona","opening_cash":5000}""");
        string Sale(long unit, string method) => (string)till.Post("/api/sale",
            $$"""{"lines":[{"name":"Item","q":1,"unit":{{unit}}}],"method":"{{method}}"}""")["sale"]!["key"]!;
        Sale(1200, "cash");
        Sale(800, "voucher");
        Sale(1500, "terminal");
        Sale(400, "wallet");
        // The fifth sale, 999 in cash, is cancelled at once.
        till.Post("/api/sale/cancel", $$"""{"key":"{{Sale(999, "cash")}}"}""");

        var report = till.Get("/api/shift/report")["report"]!;
        // The total is 1200 + 800 + 1500 + 400 = 3900. `cash` 2000 holds both the cash and the
        // voucher sale. `expected` is the opening 5000 plus that 2000, so 7000. The cancelled 999
        // counts only in `cancelled_total`.
        Assert.Equal((5, 3900, 2000, 1500, 400, 1, 999, 7000, 5),
            ((long)report["count"]! + (long)report["cancelled"]!, (long)report["total"]!, (long)report["cash"]!,
             (long)report["terminal"]!, (long)report["wallet"]!, (long)report["cancelled"]!,
             (long)report["cancelled_total"]!, (long)report["expected"]!, (long)report["waiting"]!));
    }

    [Fact]
    public void ShiftClose_ReportsClosesAndSendsTheClosingAfterItsSales()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        till.Post("/api/shift/open", """{"cashier":"Mona","opening_cash":100}""");
        till.Post("/api/sale", Bread);

        var closed = till.Post("/api/shift/close", """{"counted_cash":600,"note":"fine"}""");
        // Opening 100 plus the 500 bread sale gives 600 expected.
        Assert.Equal(600, (long)closed["report"]!["expected"]!);
        Assert.Equal(600, (long)closed["report"]!["shift"]!["counted_cash"]!);
        Assert.NotNull(closed["report"]!["shift"]!["closed_at"]);
        Assert.Null(closed["state"]!["shift"]);
        till.Post("/api/sync");
        till.Until(s => (int)s["pending"]! == 0);
    }

    [Fact]
    public void Sale_IsCleanedAndStoredAgainstTheOpenShift()
    {
        using var till = new Till();
        Assert.Equal("no_shift", (string?)till.Post("/api/sale", Bread)["error"]);
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        Assert.Equal("empty", (string?)till.Post("/api/sale", """{"lines":[]}""")["error"]);
        Assert.Equal("bad_sale", (string?)till.Post("/api/sale", "[1]")["error"]);
        Assert.Equal("cash_short", (string?)till.Post("/api/sale", Bread.Replace("1000", "499"))["error"]);

        // The till works out the total itself, 3 × 200 = 600. It ignores the line's and the sale's
        // totals and takes the cashier from the shift, not the body.
        var sale = till.Post("/api/sale", """{"lines":[{"name":"Tea","q":3,"unit":200,"total":1}],"total":5,"cashier":"X"}""")["sale"]!;
        Assert.Equal(600, (long)sale["total"]!);
        Assert.Equal("Mona", (string?)sale["sale"]!["cashier"]);
        Assert.Equal((string?)till.State()["shift"]!["key"], (string?)sale["shift_key"]);
    }

    [Fact]
    public void Sales_ListsTheOpenShiftNewestFirst()
    {
        using var till = new Till();
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        till.Post("/api/sale", Bread);
        till.Post("/api/sale", Bread.Replace("White bread", "Rye"));
        Assert.Equal(["Rye", "White bread"],
            till.Get("/api/sales")["sales"]!.AsArray().Select(s => (string?)s!["sale"]!["lines"]![0]!["name"]));
        till.Post("/api/shift/close");
        // Only the open shift's sales are listed, so closing it empties the list.
        Assert.Empty(till.Get("/api/sales")["sales"]!.AsArray());
    }

    [Fact]
    public void Cancel_TakesOnlyASaleOfTheOpenShiftAndIsSent()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        var key = (string)till.Post("/api/sale", Bread)["sale"]!["key"]!;
        Assert.Equal("no_sale", (string?)till.Post("/api/sale/cancel", """{"key":"nope"}""")["error"]);

        // The cancelled flag comes back as 1, and the cancel is then sent to the shop.
        Assert.Equal(1, (long)till.Post("/api/sale/cancel", $$"""{"key":"{{key}}"}""")["sale"]!["cancelled"]!);
        till.Post("/api/sync");
        till.Until(s => (int)s["pending"]! == 0);

        till.Post("/api/shift/close");
        till.Post("/api/shift/open", """{"cashier":"Ali"}""");
        // After the shift closes, its sale is no longer found for cancelling.
        Assert.Equal("no_sale", (string?)till.Post("/api/sale/cancel", $$"""{"key":"{{key}}"}""")["error"]);
    }

    [Fact]
    public void Orders_AreRelayedAndTheirStatusChanged()
    {
        using var shop = new Shop();
        using var till = new Till();
        // Without a linked site no request is made, and the till answers `offline`.
        Assert.Equal("offline", (string?)till.Get("/api/orders")["error"]);
        till.Link(shop);
        Assert.Equal([501L, 502L], till.Get("/api/orders")["orders"]!.AsArray().Select(o => (long)o!["id"]!));

        Assert.Equal("done", (string?)till.Post("/api/orders/status", """{"id":501,"status":"done"}""")["order"]!["status"]);
        Assert.Equal("order.not_found", (string?)till.Post("/api/orders/status", """{"id":9,"status":"done"}""")["error"]);
        // Order 501, now done, leaves the shop's queue, so only 502 is listed.
        Assert.Equal([502L], till.Get("/api/orders")["orders"]!.AsArray().Select(o => (long)o!["id"]!));
    }

    [Fact]
    public async Task AlertSound_IsKeptAndServedOffline()
    {
        using var shop = new Shop();
        using var till = new Till();
        using var http = new HttpClient();
        var sound = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "alert.wav"));
        // Unlinked, there is no site to read `u` against, so the till answers 404.
        Assert.Equal(404, (int)(await http.GetAsync(till.Url + "/api/alert-sound?u=/files/alert.wav")).StatusCode);
        till.Link(shop);

        // The first pass fetches and keeps the sound with the shop running; the second is answered
        // from the copy after the shop stops.
        foreach (var running in new[] { true, false })
        {
            if (!running) shop.Stop();
            var answer = await http.GetAsync(till.Url + "/api/alert-sound?u=/files/alert.wav");
            Assert.Equal("audio/wav", answer.Content.Headers.ContentType?.MediaType);
            Assert.Equal(sound, await answer.Content.ReadAsByteArrayAsync());
        }
        // A `u` on another host is refused, as is a missing `u`.
        Assert.Equal(404, (int)(await http.GetAsync(till.Url + "/api/alert-sound?u=http://localhost:1/files/alert.wav")).StatusCode);
        Assert.Equal(404, (int)(await http.GetAsync(till.Url + "/api/alert-sound")).StatusCode);
    }

    [Fact]
    public void Sync_SendsTheOutboxAndMarksWhatTheServerTook()
    {
        using var shop = new Shop();
        using var till = new Till();
        till.Link(shop);
        till.Post("/api/shift/open", """{"cashier":"Mona"}""");
        till.Post("/api/sale", Bread);

        till.Post("/api/sync");
        till.Until(s => (int)s["pending"]! == 0 && s["last_sync"] != null);
        var sale = till.Get("/api/sales")["sales"]![0]!;
        Assert.Equal((1, 1), ((long)sale["sent"]!, (long)sale["server_no"]!));
    }

    [Fact]
    public void Update_DownloadsAndVerifiesTheOfferedFile()
    {
        // A private copy of the shop's files lets the test change the update file.
        var data = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "shop.json", "alert.wav", "SybeNix-Setup-1.1.0.exe" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(data, name));
        using var shop = new Shop(Path.Combine(data, "shop.json"));
        using var till = new Till();
        // Before linking, no update has been offered.
        Assert.Equal("update_none", (string?)till.Post("/api/update")["error"]);
        till.Link(shop);
        till.Until(s => (string?)s["update"] == "1.1.0");

        // The file passes its hash and is kept under its final name; starting a Windows installer
        // fails on this machine, which Install reports as update_download.
        var verified = Path.Combine(till.Dir, "updates", "SybeNix-Setup-1.1.0.exe");
        till.Post("/api/update");
        Assert.True(File.Exists(verified));
        Assert.Contains("update: starting installer 1.1.0", File.ReadAllText(Path.Combine(till.Dir, "sybenix.log")));

        // The shop took the file's hash at start, so the changed file fails the check. The test
        // expects no file left behind.
        File.AppendAllText(Path.Combine(data, "SybeNix-Setup-1.1.0.exe"), "changed");
        Assert.Equal("update_bad_file", (string?)till.Post("/api/update")["error"]);
        Assert.Empty(Directory.GetFiles(Path.Combine(till.Dir, "updates")));
    }
}
