// Hält die Sitzung offen: meldet sich regelmäßig bei /api/session/heartbeat. TickService verwirft
// eine Sitzung ohne Heartbeat nach dem doppelten Tick-Intervall (Standard 30 s).
// Ist die Anmeldung weg, leitet der Server um; dann geht es zur Anmeldung.
(function () {
    async function heartbeat() {
        try {
            const antwort = await fetch('/api/session/heartbeat', { redirect: 'manual' });
            if (antwort.type === 'opaqueredirect' || antwort.status === 401) window.location.href = '/Login';
        } catch {
            // Netz kurz weg: der nächste Heartbeat versucht es erneut.
        }
    }

    heartbeat();
    setInterval(heartbeat, 10000);
    document.addEventListener('visibilitychange', () => { if (!document.hidden) heartbeat(); });
})();
