/*
 * Handles login and logout for the page. A post first checks a lockout keyed by the typed name and
 * client IP, then looks up the user, checks the password, and requires a non-zero LockedTp and a
 * booking right. On success it opens a connection keyed by "name@device", where the device id
 * comes from the client IP. Any older connection with that key is removed first, and TickService
 * is told about the new one. The result is written as claims into an authentication cookie. Logout
 * rebuilds the same key from the name and device_id claims, closes the connection and clears the
 * cookie.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PalettenkontoWeb.Data.Repositories;
using PalettenkontoWeb.Services;

namespace PalettenkontoWeb.Pages;

public class LoginModel : PageModel
{
    private readonly BenutzerRepository _benutzerRepo;
    private readonly TauschpartnerRepository _tauschpartnerRepo;
    private readonly ConnectionRepository _connectionRepo;
    private readonly IPasswordVerifier _passwordVerifier;
    private readonly ILogger<LoginModel> _logger;

    public LoginModel(
        BenutzerRepository benutzerRepo,
        TauschpartnerRepository tauschpartnerRepo,
        ConnectionRepository connectionRepo,
        IPasswordVerifier passwordVerifier,
        ILogger<LoginModel> logger)
    {
        _benutzerRepo = benutzerRepo;
        _tauschpartnerRepo = tauschpartnerRepo;
        _connectionRepo = connectionRepo;
        _passwordVerifier = passwordVerifier;
        _logger = logger;
    }

    [BindProperty]
    public string Benutzername { get; set; } = string.Empty;

    [BindProperty]
    public string Kennwort { get; set; } = string.Empty;

    [BindProperty]
    public bool AngemeldetBleiben { get; set; }

    public string? Fehler { get; set; }
    public bool KeinHauptpartner { get; set; }
    public bool KeineBuchungsrechte { get; set; }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Lockout-Prüfung VOR Passwort-Vergleich (spart DB-Last).
        var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        // IstGesperrt returns the seconds left on a lock for this name and IP pair. Any positive
        // value ends the attempt before the database lookup.
        var restSek = LoginSchutz.IstGesperrt(Benutzername, clientIp);
        if (restSek > 0)
        {
            _logger.LogWarning("Login blockiert: Benutzer='{Benutzer}' IP={IP} — gesperrt für weitere {Sekunden}s (zu viele Fehlversuche)",
                Benutzername, clientIp, restSek);
            // Rounds up to whole minutes. For example, 90 seconds gives 90/60+1 = 2, and exactly
            // 120 seconds gives 3.
            Fehler = $"Zu viele fehlgeschlagene Versuche. Bitte in {restSek / 60 + 1} Minute(n) erneut versuchen.";
            return Page();
        }

        _logger.LogInformation("Login-Versuch: Benutzer='{Benutzer}' IP={IP} AngemeldetBleiben={Stay}",
            Benutzername, clientIp, AngemeldetBleiben);

        var benutzer = await _benutzerRepo.GetByUsernameAsync(Benutzername);

        // Generische Fehlermeldung für "Benutzer unbekannt" und "Passwort falsch" — verhindert
        // Username-Enumeration. Brute-Force-Zähler gilt für beide Fälle gleichermaßen.
        if (benutzer == null || !_passwordVerifier.Verify(Kennwort, benutzer.Kennwort))
        {
            // Unknown users and wrong passwords both count as failures. The return value is the
            // number of attempts left, and 0 is logged as the moment the lock takes effect.
            var rest = LoginSchutz.FehlversuchRegistrieren(Benutzername, clientIp);
            if (rest == 0)
            {
                _logger.LogWarning("Login fehlgeschlagen: Benutzer='{Benutzer}' IP={IP} — KONTO GESPERRT für 15 Minuten (5 Fehlversuche erreicht)",
                    Benutzername, clientIp);
            }
            else
            {
                _logger.LogWarning("Login fehlgeschlagen: Benutzer='{Benutzer}' IP={IP} — noch {Rest} Versuche bis Sperre",
                    Benutzername, clientIp, rest);
            }
            Fehler = "Benutzername oder Kennwort falsch.";
            return Page();
        }

        // Erfolg: Zähler für diese Kombination löschen.
        LoginSchutz.ErfolgVerbuchen(benutzer.Benutzername, clientIp);

        // The password is already accepted here, but no cookie or connection is created. The page
        // shows the KeinHauptpartner flag instead of the Fehler text.
        if (benutzer.LockedTp == 0)
        {
            _logger.LogWarning("Login blockiert: Benutzer='{Benutzer}' — kein Haupt-Tauschpartner festgelegt (lockedtp=0)",
                benutzer.Benutzername);
            KeinHauptpartner = true;
            return Page();
        }

        _logger.LogInformation("Login-Rechtepruefung: Benutzer='{Benutzer}' rechte=[{Rechte}]",
            benutzer.Benutzername, benutzer.Rechte);

        if (!HatBuchungsrechte(benutzer.Rechte))
        {
            _logger.LogWarning("Login abgewiesen: Benutzer='{Benutzer}' — Buchungsrechte fehlen (rightGroupTransaction,rightCreate,1 nicht gefunden)",
                benutzer.Benutzername);
            KeineBuchungsrechte = true;
            return Page();
        }

        // A missing partner record does not block login. The name and address claims then hold
        // empty strings.
        var hauptTp = await _tauschpartnerRepo.GetByKeyAsync(benutzer.LockedTp);
        var hauptTpKurzbez = hauptTp?.Kurzbez ?? string.Empty;
        // The address lines are joined with '|' so they fit into one claim value.
        var hauptTpAdresse = hauptTp is not null
            ? string.Join("|", hauptTp.AdressZeilen())
            : string.Empty;

        var deviceId = GetDeviceIdFromIP(HttpContext.Connection.RemoteIpAddress);
        var connectionUser = $"{benutzer.Benutzername}@{deviceId}";

        // Alte Session derselben Kombination wegräumen (Re-Login auf demselben Gerät)
        await _connectionRepo.DeleteUserConnectionsAsync(connectionUser);
        TickService.UnregisterSession(connectionUser);

        long connKey = await _connectionRepo.LogonAsync(connectionUser);

        // Registration can only happen after LogonAsync, because the key it stores is the one
        // LogonAsync returns.
        TickService.RegisterSession(connectionUser, connKey);

        _logger.LogInformation("Login erfolgreich: Benutzer='{Benutzer}' DeviceId={Device} ConnectionUser={ConnUser} ConnectionKey={ConnKey} AngemeldetBleiben={Stay}",
            benutzer.Benutzername, deviceId, connectionUser, connKey, AngemeldetBleiben);

        // Logout rebuilds the connection user from the Name and device_id claims, so both must
        // stay in the cookie.
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, benutzer.Benutzername),
            new("rechte", benutzer.Rechte),
            new("lockedtp", benutzer.LockedTp.ToString()),
            new("haupttpname", hauptTpKurzbez),
            new("haupttpadresse", hauptTpAdresse),
            new("connectionkey", connKey.ToString()),
            new("device_id", deviceId),
            new("server_token", ServerInstanceToken.Value)
        };

        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        // Only "stay signed in" makes the cookie persistent, for 30 days. Otherwise ExpiresUtc is
        // null and the cookie handler's own expiry applies.
        var authProps = new AuthenticationProperties
        {
            IsPersistent = AngemeldetBleiben,
            ExpiresUtc = AngemeldetBleiben ? DateTimeOffset.UtcNow.AddDays(30) : null
        };

        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identity),
            authProps);

        return RedirectToPage("/Buchung");
    }

    public async Task<IActionResult> OnPostLogoutAsync()
    {
        // An anonymous request gives an empty name and "unknown" as device id. The lookup then
        // normally finds no key.
        var username = User.Identity?.Name ?? "";
        var deviceId = User.Claims.FirstOrDefault(c => c.Type == "device_id")?.Value ?? "unknown";
        var connectionUser = $"{username}@{deviceId}";
        // The key comes from the TickService registration, not from the connectionkey claim. It is
        // null once that session has been unregistered.
        var connectionKey = TickService.GetConnectionKey(connectionUser);

        _logger.LogInformation("Logout: Benutzer='{Benutzer}' DeviceId={Device} ConnectionUser={ConnUser} ConnectionKey={ConnKey}",
            username, deviceId, connectionUser, connectionKey);

        if (connectionKey is not null)
        {
            await _connectionRepo.LogoffAsync(connectionKey.Value);
            TickService.UnregisterSession(connectionUser);
            _logger.LogInformation("Logout erfolgreich: Connection {ConnKey} gelöscht", connectionKey.Value);
        }
        else
        {
            _logger.LogWarning("Logout: Keine aktive Connection für {ConnUser} gefunden — evtl. bereits abgelaufen",
                connectionUser);
        }

        // Sign-out runs in both branches, so the cookie is cleared even when no connection was
        // found.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return RedirectToPage("/Login");
    }

    /// <summary>
    /// Expects ';'-separated groups of the form "group,key,value,key,value…". It returns true only
    /// when a rightGroupTransaction group pairs rightCreate with exactly "1". For example,
    /// "rightGroupTransaction,rightRead,1,rightCreate,1;" yields the pairs (rightRead,1) and
    /// (rightCreate,1), so the result is true.
    /// </summary>
    private static bool HatBuchungsrechte(string rechte)
    {
        if (string.IsNullOrWhiteSpace(rechte)) return false;

        // rechtePalettenbuchung: rightGroupTransaction,rightCreate,1;
        var paare = rechte.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var paar in paare)
        {
            var teile = paar.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // A group needs at least a name and one more entry to be considered.
            if (teile.Length < 2) continue;
            if (!teile[0].Equals("rightGroupTransaction", StringComparison.OrdinalIgnoreCase)) continue;

            // The bound Length-1 keeps i+1 in range. A trailing key without a value is skipped.
            for (int i = 1; i < teile.Length - 1; i += 2)
            {
                // Keys and values are trimmed, but the group name above is compared untrimmed.
                var schluessel = teile[i].Trim();
                var wert = teile[i + 1].Trim();
                if (schluessel.Equals("rightCreate", StringComparison.OrdinalIgnoreCase) && wert == "1")
                    return true;
            }
        }
        return false;
    }

    private static string GetDeviceIdFromIP(IPAddress? ip)
    {
        // Without a remote address, for example an in-process request, all such logins share
        // "local".
        if (ip == null) return "local";

        var ipString = ip.ToString();

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var parts = ipString.Split('.');
            // IPv4 keeps only the last octet. Hosts in different subnets that share it get the
            // same device id.
            if (parts.Length == 4) return $"ip{parts[3]}";
            return $"ip{ipString.Replace(".", "")}";
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv6 uses the last ':' group. "::1" ends in "1" and maps to "local", as does an
            // address ending in "::". For "fe80::abcd" the result is "ipabcd".
            var parts = ipString.Split(':');
            var lastPart = parts[^1];
            if (string.IsNullOrEmpty(lastPart) || lastPart == "1") return "local";
            return $"ip{lastPart}";
        }

        // Address families other than IPv4 and IPv6 also map to "local".
        return "local";
    }
}
