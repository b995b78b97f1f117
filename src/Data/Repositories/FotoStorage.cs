using PalettenkontoWeb.Data.Models;

namespace PalettenkontoWeb.Data.Repositories;

public static class FotoStorage
{
    /// <summary>
    /// Speichert alle nicht-leeren Anhänge einer Buchung auf die Festplatte.
    /// Ablage: <docPath>/transaction/<kopfKey>/<kopfKey>_<nr>_<filename>
    /// Gibt die Anzahl tatsächlich gespeicherter Dateien zurück.
    /// </summary>
    public static async Task<int> SpeichereAnhaengeAsync(long kopfKey, List<AnhangItem> anhaenge, string docPath)
    {
        // Returns before creating the directory, so an empty list leaves no folder behind.
        if (anhaenge.Count == 0) return 0;
        var dir = Path.Combine(docPath, "transaction", kopfKey.ToString());
        // Does nothing if the directory already exists; files with the same name are overwritten.
        Directory.CreateDirectory(dir);

        int saved = 0;
        for (int i = 0; i < anhaenge.Count; i++)
        {
            var a = anhaenge[i];
            // Blank entries are skipped but still use up their index, so numbering follows the
            // list position, e.g. the third item becomes 42_3_name even if the second was empty.
            if (string.IsNullOrWhiteSpace(a.Base64)) continue;
            try
            {
                var bytes = Convert.FromBase64String(a.Base64);
                // Dateiname bereinigen: nur Basename, keine Verzeichnis-Komponenten
                var safeName = Path.GetFileName(a.Dateiname);
                if (string.IsNullOrWhiteSpace(safeName)) safeName = "anhang";
                foreach (var c in Path.GetInvalidFileNameChars())
                    safeName = safeName.Replace(c, '_');
                var filename = $"{kopfKey}_{i + 1}_{safeName}";
                await File.WriteAllBytesAsync(Path.Combine(dir, filename), bytes);
                saved++;
            }
            catch { /* Fehler beim Schreiben/Dekodieren ignorieren */ }
        }
        return saved;
    }
}
