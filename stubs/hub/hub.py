#!/usr/bin/python3
"""Stand-in for the company hub web app (https://app.solrevik.example/): the server that registers
machines, keeps their reports, help requests and command queues, and serves the hub page that the
Solrevik desktop app embeds. The same server also stands in for the NetBird management server's
device-code login pages (https://netbird.corp.example/device...).

Run (root, after `sudo stubs/setup`): python3 stubs/hub/hub.py [--port 443] [--user "Teszt Elek"]
  [--state /var/lib/solrevik-stubs/hub.json | --state ''] [--reset]
Test controls (plain JSON, no auth): POST /_stub/claim {id, byName}, /_stub/help-end {id, byName?},
/_stub/revoke {id}, /_stub/queue {id, command}, /_stub/user {name}, /_stub/reset; GET /_stub/state;
GET|POST /_stub/page-actions ({click|fill|mousedown: selector, value?}); GET|POST|DELETE /_stub/page-log."""
import argparse, json, os, re, secrets, ssl, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs
from html import escape

APP, NB = "app.solrevik.example", "netbird.corp.example"
HOUR, HELP_MAX, ONLINE_S = 3_600_000, 14_400_000, 600
ID_RE = re.compile(r"^[A-Za-z0-9-]{8,64}$")
TLS = "/etc/solrevik-stubs/tls"
lock = threading.RLock()
S = {"user": "Teszt Elek", "machines": {}, "devices": {}}   # persisted
page_actions, page_log = [], {"received": [], "sent": []}   # memory only
opts = None

def now_ms(): return int(time.time() * 1000)

def save():
    if not opts.state: return
    try:
        with open(opts.state + ".tmp", "w") as f: json.dump(S, f, ensure_ascii=False, indent=1)
        os.replace(opts.state + ".tmp", opts.state)
    except OSError as e: sys.stderr.write(f"állapot mentése nem sikerült: {e}\n")

def help_on(m): return bool(m.get("help")) and m["help"]["until"] > now_ms()

def by_token(tok): return next((m for m in S["machines"].values() if tok and m.get("token") == tok), None)

def peer(m):
    online = m.get("seen", 0) > time.time() - ONLINE_S and m.get("nbState") == "Connected"
    return {"id": m["id"], "name": m["name"], "ip": m.get("ip", ""), "online": online, "help": help_on(m),
            "ownerName": m["ownerName"], "note": m["help"]["note"] if help_on(m) else ""}

def help_reply(m):
    h = m.get("help") if help_on(m) else None
    return {"until": h["until"] if h else 0, "note": h["note"] if h else "", "byName": h["byName"] if h else ""}

def pdf(text):
    """A minimal valid one-page PDF showing text."""
    stream = f"BT /F1 18 Tf 40 760 Td ({text}) Tj ET".encode()
    objs = [b"<< /Type /Catalog /Pages 2 0 R >>", b"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            b"<< /Length %d >>\nstream\n%s\nendstream" % (len(stream), stream),
            b"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"]
    out, offs = bytearray(b"%PDF-1.4\n"), []
    for i, o in enumerate(objs, 1):
        offs.append(len(out)); out += b"%d 0 obj\n%s\nendobj\n" % (i, o)
    x = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objs) + 1) + b"".join(b"%010d 00000 n \n" % o for o in offs)
    out += b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objs) + 1, x)
    return bytes(out)

class H(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "SolrevikHubStub/1"

    def setup(self):
        self.request.settimeout(60)
        self.request.do_handshake()   # TLS handshake here, in the connection's own thread
        super().setup()

    def log_message(self, fmt, *a):
        h = getattr(self, "headers", None)
        sys.stderr.write("%s %s %s\n" % (time.strftime("%H:%M:%S"), h.get("Host", "-") if h else "-", fmt % a))

    # ---- plumbing
    def send(self, code, body, ctype="application/json; charset=utf-8", headers=()):
        if not isinstance(body, (bytes, str)): body = json.dumps(body, ensure_ascii=False)
        if isinstance(body, str): body = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Cache-Control", "no-store")
        for k, v in headers: self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD": self.wfile.write(body)

    def err(self, code, msg): self.send(code, {"error": msg})

    def raw(self):
        """The request body; .NET's JsonContent sends it chunked, curl and the page with a length."""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            n = int(self.headers.get("Content-Length") or 0)
            return self.rfile.read(n) if n else b""
        data = b""
        while (n := int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)):
            data += self.rfile.read(n)
            self.rfile.readline()
        while self.rfile.readline() not in (b"\r\n", b"\n", b""): pass
        return data

    def body(self):
        try: return json.loads(self.raw() or b"{}")
        except ValueError: return None

    def route(self):
        u = urlsplit(self.path)
        self.q = {k: v[0] for k, v in parse_qs(u.query).items()}
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        name = {APP: "app", NB: "nb"}.get(host)
        if not name: return self.err(404, "ismeretlen host: " + host)
        fn = getattr(self, f"{name}_{self.command}".lower(), None)
        try:
            if fn is None or fn(u.path) is False: self.err(404, "nincs ilyen: " + u.path)
        except (BrokenPipeError, ConnectionResetError): raise
        except Exception as e:
            self.log_message("HIBA %r", e); self.err(500, str(e))

    do_GET = do_POST = do_DELETE = do_HEAD = route

    # ---- app.solrevik.example
    def app_head(self, p): return self.app_get(p)

    def app_get(self, p):
        if p == "/": return self.send(200, PAGE, "text/html; charset=utf-8")
        if p == "/healthz": return self.send(200, "ok", "text/plain")
        if p == "/popup": return self.send(200, POPUP, "text/html; charset=utf-8")
        if m := re.fullmatch(r"/files/([A-Za-z0-9._-]{1,60})\.pdf", p):
            name = m.group(1) + ".pdf"
            return self.send(200, pdf(f"Solrevik hub - {name} - {time.strftime('%Y-%m-%d %H:%M:%S')}"), "application/pdf",
                             [("Content-Disposition", f'attachment; filename="{name}"')])
        if p == "/api/hub/requests":
            with lock:
                reqs = [dict(peer(m), until=m["help"]["until"], byName=m["help"]["byName"])
                        for m in S["machines"].values() if help_on(m)]
            return self.send(200, {"user": S["user"], "requests": reqs})
        if p == "/api/machines/peers":
            with lock:
                if self.auth(): self.send(200, {"machines": [peer(m) for m in S["machines"].values()]})
            return
        if p == "/api/machines/commands":
            with lock:
                if m := self.auth():
                    cmds, m["queue"] = m.get("queue", []), []
                    if cmds: save()
                    self.send(200, {"commands": cmds})
            return
        if p == "/_stub/state":
            with lock: return self.send(200, dict(S, pageActions=page_actions, serverTime=now_ms()))
        if p == "/_stub/page-actions":
            with lock: acts = page_actions[:]; page_actions.clear()
            return self.send(200, acts)
        if p == "/_stub/page-log":
            with lock: return self.send(200, page_log)
        return False

    def app_delete(self, p):
        if p != "/_stub/page-log": return False
        with lock: page_log["received"].clear(); page_log["sent"].clear()
        self.send(200, {"ok": True})

    def auth(self):
        """The machine for the bearer token (X-Hub: 1 required); otherwise answers and gives None."""
        if self.headers.get("X-Hub") != "1": return self.err(400, "X-Hub fejléc hiányzik")
        a = self.headers.get("Authorization") or ""
        m = by_token(a[7:].strip() if a.lower().startswith("bearer ") else "")
        return m or self.err(401, "ismeretlen vagy visszavont gép-token")

    def app_post(self, p):
        b = self.body()
        if b is None: return self.err(400, "hibás JSON")
        with lock:
            r = self.app_post_locked(p, b)
            if r is not False: save()
            return r

    def app_post_locked(self, p, b):
        ms = S["machines"]
        if p == "/api/machines/register":
            if self.headers.get("X-Hub") != "1": return self.err(400, "X-Hub fejléc hiányzik")
            if not isinstance(b, dict) or not isinstance(b.get("machineId"), str) or not ID_RE.match(b["machineId"]):
                return self.err(400, "hibás machineId")
            mid = b["machineId"]
            m = ms.setdefault(mid, {"id": mid, "registered": now_ms(), "queue": [], "help": None, "reports": 0})
            m.update(name=str(b.get("name") or mid)[:80], os=str(b.get("os") or "")[:80],
                     appVersion=str(b.get("appVersion") or "")[:40], ownerName=S["user"], token=secrets.token_urlsafe(32))
            return self.send(200, {"id": mid, "token": m["token"]})
        if p.startswith("/api/machines/"):
            if not (m := self.auth()): return
            if not isinstance(b, dict): return self.err(400, "hibás kérés")
            if p == "/api/machines/report":
                nb = b.get("netbird") if isinstance(b.get("netbird"), dict) else {}
                m.update(seen=time.time(), nbState=str(nb.get("state") or ""), ip=str(nb.get("ip") or ""),
                         fqdn=str(nb.get("fqdn") or ""), reports=m.get("reports", 0) + 1, lastReport=b)
                for k in ("name", "os", "appVersion"):
                    if isinstance(b.get(k), str) and b[k]: m[k] = b[k][:80]
                return self.send(200, {"help": help_on(m)})
            if p == "/api/machines/connect":
                t = ms.get(str(b.get("target")))
                if not t: return self.err(404, "ismeretlen gép")
                pin = str(b.get("pin") or "")
                if not re.fullmatch(r"\d{4}", pin): return self.err(400, "hibás PIN")
                t.setdefault("queue", []).append({"kind": "pair", "pin": pin, "name": f"Solrevik – {m['name']}"[:60],
                                                  "help": help_on(t), "by": m["ownerName"]})
                return self.send(200, {"ip": t.get("ip") or None})
            if p == "/api/machines/help":
                if b.get("on") is True and b.get("extend") is True:
                    if not help_on(m): return self.err(409, "nincs aktív segítségkérés")
                    h = m["help"]; h["until"] = min(h["until"] + HOUR, h["at"] + HELP_MAX)
                elif b.get("on") is True:
                    note = str(b.get("note") or "")[:500]
                    if help_on(m): m["help"]["note"] = note
                    else: m["help"] = {"at": now_ms(), "until": now_ms() + HOUR, "note": note, "byName": ""}
                else: m["help"] = None
                return self.send(200, help_reply(m))
            return False
        if p == "/api/hub/claim":   # the signed-in hub user claims a help request (the page's "Vállalom")
            if self.headers.get("X-Hub") != "1": return self.err(400, "X-Hub fejléc hiányzik")
            return self.claim(b.get("id"), S["user"])
        if p.startswith("/_stub/"): return self.stub(p[7:], b)
        return False

    def claim(self, mid, by):
        m = S["machines"].get(str(mid))
        if not m or not help_on(m): return self.err(404, "nincs ilyen segítségkérés")
        m["help"]["byName"] = by
        m["queue"].append({"kind": "help-claim", "byName": by})
        return self.send(200, help_reply(m))

    def stub(self, what, b):
        ms, d = S["machines"], b if isinstance(b, dict) else {}
        m = ms.get(str(d.get("id")))
        if what == "page-actions":
            page_actions.extend(b if isinstance(b, list) else [b]); return self.send(200, {"queued": len(page_actions)})
        if what == "page-log":
            page_log["sent" if d.get("dir") == "out" else "received"].append(d.get("msg"))
            for v in page_log.values(): del v[:-1000]
            return self.send(200, {"ok": True})
        if what == "user":
            S["user"] = str(d.get("name") or S["user"]); return self.send(200, {"user": S["user"]})
        if what == "reset":
            S["machines"].clear(); S["devices"].clear(); page_actions.clear()
            page_log["received"].clear(); page_log["sent"].clear(); return self.send(200, {"ok": True})
        if what not in ("claim", "help-end", "revoke", "queue"): return False
        if not m: return self.err(404, "ismeretlen gép")
        if what == "claim": return self.claim(m["id"], str(d.get("byName") or S["user"]))
        if what == "help-end":
            m["help"] = None
            m["queue"].append({"kind": "help-end", "byName": str(d.get("byName") or S["user"])})
        elif what == "revoke": m["token"] = None
        elif what == "queue":
            if not isinstance(d.get("command"), dict): return self.err(400, "command kell")
            m["queue"].append(d["command"])
        return self.send(200, {"ok": True, "queue": m["queue"]})

    # ---- netbird.corp.example (device-code login of the management server)
    def nb_get(self, p):
        code = self.q.get("user_code", "")[:40]
        if p == "/device":
            with lock:
                if code: S["devices"].setdefault(code, False); save()
            return self.send(200, DEVICE.format(code=escape(code, True)), "text/html; charset=utf-8")
        if p == "/device/status":
            with lock: return self.send(200, {"approved": S["devices"].get(code, False)})
        return False

    def nb_post(self, p):
        if p != "/device/auth/verify_code": return False
        code = parse_qs(self.raw().decode(errors="replace")).get("user_code", [""])[0].strip()[:40]
        if not code: return self.send(400, DONE.format(msg="Hiányzó kód"), "text/html; charset=utf-8")
        with lock: S["devices"][code] = True; save()
        self.send(200, DONE.format(msg="Az eszköz jóváhagyva: " + escape(code)), "text/html; charset=utf-8")

DEVICE = """<!doctype html><html lang="hu"><head><meta charset="utf-8"><title>NetBird – eszköz bejelentkezés</title></head>
<body style="font-family:sans-serif;margin:3em"><h1>Eszköz jóváhagyása</h1><p>Ellenőrizd a kódot, majd erősítsd meg.</p>
<form action="/device/auth/verify_code" method="post"><input name="user_code" value="{code}"> <button id="confirm">Megerősítés</button></form></body></html>"""
DONE = """<!doctype html><html lang="hu"><head><meta charset="utf-8"><title>NetBird</title></head>
<body style="font-family:sans-serif;margin:3em"><h1 id="result">{msg}</h1><p>Ez az ablak bezárható.</p></body></html>"""
POPUP = """<!doctype html><html lang="hu"><head><meta charset="utf-8"><title>Felugró ablak</title></head>
<body style="font-family:sans-serif"><h1 id="popup-title">Felugró ablak</h1><p>A hub által nyitott ablak.</p>
<button id="popup-close" onclick="window.close()">Bezárás</button></body></html>"""

PAGE = r"""<!doctype html><html lang="hu" data-theme="light"><head><meta charset="utf-8"><title>Solrevik Hub</title>
<style>
body{margin:0;font-family:sans-serif;background:#f4f5f7}
#titlebar{display:flex;align-items:center;gap:.4em;background:#233;color:#fff;padding:.3em .6em;user-select:none}
#titlebar .grow{flex:1}#titlebar button{background:#455;color:#fff;border:0;padding:.3em .7em}
main{padding:1em}section{background:#fff;margin:.6em 0;padding:.6em 1em;border-radius:6px}
#help-bar{background:#fe8;padding:.5em 1em}#help-dialog{position:fixed;top:20%;left:30%;width:40%;background:#fff;border:2px solid #233;padding:1em}
textarea{width:100%;height:6em}pre{white-space:pre-wrap;background:#eee;padding:.5em}
</style></head><body>
<header id="titlebar"><button id="btn-menu" title="Menü">☰</button><span id="title">Solrevik Hub</span>
<span class="grow"></span><span id="winstate">normál</span>
<button id="btn-min" title="Kis méret">–</button><button id="btn-max" title="Teljes méret">□</button>
<button id="btn-full" title="Teljes képernyő">⊡</button><button id="btn-close" title="Bezárás">×</button></header>
<div id="help-bar" hidden><span id="help-text"></span> <button id="help-end">Befejezés</button> <button id="help-extend">+1 óra</button></div>
<div id="help-dialog" hidden><h3>Segítségkérés</h3><p>Írd le röviden, miben kérsz segítséget:</p>
<textarea id="help-note"></textarea><p><button id="help-send">Küldés</button> <button id="help-cancel">Mégse</button></p></div>
<main><p>Bejelentkezve: <b id="user"></b> · Gazdaprogram: <b id="host">nincs</b></p>
<section><h2>Segítségkérések</h2><ul id="requests"></ul><p id="no-requests">Nincs nyitott segítségkérés.</p>
<button id="btn-help-open">Segítséget kérek…</button></section>
<section><h2>Hivatkozások</h2><ul>
<li><a id="link-download" href="/files/a.pdf">Dokumentum letöltése (a.pdf)</a></li>
<li><a id="link-external" href="https://www.example.com/">Külső oldal (example.com)</a></li>
<li><a id="link-popup" href="#" onclick="window.open('/popup','_blank');return false">Felugró ablak megnyitása</a></li></ul></section>
<section><h2>Utolsó üzenet a gazdaprogramtól</h2><pre id="last">–</pre></section></main>
<script>
const $ = (s) => document.querySelector(s);
const wv = window.chrome && window.chrome.webview;
window.__log = [];
let logged = Promise.resolve();   // posted one after another, so the hub keeps their order
const log = (dir, msg) => { const body = JSON.stringify({dir, msg}); logged = logged.then(() => fetch('/_stub/page-log', {method: 'POST', headers: {'Content-Type': 'application/json'}, body})).catch(() => {}); };
const post = (m) => { log('out', m); if (wv) wv.postMessage(m); };
const win = (action, extra) => post(Object.assign({kind: 'solrevik-win', action}, extra || {}));
const hhmm = (ms) => new Date(ms).toLocaleTimeString('hu-HU', {hour: '2-digit', minute: '2-digit'});
$('#host').textContent = wv ? 'van' : 'nincs';
for (const [id, a] of [['btn-min', 'minimize'], ['btn-max', 'maximize'], ['btn-full', 'fullscreen'], ['btn-close', 'close'], ['btn-menu', 'menu']])
  $('#' + id).addEventListener('click', () => win(a));
$('#titlebar').addEventListener('mousedown', (e) => { if (e.button === 0 && !e.target.closest('button')) win('drag'); });
const showAsk = () => { $('#help-dialog').hidden = false; $('#help-note').focus(); };
$('#btn-help-open').addEventListener('click', showAsk);
$('#help-cancel').addEventListener('click', () => { $('#help-dialog').hidden = true; });
$('#help-send').addEventListener('click', () => { win('help', {note: $('#help-note').value}); $('#help-dialog').hidden = true; $('#help-note').value = ''; });
$('#help-end').addEventListener('click', () => win('help-end'));
$('#help-extend').addEventListener('click', () => win('help-extend'));
function onHost(d) {
  if (typeof d === 'string') { try { d = JSON.parse(d); } catch (e) {} }
  window.__log.push(d); log('in', d);
  $('#last').textContent = JSON.stringify(d, null, 1);
  if (!d || typeof d !== 'object') return;
  if (d.kind === 'solrevik-win-state') {
    $('#winstate').textContent = d.full ? 'teljes képernyő' : d.max ? 'teljes méret' : 'normál';
    $('#btn-max').textContent = d.max ? '❐' : '□'; $('#btn-max').title = d.max ? 'Visszaállítás' : 'Teljes méret';
    document.body.dataset.max = !!d.max; document.body.dataset.full = !!d.full;
  } else if (d.kind === 'solrevik-win-help-ask') showAsk();
  else if (d.kind === 'solrevik-win-help') {
    $('#help-bar').hidden = !d.on;
    const people = (d.people || []).filter(Boolean);
    $('#help-text').textContent = !d.on ? '' : 'Segítségkérés aktív ' + hhmm(d.until) + '-ig'
      + (d.claimedBy ? ' · vállalta: ' + d.claimedBy : '') + (people.length ? ' · csatlakozott: ' + people.join(', ') : '');
    $('#help-extend').disabled = !d.canExtend;
  }
}
if (wv) wv.addEventListener('message', (e) => onHost(e.data));
let shown = '', busy = false, pending = [], tries = 0;
async function tick() { if (busy) return; busy = true; try { await requests(); await actions(); } finally { busy = false; } }
// Test actions, in order; one whose element is not there yet waits (up to 10 ticks).
async function actions() {
  try { pending = pending.concat(await (await fetch('/_stub/page-actions')).json()); } catch (e) {}
  while (pending.length) {
    const a = pending[0], sel = a && (a.click || a.fill || a.mousedown), el = sel ? document.querySelector(sel) : null;
    if (sel && !el && ++tries < 10) return;
    pending.shift(); tries = 0;
    if (!el) { console.warn('nincs elem', a); continue; }
    if (a.fill) { el.value = a.value ?? ''; el.dispatchEvent(new Event('input', {bubbles: true})); }
    else if (a.mousedown) el.dispatchEvent(new MouseEvent('mousedown', {bubbles: true, button: 0}));
    else el.click();
  }
}
async function requests() {
  try {
    const r = await (await fetch('/api/hub/requests')).json();
    $('#user').textContent = r.user;
    const key = JSON.stringify(r.requests);
    if (key === shown) return;
    shown = key;
    const ul = $('#requests'); ul.replaceChildren();
    $('#no-requests').hidden = r.requests.length > 0;
    for (const q of r.requests) {
      const li = document.createElement('li'); li.id = 'req-' + q.id;
      li.textContent = q.name + ' (' + q.ownerName + ', ' + hhmm(q.until) + '-ig' + (q.byName ? ', vállalta: ' + q.byName : '') + ')' + (q.note ? ': ' + q.note : '') + ' ';
      const claim = document.createElement('button'); claim.id = 'claim-' + q.id; claim.dataset.claim = q.id; claim.textContent = 'Vállalom';
      claim.onclick = () => fetch('/api/hub/claim', {method: 'POST', headers: {'Content-Type': 'application/json', 'X-Hub': '1'}, body: JSON.stringify({id: q.id})}).then(() => { shown = ''; });
      const conn = document.createElement('button'); conn.id = 'connect-' + q.id; conn.dataset.connect = q.id; conn.textContent = 'Csatlakozás';
      conn.onclick = () => win('help-connect', {id: q.id});
      li.append(claim, ' ', conn); ul.append(li);
    }
  } catch (e) {}
}
setInterval(tick, 1000); tick();
if (wv) win('help-state');
</script></body></html>"""

def main():
    global opts
    ap = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--user", help="display name of the hub's signed-in user (owner of new machines)")
    ap.add_argument("--state", default="/var/lib/solrevik-stubs/hub.json", help="persist file ('' = memory only)")
    ap.add_argument("--reset", action="store_true", help="ignore the persisted state")
    ap.add_argument("--cert", default=TLS + "/cert.pem")
    ap.add_argument("--key", default=TLS + "/key.pem")
    opts = ap.parse_args()
    if opts.state and not opts.reset and os.path.exists(opts.state):
        try: S.update(json.load(open(opts.state)))
        except ValueError: pass
    if opts.user: S["user"] = opts.user
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(opts.cert, opts.key)

    class Server(ThreadingHTTPServer):
        daemon_threads = allow_reuse_address = True
        def get_request(self):
            s, a = self.socket.accept()
            return ctx.wrap_socket(s, server_side=True, do_handshake_on_connect=False), a
        def handle_error(self, req, addr):
            sys.stderr.write("kapcsolat hiba %s: %s\n" % (addr, sys.exc_info()[1]))

    srv = Server((opts.bind, opts.port), H)
    sys.stderr.write(f"hub stand-in: https://{APP}:{opts.port}/ and https://{NB}:{opts.port}/ on {opts.bind}\n")
    try: srv.serve_forever()
    except KeyboardInterrupt: pass

if __name__ == "__main__":
    main()
