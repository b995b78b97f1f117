/*
 * Keeps a table of open sessions: a logon adds a row with tick 0 and hands back its generated key,
 * each heartbeat adds one to that row's tick, and logoff deletes the row. Callers use the key from
 * LogonAsync in every later call. The tick interval comes from the system table with a fallback.
 * Rows whose user name contains '@' can also be removed all at once for that name, or swept when
 * they were never ticked after a time limit.
 */
using Npgsql;

namespace PalettenkontoWeb.Data.Repositories;

public class ConnectionRepository(NpgsqlDataSource db)
{
    public async Task<long> LogonAsync(string benutzername)
    {
        // Unix seconds stored as logon_time; SweepOrphanedConnectionsAsync computes its cutoff the
        // same way, so the two values stay comparable.
        var logonTime = new DateTimeOffset(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc))
            .ToUnixTimeSeconds();

        await using var cmd = db.CreateCommand("""
            INSERT INTO connections (tick, benutzername, logon_time)
            VALUES (0, @benutzername, @logonTime)
            RETURNING key
            """);
        cmd.Parameters.AddWithValue("benutzername", benutzername);
        cmd.Parameters.AddWithValue("logonTime", logonTime);

        // RETURNING key makes the scalar the new row's generated key, which the caller must keep
        // for the later tick, exists and logoff calls.
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt64(result);
    }

    public async Task<bool> ExistsAsync(long connectionKey)
    {
        await using var cmd = db.CreateCommand(
            "SELECT 1 FROM connections WHERE key = @key LIMIT 1");
        cmd.Parameters.AddWithValue("key", connectionKey);

        var result = await cmd.ExecuteScalarAsync();
        // The query yields 1 for a match and no row otherwise, so a null scalar means the key is
        // gone.
        return result != null;
    }

    public async Task IncrementTickAsync(long connectionKey)
    {
        await using var cmd = db.CreateCommand(
            "UPDATE connections SET tick = tick + 1 WHERE key = @key");
        cmd.Parameters.AddWithValue("key", connectionKey);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> GetTickIntervallAsync()
    {
        await using var cmd = db.CreateCommand(
            "SELECT value FROM system WHERE key = 'dbcheckintervall'");
        var result = await cmd.ExecuteScalarAsync();
        // Only a string that parses to a positive int is used, so a missing row, "abc" or "0" all
        // give the 30-second default.
        if (result is string s && int.TryParse(s, out var sec) && sec > 0)
            return sec;
        return 30;
    }

    public async Task LogoffAsync(long connectionKey)
    {
        await using var cmd = db.CreateCommand(
            "DELETE FROM connections WHERE key = @key");
        cmd.Parameters.AddWithValue("key", connectionKey);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteUserConnectionsAsync(string benutzername)
    {
        // Nur Web-Connections (Benutzer@DeviceId)
        if (!benutzername.Contains('@')) return;

        await using var cmd = db.CreateCommand(
            "DELETE FROM connections WHERE benutzername = @benutzername");
        cmd.Parameters.AddWithValue("benutzername", benutzername);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<ConnectionEntry>> GetAllConnectionsAsync()
    {
        await using var cmd = db.CreateCommand(
            "SELECT key, tick, benutzername FROM connections");

        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<ConnectionEntry>();
        while (await reader.ReadAsync())
            result.Add(new ConnectionEntry(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2)));
        return result;
    }

    public async Task<int> SweepOrphanedConnectionsAsync(int thresholdSek)
    {
        var cutoff = new DateTimeOffset(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc))
            .ToUnixTimeSeconds() - thresholdSek;

        // Deletes only rows never ticked (tick 0), logged on before the cutoff, with '@' in the
        // name; e.g. threshold 120 at now 1000 gives cutoff 880, so a row from 870 goes and one
        // from 900 stays.
        await using var cmd = db.CreateCommand("""
            DELETE FROM connections
             WHERE tick = 0
               AND logon_time < @threshold
               AND benutzername LIKE '%@%'
            """);
        cmd.Parameters.AddWithValue("threshold", cutoff);
        // The affected row count is the number of swept connections.
        return await cmd.ExecuteNonQueryAsync();
    }

    public record ConnectionEntry(long Key, long Tick, string Benutzername);
}
