namespace PalettenkontoWeb.Services;

/// <summary>
/// Statischer Token, generiert bei Server-Start.
/// Bei Neustart ändert sich der Token automatisch → alle Sessions werden invalidiert.
/// </summary>
public static class ServerInstanceToken
{
    /// <summary>
    /// Set once per process as 32 hex digits without hyphens ("N" format).
    /// </summary>
    public static readonly string Value = Guid.NewGuid().ToString("N");
}
