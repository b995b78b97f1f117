/*
 * Reads stock per exchange partner and the recent movement history of one load carrier, each from
 * a single parameterized query. Movements come from the header and line tables, with the quantity
 * taken from whichever side of the header the partner stands on.
 */
using Npgsql;
using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public class BestandRepository
{
    private readonly NpgsqlDataSource _db;

    public BestandRepository(NpgsqlDataSource db) => _db = db;

    /// <summary>
    /// Returns one row per load carrier the partner holds, sorted by carrier short name. An unknown
    /// partner gives an empty list, and a NULL minvalue stays null.
    /// </summary>
    public async Task<List<BestandZeile>> GetForTauschpartnerAsync(long tpKey)
    {
        await using var cmd = _db.CreateCommand(@"
SELECT b.tp_key, b.lt_key, l.kurzbez, b.value, b.minvalue
FROM bestand b
JOIN ladungstraeger l ON l.key = b.lt_key
WHERE b.tp_key = @tpKey
ORDER BY l.kurzbez");
        cmd.Parameters.AddWithValue("tpKey", tpKey);

        var result = new List<BestandZeile>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new BestandZeile
            {
                TpKey = reader.GetInt64(0),
                LtKey = reader.GetInt64(1),
                LadungstraegerBez = reader.GetString(2),
                Value = reader.GetInt64(3),
                MinValue = reader.IsDBNull(4) ? null : reader.GetInt64(4)
            });
        }
        return result;
    }

    /// <summary>
    /// Returns at most the ten newest movements of one carrier where the partner is either tp1 or
    /// tp2. The CASE takes tp1_lt when the partner is tp1 and tp2_lt otherwise, so for a header
    /// with tp1 5 and tp2 9, partner 9 gets tp2_lt.
    /// </summary>
    public async Task<List<(DateTime Zeit, int MengeAnTp, string Bemerkung)>> GetLetzteBewegungenAsync(long tpKey, long ltKey)
    {
        await using var cmd = _db.CreateCommand(@"
SELECT k.zeit, CASE WHEN k.tp1_key = @tpKey THEN b.tp1_lt ELSE b.tp2_lt END AS menge, b.bemerkung
FROM bewegungen b
JOIN bewegungen_kopf k ON k.key = b.bewegungen_kopf_key
WHERE b.lt_key = @ltKey AND (k.tp1_key = @tpKey OR k.tp2_key = @tpKey)
ORDER BY k.zeit DESC
LIMIT 10");
        cmd.Parameters.AddWithValue("tpKey", tpKey);
        cmd.Parameters.AddWithValue("ltKey", ltKey);

        var result = new List<(DateTime, int, string)>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // zeit may arrive either as a timestamp or as Unix seconds; seconds are converted to
            // local time.
            var raw = reader.GetValue(0);
            DateTime zeit = raw is DateTime dt
                ? dt
                : DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(raw)).LocalDateTime;
            result.Add((zeit, reader.GetInt32(1), reader.IsDBNull(2) ? "" : reader.GetString(2)));
        }
        return result;
    }
}
