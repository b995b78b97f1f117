/*
 * Settings for one numbered user field: a name, two fill-mode strings with defaults, and two
 * flags.
 */
namespace PalettenkontoWeb.Data.Models;

public class UserFieldConfig
{
    public int Nr { get; set; }
    public string Name { get; set; } = "";
    public string FillType { get; set; } = "NoAutoFill";
    public string AutoFillType { get; set; } = "FillGlobal";
    public bool Active { get; set; }
    public bool BoundedUserList { get; set; }
}
