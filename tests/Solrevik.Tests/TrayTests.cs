// The tray and popover menu, the update check and the company network menu, driven
// over the session bus as a tray host does.
using System.Text.Json.Nodes;
using Xunit;

namespace Solrevik.Tests;

[Collection("stack")]
public class TrayTests(Stack s)
{
    /// <summary>
    /// Drops entries whose label is empty, so the index-based asserts on the first two and last two
    /// entries see only labelled items.
    /// </summary>
    private List<string> Labels() => s.Menu().Select(e => e.Label).Where(l => l.Length > 0).ToList();

    /// <summary>
    /// Matches by ordinal prefix because some labels carry trailing detail; on timeout the thrown
    /// message includes the stack's diagnostics.
    /// </summary>
    private void UntilMenu(string label, int seconds = 30) =>
        Stack.Until(() => Labels().Any(l => l.StartsWith(label, StringComparison.Ordinal)), seconds, "menu: " + label);

    [Fact]
    public void TrayPublishesTheMenuAndActivateOpensTheWindow()
    {
        Stack.NetBird(loggedIn: true, connected: false);
        s.StartLoaded("--hidden");
        // Waits for this entry before reading the rest, so the asserts below see a filled-in menu.
        UntilMenu("Solrevik 0.9.0 · háttérszolgáltatás fut (0.9.0)");
        Assert.Equal(["Solrevik megnyitása", "Céges hálózat: kikapcsolva"], Labels().Take(2));
        Assert.Contains("Irodai gépem", Labels());
        Assert.Contains("Segítséget kérek…", Labels());
        // The range [^2..] takes the last two labels, pinning the order at the end of the menu.
        Assert.Equal(["Frissítés keresése", "Kilépés"], Labels()[^2..]);
        // Started with --hidden, so the window must stay unmapped until Activate calls the
        // StatusNotifierItem Activate method.
        Assert.False(Stack.Shown());
        s.Activate();
        Stack.Until(() => Stack.Shown(), 20, "window");
    }

    [Fact]
    public async Task ThePagesMenuActionShowsTheSameMenuOverTheWindow()
    {
        s.StartLoaded();
        // No app popover surface wider than 1 pixel may exist before the page's menu button is
        // clicked through the queued page action.
        Assert.False(Stack.PopoverShown());
        await Stack.PageAsync(new JsonObject { ["click"] = "#btn-menu" });
        Stack.Until(Stack.PopoverShown, 20, "popover");
    }

    [Fact]
    public void CompanyNetworkMenu()
    {
        // Off: connect from the menu; then the connected entries run their CLI steps.
        Stack.NetBird(loggedIn: true, connected: false);
        s.StartLoaded("--hidden");
        // Each Click waits up to 30 seconds for an enabled entry starting with the text, so each
        // step only runs once the previous effect shows in the menu.
        s.Click("Bekapcsolás");
        UntilMenu("Kapcsolódva – 127.0.0.1");
        s.Click("IP másolása");
        Stack.Until(() => s.Notes.Has("Vágólapra másolva: 127.0.0.1"), 20, "copy");
        s.Click("exit-budapest");
        Stack.Until(() => Stack.NetBirdFile()["networks"]!.AsArray().Any(n => (string?)n!["id"] == "exit-budapest" && (bool?)n["selected"] == true), 20, "exit node");
        s.Click("build-servers");
        Stack.Until(() => Stack.NetBirdFile()["networks"]!.AsArray().Any(n => (string?)n!["id"] == "build-servers" && (bool?)n["selected"] == true), 20, "network on");
        s.Click("Kapcsolódás induláskor");
        Stack.Until(() => (bool?)Stack.NetBirdFile()["autoConnect"] == false, 20, "auto-connect off");
        s.Click("Hibakereső csomag készítése");
        // Searches the test's temp home recursively, since the app runs with HOME set to it.
        Stack.Until(() => Directory.GetFiles(s.Home, "netbird-debug-*.zip", SearchOption.AllDirectories).Length > 0, 60, "debug bundle");
        s.Click("Kikapcsolás");
        Stack.Until(() => (bool?)Stack.NetBirdFile()["connected"] == false, 20, "disconnect");

        // Login needed on the company server: the app logs in by itself through the device-code page.
        Stack.NetBird(loggedIn: false, connected: false);
        // Clears earlier notifications so the login notice below must come from this run.
        s.Notes.Clear();
        s.StartLoaded("--hidden");
        Stack.Until(() => (bool?)Stack.NetBirdFile()["connected"] == true, 60, "automatic login");
        Stack.Until(() => s.Notes.Has("Céges hálózat: kapcsolódva a Solrevik-fiókoddal."), 20, "login notice");
    }

    [Fact]
    public void UpdateCheckShowsTheAgentsAnswer()
    {
        s.StartLoaded("--hidden");
        UntilMenu("Frissítés keresése");
        // Cleared after the menu appears, so only a notice caused by the click can pass the wait.
        s.Notes.Clear();
        s.Click("Frissítés keresése");
        Stack.Until(() => s.Notes.Has("A Solrevik naprakész (0.9.0)."), 120, "up to date");
    }
}
