/*
 * Builds the machine's registry data: it validates ids, assembles the periodic report JSON, makes
 * a script that registers the machine with the Hub and reads back the issued token. The script
 * calls fetch from the page, puts the request body in as a JSON-encoded string literal, and posts
 * status and raw body under kind 'solrevik-machine'. TokenFromMessage checks that kind to pick out
 * the token.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Solrevik.Core;

/// A nyilvántartáshoz: a jelentés írja le, a Hub regisztrál és olvas.
public static partial class Machine
{
    public const string Hub = "https://app.solrevik.example";
    public static readonly TimeSpan ReportEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Ids are 8 to 64 letters, digits or hyphens: "abc" fails, a hyphenated 36-character GUID
    /// passes.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9-]{8,64}$")] private static partial Regex IdRe();
    public static bool ValidId(string? id) => id is not null && IdRe().IsMatch(id);

    public static JsonObject Report(string name, string os, string version, NbStatus nb) => new()
    {
        ["name"] = name, ["os"] = os, ["appVersion"] = version,
        ["netbird"] = new JsonObject
        {
            ["state"] = nb.State.ToString(),
            ["ip"] = nb.Ip,
            ["fqdn"] = nb.Fqdn,
        },
    };

    /// A Hub-oldalon futtatott regisztrációs szkript: a gépet a bejelentkezett felhasználó nevében
    /// regisztrálja, az eredményt a 'solrevik-machine' üzenetben küldi vissza.
    public static string RegisterScript(string machineId, string name, string os, string version) =>
        "(async () => { const post = (m) => window.chrome.webview.postMessage(Object.assign({ kind: 'solrevik-machine' }, m)); " +
        "try { const r = await fetch('/api/machines/register', { method: 'POST', " +
        "headers: { 'Content-Type': 'application/json', 'X-Hub': '1' }, body: " +
        JsonSerializer.Serialize(new JsonObject
        {
            ["machineId"] = machineId, ["name"] = name, ["os"] = os, ["appVersion"] = version,
        }.ToJsonString()) +
        " }); post({ status: r.status, body: await r.text() }); } catch (e) { post({ status: 0, body: String(e) }); } })();";

    public static string? TokenFromMessage(string json, string machineId)
    {
        // Any parse failure, non-object or null body yields null instead of an exception.
        try
        {
            var m = JsonNode.Parse(json)!.AsObject();
            if ((string?)m["kind"] != "solrevik-machine" || (int?)m["status"] != 200) return null;
            // The body is itself a JSON string, parsed a second time; the token counts only when
            // the returned id matches the requested machine.
            var b = JsonNode.Parse((string?)m["body"])!.AsObject();
            return (string?)b["id"] == machineId ? (string?)b["token"] : null;
        }
        catch { return null; }
    }
}
