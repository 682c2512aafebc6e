// The Linux agent's jobs, through `solrevik --agent` and its socket, as the app uses it.
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

namespace Solrevik.Tests;

[Collection("stack")]
public class AgentTests(Stack s)
{
    /// <summary>
    /// Puts cmd into the given object, or a new one, and forwards it to Stack.Ask. A caller's
    /// `more` object is changed in place, so the same object should not be reused for another
    /// command. The default wait is 5000 ms.
    /// </summary>
    private static Task<JsonObject> Ask(string cmd, JsonObject? more = null, int timeoutMs = 5000)
    {
        var o = more ?? new JsonObject();
        o["cmd"] = cmd;
        return Stack.Ask(o, timeoutMs);
    }

    /// <summary>
    /// The same value goes to `sunshine --creds`, to the agent's sunshine-password command and into
    /// the Basic header of SunshineAsync, so all three agree only while they share this field.
    /// </summary>
    private static readonly string Password = "Sunshine0123456789abcdef";

    /// <summary>The agent's Sunshine password is handed over and the Sunshine stand-in runs with it.</summary>
    private void SunshineUp()
    {
        // HOME points at the test user's home, so sunshine and `systemctl --user` act on that
        // user's files and services.
        var env = new Dictionary<string, string> { ["HOME"] = s.Home };
        // The credentials are written before the user service restarts, and the agent is told the
        // password only after that.
        Stack.Run("/usr/bin/sunshine", "--creds solrevik " + Password, env);
        Stack.Run("systemctl", "--user restart app-dev.lizardbyte.app.Sunshine.service", env);
        // .Result blocks here because this helper is synchronous. The assertion needs the agent to
        // answer ok true.
        Assert.True((bool?)Ask("sunshine-password", new() { ["password"] = Password }).Result["ok"]);
    }

    private static async Task<JsonObject> SunshineAsync(string path)
    {
        // A new client is made for each call and disposed when the call ends.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        http.DefaultRequestHeaders.Authorization = new("Basic", Core.Remote.BasicAuth(Password));
        // Calls the HTTPS API on local port 47990. The `!` and AsObject mean a body that is not a
        // JSON object throws here.
        return JsonNode.Parse(await http.GetStringAsync("https://localhost:47990" + path))!.AsObject();
    }

    /// <summary>Moonlight's `pair` against this machine with its own client identity.</summary>
    private static int Pair(string pin, string client) =>
        Stack.Run("/usr/libexec/solrevik/moonlight/AppRun", "pair 127.0.0.1 --pin " + pin,
            new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = client, ["XDG_CACHE_HOME"] = client }).Code;

    /// <summary>
    /// Runs one socket command after another against the running agent, then checks on its own that
    /// the pipe server keeps serving after a failed accept.
    /// </summary>
    [Fact]
    public async Task SocketCommandsAnswerFromState()
    {
        Assert.Equal("0.9.0", (string?)(await Ask("status"))["version"]);
        var machine = await Ask("machine");
        Assert.True(Core.Machine.ValidId((string?)machine["machineId"]));
        // A wrong password, here "rövid", is answered with an "error" field and no "ok".
        Assert.Equal("Hibás jelszó", (string?)(await Ask("sunshine-password", new() { ["password"] = "rövid" }))["error"]);
        Assert.True((bool?)(await Ask("sunshine-password", new() { ["password"] = Password }))["ok"]);
        // Once the agent has accepted the password, the machine command reports sunshine true.
        Assert.True((bool?)(await Ask("machine"))["sunshine"]);
        // The error text echoes the unknown command name after "Ismeretlen parancs: ".
        Assert.Equal("Ismeretlen parancs: nincs-ilyen", (string?)(await Ask("nincs-ilyen"))["error"]);
        Assert.False((bool?)(await Ask("help-status"))["on"]);
        // nb-debug gets 60_000 ms instead of the default 5000, and its "path" must name a file
        // that is not empty.
        var bundle = (string)(await Ask("nb-debug", null, 60_000))["path"]!;
        Assert.True(new FileInfo(bundle).Length > 0);

        // A connection that fails while it is accepted does not stop the server.
        var path = Path.Combine(s.Home, "pipe.sock");
        // A separate Unix socket in the test home is used, so only Core.Pipe.ServeAsync is
        // exercised here, not the agent. The backlog is 4.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(4);
        using var stop = new CancellationTokenSource();
        // accepts counts calls of the accept delegate. Call 1 throws IOException("reset"), and
        // each later call wraps the accepted socket in a NetworkStream that owns it. The handler
        // answers any request with ok true.
        var accepts = 0;
        _ = Core.Pipe.ServeAsync(async c => ++accepts == 1 ? throw new IOException("reset")
            : new NetworkStream(await listener.AcceptAsync(c), ownsSocket: true), _ => Task.FromResult(new JsonObject { ["ok"] = true }), stop.Token);
        // This answer can only come from an accept after the first one, so it proves the loop went
        // on past the exception.
        Assert.True((bool?)(await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "status" }, 3000, path))["ok"]);
        stop.Cancel();
    }

    /// <summary>
    /// The agent is stopped, both programs are deleted, and NetBird points at a management URL that
    /// IsCompany rejects. After a restart the agent must reinstall the programs, give sunshine
    /// cap_sys_admin and move management to Stack.Company.
    /// </summary>
    [Fact]
    public void StartInstallsMissingPackagesSetsCapabilityAndRetargetsNetBird()
    {
        // The agent is stopped first, so the deletions are already in place when it starts again.
        s.StopAgent();
        foreach (var f in new[] { "/usr/bin/sunshine", "/usr/libexec/solrevik/moonlight/AppRun" }) File.Delete(f);
        Stack.NetBird(loggedIn: true, connected: false, management: "https://api.netbird.io:443");
        s.StartAgent();
        Stack.Until(() => File.Exists("/usr/bin/sunshine") && File.Exists("/usr/libexec/solrevik/moonlight/AppRun"), 60, "install");
        Stack.Until(() => Stack.Run("getcap", "/usr/bin/sunshine").Out.Contains("cap_sys_admin"), 30, "setcap");
        Stack.Until(() => (string?)Stack.NetBirdFile()["management"] == Stack.Company, 60, "retarget");
    }

    /// <summary>
    /// With the package list at 0.9.0 the check reports "naprakesz". After the list is raised to
    /// 0.9.1-1 it must report "telepites" and latest 0.9.1, and the install record must gain the
    /// new line.
    /// </summary>
    [Fact]
    public async Task UpdateCheckIsUpToDateThenInstallsANewerPackage()
    {
        Assert.Equal("naprakesz", (string?)(await Ask("update-check", null, 120_000))["state"]);
        const string repo = "/usr/share/solrevik-stubs/pkg/repo";
        var original = File.ReadAllText(repo);
        try
        {
            // Multiline makes ^ match at each line start. Only a line that begins with "solrevik",
            // whitespace and "0.9.0-1" is rewritten to "solrevik 0.9.1-1".
            File.WriteAllText(repo, System.Text.RegularExpressions.Regex.Replace(original, @"^solrevik\s+0\.9\.0-1", "solrevik 0.9.1-1", System.Text.RegularExpressions.RegexOptions.Multiline));
            var r = await Ask("update-check", null, 120_000);
            Assert.Equal("telepites", (string?)r["state"]);
            Assert.Equal("0.9.1", (string?)r["latest"]);
            Stack.Until(() => File.ReadAllText(Stack.StubState + "/dnf-installed").Contains("solrevik 0.9.1-1"), 30, "upgrade");
        }
        finally
        {
            // The package list is restored even when an assertion fails. Every line starting with
            // "solrevik " is then dropped from dnf-installed, so later tests do not see the
            // upgrade.
            File.WriteAllText(repo, original);
            File.WriteAllLines(Stack.StubState + "/dnf-installed",
                File.ReadAllLines(Stack.StubState + "/dnf-installed").Where(l => !l.StartsWith("solrevik ")));
        }
    }

    /// <summary>
    /// The hub revokes the machine, and the agent is handed the revoked token. The machine command
    /// must then report registered false, and the machine is registered again at the end for the
    /// tests that follow.
    /// </summary>
    [Fact]
    public async Task ReportReachesHubAndUnauthorizedDropsToken()
    {
        var id = await Stack.RegisterAsync();
        var token = (string)(await Stack.HubMachineAsync(id))["token"]!;
        await Stack.HubAsync("/_stub/revoke", new JsonObject { ["id"] = id });
        await Ask("register", new() { ["token"] = token });
        Stack.Until(async () => (bool?)(await Ask("machine"))["registered"] == false, 30, "token dropped");
        await Stack.RegisterAsync();
    }

    [Fact]
    public async Task HubCommandsClaimAndPairAndEndingHelpUnpairs()
    {
        var id = await Stack.RegisterAsync();
        SunshineUp();
        // Each temporary directory gives Moonlight its own config and cache, so it acts as a
        // separate client identity.
        var client = Directory.CreateTempSubdirectory("moonlight-").FullName;

        // A pairing queued by the hub is accepted with its PIN; a client with another PIN is refused.
        await Ask("connect", new() { ["target"] = id, ["pin"] = "1111" });
        Assert.NotEqual(0, Pair("2222", client));
        // A new pairing with 4321 is queued, and the same client directory then pairs with the
        // matching PIN and exits with 0.
        await Ask("connect", new() { ["target"] = id, ["pin"] = "4321" });
        Assert.Equal(0, Pair("4321", client));

        // Help: claimed at the hub, then a helper pairs; its client and name are recorded.
        await Ask("help", new() { ["on"] = true, ["note"] = "nem megy a nyomtató" }, 20_000);
        await Stack.HubAsync("/_stub/claim", new JsonObject { ["id"] = id, ["byName"] = "Gazda Géza" });
        Stack.Until(async () => (string?)(await Ask("help-status"))["claimedBy"] == "Gazda Géza", 20, "claim");
        // The helper uses a second directory, so its client certificate differs from the one
        // paired above.
        var helper = Directory.CreateTempSubdirectory("moonlight-").FullName;
        await Ask("connect", new() { ["target"] = id, ["pin"] = "5678" });
        Assert.Equal(0, Pair("5678", helper));
        var status = await Ask("help-status");
        Assert.Contains("Teszt Elek", status["people"]!.AsArray().Select(p => (string?)p));
        // helpers[0] is the name recorded for the helper's client, and Sunshine's named_certs list
        // must show it.
        var name = (string)status["helpers"]![0]!;
        Assert.Contains(name, (await SunshineAsync("/api/clients/list"))["named_certs"]!.AsArray().Select(c => (string?)c!["name"]));

        // Ending help unpairs the helper's client; an end from the hub is carried out too.
        await Ask("help", new() { ["on"] = false }, 20_000);
        // After help ends, that name must be gone from Sunshine's client list.
        Assert.DoesNotContain(name, (await SunshineAsync("/api/clients/list"))["named_certs"]!.AsArray().Select(c => (string?)c!["name"]));
        await Ask("help", new() { ["on"] = true, ["note"] = "még egyszer" }, 20_000);
        // This end comes from the hub, not the socket, and the agent is polled until help-status
        // reports on false.
        await Stack.HubAsync("/_stub/help-end", new JsonObject { ["id"] = id });
        Stack.Until(async () => (bool?)(await Ask("help-status"))["on"] == false, 20, "hub end");
    }
}
