/*
 * Stores a booking as one header row plus one line row per load carrier movement, with an optional
 * signature, all inside one transaction. The booking is read back as a BuchungDetail via three
 * queries on one connection. Times are kept as Unix seconds: writes relabel the clock value as UTC
 * before converting, and reads convert the seconds back to local time. BuchungDetail and
 * BuchungDetailZeile are the plain result objects filled by GetBuchungDetailAsync.
 */
using Npgsql;
using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public class BuchungRepository
{
    private readonly NpgsqlDataSource _db;

    public BuchungRepository(NpgsqlDataSource db) => _db = db;

    /// <summary>
    /// SpecifyKind only relabels the value and does not shift it, so a local 12:00 is stored as the
    /// seconds of 12:00 UTC, whatever the Kind of the input.
    /// </summary>
    private static long ToUnixTimestamp(DateTime dt)
        => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeSeconds();

    /// <summary>
    /// Parses with RoundtripKind and then relabels the result as UTC. A null or unparsable string
    /// falls back to the current UTC time instead of failing.
    /// </summary>
    private static long ToUnixTimestamp(string zeitStr)
    {
        if (DateTime.TryParse(zeitStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            return new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)).ToUnixTimeSeconds();
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Order matters here: validate, insert the header to obtain its key, insert the nonzero lines
    /// under that key, verify that at least one line exists, add the signature, and commit. Any
    /// exception thrown before CommitAsync leaves the transaction uncommitted, and disposing it
    /// rolls everything back. Returns the new header key.
    /// </summary>
    public async Task<long> SaveBuchungAsync(BuchungSpeichernRequest req, string benutzername)
    {
        if (req.Zeilen == null || req.Zeilen.Count == 0)
            throw new InvalidOperationException("Bitte mindestens eine Ladungsträger-Bewegung erfassen.");

        var now = DateTime.Now;
        var tsZeit = ToUnixTimestamp(req.Zeit);         // Belegdatum (aus Client)
        // Creation time is set to the server's clock, independent of the client-supplied document
        // date above.
        var tsCreateTime = ToUnixTimestamp(now);         // Erstellungszeitpunkt des Datensatzes

        await using var conn = await _db.OpenConnectionAsync();
        await using var tx = await conn.BeginTransactionAsync();

        long kopfKey;

        await using (var cmd = new NpgsqlCommand(@"INSERT INTO bewegungen_kopf
    (belegnr, text, zeit, tp1_key, tp2_key,
     create_user, create_time, edit_user, edit_time,
     userfield1, userfield2, userfield3)
VALUES
    (@belegnr, @text, @zeit, @tp1_key, @tp2_key,
     @create_user, @create_time, @edit_user, @edit_time,
     @uf1, @uf2, @uf3)
RETURNING key", conn, tx))
        {
            cmd.Parameters.AddWithValue("belegnr",      req.Belegnr ?? "");
            cmd.Parameters.AddWithValue("text",         req.Text ?? "");
            cmd.Parameters.AddWithValue("zeit",         tsZeit);
            cmd.Parameters.AddWithValue("tp1_key",      req.Tp1Key);
            cmd.Parameters.AddWithValue("tp2_key",      req.Tp2Key);
            cmd.Parameters.AddWithValue("create_user",  benutzername);
            cmd.Parameters.AddWithValue("create_time",  tsCreateTime);
            cmd.Parameters.AddWithValue("edit_user",    benutzername);
            cmd.Parameters.AddWithValue("edit_time",    tsCreateTime);
            cmd.Parameters.AddWithValue("uf1",          req.UserField1 ?? "");
            cmd.Parameters.AddWithValue("uf2",          req.UserField2 ?? "");
            cmd.Parameters.AddWithValue("uf3",          req.UserField3 ?? "");
            // RETURNING key yields the generated header key, which all later inserts reference.
            kopfKey = Convert.ToInt64(await cmd.ExecuteScalarAsync());
        }

        foreach (var zeile in req.Zeilen)
        {
            // A line is skipped only when both sides are 0; a line such as (3, 0) is still stored.
            // Both multiplier columns are fixed at 1.
            if (zeile.Tp1Lt == 0 && zeile.Tp2Lt == 0) continue;

            await using var cmd = new NpgsqlCommand(@"INSERT INTO bewegungen
    (bewegungen_kopf_key, lt_key, tp1_lt, tp1_lt_multi, tp2_lt, tp2_lt_multi, bemerkung)
VALUES
    (@kopf_key, @lt_key, @tp1_lt, 1, @tp2_lt, 1, @bemerkung)", conn, tx);
            cmd.Parameters.AddWithValue("kopf_key", kopfKey);
            cmd.Parameters.AddWithValue("lt_key",   zeile.LtKey);
            cmd.Parameters.AddWithValue("tp1_lt",   zeile.Tp1Lt);
            cmd.Parameters.AddWithValue("tp2_lt",   zeile.Tp2Lt);
            cmd.Parameters.AddWithValue("bemerkung", zeile.Bemerkung ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        // Because only all-zero lines are skipped, a count of 0 means every submitted line was
        // zero. For example, lines (0,0) and (0,0) insert nothing, so the header inserted above is
        // rolled back and the caller gets an exception.
        await using (var cmd = new NpgsqlCommand(
            "SELECT COUNT(*) FROM bewegungen WHERE bewegungen_kopf_key = @k", conn, tx))
        {
            cmd.Parameters.AddWithValue("k", kopfKey);
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 0)
            {
                await tx.RollbackAsync();
                throw new InvalidOperationException("Alle Bewegungszeilen hatten Wert 0 — Buchung wurde nicht gespeichert.");
            }
        }

        // A blank or whitespace-only signature stores no signaturen row.
        if (!string.IsNullOrWhiteSpace(req.SignaturBase64))
        {
            await using var cmd = new NpgsqlCommand(@"INSERT INTO signaturen (bewegungen_kopf_key, signatur, signaturname)
VALUES (@kopf_key, @signatur, @signaturname)", conn, tx);
            cmd.Parameters.AddWithValue("kopf_key",      kopfKey);
            cmd.Parameters.AddWithValue("signatur",       req.SignaturBase64);
            cmd.Parameters.AddWithValue("signaturname",   req.Signaturname ?? "");
            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
        return kopfKey;
    }

    /// <summary>
    /// Returns null when no header with this key exists.
    /// </summary>
    public async Task<long?> GetBuchungTp1KeyAsync(long kopfKey)
    {
        await using var cmd = _db.CreateCommand("SELECT tp1_key FROM bewegungen_kopf WHERE key = @key");
        cmd.Parameters.AddWithValue("key", kopfKey);
        var result = await cmd.ExecuteScalarAsync();
        return result == null ? null : Convert.ToInt64(result);
    }

    /// <summary>
    /// Runs three queries one after another on a single connection. Each reader is disposed before
    /// the next command starts, because a Npgsql connection allows only one open reader at a time.
    /// The inner joins mean that a header whose partner rows are missing yields null, just like an
    /// unknown key.
    /// </summary>
    public async Task<BuchungDetail?> GetBuchungDetailAsync(long kopfKey)
    {
        await using var conn = await _db.OpenConnectionAsync();

        BuchungDetail? detail = null;

        await using (var cmd = new NpgsqlCommand(@"SELECT k.key, k.zeit, k.text, k.create_user,
       k.userfield1, k.userfield2, k.userfield3,
       t1.key, t1.kurzbez, t1.bez1, t1.bez2, t1.strasse, t1.land, t1.plz, t1.ort,
       t2.key, t2.kurzbez, t2.bez1, t2.bez2, t2.strasse, t2.land, t2.plz, t2.ort
FROM bewegungen_kopf k
JOIN tauschpartner t1 ON k.tp1_key = t1.key
JOIN tauschpartner t2 ON k.tp2_key = t2.key
WHERE k.key = @key", conn))
        {
            cmd.Parameters.AddWithValue("key", kopfKey);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                detail = new BuchungDetail
                {
                    Key = r.GetInt64(0),
                    Zeit = DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(1)).LocalDateTime,
                    Text = r.IsDBNull(2) ? "" : r.GetString(2),
                    CreateUser = r.IsDBNull(3) ? "" : r.GetString(3),
                    UserField1 = r.IsDBNull(4) ? "" : r.GetString(4),
                    UserField2 = r.IsDBNull(5) ? "" : r.GetString(5),
                    UserField3 = r.IsDBNull(6) ? "" : r.GetString(6),
                    Tp1 = new Tauschpartner
                    {
                        Key = r.GetInt64(7), Kurzbez = r.GetString(8), Bez1 = r.GetString(9),
                        Bez2 = r.GetString(10), Strasse = r.GetString(11), Land = r.GetString(12),
                        Plz = r.GetString(13), Ort = r.GetString(14)
                    },
                    Tp2 = new Tauschpartner
                    {
                        Key = r.GetInt64(15), Kurzbez = r.GetString(16), Bez1 = r.GetString(17),
                        Bez2 = r.GetString(18), Strasse = r.GetString(19), Land = r.GetString(20),
                        Plz = r.GetString(21), Ort = r.GetString(22)
                    }
                };
            }
        }

        // Stops here so that the signature and line queries run only for an existing header.
        if (detail == null) return null;

        // Only the first signature row is read. Without one, SignaturBase64 and Signaturname keep
        // their empty defaults.
        await using (var cmd = new NpgsqlCommand(@"SELECT signatur, signaturname FROM signaturen
WHERE bewegungen_kopf_key = @key LIMIT 1", conn))
        {
            cmd.Parameters.AddWithValue("key", kopfKey);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                detail.SignaturBase64 = r.IsDBNull(0) ? "" : r.GetString(0);
                detail.Signaturname = r.IsDBNull(1) ? "" : r.GetString(1);
            }
        }

        // Sorting by the line key returns lines in insertion order, which SaveBuchungAsync follows
        // from the request.
        await using (var cmd = new NpgsqlCommand(@"SELECT b.lt_key, lt.kurzbez, lt.bez1, b.tp1_lt, b.tp2_lt, b.bemerkung
FROM bewegungen b
JOIN ladungstraeger lt ON b.lt_key = lt.key
WHERE b.bewegungen_kopf_key = @key
ORDER BY b.key", conn))
        {
            cmd.Parameters.AddWithValue("key", kopfKey);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                detail.Zeilen.Add(new BuchungDetailZeile
                {
                    LtKey = r.GetInt64(0),
                    LtKurzbez = r.GetString(1),
                    LtBez1 = r.GetString(2),
                    Tp1Lt = r.GetInt32(3),
                    Tp2Lt = r.GetInt32(4),
                    Bemerkung = r.IsDBNull(5) ? "" : r.GetString(5)
                });
            }
        }

        return detail;
    }
}

/// <summary>
/// Everything is initialized to empty values, so a detail without a signature or lines still has
/// usable non-null properties.
/// </summary>
public class BuchungDetail
{
    public long Key { get; set; }
    public DateTime Zeit { get; set; }
    public string Text { get; set; } = "";
    public string CreateUser { get; set; } = "";
    public string UserField1 { get; set; } = "";
    public string UserField2 { get; set; } = "";
    public string UserField3 { get; set; } = "";
    public string Signaturname { get; set; } = "";
    public string SignaturBase64 { get; set; } = "";
    public Tauschpartner Tp1 { get; set; } = new Tauschpartner();
    public Tauschpartner Tp2 { get; set; } = new Tauschpartner();
    /// <summary>
    /// Starts as an empty list so GetBuchungDetailAsync can Add to it directly.
    /// </summary>
    public List<BuchungDetailZeile> Zeilen { get; set; } = new List<BuchungDetailZeile>();
}

public class BuchungDetailZeile
{
    public long LtKey { get; set; }
    public int Tp1Lt { get; set; }
    public int Tp2Lt { get; set; }
    public string LtKurzbez { get; set; } = "";
    public string LtBez1 { get; set; } = "";
    public string Bemerkung { get; set; } = "";
}
