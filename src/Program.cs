/*
 * Starts a web app with Razor Pages and a JSON API that runs in one of two modes, decided once at
 * startup by whether a connection string is configured. With no connection string it serves only
 * setup pages and two setup endpoints, which test a PostgreSQL connection and write
 * appsettings.Local.json. With a connection string it registers the PostgreSQL data source,
 * repositories, cookie sign-in, a session middleware and authorized endpoints for bookings,
 * profiles, searches, logo handling and session heartbeat or logout. Service registration, the
 * middleware pipeline and endpoint mapping all branch on the same isFirstRun flag, so the three
 * places must stay in step. After the server starts, the console prints a LAN URL and a text QR
 * code for phones.
 */
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Hosting.WindowsServices;
using System.IO;
using Npgsql;
using PalettenkontoWeb.Data.Models;
using PalettenkontoWeb.Data.Repositories;
using PalettenkontoWeb.Services;

var builder = WebApplication.CreateBuilder(args);

// Als Windows-Dienst laufen (auch als Konsole möglich)
if (OperatingSystem.IsWindows())
{
    builder.Host.UseWindowsService();
}

// Lokale Konfiguration laden (überschreibt appsettings.json)
builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true);

var connectionString = builder.Configuration.GetConnectionString("Palettenkonto") ?? "";
// A value made only of whitespace also counts as missing. The flag is computed only once, so a
// connection string written later by /api/setup/save takes effect only after a restart, even
// though the local file is reloaded on change.
var isFirstRun = string.IsNullOrWhiteSpace(connectionString);

if (!isFirstRun)
{
    // Datenbank nur registrieren wenn bereits konfiguriert
    builder.Services.AddSingleton(_ => NpgsqlDataSource.Create(connectionString));

    // Splits the connection string into key/value pairs with case-insensitive keys, splitting each
    // part only at its first '='. For example, "Host=db1;Database=pk;Password=a=b" yields Password
    // → "a=b", and parts without '=' are dropped. A key that appears twice in any casing makes
    // ToDictionary throw here at startup.
    var kvMap = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Trim().Split('=', 2))
        .Where(p => p.Length == 2)
        .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
    // Builds a display label such as "pk@db1" from the pairs above, with "?" for any missing part,
    // so a string with neither key gives "?@?".
    var dbLabel = $"{kvMap.GetValueOrDefault("Database", "?")}@{kvMap.GetValueOrDefault("Host", "?")}";

    // AppInfo is also registered in the first-run branch, so anything resolving it works in both
    // modes.
    builder.Services.AddSingleton(_ => new AppInfo(dbLabel));
    // These repositories are scoped, so each request gets its own instances. They exist only in
    // configured mode, so every endpoint that injects them must stay inside the configured branch
    // below.
    builder.Services.AddScoped<TauschpartnerRepository>();
    builder.Services.AddScoped<LadungstraegerRepository>();
    builder.Services.AddScoped<BenutzerRepository>();
    builder.Services.AddScoped<BuchungRepository>();
    builder.Services.AddScoped<BelegService>();
    builder.Services.AddScoped<ConnectionRepository>();
    builder.Services.AddScoped<SystemRepository>();
    builder.Services.AddSingleton<IPasswordVerifier, CodeStringPasswordVerifier>();
    // Besides running as a hosted service, TickService is called through static members by the
    // heartbeat and logout endpoints below.
    builder.Services.AddHostedService<TickService>();
}
else
{
    builder.Services.AddSingleton(_ => new AppInfo("nicht konfiguriert"));
}

// Cookie-Auth — kein statischer Timeout
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        // Both unauthenticated and forbidden requests are sent to the login page.
        options.LoginPath             = "/Login";
        options.AccessDeniedPath      = "/Login";
        // A null MaxAge makes this a browser-session cookie with no Max-Age attribute. The ticket
        // still carries the handler's default expiry, and because sliding renewal is off, activity
        // never pushes that expiry forward.
        options.Cookie.MaxAge         = null;
        options.SlidingExpiration     = false;
    });

builder.Services.AddAuthorization();
builder.Services.AddRazorPages();

// JSON: Case-insensitive für alle API-Endpunkte
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.PropertyNameCaseInsensitive = true;
});

// Port aus Config lesen für AnyIP-Binding (Handy-Zugriff über LAN)
var webPort = 5080;
var portUrl = builder.Configuration["Kestrel:Endpoints:Http:Url"];
if (!string.IsNullOrEmpty(portUrl) && Uri.TryCreate(portUrl, UriKind.Absolute, out var portUri))
    webPort = portUri.Port;
else
{
    // Alternativ: Port direkt als Zahl
    var portRaw = builder.Configuration["Kestrel:Endpoints:Http:Port"];
    // The Port key is read only when Url is absent or not an absolute URI. A non-numeric or
    // non-positive value leaves the default of 5080.
    if (int.TryParse(portRaw, out var pr) && pr > 0) webPort = pr;
}

builder.WebHost.ConfigureKestrel(o =>
{
    // Because configured endpoints are not loaded, the Url setting supplies only the port number,
    // and its host part, such as [::], has no effect.
    o.ConfigurationLoader = null; // verhindert doppeltes Laden der URL aus appsettings
    // Binds plain HTTP on every IPv4 and IPv6 interface. No HTTPS endpoint is set up here.
    o.ListenAnyIP(webPort);
    // The limit is 52,428,800 bytes and applies to every request. The logo upload enforces its own
    // smaller limit of 2 MB.
    o.Limits.MaxRequestBodySize = 50 * 1024 * 1024; // 50 MB für Foto-Upload
});
var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error");
    app.UseHsts();
}

// Static files come before authentication, so css, js and img requests are answered without a
// sign-in. Authentication must run before the setup redirect and the session middleware so that
// ctx.User is filled, and authorization runs after both.
app.UseStaticFiles();
app.UseRouting();
app.UseAuthentication();

// Setup-Weiterleitung bei erster Ausführung
if (isFirstRun)
{
    // In first-run mode every path outside the listed prefixes is answered with a 302 to /Setup.
    // For example, "/Buchung" is redirected, while "/css/site.css" and "/Setup" pass, which keeps
    // /Setup itself from looping. The match is a prefix test, so "/SetupX" also passes.
    app.Use(async (ctx, next) =>
    {
        // A null path value becomes "", which matches no prefix and is therefore redirected.
        var path = ctx.Request.Path.Value ?? "";
        if (!path.StartsWith("/Setup", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("/css",  StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("/js",   StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith("/img",  StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.Redirect("/Setup");
            return;
        }
        await next();
    });
}
else
{
    // Runs only in configured mode, after authentication has set ctx.User and before authorization
    // checks endpoints.
    app.UseMiddleware<SessionValidationMiddleware>();
}

app.UseAuthorization();

// Root → Buchung weiterleiten (auth challenge übernimmt Login)
app.Use(async (ctx, next) =>
{
    // In first-run mode this never fires, because the setup middleware has already redirected "/"
    // to /Setup.
    if (ctx.Request.Path == "/" || ctx.Request.Path == "")
    {
        ctx.Response.Redirect("/Buchung");
        return;
    }
    await next();
});

app.MapRazorPages();

// ── API-Endpunkte ────────────────────────────────────────────────────────────

if (!isFirstRun)
{
    // The user name comes from the cookie identity. The JSON property named ip carries that user
    // name, and a name with no matching record gives 404.
    app.MapGet("/api/me", async (HttpContext ctx, BenutzerRepository benutzerRepo) =>
    {
        var benutzername = ctx.User.Identity?.Name ?? "";
        var b  = await benutzerRepo.GetByUsernameAsync(benutzername);
        return b is null
            ? Results.NotFound()
            : Results.Ok(new { ip = b.Benutzername, lockedTp = b.LockedTp });
    }).RequireAuthorization();

    app.MapGet("/api/benutzer/profil", async (HttpContext ctx, BenutzerRepository benutzerRepo) =>
    {
        var benutzername = ctx.User.Identity?.Name ?? "";
        var b  = await benutzerRepo.GetByUsernameAsync(benutzername);
        return b is null
            ? Results.NotFound()
            : Results.Ok(new
            {
                benutzername = b.Benutzername,
                vorname      = b.Vorname,
                nachname     = b.Nachname,
                email        = b.Email,
                tel          = b.Tel,
                fax          = b.Fax,
            });
    }).RequireAuthorization();

    // The profile being updated is always the signed-in user's own, taken from the cookie. Each
    // field arrives trimmed, and an omitted or null field is passed as an empty string rather than
    // being left out.
    app.MapPost("/api/benutzer/profil", async (
        BenutzerProfilRequest req,
        HttpContext ctx,
        BenutzerRepository benutzerRepo) =>
    {
        var benutzername = ctx.User.Identity?.Name ?? "";
        await benutzerRepo.UpdateProfileAsync(benutzername,
            req.Vorname?.Trim()  ?? "",
            req.Nachname?.Trim() ?? "",
            req.Email?.Trim()    ?? "",
            req.Tel?.Trim()      ?? "",
            req.Fax?.Trim()      ?? "");
        return Results.Ok();
    }).RequireAuthorization();

    // Absent filters are passed on as "" and 0.
    app.MapGet("/api/tauschpartner/search", async (
        string? q, long? excludeKey, long? groupKey, TauschpartnerRepository repo) =>
        Results.Ok(await repo.SearchAsync(q ?? "", excludeKey ?? 0, groupKey ?? 0))).RequireAuthorization();

    app.MapGet("/api/tauschpartner/gruppen", async (TauschpartnerRepository repo) =>
        Results.Ok(await repo.GetGruppenAsync())).RequireAuthorization();

    app.MapGet("/api/ladungstraeger/search", async (string? q, long? groupKey, LadungstraegerRepository repo) =>
        Results.Ok(await repo.SearchAsync(q ?? "", groupKey ?? 0))).RequireAuthorization();

    app.MapGet("/api/ladungstraeger/gruppen", async (LadungstraegerRepository repo) =>
        Results.Ok(await repo.GetGruppenAsync())).RequireAuthorization();

    app.MapPost("/api/buchung/save", async (
        BuchungSpeichernRequest request, HttpContext ctx, BuchungRepository repo, BenutzerRepository benutzerRepo) =>
    {
        // The endpoint requires authorization, so the "web" fallback applies only if an
        // authenticated identity has no name.
        var benutzername = ctx.User.Identity?.Name ?? "web";
        var benutzerLocked = await benutzerRepo.GetByUsernameAsync(benutzername);
        // Without a main exchange partner (LockedTp of 0 or no user record), nothing is saved and
        // the client gets 400.
        if (benutzerLocked is null || benutzerLocked.LockedTp == 0)
            return Results.BadRequest(new { message = "Kein Haupt-Tauschpartner festgelegt." });

        // The partner key sent by the client is always overwritten with the user's locked partner,
        // so a client cannot book for another partner.
        request.Tp1Key = benutzerLocked.LockedTp; // Tp1 IMMER gelockter User → serverseitige Validierung

        // Pflichtfelder-Validierung
        var systemRepo = ctx.RequestServices.GetRequiredService<SystemRepository>();
        // The configured keys are matched against the literal lower-case names below. For example,
        // with "belegnr" and "text" required and an empty Text, the reply is 400 with "Bitte alle
        // Pflichtfelder ausfüllen: Buchungstext".
        var pflichtfelder = await systemRepo.GetMandatoryFieldsAsync();
        var fehlende = new List<string>();
        if (pflichtfelder.Contains("belegnr") && string.IsNullOrWhiteSpace(request.Belegnr))
            fehlende.Add("Belegnummer");
        if (pflichtfelder.Contains("text") && string.IsNullOrWhiteSpace(request.Text))
            fehlende.Add("Buchungstext");
        if (pflichtfelder.Contains("userfield1") && string.IsNullOrWhiteSpace(request.UserField1))
            fehlende.Add("Benutzerfeld 1");
        if (pflichtfelder.Contains("userfield2") && string.IsNullOrWhiteSpace(request.UserField2))
            fehlende.Add("Benutzerfeld 2");
        if (pflichtfelder.Contains("userfield3") && string.IsNullOrWhiteSpace(request.UserField3))
            fehlende.Add("Benutzerfeld 3");
        if (fehlende.Count > 0)
            return Results.BadRequest(new { message = "Bitte alle Pflichtfelder ausfüllen: " + string.Join(", ", fehlende) });

        try
        {
            var logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("BuchungSave");
            var remoteIp = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // Only the length of the signature data is logged, not its content.
            logger.LogInformation("Buchung empfangen: Benutzer='{Benutzer}' IP={IP} Tp2Key={Tp2} Zeit={Zeit} Belegnr='{Belegnr}' Zeilen={Zeilen} Anhaenge={Anhaenge} SignaturLen={SigLen} Signaturname='{SigName}' UF1='{UF1}' UF2='{UF2}' UF3='{UF3}'",
                benutzername, remoteIp,
                request.Tp2Key, request.Zeit, request.Belegnr ?? "(leer)",
                request.Zeilen?.Count ?? 0, request.Anhaenge?.Count ?? 0,
                request.SignaturBase64?.Length ?? 0, request.Signaturname ?? "(leer)",
                request.UserField1 ?? "", request.UserField2 ?? "", request.UserField3 ?? "");

            // The booking is stored first, and its key is used to file the attachments. Any
            // exception thrown from here on goes to the catch blocks below.
            var kopfKey = await repo.SaveBuchungAsync(request, benutzername);

            logger.LogInformation("Buchung gespeichert: Benutzer='{Benutzer}' KopfKey={KopfKey}", benutzername, kopfKey);

            // Anhänge als Dateien speichern
            int fotoCount = 0;
            string? fotoFehler = null;
            // Attachments are written only after the booking has been saved. An exception while
            // writing files therefore produces an error response even though the booking already
            // exists.
            if (request.Anhaenge.Count > 0)
            {
                var (sysOk, docPath, sysErr) = await systemRepo.CheckDocPathAsync();
                if (sysOk)
                {
                    fotoCount = await FotoStorage.SpeichereAnhaengeAsync(kopfKey, request.Anhaenge, docPath);
                    logger.LogInformation("Anhänge gespeichert: Benutzer='{Benutzer}' KopfKey={KopfKey} Anzahl={Anzahl} DocPath='{DocPath}'",
                        benutzername, kopfKey, fotoCount, docPath);
                }
                else
                {
                    // A failed document-path check does not undo the booking: the reply is still
                    // 200, with fotoCount 0 and the error text in fotoFehler.
                    fotoFehler = sysErr;
                    logger.LogWarning("Anhänge nicht gespeichert: Benutzer='{Benutzer}' KopfKey={KopfKey} DocPath-Fehler: {Fehler}",
                        benutzername, kopfKey, sysErr);
                }
            }

            logger.LogInformation("Buchung abgeschlossen: Benutzer='{Benutzer}' KopfKey={KopfKey} Fotos={Fotos} FotoFehler='{FotoFehler}'",
                benutzername, kopfKey, fotoCount, fotoFehler ?? "(keine)");

            return Results.Ok(new { kopfKey, fotoCount, fotoFehler });
        }
        catch (InvalidOperationException ex)
        {
            var logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("BuchungSave");
            logger.LogError(ex, "Buchung fehlgeschlagen (Validation): Benutzer='{Benutzer}'", benutzername);
            return Results.BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            var logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("BuchungSave");
            logger.LogError(ex, "Buchung fehlgeschlagen (Unerwartet): Benutzer='{Benutzer}'", benutzername);
            // Every other exception becomes a 500 problem response that includes the exception
            // message.
            return Results.Problem(ex.Message, statusCode: 500, title: "Interner Fehler beim Speichern");
        }
    }).RequireAuthorization();

    // UserField-Vorschläge (Flags + Userliste für Autocomplete)
    app.MapGet("/api/userfields/config", async (SystemRepository repo) =>
        Results.Ok(await repo.GetUserFieldConfigsAsync())).RequireAuthorization();

    app.MapGet("/api/userfields/suggestions", async (
        int field, string fillType, string? autoFillType, long? tpKey, string? q, SystemRepository repo) =>
    {
        // fillType is compared case-sensitively. Any value other than "Userlist" or "AutoFill"
        // returns an empty list with status 200. AutoFill falls back to "FillGlobal" and partner
        // key 0.
        if (fillType == "Userlist")
            return Results.Ok(await repo.GetUserListSuggestionsAsync(field, q));
        else if (fillType == "AutoFill")
            return Results.Ok(await repo.GetAutoFillSuggestionsAsync(field, autoFillType ?? "FillGlobal", tpKey ?? 0, q));
        return Results.Ok(new List<string>());
    }).RequireAuthorization();

    app.MapGet("/api/mandatory-fields", async (SystemRepository repo) =>
        Results.Ok(await repo.GetMandatoryFieldsAsync())).RequireAuthorization();

    app.MapGet("/api/docpath/check", async (SystemRepository repo) =>
    {
        var (ok, pfad, fehler) = await repo.CheckDocPathAsync();
        return Results.Ok(new { ok, fehler, pfad });
    }).RequireAuthorization();

    // Logo-Info lesen (bevorzugt direkt aus JSON-Datei, sonst aus Config)
    app.MapGet("/api/system/logo", (IConfiguration config, IWebHostEnvironment env) =>
    {
        // The local JSON file is read directly on each call, so a path just written by the logo
        // upload shows up without waiting for the configuration reload. A parse error is ignored,
        // and the configured value is used instead.
        var logoPath = "";
        var localJson = Path.Combine(env.ContentRootPath, "appsettings.Local.json");
        if (File.Exists(localJson))
        {
            try
            {
                var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(localJson));
                if (doc.RootElement.TryGetProperty("Firmendaten", out var fd) &&
                    fd.TryGetProperty("LogoPfad", out var lp))
                    logoPath = lp.GetString() ?? "";
            }
            catch { }
        }
        if (string.IsNullOrEmpty(logoPath))
            logoPath = config["Firmendaten:LogoPfad"] ?? "";
        // exists is false when no path is set or the file is missing.
        var exists = !string.IsNullOrEmpty(logoPath) && File.Exists(logoPath);
        return Results.Ok(new { path = logoPath, exists });
    }).RequireAuthorization();

    // Logo als Datei ausliefern (Admin-Einstellungen Vorschau)
    app.MapGet("/api/system/logo-file", (IConfiguration config) =>
    {
        // Unlike the info endpoint above, this reads only the configuration, so right after an
        // upload it can lag until the reload of the local file has happened.
        var path = config["Firmendaten:LogoPfad"] ?? "";
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Results.NotFound();
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only .png, .jpg and .jpeg files are served, in any casing. Any other extension gets 404,
        // the same as a missing file.
        if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") return Results.NotFound();
        var mimeType = ext == ".png" ? "image/png" : "image/jpeg";
        return Results.File(path, mimeType);
    }).RequireAuthorization();

    // Logo-Datei hochladen + appsettings.Local.json aktualisieren
    app.MapPost("/api/system/logo", async (HttpContext ctx, IWebHostEnvironment env, IAntiforgery antiforgery) =>
    {
        // The antiforgery token is checked before the form is read, so a request without a valid
        // token never touches the upload folder or the settings file.
        if (!await antiforgery.IsRequestValidAsync(ctx))
            return Results.BadRequest(new { message = "Sicherheitstoken fehlt oder ist ungültig." });
        var form = await ctx.Request.ReadFormAsync();
        var logoPath = form["logoPath"].ToString().Trim();
        // When no web root is set, the relative path "wwwroot" is used.
        var uploadDir = Path.Combine(env.WebRootPath ?? "wwwroot", "uploads");

        if (ctx.Request.Form.Files.Count > 0)
        {
            var file = ctx.Request.Form.Files[0];
            // The limit is 2,097,152 bytes, and only the first uploaded file is considered.
            if (file.Length > 2 * 1024 * 1024) return Results.BadRequest(new { message = "Datei zu groß (max. 2 MB)." });
            var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") return Results.BadRequest(new { message = "Nur PNG oder JPG erlaubt." });
            Directory.CreateDirectory(uploadDir);
            var destPath = Path.Combine(uploadDir, "logo" + ext);
            // Every existing logo.* file is removed, so switching from logo.png to logo.jpg leaves
            // a single logo file. The old file is gone before the new one is copied.
            foreach (var old in Directory.GetFiles(uploadDir, "logo.*")) File.Delete(old);
            await using var stream = file.OpenReadStream();
            await using var fs = File.Create(destPath);
            await stream.CopyToAsync(fs);
            // An uploaded file always lands inside the upload folder, so it passes the folder
            // check below. That check appends a separator, so a sibling folder such as
            // "uploads-old" does not count as inside.
            logoPath = destPath;
        }
        // Ein angegebener Pfad muss im Upload-Ordner liegen
        if (!string.IsNullOrWhiteSpace(logoPath)
            && !Path.GetFullPath(logoPath).StartsWith(Path.GetFullPath(uploadDir) + Path.DirectorySeparatorChar))
            return Results.BadRequest(new { message = "Logo-Pfad muss im Upload-Ordner liegen." });

        var envPath = Path.Combine(env.ContentRootPath, "appsettings.Local.json");
        // A missing settings file starts from an empty object, and a file containing the JSON
        // literal null also gives a new object.
        var node = System.Text.Json.Nodes.JsonNode.Parse(File.Exists(envPath) ? File.ReadAllText(envPath) : "{}") ?? new System.Text.Json.Nodes.JsonObject();
        var root = node.AsObject();
        // An empty path removes the whole Firmendaten section, not just LogoPfad, and also deletes
        // the uploaded logo files.
        if (string.IsNullOrWhiteSpace(logoPath))
        {
            root.Remove("Firmendaten");
            if (Directory.Exists(uploadDir))
                foreach (var old in Directory.GetFiles(uploadDir, "logo.*")) File.Delete(old);
        }
        else
        {
            if (!root.ContainsKey("Firmendaten")) root["Firmendaten"] = new System.Text.Json.Nodes.JsonObject();
            root["Firmendaten"]!["LogoPfad"] = logoPath;
        }
        // The whole file is rewritten, and other sections such as ConnectionStrings and Kestrel
        // are kept as parsed.
        var json = node.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(envPath, json);
        return Results.Ok(new { ok = true, path = logoPath });
    }).RequireAuthorization();

    // Heartbeat-Endpoint (API), damit der Client im Hintergrund die Session offen halten kann
    app.MapGet("/api/session/heartbeat", (HttpContext ctx) =>
    {
        var benutzername = ctx.User.Identity?.Name ?? "";
        var deviceId = ctx.User.Claims.FirstOrDefault(c => c.Type == "device_id")?.Value ?? "unknown";
        // The connection key combines user name and device claim, for example "meier@abc123", or
        // "meier@unknown" when the claim is absent. The logout endpoint builds it the same way.
        var connUser = benutzername + "@" + deviceId;
        if (!string.IsNullOrEmpty(benutzername))
            TickService.UpdateHeartbeat(connUser);
        return Results.Ok(new { ok = true });
    }).RequireAuthorization();

    // Abmelden-Endpoint für API/AJAX
    app.MapPost("/api/session/logout", async (HttpContext ctx, ConnectionRepository connRepo) =>
    {
        var benutzername = ctx.User.Identity?.Name ?? "";
        var deviceId = ctx.User.Claims.FirstOrDefault(c => c.Type == "device_id")?.Value ?? "unknown";
        var connUser = benutzername + "@" + deviceId;
        // When no connection key is known for this user and device, only the cookie is removed.
        var key = TickService.GetConnectionKey(connUser);
        var logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("SessionLogout");
        logger.LogInformation("API-Logout: Benutzer='{Benutzer}' DeviceId={Device} ConnectionKey={Key}",
            benutzername, deviceId, key);
        if (key.HasValue)
        {
            // The database logoff runs before the in-memory session entry is removed.
            await connRepo.LogoffAsync(key.Value);
            TickService.UnregisterSession(connUser);
        }
        // The cookie is signed out in every case, whether or not a connection key was found.
        await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Results.Ok(new { ok = true });
    }).RequireAuthorization();

    app.MapGet("/api/beleg/download", async (
        long key, BelegService belegService,
        BuchungRepository buchungRepo, BenutzerRepository benutzerRepo,
        HttpContext ctx) =>
    {
        // Ownership-Check: Anmeldename muss dem tp1 dieser Buchung entsprechen
        var benutzername = ctx.User.Identity?.Name ?? "";
        var benutzer = await benutzerRepo.GetByUsernameAsync(benutzername);
        // Users without a locked main partner cannot download any receipt.
        if (benutzer is null || benutzer.LockedTp == 0)
            return Results.Forbid();

        // An unknown booking key gives null, which never equals a non-zero LockedTp. Unknown and
        // foreign bookings therefore both get 403; for example, LockedTp 42 against a tp1 of 17 is
        // refused and logged.
        var buchungTp1 = await buchungRepo.GetBuchungTp1KeyAsync(key);
        if (buchungTp1 != benutzer.LockedTp)
        {
            var logger = ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("BelegDownload");
            logger.LogWarning("Beleg-Zugriff verweigert: Benutzer='{Benutzer}' wollte KopfKey={Key} (tp1={Tp1} gehört nicht zum eigenen Haupt-Tauschpartner {LockedTp})",
                benutzername, key, buchungTp1?.ToString() ?? "(nicht gefunden)", benutzer.LockedTp);
            return Results.Forbid();
        }
        try
        {
            var pdf = await belegService.GeneriereBelegPdfAsync(key);
            return Results.File(pdf, "application/pdf", $"Tauschbeleg_{key}.pdf");
        }
        catch (Exception ex)
        {
            // PDF generation errors become a problem response with the default status 500.
            return Results.Problem("PDF-Fehler: " + ex.Message);
        }
    }).RequireAuthorization();

    // In configured mode this test endpoint still exists but requires sign-in. It opens one
    // connection with the given credentials and reports the result.
    app.MapPost("/api/setup/test", async (SetupRequest req) =>
    {
        try
        {
            var cs = BuildConnectionString(req);
            await using var ds   = NpgsqlDataSource.Create(cs);
            await using var conn = await ds.OpenConnectionAsync();
            await conn.CloseAsync();
            return Results.Ok(new { ok = true });
        }
        catch (Exception ex)
        {
            // Connection failures are returned as status 200 with ok false and the error message,
            // so the client must check ok rather than the HTTP status.
            return Results.Ok(new { ok = false, message = ex.Message });
        }
    }).RequireAuthorization();
}
else
{
    // Setup-API-Endpunkte (ohne Auth, nur bei erstem Start verfügbar)
    app.MapPost("/api/setup/test", async (SetupRequest req) =>
    {
        try
        {
            var cs = BuildConnectionString(req);
            await using var ds   = NpgsqlDataSource.Create(cs);
            await using var conn = await ds.OpenConnectionAsync();
            await conn.CloseAsync();
            return Results.Ok(new { ok = true });
        }
        catch (Exception ex)
        {
            return Results.Ok(new { ok = false, message = ex.Message });
        }
    });

    // This replaces the entire local settings file without testing the connection first. The new
    // settings take effect only after a restart, because the mode and services were fixed at
    // startup.
    app.MapPost("/api/setup/save", (SetupRequest req, IWebHostEnvironment env) =>
    {
        try
        {
            var cs   = BuildConnectionString(req);
            var port = req.WebPort > 0 ? req.WebPort : 5080;
            // Because of WhenWritingNull, the Firmendaten section is left out entirely when no
            // logo path is given.
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                ConnectionStrings = new { Palettenkonto = cs },
                Kestrel           = new { Endpoints = new { Http = new { Url = $"http://[::]:{port}" } } },
                Firmendaten       = string.IsNullOrWhiteSpace(req.FirmaLogoPfad) ? null : new { LogoPfad = req.FirmaLogoPfad }
            }, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented          = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            var configPath = Path.Combine(env.ContentRootPath, "appsettings.Local.json");
            File.WriteAllText(configPath, json);
            return Results.Ok(new { ok = true });
        }
        catch (Exception ex)
        {
            return Results.Ok(new { ok = false, message = ex.Message });
        }
    });
}

// The QR code uses the port computed above, which is the same port passed to ListenAnyIP.
app.Lifetime.ApplicationStarted.Register(() => PrintQrCode(webPort));

app.Run();

static void PrintQrCode(int port)
{
    // All exceptions are caught, so a failure in address lookup or QR generation only prints a
    // warning and never stops startup.
    try
    {
        var ip = GetLocalIpAddress();
        if (string.IsNullOrEmpty(ip) || ip == "127.0.0.1")
        {
            Console.WriteLine();
            Console.WriteLine("⚠  Keine LAN-IP gefunden — QR-Code nicht verfügbar.");
            Console.WriteLine("   Prüfe Netzwerkverbindung / WiFi.");
            return;
        }

        var url    = $"http://{ip}:{port}";
        Console.WriteLine();
        Console.WriteLine("╔══════════════════════════════════════════════╗");
        Console.WriteLine("║  📱  Handy-Zugriff — QR-Code scannen         ║");
        Console.WriteLine("╚══════════════════════════════════════════════╝");
        Console.WriteLine($"  URL: {url}");
        Console.WriteLine();
        var lines  = GenerateQrCodeLines(url);
        foreach (var line in lines)
            Console.WriteLine(line);
        Console.WriteLine();
        Console.WriteLine("  Mit der Kamera-App scannen → öffnet im Browser.");
        Console.WriteLine();
    }
    catch (Exception ex)
    {
        Console.WriteLine($"⚠  QR-Code-Fehler: {ex.Message}");
    }
}

static string GetLocalIpAddress()
{
    // Bevorzuge aktive, nicht-Loopback-Adapter
    foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
    {
        if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
        if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
        foreach (var addr in ni.GetIPProperties().UnicastAddresses)
        {
            if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
            var ip = addr.Address.ToString();
            if (ip.StartsWith("127.")) continue;
            return ip;
        }
    }
    // Fallback: Dns
    try
    {
        var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
        foreach (var a in host.AddressList)
        {
            if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var ip = a.ToString();
                if (!ip.StartsWith("127.")) return ip;
            }
        }
    }
    catch { }
    return "127.0.0.1";
}

static List<string> GenerateQrCodeLines(string url)
{
    using var generator = new QRCoder.QRCodeGenerator();
    // Error-correction level L gives the fewest modules for a given URL.
    var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.L);
    var bmp  = data.ModuleMatrix;
    var size = bmp.Count;
    var lines = new List<string>();
    // Each text line shows two module rows using half-block characters. With size 21, y runs -1,
    // 1, … 21, giving 12 lines of 23 characters each, since x runs from -1 to 21, plus a two-space
    // indent.
    for (int y = -1; y < size + 1; y += 2)
    {
        // Rand (Quiet Zone)
        var lineSb = new System.Text.StringBuilder();
        for (int x = -1; x < size + 1; x++)
        {
            // Rows or columns outside the matrix count as white, which produces a one-module
            // border around the code.
            bool topBlack = y >= 0 && y < size && x >= 0 && x < size && bmp[y][x];
            bool botBlack = (y+1 >= 0 && y+1 < size) && x >= 0 && x < size && bmp[y+1][x];
            // Ober-/Unterhälfte als Block-Zeichen
            if (topBlack && botBlack) lineSb.Append('█');
            else if (topBlack)        lineSb.Append('▀');
            else if (botBlack)        lineSb.Append('▄');
            else                      lineSb.Append(' ');
        }
        lines.Add("  " + lineSb);
    }
    return lines;
}

static string BuildConnectionString(SetupRequest req)
{
    // A port of 0 or less, including one missing from the JSON, falls back to 5432.
    var port = req.Port > 0 ? req.Port : 5432;
    // The match is case-sensitive, so "Require", an empty string or any unknown value falls back
    // to Prefer.
    var ssl  = req.SslMode switch
    {
        "require"  => SslMode.Require,
        "disable"  => SslMode.Disable,
        _          => SslMode.Prefer
    };
    // At most 200 pooled connections. Idle pooled connections are closed after 60 seconds, and
    // opening a connection times out after 15 seconds.
    var csb = new NpgsqlConnectionStringBuilder
    {
        Host                   = req.Host,
        Port                   = port,
        Database               = req.Database,
        Username               = req.Username,
        Password               = req.Password,
        SslMode                = ssl,
        MaxPoolSize            = 200,
        ConnectionIdleLifetime = 60,
        Timeout                = 15
    };
    return csb.ConnectionString;
}

/// <summary>
/// WebPort and FirmaLogoPfad fall back to their parameter defaults when the JSON omits them, while
/// a missing Port binds as 0 and is replaced by 5432 in BuildConnectionString.
/// </summary>
record SetupRequest(string Host, int Port, string Database, string Username, string Password, string SslMode, int WebPort = 5080, string? FirmaLogoPfad = null);
