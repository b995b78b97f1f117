/*
 * Holds one stock row: a value per key pair, with an optional minimum.
 */
namespace PalettenkontoWeb.Data.Models;

public class BestandZeile
{
    public long TpKey { get; set; }
    public long LtKey { get; set; }
    public string LadungstraegerBez { get; set; } = "";
    public long Value { get; set; }
    public long? MinValue { get; set; }
}
