// Remote desktop, the help request and Sunshine's preparation end to end on one machine, which is
// its own peer here, with the agent's hub commands.
using System.Text.Json.Nodes;
using Xunit;

namespace Solrevik.Tests;

[Collection("stack")]
public class RemoteTests(Stack s)
{
    /// <summary>The local Sunshine API with the password the agent was given.</summary>
    private static async Task<JsonObject> SunshineAsync(string path, JsonObject? body = null)
    {
        // Uses the password the agent saved in /var/lib/solrevik/sunshine.json, so this works only
        // after the agent has been given one.
        var pw = JsonNode.Parse(File.ReadAllText("/var/lib/solrevik/sunshine.json"))!["password"]!.GetValue<string>();
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        http.DefaultRequestHeaders.Authorization = new("Basic", Core.Remote.BasicAuth(pw));
        // Sends a GET when there is no body, otherwise POSTs the JSON text.
        // EnsureSuccessStatusCode throws on any answer outside 2xx.
        var r = body is null ? await http.GetAsync("https://localhost:47990" + path)
            : await http.PostAsync("https://localhost:47990" + path, new StringContent(body.ToJsonString()));
        r.EnsureSuccessStatusCode();
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
    }

    /// <summary>
    /// pgrep exits with 0 when some process command line matches "AppRun.stream".
    /// </summary>
    private static bool Streaming() => Stack.Run("pgrep", "-f AppRun.stream").Code == 0;

    private static Task Page(string selector) => Stack.PageAsync(new JsonObject { ["click"] = selector });

    [Fact]
    public async Task SunshineIsPreparedForTheUserAtStart()
    {
        // Sunshine is killed and the agent restarts fresh, so the agent holds no password before
        // the app prepares Sunshine.
        Stack.Run("pkill", "-f /usr/bin/sunshine");
        s.StopAgent();
        s.StartAgent(fresh: true);
        var dir = Path.Combine(s.Home, ".config/sunshine");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // Sunshine cannot store the credentials: no config is written and no password reaches the agent.
        Directory.CreateDirectory(Path.Combine(dir, "sunshine_state.json"));
        s.StartLoaded("--hidden");
        // The app must log the failed "Sunshine-beállítás: sunshine --creds" step. The agent must
        // still report sunshine false, and no sunshine.conf may exist.
        Stack.Until(() => s.AppLog.ToList().Any(l => l.Contains("Sunshine-beállítás: sunshine --creds")), 30, "credentials refused");
        Assert.False((bool?)(await Stack.Ask(new JsonObject { ["cmd"] = "machine" }))["sunshine"]);
        Assert.False(File.Exists(Path.Combine(dir, "sunshine.conf")));
        // Once the blocker is removed, a new start must pass the password to the agent and write a
        // conf that HasSettings accepts, and Sunshine's client list must answer.
        Directory.Delete(dir, true);
        s.StartLoaded("--hidden");
        Stack.Until(async () => (bool?)(await Stack.Ask(new JsonObject { ["cmd"] = "machine" }))["sunshine"] == true, 30, "password");
        Assert.True(Core.Remote.HasSettings(File.ReadAllText(Path.Combine(s.Home, ".config/sunshine/sunshine.conf"))));
        Stack.Until(async () => (await SunshineAsync("/api/clients/list")).ContainsKey("named_certs"), 30, "Sunshine up");
    }

    [Fact]
    public async Task RemoteDesktopToTheOwnMachine()
    {
        // NetBird is connected and the hub is reset. Clicking the machine's own name in the tray
        // must pair it, recording the id in paired-machines, and start a stream to 127.0.0.1.
        Stack.NetBird(loggedIn: true, connected: true);
        await Stack.HubAsync("/_stub/reset", new JsonObject());
        s.StartLoaded("--hidden");
        var id = await Stack.RegisterAsync();
        s.Click(Environment.MachineName);
        var known = Path.Combine(s.Home, ".local/share/solrevik/moonlight/paired-machines");
        Stack.Until(() => File.Exists(known) && File.ReadAllText(known).Contains(id), 90, "paired");
        Stack.Until(() => Streaming() && s.AppLog.ToList().Any(l => l.Contains("Stream started: Desktop on 127.0.0.1")), 20, "stream");
        // Closing the running app through Sunshine's API must end the Moonlight stream process.
        await SunshineAsync("/api/apps/close", new JsonObject());
        Stack.Until(() => !Streaming(), 20, "stream closed");

        // With NetBird disconnected, the menu must show the network off, and the same click must
        // give a notice instead of a stream.
        Stack.NetBird(loggedIn: true, connected: false);
        Stack.Until(() => s.Menu().Any(e => e.Label == "Céges hálózat: kikapcsolva"), 30, "network off");
        s.Click(Environment.MachineName);
        Stack.Until(() => s.Notes.Has("Előbb kapcsold be a céges hálózatot."), 30, "network needed");
    }

    [Fact]
    public async Task HelpRequestFromAskToEnd()
    {
        Stack.NetBird(loggedIn: true, connected: true);
        await Stack.HubAsync("/_stub/reset", new JsonObject());
        s.StartLoaded();
        var id = await Stack.RegisterAsync();
        // The helper's machine is not paired with this one yet.
        foreach (var c in (await SunshineAsync("/api/clients/list"))["named_certs"]!.AsArray())
            await SunshineAsync("/api/clients/unpair", new JsonObject { ["uuid"] = (string?)c!["uuid"] });
        s.Notes.Clear();

        s.Click("Segítséget kérek…");
        Stack.Until(() => Stack.PageReceivedAsync(m => (string?)m["kind"] == "solrevik-win-help-ask"), 20, "ask");
        await Stack.PageAsync(new JsonObject { ["fill"] = "#help-note", ["value"] = "Nem nyomtat a nyomtató" });
        await Page("#help-send");
        Stack.Until(() => s.Notes.Has("A rendszergazdák értesítést kaptak."), 30, "help on");
        // The note typed into the page must reach the hub's record for this machine.
        Assert.Equal("Nem nyomtat a nyomtató", (string?)(await Stack.HubMachineAsync(id))["help"]!["note"]);
        Stack.Until(() => s.Menu().Any(e => e.Label.StartsWith("Segítségkérés aktív")), 20, "menu");
        // The network refresh that opening the menu runs keeps the tray's attention state.
        s.Menu();
        Thread.Sleep(3000);
        Assert.Contains("NeedsAttention", Stack.Gdbus($"--dest org.kde.StatusNotifierItem-{s.App!.Id}-1 --object-path /StatusNotifierItem --method org.freedesktop.DBus.Properties.Get org.kde.StatusNotifierItem Status"));

        await Stack.HubAsync("/_stub/claim", new JsonObject { ["id"] = id, ["byName"] = "Gazda Géza" });
        Stack.Until(() => s.Notes.Has("Gazda Géza foglalkozik a kéréseddel"), 30, "claimed");

        // Clicking the connect button for this id makes the machine its own helper, and the app
        // must report "Teszt Elek" joining. The stream is then killed before the help is extended.
        await Page("#connect-" + id);
        Stack.Until(() => s.Notes.Has("Teszt Elek csatlakozott"), 90, "helper joined");
        Stack.Run("pkill", "-f AppRun.stream");

        await Page("#help-extend");
        Stack.Until(() => s.Notes.Has("Meghosszabbítva"), 30, "extended");

        await Page("#help-end");
        Stack.Until(() => s.Notes.Has("Segítség befejezve"), 30, "ended");
        // Once help has ended, no Sunshine client whose name ends with this machine's name may
        // remain.
        Assert.Empty((await SunshineAsync("/api/clients/list"))["named_certs"]!.AsArray()
            .Where(c => ((string?)c!["name"])!.EndsWith(Environment.MachineName)));

        // Help is turned on through the agent socket this time and ended from the hub, and the app
        // must show that the request was closed elsewhere.
        await Stack.Ask(new JsonObject { ["cmd"] = "help", ["on"] = true, ["note"] = "újra" }, 20_000);
        Stack.Until(() => s.Menu().Any(e => e.Label.StartsWith("Segítségkérés aktív")), 20, "on again");
        await Stack.HubAsync("/_stub/help-end", new JsonObject { ["id"] = id });
        Stack.Until(() => s.Notes.Has("A segítségkérés lezárult"), 30, "closed elsewhere");
    }
}
