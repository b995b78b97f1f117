namespace PalettenkontoWeb.Data.Models;

/// <summary>
/// Profile fields sent to POST /api/benutzer/profil; a missing field is stored as an empty string.
/// </summary>
public class BenutzerProfilRequest
{
    public string? Vorname { get; set; }
    public string? Nachname { get; set; }
    public string? Email { get; set; }
    public string? Tel { get; set; }
    public string? Fax { get; set; }
}
