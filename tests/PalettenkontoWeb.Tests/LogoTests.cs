/*
 * Exercises the company-logo endpoints as a signed-in user. An upload to /api/system/logo stores
 * the file under wwwroot/uploads and records its path in appsettings.Local.json. The info endpoint
 * reports the path and whether the file exists, logo-file serves the image once configuration has
 * reloaded, and a booking's PDF receipt gains one image. Posting an empty logoPath deletes both
 * file and setting, and the second test covers rejections, each answered with 400 and a JSON
 * message. Every post carries the antiforgery token scraped from /Buchung, except the one meant to
 * fail without it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>The company logo: upload, settings, serving, and its place on the receipt.</summary>
[Collection("App")]
public class LogoTests(TestApp app)
{
    /// <summary>A PNG other than the signature's, so the receipt holds a second image.</summary>
    private const string Logo = "iVBORw0KGgoAAAANSUhEUgAAAAMAAAABCAIAAACUgoPjAAAAEUlEQVR4nGOQs4r///8/kAQAFZ8EbOMkDeYAAAAASUVORK5CYII=";

    /// <summary>The form as a page of the signed-in user posts it: with the antiforgery token of the layout.</summary>
    private static async Task<MultipartFormDataContent> Formular(HttpClient client)
        => new() { { new StringContent(TestApp.Token(await client.GetStringAsync("/Buchung"))), "__RequestVerificationToken" } };

    /// <summary>
    /// Builds a multipart form with the token field and the bytes under the field name file. The
    /// rejection test varies the file name, for example to .gif.
    /// </summary>
    private static async Task<MultipartFormDataContent> Upload(HttpClient client, byte[] daten, string dateiname)
    {
        var form = await Formular(client);
        form.Add(new ByteArrayContent(daten), "file", dateiname);
        return form;
    }

    /// <summary>
    /// Saves one booking line, downloads its receipt PDF and counts image objects by matching
    /// /Subtype /Image in the raw bytes. Latin1 maps each byte to one char, so the binary PDF stays
    /// searchable as a string. Comparing counts before and after the upload isolates the logo from
    /// other images such as the signature.
    /// </summary>
    private async Task<int> BilderImBeleg(HttpClient client)
    {
        var speichern = await client.PostAsJsonAsync("/api/buchung/save", BuchungTests.Buchung([BuchungTests.Zeile(1, 1, 1)]));
        var key = (await speichern.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("kopfKey").GetInt64();
        var pdf = System.Text.Encoding.Latin1.GetString(await client.GetByteArrayAsync($"/api/beleg/download?key={key}"));
        return Regex.Matches(pdf, @"/Subtype\s*/Image").Count;
    }

    [Fact]
    public async Task Hochgeladenes_Logo_wird_gespeichert_ausgeliefert_und_gedruckt()
    {
        var (client, _) = await app.Angemeldet();
        // Baseline count taken before the upload, since a receipt can already hold images.
        var ohneLogo = await BilderImBeleg(client);
        var png = Convert.FromBase64String(Logo);

        var antwort = await client.PostAsync("/api/system/logo", await Upload(client, png, "firma.png"));
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        // The expected stored path is absolute and named logo.png, although the file was uploaded
        // as firma.png.
        var ziel = Path.Combine(app.ContentRoot, "wwwroot", "uploads", "logo.png");
        Assert.Equal(png, File.ReadAllBytes(ziel));
        var lokal = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.ContentRoot, "appsettings.Local.json")));
        Assert.Equal(ziel, lokal.RootElement.GetProperty("Firmendaten").GetProperty("LogoPfad").GetString());

        var info = await client.GetFromJsonAsync<JsonElement>("/api/system/logo");
        Assert.Equal(ziel, info.GetProperty("path").GetString());
        Assert.True(info.GetProperty("exists").GetBoolean());

        // Die Konfiguration lädt appsettings.Local.json nach, sobald die Datei sich ändert.
        HttpResponseMessage datei;
        // Polls every 200 ms for up to ten seconds until the file endpoint answers 200. After the
        // deadline the last answer is still checked below, so a timeout fails the test.
        var ende = DateTime.UtcNow.AddSeconds(10);
        while ((datei = await client.GetAsync("/api/system/logo-file")).StatusCode != HttpStatusCode.OK && DateTime.UtcNow < ende)
            await Task.Delay(200);
        Assert.Equal("image/png", datei.Content.Headers.ContentType?.MediaType);
        Assert.Equal(ohneLogo + 1, await BilderImBeleg(client));

        var entfernen = await Formular(client);
        // An empty logoPath with no file means removal; the test expects the whole Firmendaten
        // section to vanish from the local settings.
        entfernen.Add(new StringContent(""), "logoPath");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/system/logo", entfernen)).StatusCode);
        Assert.False(File.Exists(ziel));
        Assert.False(JsonDocument.Parse(File.ReadAllText(Path.Combine(app.ContentRoot, "appsettings.Local.json"))).RootElement.TryGetProperty("Firmendaten", out _));
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/system/logo")).GetProperty("exists").GetBoolean());
    }

    [Fact]
    public async Task Falsche_Datei_fremder_Pfad_oder_fehlendes_Token_wird_abgelehnt()
    {
        var (client, _) = await app.Angemeldet();
        async Task Abgelehnt(MultipartFormDataContent formular, string meldung)
        {
            var antwort = await client.PostAsync("/api/system/logo", formular);
            Assert.Equal(HttpStatusCode.BadRequest, antwort.StatusCode);
            Assert.Equal(meldung, (await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }

        await Abgelehnt(await Upload(client, [1, 2, 3], "logo.gif"), "Nur PNG oder JPG erlaubt.");
        // 2 * 1024 * 1024 + 1 = 2097153 zero bytes, one over the limit, sent with a .png name so
        // only the size is at fault.
        await Abgelehnt(await Upload(client, new byte[2 * 1024 * 1024 + 1], "logo.png"), "Datei zu groß (max. 2 MB).");

        // Ein Pfad außerhalb des Upload-Ordners wird nicht gespeichert.
        var fremd = Path.Combine(app.ContentRoot, "firma.png");
        // A real PNG inside the content root but outside uploads, so only its location is wrong.
        File.WriteAllBytes(fremd, Convert.FromBase64String(Logo));
        var mitPfad = await Formular(client);
        mitPfad.Add(new StringContent(fremd), "logoPath");
        await Abgelehnt(mitPfad, "Logo-Pfad muss im Upload-Ordner liegen.");
        // The info endpoint must not report the rejected path.
        Assert.NotEqual(fremd, (await client.GetFromJsonAsync<JsonElement>("/api/system/logo")).GetProperty("path").GetString());

        // Ohne das Antiforgery-Token der Seite (etwa von einer fremden Seite aus) wird nichts geändert.
        var ohneToken = new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String(Logo)), "file", "logo.png" } };
        // This form was built without Formular, so it has no token field; the test expects 400
        // with the token message.
        await Abgelehnt(ohneToken, "Sicherheitstoken fehlt oder ist ungültig.");
        var uploads = Path.Combine(app.ContentRoot, "wwwroot", "uploads");
        // Either no uploads directory exists or it holds no file, which shows none of the rejected
        // posts left a file behind.
        Assert.False(Directory.Exists(uploads) && Directory.GetFiles(uploads).Length > 0);
    }
}
