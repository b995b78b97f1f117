/*
 * Plain record with a short and two long descriptions, optional price and weight, and an image
 * string.
 */
namespace PalettenkontoWeb.Data.Models;

public class Ladungstraeger
{
    public long Key { get; set; }
    public string Kurzbez { get; set; } = "";
    public string Bez1 { get; set; } = "";
    public string Bez2 { get; set; } = "";
    public decimal? Price { get; set; }
    public decimal? Weight { get; set; }
    public string Image { get; set; } = "";
}
