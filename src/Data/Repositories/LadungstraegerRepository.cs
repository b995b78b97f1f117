/*
 * Looks up load carrier items that are neither inactive nor killed, optionally narrowed by a text
 * term and a group, and lists the load carrier groups to pick from. The search builds its WHERE
 * clause from a list of conditions joined with AND and adds each matching parameter only when its
 * condition was added. Results are sorted by short name and capped at 100 rows.
 */
using Npgsql;
using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public class LadungstraegerRepository(NpgsqlDataSource db)
{
    public async Task<List<Ladungstraeger>> SearchAsync(string term = "", long groupKey = 0)
    {
        var conditions = new List<string>
        {
            "inaktiv = 0",
            "killed = 0"
        };

        if (!string.IsNullOrWhiteSpace(term))
            conditions.Add("(kurzbez ILIKE @term OR bez1 ILIKE @term OR bez2 ILIKE @term)");

        if (groupKey > 0)
            conditions.Add("key IN (SELECT type_key FROM grouprelations WHERE type = 'lt' AND group_key = @groupKey)");

        var where = string.Join(" AND ", conditions);

        var sql = $"""
            SELECT key, kurzbez, bez1, bez2, COALESCE(image,''), price, weight
            FROM ladungstraeger
            WHERE {where}
            ORDER BY kurzbez
            LIMIT 100
            """;

        await using var cmd = db.CreateCommand(sql);
        // These parameter checks must mirror the condition checks above, or the SQL names a
        // parameter that was never supplied; e.g. term "euro" becomes "%euro%", a substring match.
        if (!string.IsNullOrWhiteSpace(term))
            cmd.Parameters.AddWithValue("term", $"%{term}%");
        if (groupKey > 0)
            cmd.Parameters.AddWithValue("groupKey", groupKey);

        var result = new List<Ladungstraeger>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            result.Add(new Ladungstraeger
            {
                Key     = reader.GetInt64(0),
                Kurzbez = reader.GetString(1),
                Bez1    = reader.GetString(2),
                Bez2    = reader.GetString(3),
                Image   = reader.GetString(4),
                Price   = reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                Weight  = reader.IsDBNull(6) ? null : reader.GetDecimal(6),
            });
        }
        return result;
    }

    public async Task<List<TpGruppe>> GetGruppenAsync()
    {
        await using var cmd = db.CreateCommand("""
            SELECT key, name FROM groups
            WHERE type = 'lt'
            ORDER BY name
            """);

        var result = new List<TpGruppe>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new TpGruppe { Key = reader.GetInt64(0), Name = reader.GetString(1) });
        return result;
    }
}
