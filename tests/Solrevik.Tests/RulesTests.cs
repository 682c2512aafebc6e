// The shared rules the Linux jobs rest on: the NetBird CLI parsers and menu, the offline guard, the
// page messages, the hub's commands and the Sunshine settings.
using System.Text.Json.Nodes;
using Solrevik.Core;
using Xunit;

namespace Solrevik.Tests;

public class RulesTests
{
    /// <summary>
    /// The sample `netbird status` JSON has 2 peers, one Connected and one Idle, addresses with a
    /// /16 suffix and an https management URL on port 443.
    /// </summary>
    private const string Connected = """
        {"peers":{"total":2,"connected":1,"details":[{"fqdn":"srv.netbird.corp","netbirdIp":"100.90.0.2/16","status":"Connected"},
        {"fqdn":"ws.netbird.corp","netbirdIp":"100.90.0.3/16","status":"Idle"}]},"daemonStatus":"Connected",
        "management":{"url":"https://netbird.corp.example:443","connected":true,"error":""},"netbirdIp":"100.90.0.1/16","fqdn":"vm.netbird.corp"}
        """;

    private static readonly NbNetwork[] Nets = [new("office", "10.20.0.0/16", true), new("exit-bp", "0.0.0.0/0", false)];

    [Fact]
    public void StatusParsesTheDaemonStateAndPeers()
    {
        // The /16 suffix is cut from the addresses. Peers comes from total (2) and PeersOnline
        // from connected (1).
        var s = NetBird.ParseStatus(Connected);
        Assert.Equal((NbState.Connected, "100.90.0.1", "vm.netbird.corp", 2, 1), (s.State, s.Ip, s.Fqdn, s.Peers, s.PeersOnline));
        // A peer with status "Connected" maps to true.
        Assert.Equal(new NbPeer("srv.netbird.corp", "100.90.0.2", true), s.PeerList![0]);
        Assert.True(NetBird.IsCompany(s.Management));
        Assert.Equal(NbState.NeedsLogin, NetBird.ParseStatus(Connected.Replace("\"daemonStatus\":\"Connected\"", "\"daemonStatus\":\"NeedsLogin\"")).State);
        // The plain-text status output is parsed as well as the JSON.
        Assert.Equal(NbState.NeedsLogin, NetBird.ParseStatus("Daemon status: NeedsLogin\n\nRun UP command").State);
        // Output starting with "Error:" gives the Error state, keeps the whole text as Error and
        // shows "Céges hálózat: nem fut" as the text.
        var error = NetBird.ParseStatus("Error: failed to connect to daemon");
        Assert.Equal((NbState.Error, "Error: failed to connect to daemon"), (error.State, error.Error));
        Assert.Equal("Céges hálózat: nem fut", error.Text);
    }

    [Fact]
    public void CliOutputsGiveNetworksSettingsBundleAndLoginUrl()
    {
        // Each indented block gives ID, Network and whether Status is "Selected".
        var nets = NetBird.ParseNetworks("Available Networks:\n\n  - ID: office\n    Network: 10.20.0.0/16\n    Status: Selected\n\n  - ID: exit-bp\n    Network: 0.0.0.0/0\n    Status: Not Selected\n");
        Assert.Equal(Nets, nets);
        Assert.True(nets[1].IsExitNode);
        // DisableAutoConnect true means AutoConnect false. Output that is not the configuration
        // gives null.
        Assert.False(NetBird.AutoConnect("NetBird Client Configuration:\nDisableAutoConnect: true\n"));
        Assert.Null(NetBird.AutoConnect("Error: unknown command"));
        Assert.Equal("/tmp/b.zip", NetBird.BundlePath("Local file:\n/tmp/b.zip\n"));
        // The URL comes back without its trailing space. A line with no URL gives null.
        Assert.Equal("https://netbird.corp.example/device?user_code=AB-CD", NetBird.LoginUrl("https://netbird.corp.example/device?user_code=AB-CD "));
        Assert.Null(NetBird.LoginUrl("Use this URL to log in:"));
        Assert.False(NetBird.IsCompany("https://api.netbird.io:443"));
        Assert.False(NetBird.IsCompany("http://netbird.corp.example"));
    }

    [Fact]
    public void NetworkMenuFollowsTheState()
    {
        var connected = NetBirdMenu.Build(NetBird.ParseStatus(Connected), Nets, true, false);
        Assert.Equal("Céges hálózat: kapcsolódva", connected.Label);
        var items = connected.Children!;
        // The first item is a disabled summary with the IP and PeersOnline/Peers, here "1/2".
        Assert.Equal(("Kapcsolódva – 100.90.0.1 (1/2 gép elérhető)", false), (items[0].Label, items[0].Enabled));
        Assert.Equal(("Kikapcsolás", "nb-toggle"), (items[1].Label, items[1].Command));
        var exit = items.Single(i => i.Label.StartsWith("Exit node")).Children!;
        // With no exit node selected, the empty "exit:" entry is the checked one.
        Assert.Equal([("exit:", true), ("exit:exit-bp", false)], exit.Select(e => (e.Command, e.Checked == true)));
        // With auto-connect true, the start item carries the "auto-off" command.
        Assert.Equal("auto-off", items.Single(i => i.Label == "Kapcsolódás induláskor").Command);

        var missing = NetBirdMenu.Build(new NbStatus(NbState.Missing), [], null, false).Children!;
        Assert.Equal("Nincs telepítve", missing[0].Label);
        Assert.False(missing[1].Enabled);
        Assert.DoesNotContain(missing, i => i.Label == "Kapcsolódás induláskor");
        Assert.Equal("Bejelentkezés (Solrevik-fiókkal)", NetBirdMenu.Build(new NbStatus(NbState.NeedsLogin), [], true, false).Children![1].Label);
        // With the Off state and true as the last argument, the second item is disabled.
        Assert.False(NetBirdMenu.Build(new NbStatus(NbState.Off), [], true, true).Children![1].Enabled);
    }

    [Fact]
    public void MenuCommandsBecomeCliStepsOnlyForKnownNetworks()
    {
        // Each menu command turns into netbird CLI argument lists. An id missing from the given
        // networks gives null, so no CLI step is run for it.
        Assert.Equal([["networks", "select", "--append", "exit-bp"]], NetBirdMenu.CliSteps("exit:exit-bp", Nets));
        Assert.Null(NetBirdMenu.CliSteps("exit:nincs", Nets));
        Assert.Equal([["networks", "deselect", "office"]], NetBirdMenu.CliSteps("net-off:office", Nets));
        Assert.Null(NetBirdMenu.CliSteps("net-on:nincs", Nets));
        Assert.Equal([["up", "--disable-auto-connect=true"]], NetBirdMenu.CliSteps("auto-off", Nets));
        // A "copy:" command keeps the menu open, and "nb-toggle" does not.
        Assert.True(NetBirdMenu.KeepsMenuOpen("copy:1.2.3.4"));
        Assert.False(NetBirdMenu.KeepsMenuOpen("nb-toggle"));
    }

    [Fact]
    public void OfflineGuardShowsThePageProbesOnceAndReloads()
    {
        // Only navigations to the hub count. A canceled navigation is ignored, 503 counts as
        // failed, and 404 counts as online because the hub answered.
        Assert.Equal(Offline.Nav.Ignore, Offline.Classify("https://www.example.com/", false, 0, "Failed"));
        Assert.Equal(Offline.Nav.Ignore, Offline.Classify(Machine.Hub + "/", false, 0, "OperationCanceled"));
        Assert.Equal(Offline.Nav.Failed, Offline.Classify(Machine.Hub + "/", false, 503, ""));
        Assert.Equal(Offline.Nav.Online, Offline.Classify(Machine.Hub + "/", false, 404, ""));
        // Trace: a tick while nothing is shown does nothing. A failed navigation shows the page,
        // and a retry asks for a probe. A probe with no answer (null) gives Still, and the next
        // tick online probes again. A 401 answer reloads the hub, after which ticks and an online
        // navigation do nothing and Showing is false.
        var g = new OfflineGuard();
        Assert.Equal(OfflineGuard.Act.None, g.OnTick(true));
        Assert.Equal(OfflineGuard.Act.ShowPage, g.OnNavigation(Offline.Nav.Failed));
        Assert.Equal(OfflineGuard.Act.None, g.OnTick(false));
        Assert.Equal(OfflineGuard.Act.Probe, g.OnRetry());
        Assert.Equal(OfflineGuard.Act.None, g.OnNetwork(true));
        Assert.Equal(OfflineGuard.Act.Still, g.OnProbe(null));
        Assert.Equal(OfflineGuard.Act.Probe, g.OnTick(true));
        Assert.Equal(OfflineGuard.Act.LoadHub, g.OnProbe(401));
        Assert.Equal(OfflineGuard.Act.None, g.OnTick(true));
        Assert.Equal(OfflineGuard.Act.None, g.OnNavigation(Offline.Nav.Online));
        Assert.False(g.Showing);
    }

    [Fact]
    public void PageMessagesAreCheckedBeforeTheyAct()
    {
        Assert.Equal("maximize", WinShell.Action("""{"kind":"solrevik-win","action":"maximize"}"""));
        // Only known actions pass, so "rm -rf" gives null.
        Assert.Null(WinShell.Action("""{"kind":"solrevik-win","action":"rm -rf"}"""));
        // The note is trimmed and cut to 500 characters: 600 x's between spaces come back as 500
        // x's.
        Assert.Equal(new WinShell.HelpMsg("help", new string('x', 500)), WinShell.Help($$"""{"kind":"solrevik-win","action":"help","note":" {{new string('x', 600)}} "}"""));
        // An id like "../x" is rejected for help-connect.
        Assert.Null(WinShell.Help("""{"kind":"solrevik-win","action":"help-connect","id":"../x"}"""));
        var reply = """{"kind":"solrevik-machine","status":200,"body":"{\"id\":\"machine-1\",\"token\":\"tok\"}"}""";
        // The token is returned only when the body's id matches the expected machine id.
        Assert.Equal("tok", Machine.TokenFromMessage(reply, "machine-1"));
        Assert.Null(Machine.TokenFromMessage(reply, "machine-2"));
        Assert.True(Links.OpensExternally("https://www.example.com/"));
        Assert.False(Links.OpensExternally(Machine.Hub + "/x"));
    }

    [Fact]
    public void HubCommandsAndPendingPairingsAreValidated()
    {
        // A pair command gives PIN, name, help flag and helper name. A PIN with a non-digit, like
        // "12a4", gives null.
        Assert.Equal(("1234", "Solrevik – vm", true, "Teszt Elek"),
            Remote.PairCommand(JsonNode.Parse("""{"kind":"pair","pin":"1234","name":"Solrevik – vm","help":true,"by":"Teszt Elek"}""")!.AsObject()));
        Assert.Null(Remote.PairCommand(JsonNode.Parse("""{"kind":"pair","pin":"12a4"}""")!.AsObject()));
        Assert.Equal(("help-claim", "Gazda Géza"), Remote.HelpCommand(JsonNode.Parse("""{"kind":"help-claim","byName":"Gazda Géza"}""")!.AsObject()));
        Assert.Null(Remote.HelpCommand(JsonNode.Parse("""{"kind":"pair"}""")!.AsObject()));
        // The 32-character id is kept and "rövid" is dropped. The missing third field comes back
        // as "".
        var pending = Remote.ParsePending(JsonNode.Parse($$"""{"pairings":[{"id":"{{new string('a', 32)}}","name":"vm"},{"id":"rövid"}]}""")!.AsObject());
        Assert.Equal([(new string('a', 32), "vm", "")], pending);
        Assert.Equal("pair \"10.0.0.1\" --pin 1234", Remote.PairArgs("10.0.0.1\"", "1234"));
    }

    [Fact]
    public void HelpViewAndSunshineSettings()
    {
        // now is 10,000,000 ms, and help lasts until now + 60,000, with At = now.
        var now = DateTimeOffset.FromUnixTimeMilliseconds(10_000_000);
        var h = new HelpState(now.ToUnixTimeMilliseconds() + 60_000, ["c"], ["Teszt Elek"], "Gazda Géza", "nyomtató", now.ToUnixTimeMilliseconds());
        var view = Remote.HelpView(h, now);
        // With 60 s left, help is on and can be extended. Once Until reaches At + HelpMaxMs, it
        // cannot.
        Assert.Equal((true, "Gazda Géza", true), ((bool)view["on"]!, (string)view["claimedBy"]!, (bool)view["canExtend"]!));
        Assert.False((bool)Remote.HelpView(h with { Until = h.At + Remote.HelpMaxMs }, now)["canExtend"]!);
        // Two minutes later, 120,000 ms past At exceeds the 60,000 ms window, so help is off.
        Assert.False((bool)Remote.HelpView(h, now.AddMinutes(2))["on"]!);
        // system_tray is switched to disabled and the blank line dropped. Lines end in CRLF, and
        // origin_web_ui_allowed = pc is appended.
        var conf = Remote.ApplySettings("system_tray = enabled\n\nport = 47989\n");
        Assert.Equal("system_tray = disabled\r\nport = 47989\r\norigin_web_ui_allowed = pc\r\n", conf);
        Assert.True(Remote.HasSettings(conf));
        Assert.False(Remote.HasSettings("system_tray = enabled"));
        // From a `dnf check-update` style line, the name comes without its .x86_64 suffix and the
        // version as written.
        Assert.Equal([("solrevik", "0.9.1-1")], LinuxShell.Upgrades("Last metadata check\nsolrevik.x86_64  0.9.1-1  solrevik\n"));
        // The pairchallenge request over https counts as Done, and the getservercert request only
        // as a Step.
        Assert.Equal(MoonlightPair.Event.Done, MoonlightPair.Classify("Executing request https://h:47984/pair?uniqueid=1&phrase=pairchallenge"));
        Assert.Equal(MoonlightPair.Event.Step, MoonlightPair.Classify("Executing request http://h:47989/pair?phrase=getservercert"));
    }
}
