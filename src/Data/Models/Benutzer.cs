namespace PalettenkontoWeb.Data.Models;

/// <summary>
/// A row of the benutzer table; LockedTp is the user's main exchange partner, 0 when none is set.
/// </summary>
public class Benutzer
{
    public long Key { get; set; }
    public string Benutzername { get; set; } = "";
    public string Kennwort { get; set; } = "";
    public string Rechte { get; set; } = "";
    public string Vorname { get; set; } = "";
    public string Nachname { get; set; } = "";
    public long LockedTp { get; set; }
    public string Email { get; set; } = "";
    public string Tel { get; set; } = "";
    public string Fax { get; set; } = "";
}
