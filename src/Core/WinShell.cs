using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>
/// Window message contract for the app window: JSON commands in, JSON states out.
/// </summary>
public static class WinShell
{
    public sealed record HelpMsg(string Action, string Note = "", string Id = "");

    private static readonly HashSet<string> Actions = ["minimize", "maximize", "close", "menu", "fullscreen", "drag", "retry"];
    private static readonly HashSet<string> HelpActions = ["help", "help-end", "help-extend", "help-connect", "help-state"];

    /// <summary>Parse an incoming help-command JSON message.</summary>
    public static HelpMsg? Help(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj || (string?)obj["kind"] != "solrevik-win") return null;
            var action = (string?)obj["action"];
            if (action == null || !HelpActions.Contains(action)) return null;
            var note = ((string?)obj["note"] ?? "").Trim();
            var id = (string?)obj["id"] ?? "";
            if (action == "help-connect" && !Machine.ValidId(id)) return null;
            return new HelpMsg(action, note.Length > 500 ? note[..500] : note, action == "help-connect" ? id : "");
        }
        catch (Exception) { return null; }
    }

    /// <summary>Serialize a help-session state into the JSON payload.</summary>
    public static string HelpState(JsonObject status)
    {
        var o = new JsonObject
        {
            ["kind"] = "solrevik-win-help",
            ["on"] = (bool?)status["on"] ?? false,
            ["until"] = (long?)status["until"] ?? 0,
            ["claimedBy"] = (string?)status["claimedBy"] ?? "",
            ["people"] = (status["people"] as JsonArray)?.DeepClone() ?? new JsonArray(),
            ["canExtend"] = (bool?)status["canExtend"] != false,
        };
        return o.ToJsonString();
    }

    /// <summary>Serialize the help-ask message.</summary>
    public static string HelpAsk()
    {
        return new JsonObject { ["kind"] = "solrevik-win-help-ask" }.ToJsonString();
    }

    /// <summary>Parse an incoming window-command JSON message. Returns the command name, or null.</summary>
    public static string? Action(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj || (string?)obj["kind"] != "solrevik-win") return null;
            var action = (string?)obj["action"];
            return action != null && Actions.Contains(action) ? action : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Serialize an idle-time reading (milliseconds since the last input) into the JSON payload.</summary>
    public static string Idle(long idleMs)
    {
        return new JsonObject { ["kind"] = "solrevik-win-idle", ["idleMs"] = Math.Max(0, idleMs) }.ToJsonString();
    }

    /// <summary>Serialize a window-state reading into the JSON payload the web page consumes.</summary>
    public static string State(bool max, bool full)
    {
        return new JsonObject { ["kind"] = "solrevik-win-state", ["max"] = max, ["full"] = full }.ToJsonString();
    }
}
