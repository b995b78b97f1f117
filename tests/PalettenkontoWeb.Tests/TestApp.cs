/*
 * Builds the shared fixture of the App collection. The constructor wipes the public schema of the
 * test database, loads schema.sql from the repository and seeds partners, load carriers, groups
 * and a one-second dbcheckintervall. It then starts the program in Development against that
 * database. Sql and Wert run parameterised commands, and NeuerBenutzer adds a uniquely numbered
 * user with an encoded password. LoginPost and Angemeldet sign in through the real form using a
 * scraped antiforgery token, and Verbindungen counts a user's connection rows. xUnit creates one
 * instance through AppCollection and disposes it after the collection.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using PalettenkontoWeb.Services;
using Xunit;

namespace PalettenkontoWeb.Tests;

/// <summary>
/// The program as it runs, configured against the test database (schema.sql loaded fresh),
/// with its own temporary content root and web root. One instance for all configured tests,
/// so that only one TickService runs; it ticks every second (system key dbcheckintervall).
/// </summary>
public sealed class TestApp : IDisposable
{
    /// <summary>
    /// PK_TEST_CONNECTION wins when set; otherwise a local palettenkonto_test database is used. Its
    /// public schema is dropped, so this must point at a database used only for tests.
    /// </summary>
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("PK_TEST_CONNECTION")
        ?? "Host=localhost;Database=palettenkonto_test;Username=palettenkonto;Password=palettenkonto";

    public const string Passwort = "geheim";
    /// <summary>
    /// Grants the transaction-create right, which LoginTests shows is required to sign in.
    /// </summary>
    public const string Rechte = "rightGroupTransaction,rightCreate,1;";

    public readonly WebApplicationFactory<Program> Factory;
    public readonly string ContentRoot = Directory.CreateTempSubdirectory("pk-test-").FullName;
    public readonly NpgsqlDataSource Db = NpgsqlDataSource.Create(ConnectionString);
    /// <summary>
    /// Static counter for user names and keys, so numbers never repeat within the test process.
    /// </summary>
    private static int _naechsterUser;

    public TestApp()
    {
        // CASCADE removes all tables and their data, so every run starts from an empty schema
        // before schema.sql creates it again.
        Sql("DROP SCHEMA public CASCADE; CREATE SCHEMA public;");
        Sql(File.ReadAllText(Path.Combine(RepoRoot, "src", "Data", "schema.sql")));
        // Partners 4 and 5 and load carriers 4 and 5 are inactive or deleted. Partner 3 and
        // carrier 3 each belong to a group, and dbcheckintervall 1 makes TickService tick every
        // second.
        Sql("""
            INSERT INTO tauschpartner (key, kurzbez, bez1, strasse, plz, ort, inaktiv, killed) VALUES
              (1, 'Hauptlager', 'Hauptlager GmbH', 'Hafenstraße 1', '20095', 'Hamburg', 0, 0),
              (2, 'Müller Logistik', 'Müller Logistik KG', 'Industrieweg 5', '80331', 'München', 0, 0),
              (3, 'Baumarkt Süd', 'Baumarkt Süd AG', '', '70173', 'Stuttgart', 0, 0),
              (4, 'Alt Inaktiv', '', '', '', '', 1, 0),
              (5, 'Alt Gelöscht', '', '', '', '', 0, 1),
              (6, 'Fremdlager', '', '', '', '', 0, 0);
            INSERT INTO ladungstraeger (key, kurzbez, bez1, inaktiv, killed) VALUES
              (1, 'EUR', 'Europalette', 0, 0), (2, 'GB', 'Gitterbox', 0, 0), (3, 'H1', 'H1-Palette', 0, 0),
              (4, 'ALT', 'Alte Palette', 1, 0), (5, 'WEG', 'Gelöschte Palette', 0, 1);
            INSERT INTO groups (key, name, type) VALUES (1, 'Kunden', 'tp'), (2, 'Holz', 'lt');
            INSERT INTO grouprelations (type, type_key, group_key) VALUES ('tp', 3, 1), ('lt', 3, 2);
            INSERT INTO system (key, value) VALUES ('dbcheckintervall', '1');
            """);
        // Created before the factory, which uses this folder as its web root.
        Directory.CreateDirectory(Path.Combine(ContentRoot, "wwwroot"));
        Factory = Fabrik("Development");
        // Starts the host now, so TickService runs from construction on rather than from the first
        // request.
        Factory.StartServer();
    }

    /// <summary>The program configured against the test database, in the given environment.</summary>
    public WebApplicationFactory<Program> Fabrik(string umgebung) => new WebApplicationFactory<Program>()
        .WithWebHostBuilder(b => b
            .UseEnvironment(umgebung)
            .UseSetting("ConnectionStrings:Palettenkonto", ConnectionString)
            .UseContentRoot(ContentRoot)
            .UseWebRoot(Path.Combine(ContentRoot, "wwwroot")));

    public static string RepoRoot
    {
        get
        {
            // Walks up from the folder of the test binaries until one contains
            // src/Data/schema.sql. If none does, Parent becomes null at the file-system root and
            // the next FullName throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Data", "schema.sql"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public void Sql(string sql, params (string Name, object Wert)[] parameter)
    {
        using var cmd = Db.CreateCommand(sql);
        // Each tuple is bound by name to its @ placeholder in the SQL.
        foreach (var (name, wert) in parameter) cmd.Parameters.AddWithValue(name, wert);
        cmd.ExecuteNonQuery();
    }

    public T? Wert<T>(string sql, params (string Name, object Wert)[] parameter)
    {
        using var cmd = Db.CreateCommand(sql);
        foreach (var (name, wert) in parameter) cmd.Parameters.AddWithValue(name, wert);
        var result = cmd.ExecuteScalar();
        // A NULL result or no row gives default(T); any other value is converted, for example
        // COUNT(*) from Int64 to long.
        return result is null or DBNull ? default : (T)Convert.ChangeType(result, typeof(T));
    }

    /// <summary>A new user of its own (LoginSchutz and TickService keep state per user name).</summary>
    public string NeuerBenutzer(long lockedTp = 1, string rechte = Rechte)
    {
        // Interlocked gives each call a distinct number, for example user7; the counter also
        // supplies the row key.
        var name = $"user{Interlocked.Increment(ref _naechsterUser)}";
        Sql("INSERT INTO benutzer (key, benutzername, kennwort, rechte, lockedtp) VALUES (@k, @n, @p, @r, @t)",
            ("k", (long)_naechsterUser), ("n", name), ("p", CodeStringPasswordVerifier.Encode(Passwort)),
            ("r", rechte), ("t", lockedTp));
        return name;
    }

    /// <summary>
    /// Redirects are not followed, so tests can assert status and Location. Each client keeps its
    /// own cookies and therefore its own sign-in.
    /// </summary>
    public HttpClient Client() => Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// Extracts the value of the hidden antiforgery field; the result is an empty string if the
    /// page has none.
    /// </summary>
    public static string Token(string html)
        => Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>Posts the Login form as the browser does; returns the answer.</summary>
    public static async Task<HttpResponseMessage> LoginPost(HttpClient client, string name, string passwort)
    {
        // The GET first gives this client the antiforgery cookie and token that the POST needs.
        var token = Token(await client.GetStringAsync("/Login"));
        return await client.PostAsync("/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Benutzername"] = name,
            ["Kennwort"] = passwort,
            ["__RequestVerificationToken"] = token,
        }));
    }

    /// <summary>A signed-in client of a new user with booking rights and main partner 1.</summary>
    public async Task<(HttpClient Client, string Name)> Angemeldet(long lockedTp = 1)
    {
        var name = NeuerBenutzer(lockedTp);
        var client = Client();
        var antwort = await LoginPost(client, name, Passwort);
        // A successful login must redirect to /Buchung; anything else fails the calling test here.
        Assert.Equal(HttpStatusCode.Redirect, antwort.StatusCode);
        Assert.Equal("/Buchung", antwort.Headers.Location?.OriginalString);
        return (client, name);
    }

    public long Verbindungen(string name)
        => Wert<long>("SELECT COUNT(*) FROM connections WHERE benutzername = @n", ("n", name + "@local"));

    public void Dispose()
    {
        // The factory is disposed first, so the server stops before the data source and content
        // root it uses go away.
        Factory.Dispose();
        Db.Dispose();
        Directory.Delete(ContentRoot, true);
    }
}

/// <summary>
/// Binds the collection name App to one shared TestApp instance.
/// </summary>
[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<TestApp> { }
