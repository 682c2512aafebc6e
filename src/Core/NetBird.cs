using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solrevik.Core;

/// <summary>A NetBird parancssoros kliens kimeneteinek feldolgozása (status --json, networks list,
/// debug config, debug bundle, up) és a céges management-szerver felismerése.</summary>
public static class NetBird
{
    private const string CompanyHost = "netbird.corp.example";

    /// <summary>Windowson a telepített kliens (Program Files\Netbird\netbird.exe), különben az
    /// alkalmazás mellé tett netbird.exe; null, ha egyik sincs.</summary>
    public static string? FindExe(string programFiles, string baseDir) =>
        new[] { Path.Combine(programFiles, "Netbird", "netbird.exe"), Path.Combine(baseDir, "netbird.exe") }
            .FirstOrDefault(p => Path.IsPathRooted(p) && File.Exists(p));

    /// <summary>A `netbird status --json` kimenete. A 0.70 előtti kliens bejelentkezés-igénynél
    /// --json mellett is szöveget ír ("Daemon status: NeedsLogin"); a daemonStatus mező nélküli
    /// JSON-nál a management-kapcsolat dönt. Ami nem értelmezhető, az Error, a kimenet első sorával.</summary>
    public static NbStatus ParseStatus(string json)
    {
        var text = json.Trim();
        if (!text.StartsWith('{') && Regex.Match(text, @"^Daemon status: (\w+)", RegexOptions.Multiline) is { Success: true } m)
            return new(State(m.Groups[1].Value, false));
        try
        {
            var o = JsonNode.Parse(text) as JsonObject ?? throw new JsonException();
            var mgmt = o["management"] as JsonObject;
            var peers = o["peers"] as JsonObject;
            var list = (peers?["details"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(p => new NbPeer((string?)p["fqdn"] ?? "", Bare((string?)(p["netbirdIp"] ?? p["ip"])),
                    (string?)(p["status"] ?? p["connectionStatus"]) == "Connected"))
                .ToList();
            return new(State((string?)o["daemonStatus"], (bool?)mgmt?["connected"] ?? false),
                Bare((string?)(o["netbirdIp"] ?? o["ip"])), (string?)(o["fqdn"] ?? o["domain"]) ?? "",
                (int?)peers?["total"] ?? list.Count, (int?)peers?["connected"] ?? list.Count(p => p.Online),
                (string?)mgmt?["url"] ?? "", (string?)mgmt?["error"] ?? "", list);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            var first = text.Split('\n')[0].Trim();
            return new(NbState.Error, Error: first.Length > 0 ? first : "a NetBird nem adott választ");
        }
    }

    /// <summary>A `netbird networks list` blokkjai ("- ID:", "Network:" vagy "Domains:", "Status: Selected").</summary>
    public static IReadOnlyList<NbNetwork> ParseNetworks(string output)
    {
        var nets = new List<NbNetwork>();
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("- ID:", StringComparison.Ordinal)) nets.Add(new(line[5..].Trim(), "", false));
            else if (nets.Count == 0) continue;
            else if (line.StartsWith("Network:", StringComparison.Ordinal) || line.StartsWith("Domains:", StringComparison.Ordinal))
                nets[^1] = nets[^1] with { Range = line[(line.IndexOf(':') + 1)..].Trim() };
            else if (line.StartsWith("Status:", StringComparison.Ordinal))
                nets[^1] = nets[^1] with { Selected = line[7..].Trim() == "Selected" };
        }
        return nets;
    }

    /// <summary>Kapcsolódás induláskor a `netbird debug config` "DisableAutoConnect: …" sorából
    /// (a config.json kulcsát is elfogadja); null, ha nincs ilyen sor.</summary>
    public static bool? AutoConnect(string output) =>
        Regex.Match(output, @"disable\s*auto-?connect""?\s*[:=]\s*""?(true|false)\b", RegexOptions.IgnoreCase) is { Success: true } m
            ? !bool.Parse(m.Groups[1].Value) : null;

    /// <summary>A `netbird debug bundle` csomagjának helye: a "Local file:" utáni sor, régebbi
    /// kliensnél az egyetlen kiírt útvonal.</summary>
    public static string? BundlePath(string output)
    {
        var lines = output.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).ToList();
        int i = lines.FindIndex(l => l.StartsWith("Local file:", StringComparison.Ordinal));
        if (i >= 0)
            return lines[i][11..].Trim() is { Length: > 0 } same ? same : lines.Skip(i + 1).FirstOrDefault(l => l.Length > 0);
        return lines.LastOrDefault(l => Path.IsPathRooted(l) && l.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A `netbird up` bejelentkezési címe: a sor elején álló URL (utána "and enter the
    /// code …" is állhat); a dokumentációra mutató tipp-link nem az.</summary>
    public static string? LoginUrl(string line) =>
        line.Trim().Split(' ', 2)[0] is var s && (s.StartsWith("https://", StringComparison.Ordinal) || s.StartsWith("http://", StringComparison.Ordinal))
        && Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Host != "docs.netbird.io" ? s : null;

    /// <summary>A cél a céges management-szerver (https://netbird.corp.example:443); az alapport
    /// elhagyható, a záró perjel nem számít.</summary>
    public static bool IsCompany(string managementUrl) =>
        Uri.TryCreate(managementUrl.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
        && u.Host.Equals(CompanyHost, StringComparison.OrdinalIgnoreCase) && u.Port == 443 && u.AbsolutePath == "/";

    private static NbState State(string? daemon, bool managementConnected) => daemon switch
    {
        "Connected" => NbState.Connected,
        "Connecting" => NbState.Connecting,
        "Idle" => NbState.Off,
        "NeedsLogin" or "LoginFailed" or "SessionExpired" => NbState.NeedsLogin,
        _ => managementConnected ? NbState.Connected : NbState.Off,
    };

    private static string Bare(string? ip) => ip?.Split('/')[0] ?? "";
}
