/*
 * Drives the Login page through the shared TestApp. A successful sign-in redirects to /Buchung and
 * leaves one connections row and one TickService registration, while failures show their message
 * on the page itself. Logout removes both the row and the registration. Each test creates its own
 * user with NeuerBenutzer because lockout and session state are kept per user name. The last test
 * starts a second factory in Production to check that /Debug exists only in Development.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using PalettenkontoWeb.Services;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>
/// Uses the single TestApp instance of the App collection, so these tests share the server and
/// database with the other classes in that collection.
/// </summary>
[Collection("App")]
public class LoginTests(TestApp app)
{
    /// <summary>
    /// The same text is asserted for a wrong password and for an unknown user, so the answer does
    /// not reveal whether a name exists.
    /// </summary>
    private const string Falsch = "Benutzername oder Kennwort falsch.";

    [Fact]
    public async Task Anmeldung_fuehrt_zur_Buchung_und_oeffnet_eine_Verbindung()
    {
        var (client, name) = await app.Angemeldet();

        var seite = await client.GetAsync("/Buchung");
        Assert.Equal(HttpStatusCode.OK, seite.StatusCode);
        Assert.Contains("Hauptlager", await seite.Content.ReadAsStringAsync());
        // Both the row count and the TickService lookup key the session as the user name plus
        // @local.
        Assert.Equal(1, app.Verbindungen(name));
        Assert.True(TickService.IsRegistered(name + "@local"));
    }

    [Fact]
    public async Task Falsches_Kennwort_und_unbekannter_Benutzer_melden_dasselbe()
    {
        var name = app.NeuerBenutzer();
        var client = app.Client();
        // Both failures are posted from one client, and neither may create a connection row for
        // the real user.
        Assert.Contains(Falsch, await (await TestApp.LoginPost(client, name, "falsch")).Content.ReadAsStringAsync());
        Assert.Contains(Falsch, await (await TestApp.LoginPost(client, "niemand", TestApp.Passwort)).Content.ReadAsStringAsync());
        Assert.Equal(0, app.Verbindungen(name));
    }

    [Fact]
    public async Task Nach_fuenf_Fehlversuchen_ist_gesperrt()
    {
        var name = app.NeuerBenutzer();
        var client = app.Client();
        // Five failed attempts for this user; the sixth, even with the right password, must be
        // refused.
        for (int i = 0; i < 5; i++)
            await TestApp.LoginPost(client, name, "falsch");

        var antwort = await TestApp.LoginPost(client, name, TestApp.Passwort);
        // The lockout answer is the page rendered again with status 200, not a redirect.
        Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
        Assert.Contains("Zu viele fehlgeschlagene Versuche. Bitte in 15 Minute(n) erneut versuchen.", await antwort.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Ohne_Hauptpartner_oder_Buchungsrechte_keine_Anmeldung()
    {
        var client = app.Client();
        // lockedTp 0 gives a user without a main partner.
        var ohnePartner = await TestApp.LoginPost(client, app.NeuerBenutzer(lockedTp: 0), TestApp.Passwort);
        Assert.Contains("kein Haupt-Tauschpartner festgelegt", await ohnePartner.Content.ReadAsStringAsync());

        // A rights string in which the transaction-create right is 0 and only a master-data right
        // is 1.
        var ohneRechte = await TestApp.LoginPost(client, app.NeuerBenutzer(rechte: "rightGroupTransaction,rightCreate,0;rightGroupMaster,rightCreate,1;"), TestApp.Passwort);
        Assert.Contains("fehlen die Rechte zum Buchen", await ohneRechte.Content.ReadAsStringAsync());
        // No Location header: the login page is shown again instead of redirecting.
        Assert.Null(ohneRechte.Headers.Location);
    }

    [Fact]
    public async Task Abmelden_loescht_die_Verbindung()
    {
        var (client, name) = await app.Angemeldet();
        // Logout is a POST that needs the antiforgery token, taken from the signed-in /Buchung
        // page.
        var token = TestApp.Token(await client.GetStringAsync("/Buchung"));

        var antwort = await client.PostAsync("/Login?handler=Logout",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));

        Assert.Equal("/Login", antwort.Headers.Location?.OriginalString);
        Assert.Equal(0, app.Verbindungen(name));
        Assert.False(TickService.IsRegistered(name + "@local"));
        // After logout an API call redirects to /Login, possibly with a query string, so only the
        // prefix is checked.
        Assert.StartsWith("/Login", (await client.GetAsync("/api/me")).Headers.Location?.PathAndQuery);
    }

    [Fact]
    public async Task Debug_nur_in_Development_zeigt_den_Code_String()
    {
        // A second factory on the same content root and database; it is disposed before the
        // Development client is used.
        using (var produktion = app.Fabrik("Production"))
        {
            var client = produktion.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Debug")).StatusCode);
        }

        var dev = app.Client();
        var token = TestApp.Token(await dev.GetStringAsync("/Debug"));
        // DbWert is sent empty; the test expects the page to show encoded forms of the posted
        // password.
        var html = await (await dev.PostAsync("/Debug", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Passwort"] = "Sommer2024",
            ["DbWert"] = "",
            ["__RequestVerificationToken"] = token,
        }))).Content.ReadAsStringAsync();

        // Every hex string of at least 60 characters inside a code element must verify against the
        // password it was made from.
        var codes = System.Text.RegularExpressions.Regex.Matches(html, "<code>([0-9a-fA-F]{60,})</code>");
        Assert.NotEmpty(codes);
        Assert.All(codes, c => Assert.True(new CodeStringPasswordVerifier().Verify("Sommer2024", c.Groups[1].Value)));
    }
}
