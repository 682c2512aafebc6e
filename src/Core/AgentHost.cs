using System.Net.Http;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

/// <summary>Everything the agent needs that differs between frontends. Each platform's host
/// supplies these; the long-running logic stays shared.</summary>
public sealed record AgentHost(
    string Version,
    string MachineName,
    string Os,
    /// <summary>Writable directory for the agent's state.</summary>
    string StateDir,
    Action<string> Log,
    /// <summary>Locks the state dir down where the platform needs it.</summary>
    Action<string> ProtectDir,
    /// <summary>Live NetBird status.</summary>
    Func<Task<NbStatus>> NetBirdStatus,
    Func<HttpClient, CancellationToken, Task<JsonObject>> CheckUpdate,
    /// <summary>Optional platform prelude run with the agent.</summary>
    Func<Agent, Task>? Prepare = null,
    /// <summary>Optional directory with files to serve.</summary>
    string? PublicDir = null,
    /// <summary>Optionally brings the desktop streaming server (Sunshine) up.</summary>
    Func<Task>? StartSunshine = null);
