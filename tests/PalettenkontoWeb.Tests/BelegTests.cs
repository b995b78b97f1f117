/*
 * Tests the receipt download of a saved booking. Each test first saves a booking through the same
 * save endpoint that BuchungTests drives, reusing its body builders. Then it asks for
 * /api/beleg/download with the returned key. The user's own booking comes back as a PDF that
 * PDFsharp can open. A booking saved by a user with another main exchange partner, or an unknown
 * key, ends in a redirect to the login page.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>The PDF receipt of a booking, drawn by BelegService through the QuestPDF stand-in.</summary>
[Collection("App")]
public class BelegTests(TestApp app)
{
    /// <summary>
    /// Saves a booking with two lines and returns the kopfKey from the response. The receipt tests
    /// use that key.
    /// </summary>
    private static async Task<long> Speichern(HttpClient client)
    {
        var antwort = await client.PostAsJsonAsync("/api/buchung/save",
            BuchungTests.Buchung([BuchungTests.Zeile(1, 10, 4), BuchungTests.Zeile(3, 0, 2)]));
        return (await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("kopfKey").GetInt64();
    }

    [Fact]
    public async Task Eigener_Beleg_kommt_als_PDF()
    {
        var (client, _) = await app.Angemeldet();
        var key = await Speichern(client);

        var antwort = await client.GetAsync($"/api/beleg/download?key={key}");
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.Equal("application/pdf", antwort.Content.Headers.ContentType?.MediaType);
        Assert.Equal($"Tauschbeleg_{key}.pdf", antwort.Content.Headers.ContentDisposition?.FileName);

        // Opening the stream in Import mode fails unless the body parses as a PDF. The page count
        // is only checked to be at least one.
        using var pdf = PdfReader.Open(await antwort.Content.ReadAsStreamAsync(), PdfDocumentOpenMode.Import);
        Assert.True(pdf.PageCount >= 1);
    }

    [Fact]
    public async Task Fremder_oder_unbekannter_Beleg_wird_verweigert()
    {
        // This user is created with lockedTp 6. Its booking therefore belongs to a different main
        // partner than the default user who downloads it next.
        var (fremd, _) = await app.Angemeldet(lockedTp: 6);
        var key = await Speichern(fremd);
        var (client, _) = await app.Angemeldet();

        // The foreign key and the key 999999 must get the same answer: a redirect to /Login rather
        // than an error status. The response therefore does not tell the two cases apart.
        foreach (var k in new[] { key, 999999 })
        {
            var antwort = await client.GetAsync($"/api/beleg/download?key={k}");
            Assert.Equal(HttpStatusCode.Redirect, antwort.StatusCode);
            Assert.StartsWith("/Login", antwort.Headers.Location?.PathAndQuery);
        }
    }
}
