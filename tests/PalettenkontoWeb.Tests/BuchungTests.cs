/*
 * Drives the booking page's HTTP calls as a freshly signed-in test user. It checks the rows and
 * files they leave behind. Buchung and Zeile build the anonymous JSON bodies, which BelegTests
 * also uses. DocPath sets or removes the docpath row in the system table before a test, and tests
 * that add other system rows remove them again afterwards. The checks cover saving with and
 * without a document path, the rejection messages, the partner and load carrier searches, the user
 * field settings and suggestions, and the document path check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>The booking page's calls, as wwwroot/js/buchung.js makes them.</summary>
[Collection("App")]
public class BuchungTests(TestApp app)
{
    /// <summary>A tiny PNG, as the signature pad sends it (base64 without data: prefix).</summary>
    public const string Png =
        "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAEUlEQVR4nGNgYGD4zwAFYAYAEv8B/8j9TtUAAAAASUVORK5CYII=";

    /// <summary>
    /// The body always sends tp1Key 6 and tp2Key 2. The first test shows that the stored tp1_key is
    /// still 1, so the server does not take the first partner from the request. anhaenge falls back
    /// to an empty array.
    /// </summary>
    public static object Buchung(object[] zeilen, object[]? anhaenge = null, string belegnr = "B-1") => new
    {
        tp1Key = 6, tp2Key = 2, zeit = "2026-12-14T10:30", belegnr, text = "Tausch am Tor 3",
        zeilen, anhaenge = anhaenge ?? [], signaturBase64 = Png, signaturname = "Max Mustermann",
        userField1 = "HH-AB 123", userField2 = "", userField3 = "",
    };

    /// <summary>
    /// ein goes to tp1Lt and aus goes to tp2Lt. A line with both set to 0 is a zero-value line,
    /// which the save tests expect to be dropped or rejected.
    /// </summary>
    public static object Zeile(long lt, int ein, int aus) => new { ltKey = lt, tp1Lt = ein, tp2Lt = aus, bemerkung = "ok" };

    /// <summary>
    /// Creates the docs folder under ContentRoot and removes any docpath row. It inserts the row
    /// again only when setzen is true. The path is returned in both cases, so tests can compare
    /// against it.
    /// </summary>
    private string DocPath(bool setzen)
    {
        var pfad = Path.Combine(app.ContentRoot, "docs");
        Directory.CreateDirectory(pfad);
        app.Sql("DELETE FROM system WHERE key = 'docpath'");
        if (setzen) app.Sql("INSERT INTO system (key, value) VALUES ('docpath', @p)", ("p", pfad));
        return pfad;
    }

    private static async Task<JsonElement> Json(HttpResponseMessage antwort) => await antwort.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task Speichern_legt_Kopf_Zeilen_Signatur_und_Anhaenge_an()
    {
        var docs = DocPath(true);
        var (client, name) = await app.Angemeldet();
        // The second file name carries a "../" prefix. The expected file list shows that only the
        // bare name is stored, inside transaction/<key>. Files are numbered from 1 in the order
        // sent: for key 42 they become 42_1_foto.png and 42_2_lieferschein.txt.
        var anhaenge = new object[]
        {
            new { base64 = Png, dateiname = "foto.png" },
            new { base64 = Convert.ToBase64String("Lieferschein"u8.ToArray()), dateiname = "../lieferschein.txt" },
        };

        var antwort = await client.PostAsJsonAsync("/api/buchung/save", Buchung([Zeile(1, 10, 4), Zeile(2, 0, 0)], anhaenge));
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        var json = await Json(antwort);
        var key = json.GetProperty("kopfKey").GetInt64();

        // fotoCount is 2 because it counts both attachments, the PNG and the text file alike.
        Assert.Equal(2, json.GetProperty("fotoCount").GetInt32());
        // tp1_key is 1 although the body sends 6. The head is also stored under the signed-in
        // user's name.
        Assert.Equal(1L, app.Wert<long>("SELECT tp1_key FROM bewegungen_kopf WHERE key = @k AND create_user = @n", ("k", key), ("n", name)));
        Assert.Equal(1L, app.Wert<long>("SELECT COUNT(*) FROM bewegungen WHERE bewegungen_kopf_key = @k AND lt_key = 1 AND tp1_lt = 10 AND tp2_lt = 4", ("k", key)));
        // Only one line row exists, because Zeile(2, 0, 0) with both values 0 is not stored.
        Assert.Equal(1L, app.Wert<long>("SELECT COUNT(*) FROM bewegungen WHERE bewegungen_kopf_key = @k", ("k", key)));
        Assert.Equal("Max Mustermann", app.Wert<string>("SELECT signaturname FROM signaturen WHERE bewegungen_kopf_key = @k", ("k", key)));
        // Order() sorts the file names, so the comparison does not depend on the directory's
        // listing order.
        Assert.Equal(new[] { $"{key}_1_foto.png", $"{key}_2_lieferschein.txt" },
            Directory.GetFiles(Path.Combine(docs, "transaction", key.ToString())).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Ohne_DocPath_wird_gespeichert_und_der_Fehler_gemeldet()
    {
        // No docpath row exists here. The booking must still be saved with status 200 and a key,
        // and the attachment failure is reported in fotoFehler instead.
        DocPath(false);
        var (client, _) = await app.Angemeldet();
        var antwort = await client.PostAsJsonAsync("/api/buchung/save",
            Buchung([Zeile(1, 1, 0)], [new { base64 = Png, dateiname = "foto.png" }]));

        var json = await Json(antwort);
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.True(json.GetProperty("kopfKey").GetInt64() > 0);
        Assert.Contains("DocPath ist nicht konfiguriert", json.GetProperty("fotoFehler").GetString());
    }

    [Fact]
    public async Task Speichern_wird_mit_Meldung_abgelehnt()
    {
        var (client, name) = await app.Angemeldet();
        // Each rejection must answer 400, with a JSON message that contains the given text.
        async Task Abgelehnt(object buchung, string meldung)
        {
            var antwort = await client.PostAsJsonAsync("/api/buchung/save", buchung);
            Assert.Equal(HttpStatusCode.BadRequest, antwort.StatusCode);
            Assert.Contains(meldung, (await Json(antwort)).GetProperty("message").GetString());
        }

        // An empty line list and a list of all-zero lines give different messages. The next
        // assertion proves that neither attempt created a head row for this user.
        await Abgelehnt(Buchung([]), "mindestens eine Ladungsträger-Bewegung");
        await Abgelehnt(Buchung([Zeile(1, 0, 0), Zeile(2, 0, 0)]), "Alle Bewegungszeilen hatten Wert 0");
        Assert.Equal(0L, app.Wert<long>("SELECT COUNT(*) FROM bewegungen_kopf WHERE create_user = @n", ("n", name)));

        // The mandatory fields are given as one pipe-separated value. The request's belegnr " " is
        // blank and userfield2 is empty, so the message names both fields, with their display
        // names.
        app.Sql("INSERT INTO system (key, value) VALUES ('mandatoryfields', 'belegnr|userfield2')");
        // The finally block removes the row even when the assertion fails. Other tests in the
        // shared App collection therefore don't see the mandatory fields.
        try
        {
            await Abgelehnt(Buchung([Zeile(1, 1, 0)], belegnr: " "), "Pflichtfelder ausfüllen: Belegnummer, Benutzerfeld 2");
        }
        finally
        {
            app.Sql("DELETE FROM system WHERE key = 'mandatoryfields'");
        }

        // lockedtp 0 means no main partner is set. Mandatory fields are already removed here, so
        // this is the only reason left for the rejection.
        app.Sql("UPDATE benutzer SET lockedtp = 0 WHERE benutzername = @n", ("n", name));
        await Abgelehnt(Buchung([Zeile(1, 1, 0)]), "Kein Haupt-Tauschpartner festgelegt.");
    }

    [Fact]
    public async Task Suchen_filtern_nach_Text_Gruppe_und_Ausschluss()
    {
        var (client, _) = await app.Angemeldet();
        async Task<string[]> Kurzbez(string url)
            => (await client.GetFromJsonAsync<JsonElement[]>(url))!.Select(e => e.GetProperty("kurzbez").GetString()!).ToArray();

        // Results come back sorted by kurzbez, and excludeKey=1 leaves out partner 1. The
        // lowercase "müller" still finds "Müller Logistik", so the text search ignores case.
        Assert.Equal(new[] { "Baumarkt Süd", "Fremdlager", "Müller Logistik" }, await Kurzbez("/api/tauschpartner/search?excludeKey=1"));
        Assert.Equal(new[] { "Müller Logistik" }, await Kurzbez("/api/tauschpartner/search?q=müller&excludeKey=1"));
        Assert.Equal(new[] { "Baumarkt Süd" }, await Kurzbez("/api/tauschpartner/search?groupKey=1"));
        Assert.Equal(new[] { "EUR", "GB", "H1" }, await Kurzbez("/api/ladungstraeger/search"));
        Assert.Equal(new[] { "H1" }, await Kurzbez("/api/ladungstraeger/search?groupKey=2"));
        // "gitter" finds GB although no kurzbez contains it, so the search also looks at at least
        // one field other than kurzbez.
        Assert.Equal(new[] { "GB" }, await Kurzbez("/api/ladungstraeger/search?q=gitter"));
        Assert.Equal(new[] { "Kunden" }, (await client.GetFromJsonAsync<JsonElement[]>("/api/tauschpartner/gruppen"))!.Select(g => g.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Benutzerfelder_und_Vorschlaege()
    {
        // Field 1 is an active, bounded user list, and field 2 is inactive. Field 3 is active and
        // auto-filled per partner, but has no name row. The userlist table also holds a value for
        // field 2, and the two heads differ in tp2_key (2 and 3) and in userfield3.
        app.Sql("""
            DELETE FROM system WHERE key LIKE 'userfield%';
            DELETE FROM userlist;
            INSERT INTO system (key, value) VALUES
              ('userfield1_active', '1'), ('userfield1_name', 'Kennzeichen'), ('userfield1_filltype', 'Userlist'),
              ('userfield1_boundeduserlist', '1'), ('userfield2_active', '0'), ('userfield2_name', 'Aus'),
              ('userfield3_active', '1'), ('userfield3_filltype', 'AutoFill'), ('userfield3_autofilltype', 'FillFromTP');
            INSERT INTO userlist (userfield_number, value) VALUES (1, 'HH-AB 123'), (1, 'M-XY 987'), (2, 'HH-ZZ 1');
            INSERT INTO bewegungen_kopf (zeit, tp1_key, tp2_key, userfield3) VALUES (0, 1, 2, 'Tor 3'), (0, 1, 3, 'Tor 7');
            """);
        var (client, _) = await app.Angemeldet();

        var config = await client.GetFromJsonAsync<JsonElement[]>("/api/userfields/config");
        // Only the active fields 1 and 3 are returned. Field 3 has no name row, so it gets the
        // name "Benutzerfeld 3", and it has no bounded row, so it comes back False.
        Assert.Equal(new[] { "1:Kennzeichen:Userlist:True", "3:Benutzerfeld 3:AutoFill:False" }, config!.Select(f =>
            $"{f.GetProperty("nr")}:{f.GetProperty("name").GetString()}:{f.GetProperty("fillType").GetString()}:{f.GetProperty("boundedUserList")}"));

        // "hh" does not bring back "HH-ZZ 1", because that value belongs to field 2. Only values
        // of the requested field are searched, and case is ignored.
        Assert.Equal(new[] { "HH-AB 123" }, await client.GetFromJsonAsync<string[]>("/api/userfields/suggestions?field=1&fillType=Userlist&q=hh"));
        // With FillFromTP and tpKey 3, only the head with partner 3 is used, which gives "Tor 7".
        Assert.Equal(new[] { "Tor 7" }, await client.GetFromJsonAsync<string[]>("/api/userfields/suggestions?field=3&fillType=AutoFill&autoFillType=FillFromTP&tpKey=3&q=tor"));
        // FillGlobal ignores tpKey, and with no q it returns the values of both heads.
        Assert.Equal(new[] { "Tor 3", "Tor 7" }, await client.GetFromJsonAsync<string[]>("/api/userfields/suggestions?field=3&fillType=AutoFill&autoFillType=FillGlobal&tpKey=3"));
    }

    [Fact]
    public async Task DocPath_Pruefung()
    {
        var docs = DocPath(true);
        var (client, _) = await app.Angemeldet();
        var ok = await client.GetFromJsonAsync<JsonElement>("/api/docpath/check");
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal(docs, ok.GetProperty("pfad").GetString());

        // The path now points to a subfolder that does not exist. The check must report ok false,
        // with the unreachable path quoted in fehler.
        app.Sql("UPDATE system SET value = @p WHERE key = 'docpath'", ("p", docs + "/fehlt"));
        var fehlt = await client.GetFromJsonAsync<JsonElement>("/api/docpath/check");
        Assert.False(fehlt.GetProperty("ok").GetBoolean());
        Assert.Equal($"Pfad nicht erreichbar: {docs}/fehlt", fehlt.GetProperty("fehler").GetString());
    }
}
