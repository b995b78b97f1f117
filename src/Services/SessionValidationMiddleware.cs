using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using PalettenkontoWeb.Data.Repositories;

namespace PalettenkontoWeb.Services;

/// <summary>
/// Middleware die bei JEDEM Request prüft:
/// 1. Ungültiger Server-Token (Server-Neustart) → Logout + Redirect
/// 2. Session nicht in TickService registriert (Timeout) → Re-Registration
/// </summary>
public class SessionValidationMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<SessionValidationMiddleware> _logger;

    public SessionValidationMiddleware(RequestDelegate next, ILogger<SessionValidationMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Only authenticated requests are checked; anonymous ones pass straight to the next handler.
    /// </summary>
    public async Task InvokeAsync(HttpContext ctx)
    {
        if (ctx.User.Identity?.IsAuthenticated ?? false)
        {
            var claimValue = ctx.User.Claims.FirstOrDefault(c => c.Type == "server_token")?.Value;

            // A missing claim gives null, which never equals the token, so cookies without
            // server_token are signed out too.
            if (claimValue != ServerInstanceToken.Value)
            {
                _logger.LogInformation("Session invalidiert: Benutzer='{Benutzer}' — Server-Token mismatch (Server-Neustart?)",
                    ctx.User.Identity?.Name);
                await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
                // Returns without calling the next handler, so this request ends with the
                // redirect.
                ctx.Response.Redirect("/Login");
                return;
            }

            // Prüfen ob die Session im TickService registriert ist.
            // Wenn nicht (z.B. nach Browser-Reload bei Inaktivität länger als
            // einige Ticks), Session re-registrieren, statt den User auszuloggen.
            var benutzername = ctx.User.Identity?.Name;
            // A missing device_id becomes "unknown", which the condition below excludes from
            // re-registration.
            var deviceId = ctx.User.Claims.FirstOrDefault(c => c.Type == "device_id")?.Value ?? "unknown";
            // Same "name@device" key that TickService uses; the '@' is how stale detection
            // recognises web connections.
            var connectionUser = benutzername + "@" + deviceId;

            if (!string.IsNullOrEmpty(benutzername) && !string.IsNullOrEmpty(deviceId) && deviceId != "unknown" && !TickService.IsRegistered(connectionUser))
            {
                // Session war nach Timeout entfernt — alte Connection in DB löschen,
                // dann neu registrieren.
                try
                {
                    _logger.LogInformation("Re-Registration: Benutzer='{Benutzer}' DeviceId={Device} — Session war abgelaufen, wird re-registriert",
                        benutzername, deviceId);
                    var connRepo = ctx.RequestServices.GetRequiredService<ConnectionRepository>();
                    // Old rows are deleted first so the user ends up with one connection row under
                    // the new key.
                    await connRepo.DeleteUserConnectionsAsync(connectionUser);
                    var newKey = await connRepo.LogonAsync(connectionUser);
                    TickService.RegisterSession(connectionUser, newKey);
                    _logger.LogInformation("Re-Registration erfolgreich: Benutzer='{Benutzer}' ConnectionKey={Key}",
                        benutzername, newKey);
                }
                catch (Exception ex)
                {
                    // A failure is only logged and the request continues. The next request
                    // retries, since the session is still unregistered.
                    _logger.LogError(ex, "Re-Registration fehlgeschlagen: Benutzer='{Benutzer}'", benutzername);
                }
            }
        }
        await _next(ctx);
    }
}
