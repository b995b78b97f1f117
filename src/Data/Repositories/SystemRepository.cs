/*
 * Reads settings from the key/value system table: user field setups, the document path and the
 * list of mandatory fields. It also gives suggestion lists for user fields, either from distinct
 * values already in bewegungen_kopf or from the fixed userlist table. CheckDocPathAsync builds on
 * GetDocPathAsync and tests that the folder exists and can be written to. Each query opens its own
 * command on the shared data source.
 */
using Npgsql;
using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public class SystemRepository
{
    private readonly NpgsqlDataSource _db;

    public SystemRepository(NpgsqlDataSource db) => _db = db;

    public async Task<List<UserFieldConfig>> GetUserFieldConfigsAsync()
    {
        // Case-insensitive keys let "UserField1_Active" and "userfield1_active" find the same
        // setting.
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var cmd = _db.CreateCommand(
            "SELECT key, value FROM system WHERE key LIKE 'userfield%'");
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            raw[reader.GetString(0)] = reader.GetString(1);

        var result = new List<UserFieldConfig>();
        // Only fields 1 to 3 are looked at; others in the table are ignored.
        for (int nr = 1; nr <= 3; nr++)
        {
            string p = $"userfield{nr}_";
            // A field counts only when its active value is exactly "1"; missing or any other value
            // skips it.
            if (raw.GetValueOrDefault(p + "active", "0") != "1") continue;
            string name = raw.GetValueOrDefault(p + "name", "").Trim();
            result.Add(new UserFieldConfig
            {
                Nr           = nr,
                Name         = name is { Length: > 0 } ? name : $"Benutzerfeld {nr}",
                FillType     = raw.GetValueOrDefault(p + "filltype", "NoAutoFill"),
                AutoFillType = raw.GetValueOrDefault(p + "autofilltype", "FillGlobal"),
                BoundedUserList = raw.GetValueOrDefault(p + "boundeduserlist", "0") == "1",
                Active       = true,
            });
        }
        return result;
    }

    public async Task<List<string>> GetAutoFillSuggestionsAsync(int fieldNr, string autoFillType, long tpKey, string q)
    {
        // Any field number other than 1 or 2, such as 0 or 7, maps to userfield3; only these fixed
        // names reach the interpolated SQL.
        string col = fieldNr switch { 1 => "userfield1", 2 => "userfield2", _ => "userfield3" };
        var conditions = new List<string>
        {
            $"{col} IS NOT NULL",
            $"{col} <> ''"
        };
        // The partner filter applies only for "FillFromTP" with a positive key and matches either
        // side of a movement; otherwise values from all movements are offered.
        if (autoFillType == "FillFromTP" && tpKey > 0)
            conditions.Add("(tp1_key = @tpKey OR tp2_key = @tpKey)");
        if (!string.IsNullOrWhiteSpace(q))
            conditions.Add($"{col} ILIKE @q");

        string sql = $"""
            SELECT DISTINCT {col}
            FROM bewegungen_kopf
            WHERE {string.Join(" AND ", conditions)}
            ORDER BY {col}
            LIMIT 30
            """;

        await using var cmd = _db.CreateCommand(sql);
        if (autoFillType == "FillFromTP" && tpKey > 0) cmd.Parameters.AddWithValue("tpKey", tpKey);
        // The search text is a substring match, "%q%"; at most 30 distinct values come back.
        if (!string.IsNullOrWhiteSpace(q))             cmd.Parameters.AddWithValue("q", $"%{q}%");

        var result = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    public async Task<List<string>> GetUserListSuggestionsAsync(int fieldNr, string q)
    {
        var conditions = new List<string> { "userfield_number = @nr" };
        if (!string.IsNullOrWhiteSpace(q))
            conditions.Add("value ILIKE @q");

        string sql = $"""
            SELECT value
            FROM userlist
            WHERE {string.Join(" AND ", conditions)}
            ORDER BY value
            LIMIT 30
            """;

        await using var cmd = _db.CreateCommand(sql);
        // The field number is always bound, so the list stays limited to that field even without
        // search text.
        cmd.Parameters.AddWithValue("nr", fieldNr);
        if (!string.IsNullOrWhiteSpace(q)) cmd.Parameters.AddWithValue("q", $"%{q}%");

        var result = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));
        return result;
    }

    public async Task<string> GetDocPathAsync()
    {
        await using var cmd = _db.CreateCommand(
            "SELECT value FROM system WHERE key = 'docpath' LIMIT 1");
        object? val = await cmd.ExecuteScalarAsync();
        // A missing row or non-string value gives an empty string, which CheckDocPathAsync reports
        // as not configured.
        return val as string ?? "";
    }

    public async Task<List<string>> GetMandatoryFieldsAsync()
    {
        await using var cmd = _db.CreateCommand(
            "SELECT value FROM system WHERE key = 'mandatoryfields' LIMIT 1");
        object? val = await cmd.ExecuteScalarAsync();
        string raw = val as string ?? "";
        if (string.IsNullOrWhiteSpace(raw)) return [];
        // Values are split on '|', with empty parts dropped, then trimmed and lowercased, e.g. "A|
        // b ||" gives ["a", "b"].
        return raw.Split('|', StringSplitOptions.RemoveEmptyEntries)
                  .Select(f => f.Trim().ToLowerInvariant())
                  .ToList();
    }

    /// <summary>
    /// Returns the checked path in every case, so the caller can show it next to the error text.
    /// </summary>
    public async Task<(bool Ok, string? Path, string? Error)> CheckDocPathAsync()
    {
        string docPath = await GetDocPathAsync();
        if (string.IsNullOrWhiteSpace(docPath))
            return (false, docPath, "DocPath ist nicht konfiguriert (system-Tabelle, Key: 'docpath').");

        if (!Directory.Exists(docPath))
            return (false, docPath, $"Pfad nicht erreichbar: {docPath}");

        try
        {
            // Writing and then deleting a small file proves write access; any exception on either
            // step becomes the error text.
            string testFile = Path.Combine(docPath, ".pk_write_test");
            await File.WriteAllTextAsync(testFile, "test");
            File.Delete(testFile);
        }
        catch (Exception ex)
        {
            return (false, docPath, $"Kein Schreibzugriff auf {docPath}: {ex.Message}");
        }

        return (true, docPath, null);
    }
}
