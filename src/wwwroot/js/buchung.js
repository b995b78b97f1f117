// Buchungsseite: Tauschpartner und Ladungsträger wählen, Benutzerfelder, Anhänge, Unterschrift,
// Speichern über /api/buchung/save und Belegdruck.

const $ = id => document.getElementById(id);

const state = {
    meinTp: 0,
    tp2: null,
    zeilen: [],      // { ltKey, tp1Lt, tp2Lt, bemerkung }
    anhaenge: [],    // { base64, dateiname, bild }
    pflicht: [],
    userFields: [],
    signatur: '',    // Handheld: bestätigte Unterschrift (PNG, Base64)
    kopfKey: null
};

const handheld = navigator.maxTouchPoints > 0 && Math.min(screen.width, screen.height) < 768;
let sigPad = null;
let sigPadFull = null;

function el(tag, props, ...kinder) {
    const e = Object.assign(document.createElement(tag), props || {});
    e.append(...kinder.filter(k => k !== null && k !== undefined));
    return e;
}

async function api(url) {
    const antwort = await fetch(url);
    if (antwort.redirected) window.location.href = '/Login';
    if (!antwort.ok) throw new Error(antwort.status + ' ' + url);
    return antwort.json();
}

function verzoegert(fn, ms) {
    let t;
    return () => { clearTimeout(t); t = setTimeout(fn, ms); };
}

function zeitJetzt() {
    const d = new Date();
    d.setMinutes(d.getMinutes() - d.getTimezoneOffset());
    return d.toISOString().slice(0, 16);
}

function initialen(text) {
    const worte = (text || '').trim().split(/\s+/).filter(Boolean);
    return (worte.length > 1 ? worte[0][0] + worte[1][0] : (worte[0] || '?').slice(0, 2)).toUpperCase();
}

function adressZeilen(tp) {
    return [tp.bez1, tp.bez2, tp.strasse, [tp.land, tp.plz, tp.ort].filter(Boolean).join(' ')]
        .map(s => (s || '').trim()).filter(Boolean);
}

// ── Start ────────────────────────────────────────────────────────────────────

async function init() {
    $('buchungsZeit').value = zeitJetzt();
    if (navigator.maxTouchPoints > 0) $('btnKamera').style.display = 'inline-flex';
    $('fotoInput').addEventListener('change', e => anhaengeLesen(e.target));
    $('kameraInput').addEventListener('change', e => anhaengeLesen(e.target));
    signaturInit();

    const [me, config, pflicht, docpath] = await Promise.all([
        api('/api/me'), api('/api/userfields/config'), api('/api/mandatory-fields'), api('/api/docpath/check')
    ]);
    state.meinTp = me.lockedTp;
    state.userFields = config;
    state.pflicht = pflicht;
    userFieldsRendern(config);
    for (const feld of pflicht) {
        const input = pflichtInput(feld);
        if (input) {
            input.required = true;
            input.previousElementSibling.textContent += ' *';
        }
    }
    if (!docpath.ok) {
        $('fotoWarnung').classList.remove('d-none');
        $('fotoWarnungDetail').textContent = docpath.fehler || '';
        $('fotoInputWrapper').style.display = 'none';
    }
}

function pflichtInput(feld) {
    if (feld === 'belegnr') return $('belegnrInput');
    if (feld === 'text') return $('buchungText');
    const nr = /^userfield([1-3])$/.exec(feld);
    return nr ? $('userField' + nr[1]) : null;
}

// ── Benutzerfelder ───────────────────────────────────────────────────────────

function userFieldsRendern(config) {
    const container = $('userFieldsContainer');
    container.replaceChildren();
    for (const f of config) {
        const input = el('input', { id: 'userField' + f.nr, className: 'pk-input', autocomplete: 'off' });
        const liste = el('div', { className: 'pk-vorschlaege d-none' });
        container.append(el('div', { className: 'pk-card' },
            el('div', { className: 'pk-card-title' }, f.name), input, liste));
        if (f.fillType !== 'Userlist' && f.fillType !== 'AutoFill') continue;

        input.addEventListener('input', verzoegert(async () => {
            const werte = await vorschlaege(f, input.value);
            liste.replaceChildren(...werte.map(w => el('div', {
                onmousedown: e => { e.preventDefault(); input.value = w; liste.classList.add('d-none'); }
            }, w)));
            liste.classList.toggle('d-none', werte.length === 0);
        }, 250));
        input.addEventListener('blur', () => liste.classList.add('d-none'));
        if (f.boundedUserList) {
            // Nur Werte aus der Liste sind erlaubt.
            input.addEventListener('change', async () => {
                if (input.value && !(await vorschlaege(f, input.value)).includes(input.value)) input.value = '';
            });
        }
    }
}

function vorschlaege(f, q) {
    const params = new URLSearchParams({ field: f.nr, fillType: f.fillType, autoFillType: f.autoFillType, q });
    if (state.tp2) params.set('tpKey', state.tp2.key);
    return api('/api/userfields/suggestions?' + params);
}

// ── Auswahl-Overlays (Tauschpartner, Ladungsträger) ──────────────────────────

function auswahl(art, suchUrl, gruppenUrl, extraParams, eintrag, waehlen) {
    const a = { gruppe: 0, gruppenGeladen: false, anfrage: 0 };
    const suche = $(art + 'Suche');

    a.suchen = async () => {
        const nr = ++a.anfrage;
        const params = new URLSearchParams({ q: suche.value, ...extraParams() });
        if (a.gruppe) params.set('groupKey', a.gruppe);
        const liste = await api(suchUrl + '?' + params);
        if (nr !== a.anfrage) return;
        $(art + 'AuswahlListe').replaceChildren(...liste.map(x => {
            const li = eintrag(x);
            li.onclick = () => { waehlen(x); a.schliessen(); };
            return li;
        }));
        $(art + 'AuswahlLeer').style.display = liste.length ? 'none' : 'block';
    };

    a.gruppenLaden = async () => {
        const gruppen = await api(gruppenUrl);
        a.gruppenGeladen = true;
        if (gruppen.length === 0) return;
        const leiste = $(art + 'GruppenLeiste');
        const knopf = (key, name) => el('button', {
            type: 'button',
            className: 'pk-btn pk-btn-outline pk-btn-sm' + (key === a.gruppe ? ' active' : ''),
            onclick: e => {
                a.gruppe = key;
                for (const b of leiste.children) b.classList.toggle('active', b === e.currentTarget);
                a.suchen();
            }
        }, name);
        leiste.replaceChildren(knopf(0, 'Alle'), ...gruppen.map(g => knopf(g.key, g.name)));
    };

    a.oeffnen = async () => {
        $(art + 'AuswahlOverlay').style.display = 'flex';
        suche.value = '';
        if (!a.gruppenGeladen) await a.gruppenLaden();
        await a.suchen();
        suche.focus();
    };

    a.schliessen = () => { $(art + 'AuswahlOverlay').style.display = 'none'; };

    suche.addEventListener('input', verzoegert(a.suchen, 250));
    return a;
}

const tpAuswahl = auswahl('tp', '/api/tauschpartner/search', '/api/tauschpartner/gruppen',
    () => ({ excludeKey: state.meinTp }),
    tp => el('li', {},
        el('div', { className: 'pk-list-avatar' }, initialen(tp.kurzbez)),
        el('div', {}, el('div', {}, el('b', {}, tp.kurzbez)),
            el('div', { className: 'pk-list-sub' }, adressZeilen(tp).join(', ')))),
    tpWaehlen);

const ltAuswahl = auswahl('lt', '/api/ladungstraeger/search', '/api/ladungstraeger/gruppen',
    () => ({}),
    lt => el('li', {},
        el('div', { className: 'pk-list-avatar' }, initialen(lt.kurzbez)),
        el('div', {}, el('div', {}, el('b', {}, lt.kurzbez)),
            el('div', { className: 'pk-list-sub' }, [lt.bez1, lt.bez2].filter(Boolean).join(' ')))),
    ltHinzufuegen);

function tpAuswahlOeffnen() { tpAuswahl.oeffnen(); }
function tpAuswahlSchliessen() { tpAuswahl.schliessen(); }
function ltAuswahlOeffnen() { ltAuswahl.oeffnen(); }
function ltAuswahlSchliessen() { ltAuswahl.schliessen(); }

function tpWaehlen(tp) {
    state.tp2 = tp;
    $('tpKarteAvatar').textContent = initialen(tp.kurzbez);
    $('tpKarteKurzbez').textContent = tp.kurzbez;
    $('tpKarteAdresse').replaceChildren(...adressZeilen(tp).map(z => el('div', {}, z)));
    $('tpKarteLeer').style.display = 'none';
    $('tpKarteGefuellt').style.display = 'block';
}

function ltHinzufuegen(lt) {
    if (state.zeilen.some(z => z.ltKey === lt.key)) return;
    const zeile = { ltKey: lt.key, tp1Lt: 0, tp2Lt: 0, bemerkung: '' };
    state.zeilen.push(zeile);

    const zahl = feld => el('input', {
        type: 'number', min: 0, inputMode: 'numeric', value: 0, className: 'pk-input',
        style: 'width:70px;min-width:70px;text-align:center',
        oninput: e => { zeile[feld] = parseInt(e.target.value, 10) || 0; }
    });
    const div = el('div', { className: 'pk-lt-zeile' },
        el('span', { style: 'flex:1 1 140px' }, el('b', {}, lt.kurzbez), el('div', { className: 'pk-list-sub' }, lt.bez1)),
        zahl('tp1Lt'),
        zahl('tp2Lt'),
        el('input', {
            className: 'pk-input', placeholder: 'Bemerkung', style: 'min-width:160px;flex:1',
            oninput: e => { zeile.bemerkung = e.target.value; }
        }),
        el('button', {
            type: 'button', className: 'pk-btn pk-btn-outline pk-btn-sm', style: 'min-width:32px', title: 'Entfernen',
            onclick: () => {
                state.zeilen.splice(state.zeilen.indexOf(zeile), 1);
                div.remove();
                ltTabelleAnzeigen();
            }
        }, '×'));
    $('ltTabelleBody').append(div);
    ltTabelleAnzeigen();
}

function ltTabelleAnzeigen() {
    const leer = state.zeilen.length === 0;
    $('ltLeerHinweis').style.display = leer ? 'block' : 'none';
    $('ltTabelle').style.display = leer ? 'none' : 'block';
}

// ── Anhänge ──────────────────────────────────────────────────────────────────

async function anhaengeLesen(input) {
    for (const datei of input.files) {
        const dataUrl = await new Promise((ok, fehler) => {
            const leser = new FileReader();
            leser.onload = () => ok(leser.result);
            leser.onerror = () => fehler(leser.error);
            leser.readAsDataURL(datei);
        });
        state.anhaenge.push({
            base64: dataUrl.slice(dataUrl.indexOf(',') + 1),
            dateiname: datei.name,
            bild: datei.type.startsWith('image/') ? dataUrl : null
        });
    }
    input.value = '';
    anhaengeRendern();
}

function anhaengeRendern() {
    $('fotoVorschauListe').replaceChildren(...state.anhaenge.map(a => el('div', { className: 'pk-anhang' },
        a.bild ? el('img', { src: a.bild, alt: a.dateiname }) : el('div', {}, '📄 ' + a.dateiname),
        el('button', {
            type: 'button', title: 'Entfernen',
            onclick: () => { state.anhaenge.splice(state.anhaenge.indexOf(a), 1); anhaengeRendern(); }
        }, '×'))));
    const n = state.anhaenge.length;
    $('fotoAnzahl').textContent = n ? n + (n === 1 ? ' Datei' : ' Dateien') : '';
}

// ── Unterschrift ─────────────────────────────────────────────────────────────

function canvasAnpassen(canvas, pad) {
    const ratio = Math.max(window.devicePixelRatio || 1, 1);
    const daten = pad ? pad.toData() : null;
    canvas.width = canvas.offsetWidth * ratio;
    canvas.height = canvas.offsetHeight * ratio;
    canvas.getContext('2d').scale(ratio, ratio);
    if (pad) pad.fromData(daten);
}

function signaturInit() {
    if (!handheld) {
        const canvas = $('sigCanvas');
        sigPad = new SignaturePad(canvas);
        canvasAnpassen(canvas, null);
        window.addEventListener('resize', () => canvasAnpassen(canvas, sigPad));
        return;
    }

    $('sigCanvas').style.display = 'none';
    $('sigOpenBtn').style.display = 'flex';
    const overlay = $('sigFullscreen');
    const canvas = $('sigCanvasFull');
    const hochformat = () => {
        $('sigRotateHint').style.display = window.innerHeight > window.innerWidth ? 'flex' : 'none';
        canvasAnpassen(canvas, sigPadFull);
    };
    const schliessen = () => {
        overlay.style.display = 'none';
        window.removeEventListener('resize', hochformat);
    };

    $('sigOpenBtn').onclick = () => {
        overlay.style.display = 'flex';
        if (!sigPadFull) sigPadFull = new SignaturePad(canvas);
        hochformat();
        window.addEventListener('resize', hochformat);
    };
    $('sigEraseBtn').onclick = e => {
        const radieren = sigPadFull.compositeOperation !== 'destination-out';
        sigPadFull.compositeOperation = radieren ? 'destination-out' : 'source-over';
        e.currentTarget.style.background = radieren ? '#FDE68A' : '#fff';
    };
    $('sigClearFullBtn').onclick = () => sigPadFull.clear();
    $('sigCancelBtn').onclick = schliessen;
    $('sigConfirmBtn').onclick = () => {
        if (!sigPadFull.isEmpty()) {
            const dataUrl = sigPadFull.toDataURL('image/png');
            state.signatur = dataUrl.slice(dataUrl.indexOf(',') + 1);
            $('sigPreviewImg').src = dataUrl;
            $('sigPreview').style.display = 'block';
            $('sigOpenBtn').style.display = 'none';
        }
        schliessen();
    };
}

function clearSignature() {
    if (sigPad) sigPad.clear();
    if (sigPadFull) sigPadFull.clear();
    state.signatur = '';
    $('sigPreview').style.display = 'none';
    $('sigPreviewImg').removeAttribute('src');
    if (handheld) $('sigOpenBtn').style.display = 'flex';
}

function signaturBase64() {
    if (handheld) return state.signatur;
    if (!sigPad || sigPad.isEmpty()) return '';
    const dataUrl = sigPad.toDataURL('image/png');
    return dataUrl.slice(dataUrl.indexOf(',') + 1);
}

// ── Speichern, Erfolg, Belegdruck ────────────────────────────────────────────

function zeigeFehler(text) {
    $('buchungFehler').textContent = text;
    $('buchungFehler').scrollIntoView({ block: 'center' });
}

async function buchungSpeichern() {
    $('buchungFehler').textContent = '';
    if (!state.tp2) return zeigeFehler('Bitte einen Tauschpartner auswählen.');
    if (state.zeilen.length === 0) return zeigeFehler('Bitte mindestens einen Ladungsträger hinzufügen.');

    const wert = id => ($(id) ? $(id).value : '');
    const daten = {
        tp2Key: state.tp2.key,
        zeit: $('buchungsZeit').value,
        belegnr: wert('belegnrInput'),
        text: wert('buchungText'),
        zeilen: state.zeilen,
        anhaenge: state.anhaenge.map(a => ({ base64: a.base64, dateiname: a.dateiname })),
        signaturBase64: signaturBase64(),
        signaturname: wert('sigName'),
        userField1: wert('userField1'),
        userField2: wert('userField2'),
        userField3: wert('userField3')
    };

    const namen = { belegnr: 'Belegnummer', text: 'Buchungstext' };
    for (let nr = 1; nr <= 3; nr++) {
        const f = state.userFields.find(u => u.nr === nr);
        namen['userfield' + nr] = f ? f.name : 'Benutzerfeld ' + nr;
    }
    const inhalt = { belegnr: daten.belegnr, text: daten.text,
        userfield1: daten.userField1, userfield2: daten.userField2, userfield3: daten.userField3 };
    const fehlend = state.pflicht.filter(f => f in inhalt && !inhalt[f].trim()).map(f => namen[f]);
    if (fehlend.length) return zeigeFehler('Bitte alle Pflichtfelder ausfüllen: ' + fehlend.join(', '));

    const knopf = $('btnSpeichern');
    knopf.disabled = true;
    try {
        const antwort = await fetch('/api/buchung/save', {
            method: 'POST',
            headers: { 'Content-Type': 'application/json' },
            body: JSON.stringify(daten)
        });
        if (antwort.redirected) {
            window.location.href = '/Login';
        } else if (antwort.ok) {
            buchungErfolgreich(await antwort.json());
        } else if (antwort.status === 400) {
            zeigeFehler((await antwort.json()).message || 'Buchung abgelehnt.');
        } else {
            const text = await antwort.text();
            let meldung = text;
            try { meldung = JSON.parse(text).detail || text; } catch { }
            zeigeFehler('Fehler beim Speichern: ' + meldung);
        }
    } catch (e) {
        zeigeFehler('Server nicht erreichbar: ' + e.message);
    } finally {
        knopf.disabled = false;
    }
}

function buchungErfolgreich(ergebnis) {
    state.kopfKey = ergebnis.kopfKey;
    $('schritt-buchung').classList.add('d-none');
    $('schritt-erfolg').classList.remove('d-none');
    $('erfolgBelegNr').textContent = 'Beleg-Nr.: ' + ergebnis.kopfKey;
    const hinweis = $('erfolgFotoHinweis');
    hinweis.textContent = ergebnis.fotoFehler ? 'Anhänge nicht gespeichert: ' + ergebnis.fotoFehler : '';
    hinweis.style.display = ergebnis.fotoFehler ? 'block' : 'none';
    window.scrollTo(0, 0);
}

function belegDrucken() {
    window.open('/api/beleg/download?key=' + state.kopfKey, '_blank');
}

function neueBuchungStarten() {
    window.location.href = '/Buchung';
}

init();
