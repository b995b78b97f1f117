using System.Security.Cryptography;
using System.Text;

namespace PalettenkontoWeb.Services;

/// <summary>
/// Verifier für das Codeformat der Altanwendung.
///
/// Der SHA1-Hex des Passworts umschließt den Klartext (erste 20 Hex-Zeichen,
/// Klartext, letzte 20 Hex-Zeichen). Die Werte werden so oft rotiert und
/// paarweise verknüpft, wie es Zeichen gibt, und als lowercase Hex kodiert.
/// Verglichen wird gegen die Kodierung mit lowercase- und mit uppercase-SHA1,
/// jeweils ohne Beachtung der Groß-/Kleinschreibung.
/// </summary>
public class CodeStringPasswordVerifier : IPasswordVerifier
{
    /// <summary>
    /// Empty or null input on either side always fails, before any hashing. A stored value matches
    /// if it equals either encoding, ignoring case.
    /// </summary>
    public bool Verify(string enteredPassword, string storedValue)
    {
        if (string.IsNullOrEmpty(enteredPassword) || string.IsNullOrEmpty(storedValue))
            return false;
        // Zuerst mit lowercase-SHA1 versuchen, danach mit uppercase-SHA1 (Altdaten).
        return string.Equals(Encode(enteredPassword, uppercase: false), storedValue, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Encode(enteredPassword, uppercase: true), storedValue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reine Encode-Funktion (deterministisch). Ein einziger Hashing-Lauf,
    /// `uppercase=true` wird aus dem Altsystem als Fallback gebraucht, default false.
    /// </summary>
    public static string Encode(string text, bool uppercase = false)
    {
        // Empty input yields an empty string without hashing; Verify never gets here with empty
        // input.
        if (string.IsNullOrEmpty(text)) return "";

        // SHA1 des Quelltexts als 40-Zeichen-Hex
        string sha1 = Sha1Hex(text, uppercase);

        // Layout is 20 hash chars, the password's UTF-16 code units, then 20 hash chars. For
        // example, a 3-char password gives 43 values.
        var arr = new List<int>();
        for (int i = 0; i < 20; i++) arr.Add(sha1[i]);
        for (int i = 0; i < text.Length; i++) arr.Add(text[i]);
        for (int i = 20; i < 40; i++) arr.Add(sha1[i]);

        int first = 0;
        int last = arr.Count - 1;
        int n = arr.Count;

        // One round per value: rotate left by one, then mix the whole list in place.
        for (int i = 1; i <= n; i++)
        {
            int tmp = arr[0];
            arr.RemoveAt(0);
            arr.Add(tmp);

            for (int a = first; a <= last; a++)
            {
                // Even positions add their right neighbour, and the last position wraps to the
                // first. Odd positions subtract the left neighbour that was already updated in
                // this pass, wrapped into 0..255.
                if (a % 2 == 0)
                {
                    if (a < last) arr[a] = (arr[a] + arr[a + 1]) % 256;
                    else          arr[a] = (arr[a] + arr[first]) % 256;
                }
                else
                {
                    int v = arr[a] - arr[a - 1];
                    if (v < 0) v += 256;
                    arr[a] = v;
                }
            }
        }

        // Each value is written with the x2 format, so it has at least two lowercase hex digits.
        var sb = new StringBuilder(arr.Count * 2);
        foreach (var v in arr) sb.Append(v.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// SHA1 als lowercase Hex, optional uppercase.
    /// </summary>
    public static string Sha1Hex(string text, bool uppercase = false)
    {
        // The hash uses the UTF-8 bytes, while Encode mixes UTF-16 code units of the same text.
        var bytes = Encoding.UTF8.GetBytes(text);
        var hash = SHA1.HashData(bytes);

        // ohne Bindestriche: .NET's BitConverter.ToString produziert uppercase-Hex
        if (uppercase)
            return BitConverter.ToString(hash).Replace("-", "");
        // lowercase-Hex selbst aufbauen (Standard hier)
        var sb = new StringBuilder(hash.Length * 2);
        // The uppercase branch above and this loop differ only in letter case, giving 40 hex chars
        // either way.
        foreach (byte b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
