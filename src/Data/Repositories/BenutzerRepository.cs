/*
 * Reads and updates rows of the benutzer table through a shared Npgsql data source, matching user
 * names without regard to case. SetLockedTpAsync builds on GetByUsernameAsync: it first loads the
 * user, refuses when a lock is already set, and then writes the partner key against the name
 * exactly as stored.
 */
using Npgsql;
using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public class BenutzerRepository
{
    private readonly NpgsqlDataSource _db;

    public BenutzerRepository(NpgsqlDataSource db) => _db = db;

    /// <summary>
    /// Compares LOWER on both sides, so "Meier" and "meier" find the same row. With no match it
    /// returns null, and only the first row read is used. Nullable text columns become empty
    /// strings, and a NULL lockedtp becomes 0, which callers read as "no lock".
    /// </summary>
    public async Task<Benutzer?> GetByUsernameAsync(string benutzername)
    {
        await using var cmd = _db.CreateCommand(@"
SELECT key, benutzername, kennwort, rechte, vorname, nachname, lockedtp, email, tel, fax
FROM benutzer WHERE LOWER(benutzername) = LOWER(@benutzername)");
        cmd.Parameters.AddWithValue("benutzername", benutzername);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new Benutzer
        {
            Key = reader.GetInt64(0),
            Benutzername = reader.GetString(1),
            Kennwort = reader.GetString(2),
            Rechte = reader.IsDBNull(3) ? "" : reader.GetString(3),
            Vorname = reader.IsDBNull(4) ? "" : reader.GetString(4),
            Nachname = reader.IsDBNull(5) ? "" : reader.GetString(5),
            LockedTp = reader.IsDBNull(6) ? 0 : Convert.ToInt64(reader.GetValue(6)),
            Email = reader.IsDBNull(7) ? "" : reader.GetString(7),
            Tel = reader.IsDBNull(8) ? "" : reader.GetString(8),
            Fax = reader.IsDBNull(9) ? "" : reader.GetString(9)
        };
    }

    /// <summary>
    /// Overwrites all five contact fields in one statement, so callers must pass the current values
    /// of fields they want to keep. A name with no matching row changes nothing and raises no
    /// error.
    /// </summary>
    public async Task UpdateProfileAsync(string benutzername, string vorname, string nachname, string email, string tel, string fax)
    {
        await using var cmd = _db.CreateCommand(@"
UPDATE benutzer
SET vorname = @vorname, nachname = @nachname, email = @email, tel = @tel, fax = @fax
WHERE LOWER(benutzername) = LOWER(@benutzername)");
        cmd.Parameters.AddWithValue("vorname", vorname);
        cmd.Parameters.AddWithValue("nachname", nachname);
        cmd.Parameters.AddWithValue("email", email);
        cmd.Parameters.AddWithValue("tel", tel);
        cmd.Parameters.AddWithValue("fax", fax);
        cmd.Parameters.AddWithValue("benutzername", benutzername);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Sperrt den Benutzer für genau einen Tauschpartner. Gibt true bei Erfolg zurück.</summary>
    public async Task<bool> SetLockedTpAsync(string benutzername, long? tpKey)
    {
        // Returns false, without writing, when the user is missing or already has a nonzero
        // lockedtp.
        var user = await GetByUsernameAsync(benutzername);
        if (user == null) return false;
        if (user.LockedTp != 0) return false; // schon gesperrt

        // The name as stored in the row found above, so a differently cased name updates that row.
        await using var cmd = _db.CreateCommand(
            "UPDATE benutzer SET lockedtp = @tp WHERE benutzername = @benutzername");
        // A null partner key is stored as 0, the same value the check above reads as not locked.
        cmd.Parameters.AddWithValue("tp", tpKey ?? 0);
        cmd.Parameters.AddWithValue("benutzername", user.Benutzername);
        await cmd.ExecuteNonQueryAsync();
        return true;
    }
}
