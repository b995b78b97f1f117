using System.Collections.Concurrent;

namespace PalettenkontoWeb.Services;

/// <summary>
/// Einfache Brute-Force-Abwehr für den Login (in-memory, pro Serverinstanz).
/// Sperrt ein Konto+Quell-IP-Paar nach 5 Fehlversuchen für 15 Minuten.
/// </summary>
public static class LoginSchutz
{
    private const int MaxFehlversuche = 5;
    private static readonly TimeSpan SperrDauer = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ResetFenster = TimeSpan.FromMinutes(15);
    // Einträge, die so lange inaktiv sind, werden verworfen
    private static readonly TimeSpan Verfall = TimeSpan.FromHours(1);

    private sealed record Versuch(int Fehlversuche, DateTime GesperrtBis, DateTime LetzterFehlversuch);

    private static readonly ConcurrentDictionary<string, Versuch> _versuche = new();

    /// <summary>
    /// The username is trimmed and lowercased and the IP is taken as is, so "Max " and "max" from
    /// one IP share a counter.
    /// </summary>
    private static string Key(string benutzername, string ip) => benutzername.Trim().ToLowerInvariant() + "|" + ip;

    /// <summary>Liefert die verbleibende Sperrzeit in Sekunden, 0 wenn nicht gesperrt.</summary>
    public static int IstGesperrt(string benutzername, string ip)
    {
        var key = Key(benutzername, ip);
        if (!_versuche.TryGetValue(key, out var v)) return 0;

        // Veraltete Einträge entfernen
        if (v.GesperrtBis == DateTime.MinValue && (DateTime.UtcNow - v.LetzterFehlversuch) > Verfall)
        {
            // An entry that was never locked and has had no failure for over an hour is dropped on
            // read.
            _versuche.TryRemove(key, out _);
            return 0;
        }
        // Whole seconds, truncated. For example, 89.7 s left reports 89.
        if (v.GesperrtBis > DateTime.UtcNow)
            return (int)(v.GesperrtBis - DateTime.UtcNow).TotalSeconds;
        return 0;
    }

    /// <summary>Registriert einen Fehlversuch, gibt verbleibende Versuche zurück (0 = ab jetzt gesperrt).</summary>
    public static int FehlversuchRegistrieren(string benutzername, string ip)
    {
        var key = Key(benutzername, ip);
        // One timestamp serves sweep, counting and lock, so all three agree.
        var jetzt = DateTime.UtcNow;

        // Veraltete Einträge aller Paare verwerfen
        foreach (var eintrag in _versuche)
            if ((jetzt - eintrag.Value.LetzterFehlversuch) > Verfall)
                _versuche.TryRemove(eintrag);

        // A gap over 15 minutes since the last failure restarts at 1 and drops an expired lock.
        // For example, failures at 0, 5 and 10 min, then one at 26 min, give a count of 1.
        var neu = _versuche.AddOrUpdate(key,
            _ => new Versuch(1, DateTime.MinValue, jetzt),
            (_, alt) =>
            {
                // Reset: lange genug her → frisch zählen
                if ((jetzt - alt.LetzterFehlversuch) > ResetFenster)
                    return new Versuch(1, DateTime.MinValue, jetzt);
                return alt with { Fehlversuche = alt.Fehlversuche + 1, LetzterFehlversuch = jetzt };
            });

        // Beim fünften Fehlversuch innerhalb des Fensters sperren
        if (neu.Fehlversuche >= MaxFehlversuche && neu.GesperrtBis < jetzt)
        {
            // The lock starts only when no lock is running, so failures during a lock do not
            // extend it.
            _versuche[key] = neu with { GesperrtBis = jetzt.Add(SperrDauer) };
            return 0;
        }
        // A failure during a lock still raises the count and returns 0.
        return Math.Max(0, MaxFehlversuche - neu.Fehlversuche);
    }

    /// <summary>
    /// Removes the counter and any lock for this account and IP pair.
    /// </summary>
    public static void ErfolgVerbuchen(string benutzername, string ip)
        => _versuche.TryRemove(Key(benutzername, ip), out _);
}
