/*
 * Checks the program's first-run mode by starting it on a fresh, empty temporary content root
 * without setting a connection string. In that mode every page redirects to /Setup, the connection
 * test answers with JSON holding ok false, and saving writes appsettings.Local.json into that
 * root. xUnit creates one instance per test, so each test gets its own directory and factory, and
 * Dispose removes both.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>Without a connection string the program only offers the setup.</summary>
public class FirstRunTests : IDisposable
{
    /// <summary>
    /// A separate directory for each test instance, so settings saved by one test never reach
    /// another.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pk-setup-").FullName;
    private readonly WebApplicationFactory<Program> _factory;
    private readonly HttpClient _client;

    public FirstRunTests()
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(_root));
        // Redirects are not followed, so the tests can read the 302 status and its Location header
        // themselves.
        _client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// Request body for both setup endpoints, where only host and port vary. The save test reads
    /// webPort and firmaLogoPfad back from the written file.
    /// </summary>
    private static object Setup(string host, int port) => new
    {
        host, port, database = "palettenkonto", username = "pk", password = "pw", sslMode = "disable",
        webPort = 5099, firmaLogoPfad = "/srv/logo.png",
    };

    [Fact]
    public async Task Seiten_fuehren_zur_Einrichtung()
    {
        foreach (var pfad in new[] { "/", "/Buchung", "/Login" })
        {
            var antwort = await _client.GetAsync(pfad);
            Assert.Equal(HttpStatusCode.Redirect, antwort.StatusCode);
            // Location must be exactly the relative path /Setup, not an absolute URL.
            Assert.Equal("/Setup", antwort.Headers.Location?.OriginalString);
        }
        var setup = await _client.GetStringAsync("/Setup");
        Assert.Contains("/api/setup/test", setup);
        Assert.Contains("name=\"database\"", setup);
    }

    [Fact]
    public async Task Verbindungstest_mit_unerreichbarem_Host_meldet_Fehler()
    {
        // Port 1 on the loopback address. The test checks only that the JSON answer has ok false
        // and a non-empty message.
        var antwort = await _client.PostAsJsonAsync("/api/setup/test", Setup("127.0.0.1", 1));
        var json = await antwort.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(json.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Speichern_schreibt_lokale_Einstellungen()
    {
        var antwort = await _client.PostAsJsonAsync("/api/setup/save", Setup("dbserver", 5433));
        Assert.True((await antwort.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());

        // The file is read from the temporary content root, which proves the save went there; its
        // connection string must carry the host and port that were posted.
        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "appsettings.Local.json"))).RootElement;
        var cs = json.GetProperty("ConnectionStrings").GetProperty("Palettenkonto").GetString()!;
        Assert.Contains("Host=dbserver", cs);
        Assert.Contains("Port=5433", cs);
        Assert.Contains("Database=palettenkonto", cs);
        // webPort 5099 is expected to appear as a Kestrel HTTP endpoint on the wildcard host [::].
        Assert.Equal("http://[::]:5099", json.GetProperty("Kestrel").GetProperty("Endpoints").GetProperty("Http").GetProperty("Url").GetString());
        Assert.Equal("/srv/logo.png", json.GetProperty("Firmendaten").GetProperty("LogoPfad").GetString());
    }

    public void Dispose()
    {
        _factory.Dispose();
        // Recursive delete, run after the factory is disposed, because the saved settings file
        // lies inside the directory.
        Directory.Delete(_root, true);
    }
}
