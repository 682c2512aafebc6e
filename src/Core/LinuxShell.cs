using System.Text.RegularExpressions;

namespace Solrevik.Core;

/// A Linuxos webes héj szkriptjei és segédfüggvényei.
public static class LinuxShell
{
    public const string World = "solrevik";

    public const string Handler = "solrevik";

    /// Az oldalba injektált szkript: a hub-oldalon és az üres lapon egy webview-szerű
    /// üzenetküldő felületet ad, amely DOM-eseményen át a hídhoz jut.
    public const string PageScript = """
        (() => {
          if (window.top !== window || (window.chrome && window.chrome.webview)) return;
          const hub = location.origin === 'https://app.solrevik.example';
          if (!hub && location.href !== 'about:blank') return;
          const listeners = new Set();
          const webview = {
            postMessage: (m) => document.dispatchEvent(new CustomEvent('solrevik-host', { detail: JSON.stringify(m) })),
            addEventListener: (t, f) => { if (t === 'message') listeners.add(f); },
            removeEventListener: (t, f) => { if (t === 'message') listeners.delete(f); },
          };
          window.chrome = Object.assign(window.chrome || {}, { webview });
          Object.defineProperty(window, '__solrevikRecv', { value: (data) => { for (const f of listeners) { try { f({ data }); } catch (e) { console.error(e); } } } });
          if (hub) window.__solrevikWin = 1;
        })();
        """;

    /// Az oldal üzeneteit a gazda üzenetkezelőjéhez továbbítja.
    public const string BridgeScript =
        "document.addEventListener('solrevik-host', (e) => { if (typeof e.detail === 'string' && e.detail.length < 65536) " +
        "window.webkit.messageHandlers.solrevik.postMessage(e.detail); });";

    /// Az oldalnak kézbesítendő üzenet szkriptje.
    public static string Deliver(string json) => $"window.__solrevikRecv && window.__solrevikRecv({json});";

    /// A futó disztribúció megjelenítendő neve az os-release alapján; ahol nincs, „Linux”.
    public static string OsName(string osRelease)
    {
        foreach (var line in osRelease.Split('\n'))
            if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal) &&
                line[12..].Trim().Trim('"', '\'') is { Length: > 0 } s) return s;
        return "Linux";
    }

    /// A frissítés-lista nyers kimenetéből a „csomag.arch verzió …” sorok csomagneve és verziója.
    public static IReadOnlyList<(string Name, string Version)> Upgrades(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 3 && c[0].LastIndexOf('.') > 0 && char.IsAsciiDigit(c[1][0]) &&
                Regex.IsMatch(c[0], @"^[A-Za-z0-9._+-]+$"))
            .Select(c => (c[0][..c[0].LastIndexOf('.')], c[1]))
            .ToList();
}
