/*
 * Answers a JSON command object by its "cmd" string, trying in order the built-in "status", then
 * "update-check" when a callback was given, then the optional map of extra handlers, and otherwise
 * throws.
 */
using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// A gép-ügynök parancs-kezelője: a kapott parancs szerint válaszol, ismeretlen parancsra hibát dob.
public sealed class AgentCore
{
    private readonly string version;
    private readonly Func<Task<JsonObject>>? checkUpdate;
    private readonly IReadOnlyDictionary<string, Func<JsonObject, Task<JsonObject>>>? extra;
    /// <summary>
    /// Set once per instance; "status" reports it in round-trip ("o") form.
    /// </summary>
    private readonly DateTimeOffset started = DateTimeOffset.UtcNow;

    public AgentCore(string version, Func<Task<JsonObject>>? checkUpdate = null,
        IReadOnlyDictionary<string, Func<JsonObject, Task<JsonObject>>>? extra = null)
    {
        this.version = version;
        this.checkUpdate = checkUpdate;
        this.extra = extra;
    }

    /// <summary>
    /// A missing cmd skips the map and throws; with no update callback, "update-check" falls
    /// through to the extra map.
    /// </summary>
    public Task<JsonObject> HandleAsync(JsonObject request) => (string?)request["cmd"] switch
    {
        "status" => Task.FromResult(new JsonObject { ["ok"] = true, ["version"] = version,
            ["started"] = started.ToString("o") }),
        "update-check" when checkUpdate != null => checkUpdate(),
        var cmd when cmd != null && extra != null && extra.TryGetValue(cmd, out var c) => c(request),
        var cmd => throw new InvalidOperationException($"Ismeretlen parancs: {cmd}"),
    };
}
