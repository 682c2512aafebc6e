using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>Egy távoli gép a szerver gép-listájából (machines).</summary>
public sealed record Peer(string Id, string Name, string Ip, bool Online, bool Help = false, string OwnerName = "", string Note = "");

/// <summary>A közösségi segítség: meddig él (Until), kikre érvényes (Names), melyik konkrét embereknél (People), ki vállalta (ClaimedBy), megjegyzés, mikor indult (At).</summary>
public sealed record HelpState(long Until, List<string> Names, List<string>? People = null, string? ClaimedBy = null, string? Note = null, long At = 0);

/// <summary>A távoli hozzáférés segédfüggvényei: a Sunshine-konfig, a saját fiók jelszava és PIN-je,
/// a szerver-válaszok feldolgozása és a streamelő kliens parancssora.</summary>
public static class Remote
{
    public const string SunshineApi = "https://localhost:47990";
    public const string SunshineUser = "solrevik";
    public const long HelpMaxMs = 14_400_000;

    /// <summary>A Sunshine-konfig kötelező beállításai; az ApplySettings ezeket írja rá a konfigra
    /// (felülírja, ha eltér).</summary>
    public static readonly IReadOnlyDictionary<string, string> SunshineSettings = new Dictionary<string, string>
    {
        // system_tray=disabled: ne jelenjen meg a Sunshine saját tálcaikonja.
        ["system_tray"] = "disabled",
        ["origin_web_ui_allowed"] = "pc",
    };

    /// <summary>A beállítások rávetítése: a meglévő kulcs sora felülíródik, az új a végére kerül,
    /// a sorrend megmarad, az üres sorok kimaradnak.</summary>
    public static string ApplySettings(string conf)
    {
        var lines = conf.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        foreach (var (key, val) in SunshineSettings)
        {
            int i = lines.FindIndex(l => l.Split('=', 2)[0].Trim() == key);
            if (i >= 0) lines[i] = $"{key} = {val}";
            else lines.Add($"{key} = {val}");
        }
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>Minden kívánt beállítás szerepel-e a konfigban a kívánt értékkel.</summary>
    public static bool HasSettings(string conf)
    {
        return SunshineSettings.All(kv => conf.Replace("\r\n", "\n").Split('\n').Any(l =>
        {
            var m = l.Split('=', 2);
            return m is [var k, var v] && k.Trim() == kv.Key && v.Trim() == kv.Value;
        }));
    }

    /// <summary>Véletlen jelszó a saját Sunshine-fiókhoz.</summary>
    public static string NewPassword()
    {
        // base64, a + és / helyettesítve, a = levágva: a JSON-ban sem kell escape.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', 'x').Replace('/', 'y').TrimEnd('=');
    }

    /// <summary>Véletlen négyjegyű PIN.</summary>
    public static string NewPin() => RandomNumberGenerator.GetInt32(1000, 10000).ToString("0000");

    /// <summary>Basic-auth érték a saját Sunshine-felhasználóval és a megadott jelszóval.</summary>
    public static string BasicAuth(string password)
        => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SunshineUser + ":" + password));

    /// <summary>A szerver gép-listája Peer-ekre: az id nélküliek kimaradnak, a segítséget kérők
    /// a lista végére kerülnek, azon belül név szerint rendezve.</summary>
    public static IReadOnlyList<Peer> ParsePeers(JsonObject r)
    {
        var arr = r["machines"] as JsonArray ?? [];
        return arr.OfType<JsonObject>()
            .Select(m => new Peer((string?)m["id"] ?? "", (string?)m["name"] ?? "",
                (string?)m["ip"] ?? "", (bool?)m["online"] ?? false, (bool?)m["help"] ?? false,
                (string?)m["ownerName"] ?? "", (string?)m["note"] ?? ""))
            .Where(p => p.Id.Length > 0).OrderBy(p => p.Help).ThenBy(p => p.Name).ToList();
    }

    /// <summary>Sunshine-kliensek {name, uuid} párokra; az uuid nélküliek kimaradnak.</summary>
    public static IReadOnlyList<(string Name, string Uuid)> ParseClients(JsonObject r)
    {
        var arr = r["named_certs"] as JsonArray ?? [];
        return arr.OfType<JsonObject>()
            .Select(c => (Name: (string?)c["name"] ?? "", Uuid: (string?)c["uuid"] ?? ""))
            .Where(c => c.Uuid.Length > 0).ToList();
    }

    /// <summary>Függő párosítások (pairings) {id, name, address}-re; csak a 32 hex jegyű id marad.</summary>
    public static IReadOnlyList<(string Id, string Name, string Address)> ParsePending(JsonObject r)
    {
        var arr = r["pairings"] as JsonArray ?? [];
        return arr.OfType<JsonObject>()
            .Select(p => (Id: (string?)p["id"] ?? "", Name: (string?)p["name"] ?? "", Address: (string?)p["address"] ?? ""))
            .Where(p => p.Id.Length == 32 && p.Id.All(Uri.IsHexDigit)).ToList();
    }

    /// <summary>A PIN-elfogadás kérés törzse.</summary>
    public static JsonObject PinBody(string pairingId, string pin, string name)
        => new() { ["pairing_id"] = pairingId, ["pin"] = pin, ["name"] = name };

    /// <summary>Lejárt-e a segítség a megadott időpontban.</summary>
    public static bool HelpExpired(HelpState h, DateTimeOffset now) => h.Until <= now.ToUnixTimeMilliseconds();

    /// <summary>A segítség állapota a felületnek: él-e, meddig, kik segíthetnek, kiknél, ki vállalta,
    /// megjegyzés, és meghosszabbítható-e még.</summary>
    public static JsonObject HelpView(HelpState? h, DateTimeOffset now)
    {
        bool on = h is not null && !HelpExpired(h, now);
        var view = new JsonObject { ["on"] = on };
        view["until"] = on ? h!.Until : 0L;
        view["helpers"] = new JsonArray((h?.Names ?? new List<string>()).Select(n => (JsonNode?)n).ToArray());
        view["people"] = new JsonArray((on ? h!.People ?? new List<string>() : new List<string>()).Select(n => (JsonNode?)n).ToArray());
        view["claimedBy"] = on ? h!.ClaimedBy ?? "" : "";
        view["note"] = on ? h!.Note ?? "" : "";
        view["canExtend"] = on && (h!.At == 0 || h.Until < h.At + HelpMaxMs - 60_000);
        return view;
    }

    /// <summary>Segítség-parancs (help-claim / help-end) a küldő nevével; más parancsra null.</summary>
    public static (string Kind, string ByName)? HelpCommand(JsonObject c)
    {
        if ((string?)c["kind"] is not ("help-claim" or "help-end")) return null;
        return ((string)c["kind"]!, Clip((string?)c["byName"] ?? "", 80));
    }

    /// <summary>Szöveg levágása legfeljebb max karakterre.</summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Parancssori argumentum idézőjelek közé téve, az idézőjel és a visszaper nélkül.</summary>
    private static string Arg(string s) => "\"" + s?.Replace("\"", "").Replace("\\", "") + "\"";

    /// <summary>A streamelő kliens párosítási argumentumai.</summary>
    public static string PairArgs(string ip, string pin) => "pair " + Arg(ip) + " --pin " + pin;

    /// <summary>A streamelő kliens indítási argumentumai a megadott felbontással.</summary>
    public static string StreamArgs(string ip, int width, int height)
        => $"stream {Arg(ip)} Desktop --resolution {width}x{height} --display-mode borderless --absolute-mouse --game-optimization --keep-awake --capture-system-keys fullscreen";

    /// <summary>Párosítási parancs: négyjegyű PIN, név, segítség-jelző és a küldő neve; más parancsra
    /// vagy hibás PIN-re null.</summary>
    public static (string Pin, string Name, bool Help, string By)? PairCommand(JsonObject c)
    {
        if ((string?)c["kind"] != "pair" || (string?)c["pin"] is not { Length: 4 } pin || !pin.All(char.IsAsciiDigit))
            return null;
        return (pin, Clip((string?)c["name"] ?? "Solrevik", 60), (bool?)c["help"] ?? false, Clip((string?)c["by"] ?? "", 80));
    }
}
