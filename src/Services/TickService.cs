/*
 * Background loop that, once per tick interval read from the repository, advances the Tick of each
 * session held in memory and logs off sessions whose last heartbeat is older than two intervals.
 * Static registration and heartbeat methods let request code such as SessionValidationMiddleware
 * share the in-memory session maps with the loop, all under one lock. Each cycle then asks the
 * repository to sweep orphaned connections. It also logs off connections whose user name contains
 * '@' that this instance does not track, once their Tick stays unchanged for three cycles. Errors
 * are logged and the loop keeps running.
 */
using PalettenkontoWeb.Data.Repositories;

namespace PalettenkontoWeb.Services;

/// <summary>
/// Hintergrunddienst: schreibt regelmäßig Tick + DateTick in die Connections-Tabelle.
/// Android und Windows erkennen darüber, dass die Session noch aktiv ist.
///
/// Außerdem entfernt er Sessions ohne Heartbeat, verwaiste Web-Connections
/// und Web-Connections, deren Tick sich über mehrere Zyklen nicht mehr ändert.
/// </summary>
public class TickService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<TickService> _logger;

    // connectionUser (Benutzer@DeviceId) → ConnectionKey
    private static readonly Dictionary<string, long> _activeSessions = new();
    // Heartbeat-Zeitpunkt: connectionUser → letzter Heartbeat (UTC)
    private static readonly Dictionary<string, DateTime> _lastHeartbeat = new();
    /// <summary>
    /// Guards both session maps; the tick-tracking map below is used only inside ExecuteAsync and
    /// is read and written without this lock.
    /// </summary>
    private static readonly object _lock = new();
    // Stale-Detection: connectionKey × (letzter tick, Anzahl Zyklen unveraendert)
    private static readonly Dictionary<long, (long Tick, int StaleCount)> _lastSeenTicks = new();

    public TickService(IServiceProvider services, ILogger<TickService> logger)
    {
        _services = services;
        _logger = logger;
    }

    /// <summary>Registriert eine Session in der In-Memory-Tracking-Liste.</summary>
    public static void RegisterSession(string connectionUser, long connectionKey)
    {
        // Both maps are updated under one lock, so each tracked user keeps a paired heartbeat;
        // registering an existing user replaces its key and restarts its heartbeat clock.
        lock (_lock)
        {
            _activeSessions[connectionUser] = connectionKey;
            _lastHeartbeat[connectionUser] = DateTime.UtcNow;
        }
    }

    /// <summary>Entfernt eine Session aus der Tracking-Liste.</summary>
    public static void UnregisterSession(string connectionUser)
    {
        lock (_lock)
        {
            _activeSessions.Remove(connectionUser);
            _lastHeartbeat.Remove(connectionUser);
        }
    }

    /// <summary>Gibt den ConnectionKey für einen Benutzer zurück.</summary>
    public static long? GetConnectionKey(string connectionUser)
    {
        lock (_lock)
        {
            // Returns null when the user is not tracked, for instance after the loop removed it as
            // dead.
            return _activeSessions.TryGetValue(connectionUser, out var key) ? key : null;
        }
    }

    /// <summary>Prüft ob ein Benutzer noch als aktive Session getrackt wird.</summary>
    public static bool IsRegistered(string connectionUser)
    {
        lock (_lock) { return _activeSessions.ContainsKey(connectionUser); }
    }

    /// <summary>Aktualisiert den Heartbeat-Zeitstempel für einen Benutzer.</summary>
    public static void UpdateHeartbeat(string connectionUser)
    {
        lock (_lock)
        {
            // Heartbeats for users who are not registered are ignored, so they never bring back a
            // session the loop has already removed.
            if (_activeSessions.ContainsKey(connectionUser))
                _lastHeartbeat[connectionUser] = DateTime.UtcNow;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("TickService gestartet.");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Fallback wait used when reading the interval from the repository throws before it is
            // assigned.
            int intervallSek = 30;

            try
            {
                // A new scope each cycle supplies the repository, and the scope is disposed when
                // the try block ends.
                using var scope = _services.CreateScope();
                var repo = scope.ServiceProvider.GetRequiredService<ConnectionRepository>();

                intervallSek = await repo.GetTickIntervallAsync();
                // With a 30-second interval, the threshold is now minus 60 seconds, so a heartbeat
                // 70 seconds old counts as dead.
                var timeoutThreshold = DateTime.UtcNow.AddSeconds(-(intervallSek * 2));

                List<(string ConnectionUser, long Key, DateTime Heartbeat)> snapshot;
                lock (_lock)
                {
                    // The sessions are copied under the lock because the database calls below are
                    // awaited, and C# forbids await inside a lock block. A user without a
                    // heartbeat gets DateTime.MinValue and is therefore treated as dead.
                    snapshot = _activeSessions.Select(kv =>
                        (kv.Key, kv.Value, _lastHeartbeat.TryGetValue(kv.Key, out var hb) ? hb : DateTime.MinValue))
                        .ToList();
                }

                foreach (var (connectionUser, key, lastHeartbeat) in snapshot)
                {
                    if (lastHeartbeat < timeoutThreshold)
                    {
                        _logger.LogInformation(
                            "Dead Session erkannt: {Benutzer} (letzter Heartbeat {Alter}s her) — wird entfernt",
                            connectionUser, (int)(DateTime.UtcNow - lastHeartbeat).TotalSeconds);
                        try
                        {
                            await repo.LogoffAsync(key);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Logoff-Fehler für Dead Session {Key}", key);
                        }
                        // The session leaves the in-memory maps even when LogoffAsync threw, so
                        // the logoff is not retried here.
                        lock (_lock)
                        {
                            _activeSessions.Remove(connectionUser);
                            _lastHeartbeat.Remove(connectionUser);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Tick failures are only logged; the session stays registered and is
                            // ticked again next cycle.
                            await repo.IncrementTickAsync(key);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Tick-Fehler für Connection {Key}", key);
                        }
                    }
                }

                // Orphan-Sweep (gilt nur für Web-Connections): alles mit tick=0
                // aelter als 5 Min ist garantiert kein echtes aktives Geraet.
                try
                {
                    var swept = await repo.SweepOrphanedConnectionsAsync(300);
                    if (swept > 0)
                        _logger.LogInformation(
                            "Orphan-Sweep: {Anzahl} verwaiste Web-Connections gelöscht (tick=0, älter als 5 Min)",
                            swept);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Orphan-Sweep fehlgeschlagen");
                }

                // Stale-Detection: vergleicht aktuelle Connections-Tabelle mit _lastSeenTicks.
                // Web-Connections ohne lokales Tracking, deren Tick sich nicht mehr ändert, werden gelöscht.
                try
                {
                    var allConns = await repo.GetAllConnectionsAsync();
                    HashSet<long> activeKeys;
                    // Keys are copied under the lock so the comparison below runs against a fixed
                    // set.
                    lock (_lock) { activeKeys = new HashSet<long>(_activeSessions.Values); }

                    var keysToRemove = new List<long>();
                    foreach (var conn in allConns)
                    {
                        // Nur Web-Connections
                        if (!conn.Benutzername.Contains('@'))
                        {
                            // Connections whose user name lacks '@' are never logged off here and
                            // keep no tracking entry.
                            _lastSeenTicks.Remove(conn.Key);
                            continue;
                        }

                        if (activeKeys.Contains(conn.Key))
                        {
                            // Tracked connections restart at count 0, so if tracking ends later
                            // they need three further cycles with an unchanged Tick before
                            // removal.
                            _lastSeenTicks[conn.Key] = (conn.Tick, 0);
                            continue;
                        }

                        if (_lastSeenTicks.TryGetValue(conn.Key, out var prev))
                        {
                            if (conn.Tick == prev.Tick)
                            {
                                var newCount = prev.StaleCount + 1;
                                // Starting from a first sighting at 0, the same Tick in the three
                                // following cycles raises the count to 1, 2 and 3, and the third
                                // repeat triggers the logoff.
                                if (newCount >= 3)
                                {
                                    // 3 Zyklen ohne Tick-Aenderung + nicht im lokalen Tracking
                                    // → Session ist weg
                                    _logger.LogInformation(
                                        "Stale Connection erkannt: {Key} ({Benutzer}, tick={Tick} seit {Count} Zyklen unverändert) — wird gelöscht",
                                        conn.Key, conn.Benutzername, conn.Tick, newCount);
                                    try
                                    {
                                        await repo.LogoffAsync(conn.Key);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Löschen Stale Connection {Key} fehlgeschlagen", conn.Key);
                                    }
                                    // The key leaves tracking even if the logoff failed. A row
                                    // that is still present is then treated as newly seen next
                                    // cycle and counted from 0 again.
                                    keysToRemove.Add(conn.Key);
                                }
                                else
                                {
                                    _lastSeenTicks[conn.Key] = (conn.Tick, newCount);
                                }
                            }
                            else
                            {
                                // Tick bewegt sich → Eintrag lebt, StaleCount zurueck
                                _lastSeenTicks[conn.Key] = (conn.Tick, 0);
                            }
                        }
                        else
                        {
                            // Erst-Sichtung in dieser Instanz — initial StaleCount=0
                            _lastSeenTicks[conn.Key] = (conn.Tick, 0);
                        }
                    }

                    foreach (var k in keysToRemove)
                        _lastSeenTicks.Remove(k);

                    // Tracking-Tabelle bereinigen: Keys entfernen, die nicht mehr in der DB sind
                    var dbKeys = new HashSet<long>(allConns.Select(c => c.Key));
                    // Tracking is dropped for keys that GetAllConnectionsAsync no longer returns,
                    // which stops the map from growing with logged-off connections.
                    foreach (var k in _lastSeenTicks.Keys.ToList())
                    {
                        if (!dbKeys.Contains(k)) _lastSeenTicks.Remove(k);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Stale-Detection fehlgeschlagen");
                }
            }
            catch (Exception ex)
            {
                // An error outside the inner try blocks skips the rest of this cycle, but the loop
                // still waits and tries again.
                _logger.LogError(ex, "TickService Fehler.");
            }

            // The wait uses the interval read this cycle. Cancellation during the wait throws out
            // of the method, so the final log line appears only when the loop condition sees the
            // cancellation.
            await Task.Delay(TimeSpan.FromSeconds(intervallSek), stoppingToken);
        }

        _logger.LogInformation("TickService beendet.");
    }
}
