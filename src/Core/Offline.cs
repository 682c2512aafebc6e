/*
 * Decides when a failed page load should be replaced by a local offline page, and drives recovery
 * from it. Offline.Classify sorts a navigation result into Ignore, Online or Failed. Reachable
 * judges a health-probe status, and Page renders the embedded HTML with an optional theme
 * attribute. OfflineGuard is a small state machine fed by those results and by tick,
 * network-change and retry events. It answers each event with an Act the host must carry out: show
 * the page, run a probe, reload the hub or report that it is still offline. The page script talks
 * to the host through WebView postMessage. It sends window actions and "retry", and receives
 * window-state and probe-progress messages.
 */
namespace Solrevik.Core;


/// <summary>Tálca-app offline-válasza: a Solrevik betöltési hibája nem "nincs internet" lap,
/// hanem egy információs panel + magától induló újrapróbálkozás. A Classify a navigáció
/// eredményéből (URL, siker, HTTP-kód, hiba) dönt.</summary>
public static class Offline
{
    /// <summary>Klasszifikáció eredménye.</summary>
    public enum Nav { Ignore, Online, Failed }

    /// <summary>Az újrapróbálkozás időköze (15 s).</summary>
    public const int RetryMs = 15_000;

    /// <summary>A "gép beszélt-e a céggel" próba: az élő hub (/healthz).</summary>
    public const string ProbeUrl = "https://app.solrevik.hu/healthz";

    /// <summary>A tálca natív offline-lapja: sáv ablakgombokkal + információs panel +
    /// Újrapróbálás-gomb.</summary>
    private const string PageHtml = """
        <!DOCTYPE html>
        <html lang="hu"{{THEME}}>
        <head>
        <meta charset="utf-8">
        <title>Solrevik – nincs kapcsolat</title>
        <style>
        :root { --bg: #f5f3f1; --card: #fff; --line: #e4dfdb; --ink: #1d1b1a; --muted: #6b6461; --red: #9e0000; color-scheme: light; }
        @media (prefers-color-scheme: dark) { :root:not([data-theme="light"]) { --bg: #141211; --card: #1f1c1b; --line: #36302d; --ink: #f1ecea; --muted: #a59d99; --red: #c63a30; color-scheme: dark; } }
        :root[data-theme="dark"] { --bg: #141211; --card: #1f1c1b; --line: #36302d; --ink: #f1ecea; --muted: #a59d99; --red: #c63a30; color-scheme: dark; }
        * { box-sizing: border-box; }
        html, body { margin: 0; height: 100%; }
        body { display: flex; flex-direction: column; background: var(--bg); color: var(--ink); font: 15px/1.5 "Segoe UI", system-ui, sans-serif; }
        .bar { display: flex; align-items: stretch; height: 46px; flex: none; background: #9e0000; color: #fff; user-select: none; app-region: drag; -webkit-app-region: drag; }
        .brand { display: flex; align-items: center; gap: 8px; margin: 6px; padding: 0 10px 0 6px; border: 0; border-radius: 9px; background: none; color: #fff; font: 600 15px "Segoe UI", system-ui, sans-serif; cursor: default; }
        .brand:hover, .brand:focus-visible { background: #ffffff1f; }
        .brand b { display: grid; place-items: center; width: 24px; height: 24px; border-radius: 6px; background: #fff; color: #9e0000; font-size: 15px; }
        .bar button { app-region: no-drag; -webkit-app-region: no-drag; }
        .grow { flex: 1; }
        .ctl { display: flex; }
        .ctl button { width: 46px; border: 0; padding: 0; background: none; color: #fff; display: grid; place-items: center; cursor: default; }
        .ctl button:hover { background: #ffffff1a; }
        .ctl button.close:hover { background: #c42b1c; }
        .ctl svg { width: 10px; height: 10px; display: block; }
        .ctl .i-restore, .max .ctl .i-max { display: none; }
        .max .ctl .i-restore { display: block; }
        .full .bar { display: none; }
        main { flex: 1; display: grid; place-items: center; padding: 24px; }
        .card { max-width: 460px; background: var(--card); border: 1px solid var(--line); border-radius: 16px; padding: 28px 30px; text-align: center; }
        .card svg { width: 56px; height: 56px; color: var(--red); }
        h1 { font-size: 20px; margin: 10px 0 6px; }
        p { margin: 0 0 10px; color: var(--muted); }
        #retry { margin-top: 8px; border: 0; border-radius: 10px; padding: 10px 22px; background: var(--red); color: #fff; font: 600 15px "Segoe UI", system-ui, sans-serif; cursor: pointer; }
        #retry:disabled { opacity: .6; cursor: default; }
        #state { min-height: 1.5em; font-size: 13px; }
        </style>
        </head>
        <body>
        <header class="bar">
          <button class="brand" data-a="menu" title="Solrevik menü" aria-label="Solrevik menü"><b>G</b>Solrevik</button>
          <div class="grow"></div>
          <div class="ctl">
            <button class="minimize" data-a="minimize" title="Kis méret" aria-label="Kis méret"><svg viewBox="0 0 10 10" aria-hidden="true"><path d="M0 5.5h10" fill="none" stroke="currentColor"/></svg></button>
            <button class="maximize" data-a="maximize" title="Teljes méret / visszaállítás" aria-label="Teljes méret / visszaállítás"><span class="i-max"><svg viewBox="0 0 10 10" aria-hidden="true"><path d="M.5.5h9v9h-9z" fill="none" stroke="currentColor"/></svg></span><span class="i-restore"><svg viewBox="0 0 10 10" aria-hidden="true"><path d="M2.5.5h7v7M.5 2.5h7v7h-7z" fill="none" stroke="currentColor"/></svg></span></button>
            <button class="close" data-a="close" title="Bezárás (a Solrevik a tálcán fut tovább)" aria-label="Bezárás (a Solrevik a tálcán fut tovább)"><svg viewBox="0 0 10 10" aria-hidden="true"><path d="M0 0l10 10M10 0L0 10" fill="none" stroke="currentColor"/></svg></button>
          </div>
        </header>
        <main>
          <div class="card" role="alert">
            <svg viewBox="0 0 24 24" aria-hidden="true"><path d="M2 8.8a15 15 0 0 1 20 0M5 12.6a10 10 0 0 1 14 0M8.5 16.3a5 5 0 0 1 7 0M12 20h.01M3 3l18 18" fill="none" stroke="currentColor" stroke-width="2" stroke-linecap="round"/></svg>
            <h1>Nincs kapcsolat a Geomegával</h1>
            <p>A gép most nem éri el az app.solrevik.hu-t. Amint visszajön a hálózat, a Solrevik magától újratölt – 15 másodpercenként próbálja.</p>
            <p>A tálcán a Solrevik közben is fut; amit offline rögzítettél, az nem vész el.</p>
            <button id="retry" type="button">Újrapróbálás</button>
            <p id="state" aria-live="polite"></p>
          </div>
        </main>
        <script>
        const host = window.chrome && window.chrome.webview;
        const send = (action) => host && host.postMessage({ kind: 'solrevik-win', action });
        const html = document.documentElement, state = document.getElementById('state'), retry = document.getElementById('retry');
        const time = () => new Date().toLocaleTimeString('hu-HU', { hour: '2-digit', minute: '2-digit', second: '2-digit' });
        for (const b of document.querySelectorAll('[data-a]')) b.addEventListener('click', (e) => { e.preventDefault(); send(b.dataset.a); });
        retry.addEventListener('click', () => { retry.disabled = true; state.textContent = 'Kapcsolódás…'; send('retry'); });
        const bar = document.querySelector('.bar');
        bar.addEventListener('mousedown', (e) => { if (e.button === 0 && e.detail === 1 && !e.target.closest('button')) send('drag'); });
        bar.addEventListener('dblclick', (e) => { if (!e.target.closest('button')) send('maximize'); });
        addEventListener('keydown', (e) => { if (e.key === 'F11') { e.preventDefault(); send('fullscreen'); } else if (e.key === 'F5') { e.preventDefault(); retry.click(); } });
        if (host) host.addEventListener('message', (e) => {
          const d = e.data || {};
          if (d.kind === 'solrevik-win-state') { html.classList.toggle('max', !!d.max); html.classList.toggle('full', !!d.full); }
          if (d.kind === 'solrevik-offline') {
            if (d.state === 'checking') state.textContent = 'Kapcsolódás…';
            if (d.state === 'still') { retry.disabled = false; state.textContent = 'Még mindig nincs kapcsolat (' + time() + ').'; }
            if (d.state === 'loading') state.textContent = 'Van kapcsolat, betöltés…';
          }
        });
        </script>
        </body>
        </html>
        """;

    /// <summary>Navigációs eredmény klasszifikálása. Csak a Solrevik-oldalra vonatkozó
    /// navigáció számít; a megszakítás és az autentikációt kérő válasz nem offline.</summary>
    public static Nav Classify(string? uri, bool success, int httpStatus, string? error)
    {
        // Only absolute URIs accepted by Links.IsSolrevik count. Null, relative or foreign
        // addresses are Ignore, so navigations elsewhere never raise the offline page.
        if (uri == null || !System.Uri.TryCreate(uri, System.UriKind.Absolute, out var u) || !Links.IsSolrevik(u))
            return Nav.Ignore;
        // Szerverhiba (5xx) offline; a sikeres vagy 4xx-es válasz online.
        if (httpStatus >= 500) return Nav.Failed;
        // The 5xx check runs first, so a successful navigation carrying 503 still fails. Any 4xx
        // means the server answered: 404 gives Online, and success with status 0 also gives
        // Online.
        if (success || httpStatus >= 400) return Nav.Online;
        // A cancellation or an authentication challenge is not proof of being offline. These are
        // matched by exact error-name strings.
        if (error == "OperationCanceled" || error == "ValidAuthenticationCredentialsRequired" || error == "ValidProxyAuthenticationRequired")
            return Nav.Ignore;
        // This covers what remains: no success, a status below 400 (typically 0) and any other
        // error.
        return Nav.Failed;
    }

    /// <summary>Az egészség-próba státuszából dönt: bármely 500 alatti HTTP-válasz jó
    /// hír (401/403 is); hálózati hiba (null) vagy 5xx nem.</summary>
    public static bool Reachable(int? status) => status is > 0 and < 500;

    /// <summary>Az offline-oldal a téma behelyettesítésével.</summary>
    public static string Page(string? theme) =>
        PageHtml.Replace("{{THEME}}", theme is "light" or "dark" ? $" data-theme=\"{theme}\"" : "");
}

/// <summary>Az offline-állapot vezérlője: eldönti, mikor kell az offline-lapot mutatni,
/// mikor indulhat próba, és mikor töltődhet be újra a hub. Egyszerre legfeljebb egy
/// próba fut.</summary>
public sealed class OfflineGuard
{
    /// <summary>
    /// Showing is set only by OnNavigation. Every other event is ignored while it is false.
    /// </summary>
    public bool Showing { get; private set; }
    /// <summary>
    /// probing means a probe was handed out and its OnProbe has not arrived yet, which keeps at
    /// most one probe in flight. loading means a hub reload was issued and no navigation result has
    /// come back yet.
    /// </summary>
    private bool probing, loading;

    /// <summary>Navigáció-eredmény klasszifikálva (Offline.Classify): Failed → offline-lap,
    /// Online → az offline-lap megszűnik.</summary>
    public Act OnNavigation(Offline.Nav nav)
    {
        // This is cleared before the Ignore check, so even an ignored navigation ends the loading
        // phase.
        loading = false;                        // navigáció: a betöltés lezárult
        if (nav == Offline.Nav.Ignore) return Act.None;
        // Online clears Showing. Each Failed result returns ShowPage again, even when the page is
        // already showing.
        Showing = nav == Offline.Nav.Failed;
        return Showing ? Act.ShowPage : Act.None;
    }

    /// <summary>Az ütemező ciklusa: próbát indít, ha offline, nincs próba folyamatban
    /// és van hálózat.</summary>
    public Act OnTick(bool networkAvailable) => StartProbe(networkAvailable);

    /// <summary>A hálózati változás jele.</summary>
    public Act OnNetwork(bool available) => StartProbe(available);

    /// <summary>Az offline-lapi "Újrapróbálás" gombja: azonnali próba, a hálózati
    /// állapottól függetlenül.</summary>
    public Act OnRetry() => StartProbe(true);

    /// <summary>
    /// This is the single gate shared by tick, network-change and retry.
    /// </summary>
    private Act StartProbe(bool networkAvailable)
    {
        // All four conditions must hold. OnRetry bypasses only the network check, so a retry while
        // a probe is pending or the hub is loading still returns None.
        if (!Showing || loading || probing || !networkAvailable) return Act.None;
        // This is set before returning, so further calls get None until OnProbe reports back.
        probing = true;
        return Act.Probe;
    }

    /// <summary>Az egészség-próba eredménye (Offline.Reachable): jó hír → a hub
    /// betöltése; rossz hír (hálózati hiba vagy timeout) → "Még mindig nincs kapcsolat".</summary>
    public Act OnProbe(int? status)
    {
        // This is cleared first, so even a result that is then ignored frees the gate for the next
        // probe.
        probing = false;
        // Nothing is done if a navigation already went online or a reload is under way.
        if (!Showing || loading) return Act.None;   // közben online lett / már az éles oldalon jár
        // A 401 gives LoadHub, while null or 502 gives Still. Setting loading blocks new probes
        // until the reload's navigation result arrives, and that result then settles Showing.
        if (Offline.Reachable(status)) { loading = true; return Act.LoadHub; }
        // The host reports "still offline" to the page. The next tick or network event may probe
        // again.
        return Act.Still;
    }

    /// <summary>
    /// These are the instructions the host executes. Probe and LoadHub must later be answered
    /// through OnProbe and OnNavigation, or the gate stays closed.
    /// </summary>
    public enum Act { None, ShowPage, LoadHub, Probe, Still }
}
