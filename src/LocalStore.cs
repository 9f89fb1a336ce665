/*
 * Keeps a till's local data in one SQLite file and uses it as an outbox. Each public method that
 * touches the database takes the same lock. Shifts, sales, cancellations and product requests are
 * written first with a random hex key and sent or failed flags. NextBatch reads the unsent rows
 * into one JSON package. Apply then takes that same package and the server's answer and updates
 * the flags in one transaction, so rows marked sent or permanently failed leave the queue and all
 * others come back in the next batch. Settings are a key/value table, and the device key is stored
 * there as base64 of DPAPI-protected bytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace SybeNix;

/// <summary>
/// Das Datenband der Kasse: jeder Verkauf und jede Schichtbewegung wird erst
/// hier festgeschrieben und erst danach gesendet. Eingetippte Daten sind das Einzige, was nicht
/// wiederherstellbar ist — der Store ist danach so konzipiert, dass nichts davon verloren geht.
/// </summary>
public sealed class LocalStore : IDisposable
{
    /// <summary>
    /// Every statement is IF NOT EXISTS, so reopening an existing file leaves its tables and rows
    /// as they are.
    /// </summary>
    public LocalStore(string path)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString());
        _db.Open();

        // FULL, nicht NORMAL: Mit NORMAL kann eine Committed-Transaktion beim Stromausfall
        // noch im OS-Cache liegen — Rechnung weg, Schublade leer.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;");
        // Shifts track sending in two steps (sent_open, sent_close) and have no failed flag. Sales
        // have separate sent and cancel_sent flags. The products id is AUTOINCREMENT and gives the
        // queue order.
        Exec("""
            CREATE TABLE IF NOT EXISTS settings (k TEXT PRIMARY KEY, v TEXT);
            CREATE TABLE IF NOT EXISTS shifts (
              key TEXT PRIMARY KEY, opened_at TEXT NOT NULL, opening_cash INTEGER NOT NULL, cashier TEXT,
              closed_at TEXT, counted_cash INTEGER, note TEXT,
              sent_open INTEGER NOT NULL DEFAULT 0, sent_close INTEGER NOT NULL DEFAULT 0, server_id INTEGER, error TEXT);
            CREATE TABLE IF NOT EXISTS sales (
              key TEXT PRIMARY KEY, shift_key TEXT NOT NULL, at TEXT NOT NULL, local_no INTEGER NOT NULL, body TEXT NOT NULL,
              total INTEGER NOT NULL, method TEXT NOT NULL, offline INTEGER NOT NULL DEFAULT 0,
              sent INTEGER NOT NULL DEFAULT 0, server_id INTEGER, server_no INTEGER, error TEXT, failed INTEGER NOT NULL DEFAULT 0,
              cancelled INTEGER NOT NULL DEFAULT 0, cancel_sent INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS sales_shift ON sales (shift_key);
            CREATE INDEX IF NOT EXISTS sales_sent ON sales (sent, failed);
            CREATE TABLE IF NOT EXISTS products (
              id INTEGER PRIMARY KEY AUTOINCREMENT, key TEXT NOT NULL UNIQUE, barcode TEXT NOT NULL, name TEXT NOT NULL, price INTEGER NOT NULL,
              at TEXT NOT NULL, sent INTEGER NOT NULL DEFAULT 0, server_id INTEGER, error TEXT, failed INTEGER NOT NULL DEFAULT 0);
            """);
    }

    /// <summary>
    /// Taking the lock makes Dispose wait for a call that is still running on the connection.
    /// </summary>
    public void Dispose()
    {
        lock (_lock) { _db.Dispose(); }
    }

    /// <summary>
    /// One connection is shared by every method and is only used while _lock is held.
    /// </summary>
    private readonly SqliteConnection _db;
    private readonly object _lock = new();

    /// <summary>
    /// Exec and Rows take no lock themselves, so callers must already hold _lock. A null value is
    /// bound as DBNull.Value and is stored as SQL NULL.
    /// </summary>
    private void Exec(string sql, params (string, object?)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) { cmd.Parameters.AddWithValue(k, v ?? DBNull.Value); }
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads every row into a dictionary keyed by column name, with SQL NULL turned into null.
    /// INTEGER columns come back as long, which is why callers use Convert.ToInt64 and
    /// Convert.ToInt32.
    /// </summary>
    private List<Dictionary<string, object?>> Rows(string sql, params (string, object?)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) { cmd.Parameters.AddWithValue(k, v ?? DBNull.Value); }
        using var reader = cmd.ExecuteReader();
        var rows = new List<Dictionary<string, object?>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            rows.Add(row);
        }
        return rows;
    }

    // --- Einstellungen -------------------------------------------------

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SybeNix.device-key.v1");

    /// <summary>
    /// Returns null when the key is absent or the stored value is not text.
    /// </summary>
    public string? Get(string key)
    {
        lock (_lock)
        {
            return Rows("SELECT v FROM settings WHERE k=$k", ("$k", key)).FirstOrDefault()?["v"] as string;
        }
    }

    /// <summary>
    /// Upsert in one statement: it inserts a new key or overwrites the value of an existing one.
    /// </summary>
    public void Set(string key, string value)
    {
        lock (_lock)
        {
            Exec("INSERT INTO settings(k,v) VALUES($k,$v) ON CONFLICT(k) DO UPDATE SET v=excluded.v",
                ("$k", key), ("$v", value));
        }
    }

    public void Remove(string key)
    {
        lock (_lock) { Exec("DELETE FROM settings WHERE k=$k", ("$k", key)); }
    }

    /// <summary>Der Gerätekey: verschlüsselt (DPAPI), nie im Klartext.</summary>
    public string? DeviceKey
    {
        // Returns null when nothing is stored, the value is empty, or decoding fails (bad base64,
        // or DPAPI data for another Windows user), because the catch swallows every error.
        // Unprotect works only with the same Entropy bytes used by the setter.
        get
        {
            var sealed_ = Get("device_key");
            if (string.IsNullOrEmpty(sealed_)) { return null; }
            try
            {
                var plain = ProtectedData.Unprotect(
                    Convert.FromBase64String(sealed_), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }
        // Null deletes the setting. Otherwise the UTF-8 bytes are protected for the current
        // Windows user and stored as base64.
        set
        {
            if (value is null) { Remove("device_key"); return; }
            var sealed_ = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
            Set("device_key", Convert.ToBase64String(sealed_));
        }
    }

    // --- Schicht -------------------------------------------------------

    /// <summary>Die noch nicht abgegebene Schicht (höchstens eine). Die oberste Sperre.</summary>
    public Dictionary<string, object?>? OpenShift()
    {
        // opened_at comes from Now(), a fixed-width UTC text, so string order matches time order
        // and the newest open shift comes first.
        lock (_lock)
        {
            return Rows("SELECT * FROM shifts WHERE closed_at IS NULL ORDER BY opened_at DESC LIMIT 1")
                .FirstOrDefault();
        }
    }

    public Dictionary<string, object?>? Shift(string key)
    {
        lock (_lock)
        {
            return Rows("SELECT * FROM shifts WHERE key=$k", ("$k", key)).FirstOrDefault();
        }
    }

    /// <summary>
    /// The check and the insert run under one lock, so two calls cannot both open a shift. When a
    /// shift is already open, LocalError("shift_open") is thrown and nothing is written. The row is
    /// read back, so the defaults such as sent_open=0 are included.
    /// </summary>
    public Dictionary<string, object?> StartShift(string? cashier, long openingCash)
    {
        lock (_lock)
        {
            // Prüfung und Anlage unter demselben Schloss: es gibt höchstens eine offene Schicht.
            if (Rows("SELECT key FROM shifts WHERE closed_at IS NULL").Count > 0)
            {
                throw new LocalError("shift_open");
            }
            var key = NewKey();
            Exec("""
                INSERT INTO shifts(key, opened_at, opening_cash, cashier) VALUES($k,$t,$c,$n)
                """, ("$k", key), ("$t", Now()), ("$c", openingCash), ("$n", cashier));
            return Rows("SELECT * FROM shifts WHERE key=$k", ("$k", key)).First();
        }
    }

    /// <summary>
    /// Only closes a shift that is still open. An unknown or already closed key changes nothing and
    /// reports nothing. Once closed_at is set, the shift counts as pending until sent_close is 1.
    /// </summary>
    public void EndShift(string key, long? counted, string? note)
    {
        lock (_lock)
        {
            Exec("""
                UPDATE shifts SET closed_at=$t, counted_cash=$c, note=$n
                WHERE key=$k AND closed_at IS NULL
                """, ("$t", Now()), ("$c", counted), ("$n", note), ("$k", key));
        }
    }

    /// <summary>
    /// Newest first, at most n rows.
    /// </summary>
    public List<Dictionary<string, object?>> RecentShifts(int n)
    {
        lock (_lock)
        {
            return Rows("SELECT * FROM shifts ORDER BY opened_at DESC LIMIT " + n);
        }
    }

    // --- Verkauf -------------------------------------------------------

    public Dictionary<string, object?> AddSale(string shiftKey, JsonObject body,
        long total, string method, bool offline)
    {
        lock (_lock)
        {
            var key = NewKey();
            var at = Now();
            // local_no runs across all sales of all shifts. If the highest is 41, the new sale
            // gets 42, and an empty table gives 1. It is computed under the lock, so two calls
            // never get the same number.
            var next = Convert.ToInt64(Rows("SELECT COALESCE(MAX(local_no),0)+1 AS n FROM sales").First()["n"]);
            // The caller's body is changed in place, and these four fields overwrite any fields of
            // the same name. The stored text is what NextBatch later sends unchanged.
            body["key"] = key;
            body["shift"] = shiftKey;
            body["at"] = at;
            body["offline"] = offline;
            Exec("""
                INSERT INTO sales(key, shift_key, at, local_no, body, total, method, offline)
                VALUES($k,$s,$t,$no,$b,$tot,$m,$o)
                """, ("$k", key), ("$s", shiftKey), ("$t", at), ("$no", next),
                ("$b", body.ToJsonString()), ("$tot", total), ("$m", method),
                ("$o", offline ? 1 : 0));
            return Rows("SELECT * FROM sales WHERE key=$k", ("$k", key)).First();
        }
    }

    /// <summary>
    /// Newest sale first, by local_no.
    /// </summary>
    public List<Dictionary<string, object?>> ShiftSales(string shiftKey)
    {
        lock (_lock)
        {
            return Rows("SELECT * FROM sales WHERE shift_key=$s ORDER BY local_no DESC",
                ("$s", shiftKey));
        }
    }

    public Dictionary<string, object?>? Sale(string key)
    {
        lock (_lock)
        {
            return Rows("SELECT * FROM sales WHERE key=$k", ("$k", key)).FirstOrDefault();
        }
    }

    /// <summary>
    /// Returns true only when a sale that was not yet cancelled gets flipped. An unknown key or a
    /// second cancel returns false. The cancel then waits in the outbox until cancel_sent is 1.
    /// </summary>
    public bool CancelSale(string key)
    {
        lock (_lock)
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "UPDATE sales SET cancelled=1 WHERE key=$k AND cancelled=0";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteNonQuery() == 1;
        }
    }

    // --- Artikel -------------------------------------------------------

    /// <summary>Liegt der Barcode schon in der Outbox, wird der wartende Antrag zurückgegeben.</summary>
    public Dictionary<string, object?> AddProduct(string barcode, string? name, long price)
    {
        lock (_lock)
        {
            var pending = Rows("SELECT * FROM products WHERE barcode=$b AND sent=0 AND failed=0",
                ("$b", barcode)).FirstOrDefault();
            if (pending is not null)
            {
                return pending;
            }
            var key = NewKey();
            Exec("""
                INSERT INTO products(key, barcode, name, price, at) VALUES($k,$b,$n,$p,$t)
                """, ("$k", key), ("$b", barcode), ("$n", name), ("$p", price), ("$t", Now()));
            return Rows("SELECT * FROM products WHERE key=$k", ("$k", key)).First();
        }
    }

    /// <summary>
    /// Queue order by id, the same order NextBatch uses.
    /// </summary>
    public List<Dictionary<string, object?>> WaitingProducts()
    {
        lock (_lock)
        {
            return Rows("SELECT * FROM products WHERE sent=0 AND failed=0 ORDER BY id");
        }
    }

    // --- Out-Box -------------------------------------------------------

    public int Pending()
    {
        // Sums four queues. A shift counts once even if both its open and its close are unsent.
        // Cancels of failed sales are not counted.
        lock (_lock)
        {
            var n = Rows("""
                SELECT
                  (SELECT COUNT(*) FROM sales WHERE sent=0 AND failed=0) +
                  (SELECT COUNT(*) FROM products WHERE sent=0 AND failed=0) +
                  (SELECT COUNT(*) FROM sales WHERE cancelled=1 AND cancel_sent=0 AND failed=0) +
                  (SELECT COUNT(*) FROM shifts WHERE sent_open=0 OR (closed_at IS NOT NULL AND sent_close=0)) AS n
                """).First()["n"];
            return Convert.ToInt32(n);
        }
    }

    /// <summary>
    /// Counts only sales and products, because shifts have no failed flag.
    /// </summary>
    public int Failed()
    {
        lock (_lock)
        {
            var n = Rows("SELECT (SELECT COUNT(*) FROM sales WHERE failed=1) + (SELECT COUNT(*) FROM products WHERE failed=1) AS n").First()["n"];
            return Convert.ToInt32(n);
        }
    }

    /// <summary>Das nächste Paket: Verkäufe die am längsten warten, Storno nur zu einem
    /// Verkauf der im Paket ist oder schon im Server liegt.</summary>
    public JsonObject NextBatch()
    {
        // Takes at most 100 of the oldest unsent sales. A cancel is included only if its sale is
        // already sent or is among those same 100, so the server always has the sale before its
        // cancel. Example: sale 7 is unsent and cancelled, so it and its cancel travel together.
        // Cancels of failed sales never go.
        lock (_lock)
        {
            var sales = Rows("""
                SELECT key, shift_key, body FROM sales WHERE sent=0 AND failed=0
                ORDER BY local_no LIMIT 100
                """);
            var cancels = Rows("""
                SELECT key, shift_key FROM sales WHERE cancelled=1 AND cancel_sent=0 AND failed=0
                AND (sent=1 OR key IN (SELECT key FROM sales WHERE sent=0 AND failed=0 ORDER BY local_no LIMIT 100))
                LIMIT 100
                """);
            // Shift heads are needed for every shift referenced by a sale or cancel in the batch,
            // plus up to 20 shifts with an unsent open or close. The set removes duplicates, and
            // only 20 heads are taken.
            var shiftKeys = new HashSet<string>();
            foreach (var s in sales) { shiftKeys.Add((string)s["shift_key"]!); }
            foreach (var c in cancels) { shiftKeys.Add((string)c["shift_key"]!); }
            foreach (var s in Rows("""
                SELECT key FROM shifts WHERE sent_open=0 OR (closed_at IS NOT NULL AND sent_close=0) LIMIT 20
                """))
            { shiftKeys.Add((string)s["key"]!); }

            var shifts = new JsonArray();
            foreach (var sk in shiftKeys.Take(20))
            {
                var shift = Rows("SELECT * FROM shifts WHERE key=$k", ("$k", sk)).FirstOrDefault();
                // A missing shift row is skipped and gets no head.
                if (shift is null) { continue; }
                var head = new JsonObject
                {
                    ["key"] = sk,
                    ["opened_at"] = (string)shift["opened_at"]!,
                    ["opening_cash"] = Convert.ToInt64(shift["opening_cash"]),
                    ["cashier"] = (string?)shift["cashier"],
                };
                // Vollständig NUR wenn kein Verkauf der Schicht mehr in der Box steht —
                // sonst lehnt der Server die Bilanz ab und die Schicht steckt für immer in
                // der Box (real eingetreten: ein ungesendeter Verkauf + Schließen).
                var pending = Convert.ToInt64(Rows("""
                    SELECT COUNT(*) AS n FROM sales WHERE shift_key=$k AND failed=0
                    AND (sent=0 OR (cancelled=1 AND cancel_sent=0))
                    """, ("$k", sk)).First()["n"]);
                // pending counts this shift's sales that are unsent or have an unsent cancel, and
                // inBatch counts those carried now, a sale in both sales and cancels once. Example:
                // a closed shift with 2 unsent sales, both in this batch, gives 2 <= 2, so the
                // closing fields are sent.
                var inBatch = sales.Count(x => (string)x["shift_key"]! == sk)
                    + cancels.Count(x => (string)x["shift_key"]! == sk && !sales.Any(y => (string)y["key"]! == (string)x["key"]!));
                // Without the closing fields the head only reports the opening. Apply then does
                // not set sent_close, so the shift stays queued and is tried again later.
                if (shift["closed_at"] is not null && pending <= inBatch)
                {
                    head["closed_at"] = (string)shift["closed_at"]!;
                    head["counted_cash"] = shift["counted_cash"] is null
                        ? null : Convert.ToInt64(shift["counted_cash"]);
                    head["note"] = (string?)shift["note"];
                }
                shifts.Add(head);
            }

            // At most 50 product requests, in queue order.
            var products = Rows("SELECT key, barcode, name, price FROM products WHERE sent=0 AND failed=0 ORDER BY id LIMIT 50");
            // The sales array parses the stored body text back into JSON, and cancels carry only
            // the key. Apply needs this exact object, because it reads the shift heads to decide
            // sent_close.
            return new JsonObject
            {
                ["products"] = new JsonArray(products.Select(p => new JsonObject
                {
                    ["key"] = (string)p["key"]!, ["barcode"] = (string)p["barcode"]!,
                    ["name"] = (string)p["name"]!, ["price"] = Convert.ToInt64(p["price"]),
                }).ToArray()),
                ["shifts"] = shifts,
                ["sales"] = new JsonArray(sales.Select(s => JsonNode.Parse((string)s["body"]!)!).ToArray()),
                ["cancels"] = new JsonArray(cancels.Select(c => new JsonObject { ["key"] = (string)c["key"]! }).ToArray()),
            };
        }
    }

    /// <summary>
    /// All updates from one answer are committed together. If an exception is thrown before Commit,
    /// disposing the transaction rolls them back.
    /// </summary>
    public void Apply(JsonObject batch, JsonObject answer)
    {
        lock (_lock)
        {
            using var tx = _db.BeginTransaction();

            // Fehlt der Artikel-Block in der Antwort ganz, kennt der Server keine Artikel
            // (server_old): die gesendeten Artikel gelten als dauerhaft gescheitert.
            if (answer["products"] is null)
            {
                foreach (var p in batch["products"]?.AsArray() ?? new JsonArray())
                {
                    Exec("UPDATE products SET error='server_old', failed=1 WHERE key=$k",
                        ("$k", (string)p!["key"]!));
                }
            }
            // ok stores the server id and clears the error. Otherwise the error is kept and failed
            // is set only for codes listed in PermanentProduct. Any other code leaves the item
            // queued for the next batch.
            foreach (var p in answer["products"]?.AsArray() ?? new JsonArray())
            {
                var key = (string)p!["key"]!;
                if ((bool)(p["ok"] ?? false))
                {
                    Exec("UPDATE products SET sent=1, server_id=$id, error=NULL WHERE key=$k",
                        ("$id", (long?)p["id"]), ("$k", key));
                }
                else
                {
                    Exec("UPDATE products SET error=$e, failed=$f WHERE key=$k",
                        ("$e", (string?)p["error"]), ("$f", PermanentProduct((string?)p["error"]) ? 1 : 0), ("$k", key));
                }
            }

            // ok always sets sent_open, and sets sent_close only if the head sent in this batch
            // carried closed_at. A shift closed after the batch was built keeps sent_close=0 and
            // goes again. A failure only records the error, so the shift stays queued.
            foreach (var s in answer["shifts"]?.AsArray() ?? new JsonArray())
            {
                var key = (string)s!["key"]!;
                if ((bool)(s["ok"] ?? false))
                {
                    var sent = batch["shifts"]!.AsArray().FirstOrDefault(x => (string)x!["key"]! == key);
                    Exec("UPDATE shifts SET sent_open=1, server_id=$id, error=NULL WHERE key=$k",
                        ("$id", (long?)s["id"]), ("$k", key));
                    if (sent?["closed_at"] is not null)
                    {
                        Exec("UPDATE shifts SET sent_close=1 WHERE key=$k", ("$k", key));
                    }
                }
                else
                {
                    Exec("UPDATE shifts SET error=$e WHERE key=$k", ("$e", (string?)s["error"]), ("$k", key));
                }
            }
            // ok stores the server's id and number. A failure is marked failed only for the codes
            // in Permanent, so other errors are resent.
            foreach (var s in answer["sales"]?.AsArray() ?? new JsonArray())
            {
                var key = (string)s!["key"]!;
                if ((bool)(s["ok"] ?? false))
                {
                    Exec("UPDATE sales SET sent=1, server_id=$id, server_no=$no, error=NULL WHERE key=$k",
                        ("$id", (long?)s["id"]), ("$no", (long?)s["number"]), ("$k", key));
                }
                else
                {
                    Exec("UPDATE sales SET error=$e, failed=$f WHERE key=$k",
                        ("$e", (string?)s["error"]), ("$f", Permanent((string?)s["error"]) ? 1 : 0), ("$k", key));
                }
            }
            // A failed cancel writes its error into the sale's error column but leaves cancel_sent
            // and failed unchanged, so the cancel is retried with the next batch.
            foreach (var c in answer["cancels"]?.AsArray() ?? new JsonArray())
            {
                var key = (string)c!["key"]!;
                if ((bool)(c["ok"] ?? false))
                {
                    Exec("UPDATE sales SET cancel_sent=1 WHERE key=$k", ("$k", key));
                }
                else
                {
                    Exec("UPDATE sales SET error=$e WHERE key=$k", ("$e", (string?)c["error"]), ("$k", key));
                }
            }
            tx.Commit();
        }
    }

    /// <summary>Kein Neuversuch wird gelingen: dauerhaft gescheitert, nicht stumm wiederholen.</summary>
    public static bool Permanent(string? error) =>
        error is "sync.bad_money" or "sync.bad_lines" or "sync.bad_key" or "pos.cash_short";

    /// <summary>
    /// Product counterpart to Permanent. Any other code, including null, returns false, so the
    /// request is retried.
    /// </summary>
    public static bool PermanentProduct(string? error) =>
        error is "sync.bad_product" or "pos.need_name" or "error.price" or "barcode.taken" or "error.products_limit";

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, used as the key for shifts, sales and
    /// products.
    /// </summary>
    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>Dieselbe Textform wie time.rs::to_iso8601, damit Paket und Server dasselbe lesen.</summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    public static Dictionary<string, object?> Clean(Dictionary<string, object?> row) => row;

    /// <summary>
    /// Serialises any value into a JsonNode with the default serializer options.
    /// </summary>
    public static JsonNode? ToJson(object? value) => JsonSerializer.SerializeToNode(value);
}

/// <summary>Ein fachlicher Fehler, bei dem nichts gespeichert wird.</summary>
public sealed class LocalError(string code) : Exception(code);
