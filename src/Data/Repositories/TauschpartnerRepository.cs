/*
 * Finds exchange partners that are neither inactive nor killed, by text term, by group and with
 * one key left out, and loads a single partner by key. The search joins its optional conditions
 * with AND and binds each parameter only when that condition is present. Both queries select the
 * same nine columns in the same order so that one shared mapper can turn each row into a model.
 */
using Npgsql;
using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public class TauschpartnerRepository
{
    private readonly NpgsqlDataSource _db;

    public TauschpartnerRepository(NpgsqlDataSource db) => _db = db;

    public async Task<List<Tauschpartner>> SearchAsync(string term, long excludeKey = 0, long groupKey = 0)
    {
        var conditions = new List<string>
        {
            "inaktiv = 0",
            "killed = 0"
        };

        if (excludeKey > 0)
            conditions.Add("key <> @excludeKey");

        if (!string.IsNullOrWhiteSpace(term))
            conditions.Add("(kurzbez ILIKE @term OR bez1 ILIKE @term OR bez2 ILIKE @term OR refno ILIKE @term)");

        if (groupKey > 0)
            conditions.Add("key IN (SELECT type_key FROM grouprelations WHERE type = 'tp' AND group_key = @groupKey)");

        var where = string.Join(" AND ", conditions);

        var sql = $"""
            SELECT key, kurzbez, refno, bez1, bez2, strasse, land, plz, ort
            FROM tauschpartner
            WHERE {where}
            ORDER BY kurzbez
            LIMIT 100
            """;

        await using var cmd = _db.CreateCommand(sql);
        // These checks must match the condition checks above one for one, or the command names a
        // parameter that was never bound.
        if (excludeKey > 0)
            cmd.Parameters.AddWithValue("excludeKey", excludeKey);
        if (!string.IsNullOrWhiteSpace(term))
            cmd.Parameters.AddWithValue("term", $"%{term}%");
        if (groupKey > 0)
            cmd.Parameters.AddWithValue("groupKey", groupKey);

        var result = new List<Tauschpartner>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(MapRow(reader));

        return result;
    }

    public async Task<List<TpGruppe>> GetGruppenAsync()
    {
        await using var cmd = _db.CreateCommand(
            "SELECT key, name FROM groups WHERE type = 'tp' ORDER BY name");

        var result = new List<TpGruppe>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new TpGruppe { Key = reader.GetInt64(0), Name = reader.GetString(1) });

        return result;
    }

    public async Task<Tauschpartner?> GetByKeyAsync(long key)
    {
        await using var cmd = _db.CreateCommand("""
            SELECT key, kurzbez, refno, bez1, bez2, strasse, land, plz, ort
            FROM tauschpartner WHERE key = @key
            """);
        cmd.Parameters.AddWithValue("key", key);
        await using var reader = await cmd.ExecuteReaderAsync();
        // An unknown key gives null instead of an exception.
        if (!await reader.ReadAsync()) return null;
        return MapRow(reader);
    }

    /// <summary>
    /// Reads by position, so the column order in both SELECT statements must stay key, kurzbez,
    /// refno, bez1, bez2, strasse, land, plz, ort.
    /// </summary>
    private static Tauschpartner MapRow(NpgsqlDataReader r) => new()
    {
        Key     = r.GetInt64(0),
        Kurzbez = r.GetString(1),
        RefNo   = r.GetString(2),
        Bez1    = r.GetString(3),
        Bez2    = r.GetString(4),
        Strasse = r.GetString(5),
        Land    = r.GetString(6),
        Plz     = r.GetString(7),
        Ort     = r.GetString(8),
    };
}
