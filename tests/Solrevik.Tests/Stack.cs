// Test helper: starts what the end-to-end tests run against, the way a user runs it (as root, after
// `stubs/setup`, inside `xvfb-run -a dbus-run-session`): the hub stand-in, the agent and the app.
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Solrevik.Core;
using Xunit;

namespace Solrevik.Tests;

[CollectionDefinition("stack")]
public sealed class StackCollection : ICollectionFixture<Stack> { }

public sealed class Stack : IDisposable
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Exe = Path.Combine(Root, "src/Solrevik.Linux/bin",
        AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug", "net10.0/solrevik");
    public const string StubState = "/var/lib/solrevik-stubs";
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public readonly string Home = Directory.CreateTempSubdirectory("solrevik-home-").FullName;
    public readonly Notifications Notes = Notifications.StartAsync().GetAwaiter().GetResult();
    private Process? hub, agent;
    public Process? App;
    public readonly List<string> AppLog = [];

    private static Stack? Current;

    /// <summary>What the app, the agent and the notifications said last, for a failed wait.</summary>
    private string Diagnostics()
    {
        string Tail(List<string> log) { lock (log) return string.Join("\n  ", log.TakeLast(15)); }
        var menu = App is { HasExited: false } ? string.Join(" | ", Menu().Select(e => e.Label)) : "";
        return $"\nmenu: {menu}\nnotifications: {string.Join(" | ", Notes.Seen)}\napp:\n  {Tail(AppLog)}\nagent:\n  {Tail(AgentLog)}";
    }

    public Stack()
    {
        Current = this;
        File.Delete(Path.Combine(StubState, "hub.json"));
        File.Delete(NetBirdState);
        NetBird(loggedIn: true, connected: false);
        Run("pkill", "-f /usr/bin/sunshine");
        if (Environment.GetEnvironmentVariable("DISPLAY") != null) wm = Start("openbox", []);
        StartHub();
        StartAgent(fresh: true);
        // The agent's own setup installs what is missing on its first start.
        Until(() => new[] { "/usr/bin/netbird", "/usr/bin/sunshine", "/usr/libexec/solrevik/moonlight/AppRun" }.All(File.Exists), 120, "agent setup");
    }

    private readonly Process? wm;
    public const string NetBirdState = StubState + "/netbird.json";
    public const string Company = "https://netbird.corp.example:443";

    /// <summary>Puts the NetBird CLI stand-in into a state (its JSON state file).</summary>
    public static void NetBird(bool loggedIn, bool connected, string management = Company)
    {
        Until(() =>
        {
            // The stand-in fills in what a new state file leaves out.
            var o = File.Exists(NetBirdState) ? NetBirdFile() : new JsonObject();
            o["loggedIn"] = loggedIn; o["connected"] = connected; o["management"] = management;
            File.WriteAllText(NetBirdState, o.ToJsonString());
            return true;
        }, 10, "netbird state");
    }

    /// <summary>The stand-in's state; it locks the file while a command runs, so a read waits for that.</summary>
    public static JsonObject NetBirdFile()
    {
        for (var i = 0; ; i++)
            try { return JsonNode.Parse(File.ReadAllText(NetBirdState))!.AsObject(); }
            catch (IOException) when (i < 50) { Thread.Sleep(100); }
    }

    /// <summary>Runs a command to its end: exit code and output.</summary>
    public static (int Code, string Out) Run(string exe, string args, IDictionary<string, string>? env = null, int seconds = 90)
    {
        var log = new List<string>();
        using var p = Start(exe, args.Split(' ', StringSplitOptions.RemoveEmptyEntries), log, env);
        if (!p.WaitForExit(seconds * 1000)) { Stop(p); throw new TimeoutException(exe + " " + args); }
        p.WaitForExit();
        lock (log) return (p.ExitCode, string.Join("\n", log));
    }

    /// <summary>The machine as the hub stand-in holds it.</summary>
    public static async Task<JsonObject> HubMachineAsync(string id) => (await HubAsync("/_stub/state"))!["machines"]![id]!.AsObject();

    /// <summary>Registers the agent's machine at the hub the way the page does and hands the token to the agent.</summary>
    public static async Task<string> RegisterAsync()
    {
        var id = (string)(await Ask(new JsonObject { ["cmd"] = "machine" }))["machineId"]!;
        var r = await HubAsync("/api/machines/register", new JsonObject { ["machineId"] = id, ["name"] = Environment.MachineName, ["os"] = "Linux", ["appVersion"] = "0.9.0" });
        var reports = (int?)(await HubMachineAsync(id))["reports"] ?? 0;
        await Ask(new JsonObject { ["cmd"] = "register", ["token"] = r!["token"]!.GetValue<string>() });
        // Registering wakes the report loop; once its report is in, the token is settled.
        Until(async () => (int?)(await HubMachineAsync(id))["reports"] > reports, 60, "report after register");
        return id;
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "Solrevik.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static Process Start(string exe, IEnumerable<string> args, List<string>? log = null,
        IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        void Collect(object _, DataReceivedEventArgs e) { if (e.Data != null && log != null) lock (log) log.Add(e.Data); }
        p.OutputDataReceived += Collect;
        p.ErrorDataReceived += Collect;
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public void StartHub()
    {
        hub = Start("python3", [Path.Combine(Root, "stubs/hub/hub.py")], HubLog);
        Until(async () => (await Http.GetAsync(Machine.Hub + "/healthz")).IsSuccessStatusCode, 20);
    }

    public void StopHub() { Stop(hub); hub = null; }

    public readonly List<string> HubLog = [];

    public readonly List<string> AgentLog = [];

    public void StartAgent(bool fresh = false)
    {
        if (fresh && Directory.Exists("/var/lib/solrevik")) Directory.Delete("/var/lib/solrevik", true);
        agent = Start(Exe, ["--agent"], AgentLog);
        Until(async () => (await Pipe.AskAsync(new JsonObject { ["cmd"] = "status" })).ContainsKey("version"), 20);
    }

    public void StopAgent() { Stop(agent); agent = null; }

    /// <summary>Starts `solrevik` with its own home, so its data and the Downloads folder are the test's.</summary>
    public Process StartApp(params string[] args)
    {
        Stop(App);
        lock (AppLog) AppLog.Clear();
        App = Start(Exe, args, AppLog, new Dictionary<string, string>
        {
            ["HOME"] = Home, ["WEBKIT_DISABLE_SANDBOX_THIS_IS_DANGEROUS"] = "1",
            ["PATH"] = "/usr/local/bin:/usr/local/sbin:/usr/sbin:/usr/bin:/sbin:/bin",
        });
        return App;
    }

    public static void Stop(Process? p)
    {
        if (p is null || p.HasExited) return;
        p.Kill(entireProcessTree: true);
        p.WaitForExit(10_000);
    }

    public static Task<JsonObject> Ask(JsonObject request, int timeoutMs = 5000) => Pipe.AskAsync(request, timeoutMs);

    /// <summary>A call to the hub stand-in (its API or its /_stub/ test controls).</summary>
    public static async Task<JsonNode?> HubAsync(string path, JsonObject? body = null, string? token = null)
    {
        using var req = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Machine.Hub + path)
        { Content = body is null ? null : new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json") };
        req.Headers.Add("X-Hub", "1");
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        using var r = await Http.SendAsync(req);
        var text = await r.Content.ReadAsStringAsync();
        return text.Length > 0 ? JsonNode.Parse(text) : null;
    }

    /// <summary>Queues actions for the hub page (it polls and runs them: {click: selector}, {fill, value}).</summary>
    public static Task PageAsync(JsonObject action) => HubAsync("/_stub/page-actions", action);

    public static async Task<JsonObject> PageLogAsync() => (await HubAsync("/_stub/page-log"))!.AsObject();

    /// <summary>Whether the page sent the host a message of this action (kind solrevik-win).</summary>
    public static async Task<bool> PageSentAsync(string action) =>
        (await PageLogAsync())["sent"]!.AsArray().Any(m => (string?)m?["action"] == action);

    /// <summary>Whether the host delivered to the page a message that matches.</summary>
    public static async Task<bool> PageReceivedAsync(Func<JsonNode, bool> match) =>
        (await PageLogAsync())["received"]!.AsArray().Any(m => m != null && match(m));

    /// <summary>Starts the app (without the hand-off) and waits until the hub page is loaded with its host bridge.</summary>
    public void StartLoaded(params string[] args)
    {
        Stop(App);
        Http.DeleteAsync(Machine.Hub + "/_stub/page-log").Wait();
        Http.GetAsync(Machine.Hub + "/_stub/page-actions").Wait();
        StartApp(["--classic", .. args]);
        Until(() => PageSentAsync("help-state"), 60, "hub page loaded");
    }

    /// <summary>Whether the app's top-level window of this title is mapped on the display.</summary>
    public static bool Shown(string title = "Solrevik") => Run("xwininfo", "-name " + title).Out.Contains("IsViewable");

    /// <summary>The menu shown over the main window: a popover surface of the app next to it.</summary>
    public static bool PopoverShown() => Regex.Matches(Run("xwininfo", "-root -tree").Out,
        @"""solrevik"": \(""solrevik"" ""solrevik""\)\s+(\d+)x").Any(m => int.Parse(m.Groups[1].Value) > 1);

    public void Activate() => Gdbus($"--dest org.kde.StatusNotifierItem-{App!.Id}-1 --object-path /StatusNotifierItem --method org.kde.StatusNotifierItem.Activate -- 0 0");

    /// <summary>Polls until the probe answers true (exceptions count as false).</summary>
    public static void Until(Func<Task<bool>> probe, int seconds, string? what = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try { if (probe().GetAwaiter().GetResult()) return; }
            catch (Exception) { }
            if (DateTime.UtcNow > end) throw new TimeoutException((what ?? "timed out") + Current?.Diagnostics());
            Thread.Sleep(300);
        }
    }

    public static void Until(Func<bool> probe, int seconds, string? what = null) => Until(() => Task.FromResult(probe()), seconds, what);

    /// <summary>The tray menu as the app publishes it: id, label and enabled, read with gdbus.</summary>
    public List<(int Id, string Label, bool Enabled)> Menu()
    {
        // As a tray host does when the menu opens: the app refreshes it, the next read shows that.
        Gdbus($"--dest org.kde.StatusNotifierItem-{App!.Id}-1 --object-path /MenuBar --method com.canonical.dbusmenu.AboutToShow -- 0");
        var o = Gdbus($"--dest org.kde.StatusNotifierItem-{App!.Id}-1 --object-path /MenuBar --method com.canonical.dbusmenu.GetLayout -- 0 -1 \"@as []\"");
        return Regex.Matches(o, @"\((\d+), \{([^{}]*)\}").Select(m => (int.Parse(m.Groups[1].Value),
            Regex.Match(m.Groups[2].Value, @"'label': <'((?:[^'\\]|\\.)*)'>").Groups[1].Value,
            !m.Groups[2].Value.Contains("'enabled': <false>"))).Where(e => e.Item1 > 0).ToList();
    }

    /// <summary>Clicks an entry once the menu shows it.</summary>
    public void Click(string label)
    {
        var id = 0;
        Until(() =>
        {
            id = Menu().FirstOrDefault(e => e.Enabled && e.Label.StartsWith(label, StringComparison.Ordinal)).Id;
            return id > 0;
        }, 30, "menu: " + label);
        Gdbus($"--dest org.kde.StatusNotifierItem-{App!.Id}-1 --object-path /MenuBar --method com.canonical.dbusmenu.Event -- {id} clicked '<0>' 0");
    }

    public static string Gdbus(string args)
    {
        var psi = new ProcessStartInfo("sh", ["-c", "gdbus call --session " + args]) { RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["LC_ALL"] = "C.UTF-8" } };
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    public void Dispose()
    {
        Stop(App);
        StopAgent();
        StopHub();
        Stop(wm);
        Run("pkill", "-f /usr/bin/sunshine");
    }
}
