/*
 * Tests session upkeep against the shared app, whose TickService runs every second. Heartbeats
 * advance a session's tick in the connections table, and sessions without heartbeats and stale web
 * rows are removed. A session dropped on the server is registered again on the next API call, and
 * logout through the API clears everything. The profile test writes padded fields and reads them
 * back trimmed. Warten polls a condition every 200 ms for up to ten seconds, then asserts it once
 * more so a timeout fails the test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PalettenkontoWeb.Services;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>Session upkeep (TickService ticks every second here) and the profile.</summary>
[Collection("App")]
public class SitzungTests(TestApp app)
{
    private static async Task Warten(Func<bool> bedingung, int sekunden = 10)
    {
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        while (!bedingung() && DateTime.UtcNow < ende) await Task.Delay(200);
        Assert.True(bedingung());
    }

    /// <summary>
    /// Highest tick among the user's rows, or -1 when there is none, so a missing row compares
    /// below any real tick.
    /// </summary>
    private long Tick(string name)
        => app.Wert<long>("SELECT COALESCE(MAX(tick), -1) FROM connections WHERE benutzername = @n", ("n", name + "@local"));

    [Fact]
    public async Task Heartbeat_haelt_die_Sitzung_ohne_Heartbeat_faellt_sie_weg()
    {
        var (aktiv, aktivName) = await app.Angemeldet();
        // The second user never sends a heartbeat; only its name is kept.
        var (_, stillName) = await app.Angemeldet();

        // About four seconds of heartbeats every 300 ms, spanning several one-second ticks.
        var ende = DateTime.UtcNow.AddSeconds(4);
        var tickVorher = Tick(aktivName);
        while (DateTime.UtcNow < ende)
        {
            Assert.Equal(HttpStatusCode.OK, (await aktiv.GetAsync("/api/session/heartbeat")).StatusCode);
            await Task.Delay(300);
        }

        Assert.True(Tick(aktivName) > tickVorher);
        Assert.True(TickService.IsRegistered(aktivName + "@local"));
        // Waits until the silent session is gone both from TickService and from the database.
        await Warten(() => !TickService.IsRegistered(stillName + "@local") && app.Verbindungen(stillName) == 0);
    }

    [Fact]
    public async Task Verwaiste_und_stehende_Web_Verbindungen_werden_geloescht()
    {
        var jetzt = new DateTimeOffset(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc)).ToUnixTimeSeconds();
        // Four rows: an old web row with tick 0, a current web row with tick 5, an old row whose
        // name has no @ part, and a fresh web row with tick 0. alt is 600 seconds before jetzt.
        // Only the first two are expected to disappear, and WINPC01 must stay.
        app.Sql("""
            INSERT INTO connections (tick, benutzername, logon_time) VALUES
              (0, 'verwaist@ip7', @alt), (5, 'stehend@ip8', @jetzt), (0, 'WINPC01', @alt), (0, 'frisch@ip9', @jetzt)
            """, ("alt", jetzt - 600), ("jetzt", jetzt));
        long Anzahl(string name) => app.Wert<long>("SELECT COUNT(*) FROM connections WHERE benutzername = @n", ("n", name));

        await Warten(() => Anzahl("verwaist@ip7") == 0 && Anzahl("stehend@ip8") == 0);
        Assert.Equal(1, Anzahl("WINPC01"));
        // Removes the rows the cleanup keeps, so later tests see only their own connections.
        app.Sql("DELETE FROM connections WHERE benutzername IN ('WINPC01', 'frisch@ip9')");
    }

    [Fact]
    public async Task Abgelaufene_Sitzung_wird_beim_naechsten_Aufruf_neu_registriert()
    {
        var (client, name) = await app.Angemeldet();
        // Simulates an expired session by dropping it from TickService and deleting its row by
        // key.
        var alterKey = TickService.GetConnectionKey(name + "@local");
        TickService.UnregisterSession(name + "@local");
        app.Sql("DELETE FROM connections WHERE key = @k", ("k", alterKey!.Value));

        // The next authenticated call must succeed and register the session under a new key with
        // exactly one row.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/me")).StatusCode);
        var neuerKey = TickService.GetConnectionKey(name + "@local");
        Assert.NotNull(neuerKey);
        Assert.NotEqual(alterKey, neuerKey);
        Assert.Equal(1, app.Verbindungen(name));
    }

    [Fact]
    public async Task Abmelden_ueber_die_API()
    {
        var (client, name) = await app.Angemeldet();
        // Posted with no body and no antiforgery token, and the test still expects 200.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/session/logout", null)).StatusCode);

        Assert.Equal(0, app.Verbindungen(name));
        Assert.False(TickService.IsRegistered(name + "@local"));
        Assert.StartsWith("/Login", (await client.GetAsync("/api/me")).Headers.Location?.PathAndQuery);
    }

    [Fact]
    public async Task Profil_lesen_und_speichern()
    {
        var (client, name) = await app.Angemeldet();
        var me = await client.GetFromJsonAsync<JsonElement>("/api/me");
        // The ip field of /api/me holds the user name, and lockedTp is the main partner 1 that
        // Angemeldet sets.
        Assert.Equal(name, me.GetProperty("ip").GetString());
        Assert.Equal(1, me.GetProperty("lockedTp").GetInt64());

        // Values with surrounding spaces. The read-back expects them trimmed, and fax, which is
        // not sent, as an empty string both in the API and in the benutzer row.
        var antwort = await client.PostAsJsonAsync("/api/benutzer/profil",
            new { vorname = "  Anna ", nachname = "Berg", email = " anna@example.org ", tel = "040 123" });
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);

        var profil = await client.GetFromJsonAsync<JsonElement>("/api/benutzer/profil");
        Assert.Equal("Anna|Berg|anna@example.org|040 123|", string.Join("|",
            new[] { "vorname", "nachname", "email", "tel", "fax" }.Select(f => profil.GetProperty(f).GetString())));
        Assert.Equal("", app.Wert<string>("SELECT fax FROM benutzer WHERE benutzername = @n", ("n", name)));
    }
}
