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

    private static MultipartFormDataContent Upload(byte[] daten, string dateiname)
    {
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(daten), "file", dateiname);
        return form;
    }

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
        var ohneLogo = await BilderImBeleg(client);
        var png = Convert.FromBase64String(Logo);

        var antwort = await client.PostAsync("/api/system/logo", Upload(png, "firma.png"));
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        var ziel = Path.Combine(app.ContentRoot, "wwwroot", "uploads", "logo.png");
        Assert.Equal(png, File.ReadAllBytes(ziel));
        var lokal = JsonDocument.Parse(File.ReadAllText(Path.Combine(app.ContentRoot, "appsettings.Local.json")));
        Assert.Equal(ziel, lokal.RootElement.GetProperty("Firmendaten").GetProperty("LogoPfad").GetString());

        var info = await client.GetFromJsonAsync<JsonElement>("/api/system/logo");
        Assert.Equal(ziel, info.GetProperty("path").GetString());
        Assert.True(info.GetProperty("exists").GetBoolean());

        // Die Konfiguration lädt appsettings.Local.json nach, sobald die Datei sich ändert.
        HttpResponseMessage datei;
        var ende = DateTime.UtcNow.AddSeconds(10);
        while ((datei = await client.GetAsync("/api/system/logo-file")).StatusCode != HttpStatusCode.OK && DateTime.UtcNow < ende)
            await Task.Delay(200);
        Assert.Equal("image/png", datei.Content.Headers.ContentType?.MediaType);
        Assert.Equal(ohneLogo + 1, await BilderImBeleg(client));

        var entfernen = new MultipartFormDataContent { { new StringContent(""), "logoPath" } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/system/logo", entfernen)).StatusCode);
        Assert.False(File.Exists(ziel));
        Assert.False(JsonDocument.Parse(File.ReadAllText(Path.Combine(app.ContentRoot, "appsettings.Local.json"))).RootElement.TryGetProperty("Firmendaten", out _));
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/system/logo")).GetProperty("exists").GetBoolean());
    }

    [Fact]
    public async Task Falsche_oder_zu_grosse_Datei_wird_abgelehnt()
    {
        var (client, _) = await app.Angemeldet();
        async Task Abgelehnt(byte[] daten, string name, string meldung)
        {
            var antwort = await client.PostAsync("/api/system/logo", Upload(daten, name));
            Assert.Equal(HttpStatusCode.BadRequest, antwort.StatusCode);
            Assert.Equal(meldung, (await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }

        await Abgelehnt([1, 2, 3], "logo.gif", "Nur PNG oder JPG erlaubt.");
        await Abgelehnt(new byte[2 * 1024 * 1024 + 1], "logo.png", "Datei zu groß (max. 2 MB).");
        Assert.False(Directory.Exists(Path.Combine(app.ContentRoot, "wwwroot", "uploads")) &&
                     Directory.GetFiles(Path.Combine(app.ContentRoot, "wwwroot", "uploads")).Length > 0);
    }
}
