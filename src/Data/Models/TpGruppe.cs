/*
 * Plain key and name pair, with the name empty by default.
 */
namespace PalettenkontoWeb.Data.Models;

public class TpGruppe
{
    public long Key { get; set; }
    public string Name { get; set; } = "";
}
