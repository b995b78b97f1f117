namespace PalettenkontoWeb.Services;

/// <summary>
/// What the layout shows of the configured database, e.g. "palettenkonto@dbserver".
/// </summary>
public record AppInfo(string DbLabel);
