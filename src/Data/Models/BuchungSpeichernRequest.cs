/*
 * Defines a save request made of two keys, header strings, a signature, rows that each carry a key
 * and two integer amounts, and base64 attachments with file names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PalettenkontoWeb.Data.Models;

public class BuchungSpeichernRequest
{
    public long Tp1Key { get; set; }
    public long Tp2Key { get; set; }
    public string Belegnr { get; set; } = "";
    public string Zeit { get; set; } = "";
    public string Text { get; set; } = "";
    public string SignaturBase64 { get; set; } = "";
    public string Signaturname { get; set; } = "";
    public List<BuchungZeileRequest> Zeilen { get; set; } = new();
    public List<AnhangItem> Anhaenge { get; set; } = new();
    /// <summary>
    /// Built fresh on each read as a list of the attachments' Base64 strings, in attachment order;
    /// JsonIgnore leaves it out of JSON in both directions.
    /// </summary>
    [JsonIgnore]
    public List<string> FotosBase64 => Anhaenge.Select(a => a.Base64).ToList();
    public string UserField1 { get; set; } = "";
    public string UserField2 { get; set; } = "";
    public string UserField3 { get; set; } = "";
}

public class AnhangItem
{
    public string Base64 { get; set; } = "";
    public string Dateiname { get; set; } = "anhang";
}

public class BuchungZeileRequest
{
    public long LtKey { get; set; }
    public int Tp1Lt { get; set; }
    public int Tp2Lt { get; set; }
    public string Bemerkung { get; set; } = "";
}
