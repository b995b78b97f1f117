/*
 * Builds a one-page-style A4 exchange receipt PDF for a single booking and returns it as a byte
 * array. GeneriereBelegPdfAsync loads the booking detail through the repository, resolves a
 * company logo path from a local JSON file or the injected configuration, then describes the whole
 * layout to QuestPDF as nested lambdas. The static constructor sets the QuestPDF license before
 * any document is generated. The finished document is rendered into memory, so nothing is written
 * to disk.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PalettenkontoWeb.Data.Repositories;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PalettenkontoWeb.Services
{
    /// <summary>
    /// Holds no per-call state beyond the two injected dependencies, so one instance can serve many
    /// receipt requests.
    /// </summary>
    public class BelegService
    {
        /// <summary>
        /// Source of the booking header, both partners and the line items rendered on the receipt.
        /// </summary>
        private readonly BuchungRepository   _repo;
        /// <summary>
        /// Fallback source for the logo path when the local settings file yields none.
        /// </summary>
        private readonly IConfiguration _config;

        public BelegService(BuchungRepository repo,
                            IConfiguration config)
        { _repo = repo; _config = config; }

        /// <summary>
        /// A static constructor runs once per process before the type is first used, so the
        /// community license is in place before any GeneratePdf call, which QuestPDF refuses
        /// without a license setting.
        /// </summary>
        static BelegService()
        {
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Returns the complete PDF bytes for the booking identified by kopfKey, or throws
        /// ArgumentException when the repository returns null for that key.
        /// </summary>
        public async Task<byte[]> GeneriereBelegPdfAsync(long kopfKey)
        {
            var b = await _repo.GetBuchungDetailAsync(kopfKey)
                    ?? throw new ArgumentException($"Buchung {kopfKey} nicht gefunden.");

            // The issuing partner Tp1 supplies the page header, so the header always names the
            // same side as the left partner box.
            string firmaName   = b.Tp1.Kurzbez;
            string firmaAdresse = string.Join(", ", b.Tp1.AdressZeilen());
            // Logo-Pfad aus appsettings.Local.json oder appsettings.json lesen
            string logoPath = "";
            // The local file is read directly and takes precedence; any exception while reading or
            // parsing it is swallowed and leaves logoPath empty, so the configuration fallback
            // below still applies.
            try
            {
                var localPath = Path.Combine(AppContext.BaseDirectory, "appsettings.Local.json");
                if (File.Exists(localPath))
                {
                    var json = JsonDocument.Parse(File.ReadAllText(localPath));
                    if (json.RootElement.TryGetProperty("Firmendaten", out var fd) &&
                        fd.TryGetProperty("LogoPfad", out var lp))
                        logoPath = lp.GetString() ?? "";
                }
            }
            catch { }
            // Reached when the local file is absent, lacks Firmendaten.LogoPfad, holds null there,
            // or failed to parse; a missing key in the configuration also ends as an empty string.
            if (string.IsNullOrEmpty(logoPath))
                logoPath = _config["Firmendaten:LogoPfad"] ?? "";

            // The lambdas only describe the layout; QuestPDF runs them when GeneratePdf is called
            // below, so exceptions thrown inside them surface there.
            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // Page measures without an explicit unit, such as ConstantItem(160), are in
                    // points, not centimetres.
                    page.Margin(2, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                    // Header
                    page.Header().PaddingBottom(10).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Row(row =>
                    {
                        // Two equal relative items split the header width in half: company text on
                        // the left, logo on the right.
                        row.RelativeItem(1).Column(col =>
                        {
                            if (!string.IsNullOrWhiteSpace(firmaName))
                                col.Item().Text(firmaName).FontSize(15).Bold().FontColor(Color.FromHex("#1E3A5F"));
                            if (!string.IsNullOrWhiteSpace(firmaAdresse))
                                col.Item().PaddingTop(2).Text(firmaAdresse).FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                        row.RelativeItem(1).AlignRight().AlignMiddle().Column(col =>
                        {
                            // The file is checked again here so a configured but missing logo file
                            // leaves the right half empty instead of failing the render.
                            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
                                col.Item().Height(45).AlignRight().Image(logoPath).FitArea();
                        });
                    });

                    page.Content().PaddingTop(14).Column(col =>
                    {
                        // Beleg-Kopf
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(1).Column(c =>
                            {
                                c.Item().Text("Tauschbeleg").FontSize(18).Bold().FontColor(Color.FromHex("#1E3A5F"));
                                c.Item().PaddingTop(2).Text($"Nr. {b.Key}").FontSize(9).FontColor(Colors.Grey.Darken2);
                            });
                            // Fixed 160-point column keeps the date block the same width
                            // regardless of how long the title column is.
                            row.ConstantItem(160).AlignRight().Column(c =>
                            {
                                c.Item().Text($"Datum: {b.Zeit:dd.MM.yyyy HH:mm}").FontSize(10).Bold();
                                c.Item().PaddingTop(2).Text("Erfasst von: " + b.CreateUser).FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        });

                        col.Item().PaddingTop(14).PaddingBottom(14).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);

                        // Partner
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(1).Border(1).BorderColor(Colors.Grey.Lighten2)
                               .Background(Colors.Grey.Lighten5).Padding(10).Column(p =>
                            {
                                p.Item().Text("Ausstellender Betrieb").FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                                p.Item().PaddingTop(4).Text(b.Tp1.Kurzbez).Bold().FontSize(11);
                                if (!string.IsNullOrWhiteSpace(b.Tp1.Bez1))    p.Item().Text(b.Tp1.Bez1).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(b.Tp1.Strasse)) p.Item().Text(b.Tp1.Strasse).FontSize(9);
                                // With an empty postcode the concatenation starts with a space,
                                // which Trim removes, so only the place name is shown; the line is
                                // skipped entirely when Ort is blank.
                                if (!string.IsNullOrWhiteSpace(b.Tp1.Ort))     p.Item().Text((b.Tp1.Plz + " " + b.Tp1.Ort).Trim()).FontSize(9);
                            });

                            // Fixed 12-point spacer between the two partner boxes, which share the
                            // remaining width equally.
                            row.ConstantItem(12);

                            row.RelativeItem(1).Border(1).BorderColor(Colors.Grey.Lighten2)
                               .Background(Colors.Grey.Lighten5).Padding(10).Column(p =>
                            {
                                p.Item().Text("Gegenpartner").FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                                p.Item().PaddingTop(4).Text(b.Tp2.Kurzbez).Bold().FontSize(11);
                                if (!string.IsNullOrWhiteSpace(b.Tp2.Bez1))    p.Item().Text(b.Tp2.Bez1).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(b.Tp2.Strasse)) p.Item().Text(b.Tp2.Strasse).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(b.Tp2.Ort))     p.Item().Text((b.Tp2.Plz + " " + b.Tp2.Ort).Trim()).FontSize(9);
                            });
                        });

                        // Positionen
                        col.Item().PaddingTop(16);
                        // Cells fill the table left to right, so every booking line must add
                        // exactly four cells in column order or all later rows shift.
                        col.Item().Table(table =>
                        {
                            // Relative widths 4:1:1:3 divide the width into nine parts, giving the
                            // carrier column four ninths and each quantity column one ninth.
                            table.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(4);
                                cols.RelativeColumn(1);
                                cols.RelativeColumn(1);
                                cols.RelativeColumn(3);
                            });

                            table.Header(h =>
                            {
                                // Static local helper so all four header cells share one
                                // background and padding.
                                static IContainer HeaderCellStyle(IContainer c) =>
                                    c.Background(Color.FromHex("#1E3A5F")).Padding(6);
                                h.Cell().Element(HeaderCellStyle).Text("Ladungsträger").Bold().FontColor(Colors.White).FontSize(9);
                                h.Cell().Element(HeaderCellStyle).AlignRight().Text("Eingang").Bold().FontColor(Colors.White).FontSize(9);
                                h.Cell().Element(HeaderCellStyle).AlignRight().Text("Ausgang").Bold().FontColor(Colors.White).FontSize(9);
                                h.Cell().Element(HeaderCellStyle).Text("Bemerkung").Bold().FontColor(Colors.White).FontSize(9);
                            });

                            // Toggled before each row, so the first row is white, the second light
                            // grey, the third white again.
                            bool odd = false;
                            foreach (var z in b.Zeilen)
                            {
                                odd = !odd;
                                table.Cell().Background(odd ? Colors.White : Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                     .Padding(6).Column(lc =>
                                {
                                    lc.Item().Text(z.LtKurzbez).Bold().FontSize(10);
                                    if (!string.IsNullOrWhiteSpace(z.LtBez1))
                                        lc.Item().Text(z.LtBez1).FontSize(8).FontColor(Colors.Grey.Darken1);
                                });
                                // Eingang shows Tp1Lt and Ausgang shows Tp2Lt; a value of 5 prints
                                // as 5, while zero or a negative value prints a dash.
                                table.Cell().Background(odd ? Colors.White : Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                     .Padding(6).AlignRight().Text(z.Tp1Lt > 0 ? z.Tp1Lt.ToString() : "–").FontSize(10);
                                table.Cell().Background(odd ? Colors.White : Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                     .Padding(6).AlignRight().Text(z.Tp2Lt > 0 ? z.Tp2Lt.ToString() : "–").FontSize(10);
                                table.Cell().Background(odd ? Colors.White : Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                     .Padding(6).Text(z.Bemerkung).FontSize(9).FontColor(Colors.Grey.Darken2);
                            }
                        });

                        // Belegkommentar
                        if (!string.IsNullOrWhiteSpace(b.Text))
                        {
                            // The comment box is only added when the booking text has
                            // non-whitespace content, so empty comments leave no empty frame.
                            col.Item().PaddingTop(12).Background(Colors.Grey.Lighten5)
                               .Border(1).BorderColor(Colors.Grey.Lighten2).Padding(8)
                               .Row(row =>
                            {
                                row.ConstantItem(70).Text("Bemerkung:").Bold().FontSize(9);
                                row.RelativeItem(1).Text(b.Text).FontSize(9);
                            });
                        }

                        // Unterschriften
                        col.Item().PaddingTop(30).Row(row =>
                        {
                            row.RelativeItem(1).Column(s =>
                            {
                                // A 50-point high empty area with a bottom border gives space for
                                // a handwritten initial.
                                s.Item().Height(50).BorderBottom(1).BorderColor(Colors.Black).Text("");
                                s.Item().PaddingTop(4).Text("Handzeichen Mitarbeiter").FontSize(8).Bold();
                                s.Item().PaddingTop(2).Text("(" + b.CreateUser + ")").FontSize(8).FontColor(Colors.Grey.Darken1);
                            });
                            row.ConstantItem(40);
                            row.RelativeItem(1).Column(s =>
                            {
                                // A stored signature image replaces the blank signing line;
                                // invalid Base64 makes Convert.FromBase64String throw
                                // FormatException, which aborts PDF generation.
                                if (!string.IsNullOrWhiteSpace(b.SignaturBase64))
                                {
                                    var imgBytes = Convert.FromBase64String(b.SignaturBase64);
                                    // MaxHeight together with FitArea scales the signature down to
                                    // fit 55 points without distorting it.
                                    s.Item().MaxHeight(55).Image(imgBytes).FitArea();
                                }
                                else
                                {
                                    s.Item().Height(50).BorderBottom(1).BorderColor(Colors.Black).Text("");
                                }
                                s.Item().PaddingTop(4).Text("Unterschrift Gegenpartner").FontSize(8).Bold();
                                if (!string.IsNullOrWhiteSpace(b.Signaturname))
                                    s.Item().PaddingTop(2).Text("Name: " + b.Signaturname).FontSize(8);
                            });
                        });
                    });

                    // Footer
                    page.Footer().PaddingTop(8).BorderTop(1).BorderColor(Colors.Grey.Lighten2).Row(row =>
                    {
                        row.RelativeItem(1).AlignLeft()
                           .Text($"Palettenkonto Web – Beleg Nr. {b.Key}")
                           .FontSize(7).FontColor(Colors.Grey.Darken1);
                        // Page number and total are filled in by QuestPDF at render time, e.g.
                        // Seite 1 von 2 when the content overflows onto a second page.
                        row.RelativeItem(1).AlignRight().Text(x =>
                        {
                            x.Span("Seite ").FontSize(7).FontColor(Colors.Grey.Darken1);
                            x.CurrentPageNumber().FontSize(7);
                            x.Span(" von ").FontSize(7).FontColor(Colors.Grey.Darken1);
                            x.TotalPages().FontSize(7);
                        });
                    });
                });
            });

            // GeneratePdf writes the whole document into the stream, and ToArray copies it into
            // the returned byte array before the stream is disposed.
            using var ms = new MemoryStream();
            doc.GeneratePdf(ms);
            return ms.ToArray();
        }
    }
}
