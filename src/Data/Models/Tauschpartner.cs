/*
 * Holds a partner's key, reference and address fields, and turns the address into display lines.
 */
using System.Collections.Generic;
using System.Linq;

namespace PalettenkontoWeb.Data.Models;

public class Tauschpartner
{
    public long Key { get; set; }
    public string Kurzbez { get; set; } = "";
    public string RefNo { get; set; } = "";
    public string Bez1 { get; set; } = "";
    public string Bez2 { get; set; } = "";
    public string Strasse { get; set; } = "";
    public string Land { get; set; } = "";
    public string Plz { get; set; } = "";
    public string Ort { get; set; } = "";

    /// <summary>
    /// Builds up to four trimmed lines, skipping any blank name or street field, with the city line
    /// last.
    /// </summary>
    public List<string> AdressZeilen()
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(Bez1)) lines.Add(Bez1.Trim());
        if (!string.IsNullOrWhiteSpace(Bez2)) lines.Add(Bez2.Trim());
        if (!string.IsNullOrWhiteSpace(Strasse)) lines.Add(Strasse.Trim());

        // Joins country, postcode and town with single spaces and drops blank parts, so Land "",
        // Plz "12345", Ort "Town" gives "12345 Town".
        var city = string.Join(" ", new[] { Land.Trim(), Plz.Trim(), Ort.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        if (!string.IsNullOrWhiteSpace(city))
            lines.Add(city);

        return lines;
    }
}
