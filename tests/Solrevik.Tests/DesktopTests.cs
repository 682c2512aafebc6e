// The Linux desktop app's window, page bridge, offline page, links, registration, hand-off and quit,
// run as `solrevik` under the session's display and bus.
using System.Text.Json.Nodes;
using Xunit;

namespace Solrevik.Tests;

/// <summary>
/// Shares the collection's Stack instance `s` and its running app, agent and hub with the other
/// "stack" classes.
/// </summary>
[Collection("stack")]
public class DesktopTests(Stack s)
{
    /// <summary>
    /// Asks the loaded page to click the element matching the selector.
    /// </summary>
    private static Task Page(string selector) => Stack.PageAsync(new JsonObject { ["click"] = selector });

    [Fact]
    public void HiddenStartLoadsThePageAndASecondLaunchShowsTheWindow()
    {
        // The --hidden start loads the page without showing the window. A second `--classic`
        // launch must exit with 0 and make the window appear, while the first process keeps
        // running.
        s.StartLoaded("--hidden");
        Assert.False(Stack.Shown());
        var second = Stack.Run(Stack.Exe, "--classic", new Dictionary<string, string> { ["HOME"] = s.Home }, 30);
        Assert.Equal(0, second.Code);
        Stack.Until(() => Stack.Shown(), 20, "window shown");
        Assert.False(s.App!.HasExited);
    }

    [Fact]
    public async Task TitleBarActionsReachTheWindowAndItsStateGoesBack()
    {
        // Each title bar button is clicked in the page, and the window's new state must come back
        // to the page as a "solrevik-win-state" message. Close only hides the window; the process
        // does not exit.
        s.StartLoaded();
        await Page("#btn-max");
        Stack.Until(() => Stack.PageReceivedAsync(m => (string?)m["kind"] == "solrevik-win-state" && (bool?)m["max"] == true), 20, "maximized");
        await Page("#btn-full");
        Stack.Until(() => Stack.PageReceivedAsync(m => (string?)m["kind"] == "solrevik-win-state" && (bool?)m["full"] == true), 20, "fullscreen");
        await Page("#btn-close");
        Stack.Until(() => !Stack.Shown(), 20, "hidden on close");
        Assert.False(s.App!.HasExited);
    }

    [Fact]
    public void OfflinePageUntilTheHubAnswersAgain()
    {
        // The hub is stopped before the app starts, so the first load fails and is logged as
        // "betöltési hiba".
        s.StopHub();
        try
        {
            s.StartApp("--classic");
            Stack.Until(() => s.AppLog.ToList().Any(l => l.Contains("betöltési hiba")), 30, "load failed");
        }
        finally { s.StartHub(); }
        // The app must then probe /healthz and, once the hub answers, send "help-state" from the
        // reloaded page.
        Stack.Until(() => s.HubLog.ToList().Any(l => l.Contains("GET /healthz")), 40, "probe");
        Stack.Until(() => Stack.PageSentAsync("help-state"), 30, "hub back");
    }

    [Fact]
    public async Task ExternalLinksPopupsAndDownloads()
    {
        var downloads = Path.Combine(s.Home, "Downloads");
        Directory.CreateDirectory(downloads);
        // An a.pdf already exists and any old "a (1).pdf" is deleted, so the download can only
        // appear under the numbered name, written by this run.
        File.WriteAllText(Path.Combine(downloads, "a.pdf"), "régi");
        File.Delete(Path.Combine(downloads, "a (1).pdf"));
        s.StartLoaded();
        await Page("#link-download");
        Stack.Until(() => File.Exists(Path.Combine(downloads, "a (1).pdf")), 30, "download");
        // The notification must mention the numbered file name.
        Stack.Until(() => s.Notes.Has("a (1).pdf"), 10, "download notice");
        await Page("#link-external");
        // The external link must go to xdg-open, which logs the URL, and not open in the app.
        Stack.Until(() => File.ReadAllText(Stack.StubState + "/xdg-open.log").Contains("https://www.example.com/"), 20, "xdg-open");
        await Page("#link-popup");
        Stack.Until(() => s.HubLog.ToList().Any(l => l.Contains("GET /popup")), 20, "popup");
    }

    [Fact]
    public void TheHubPageRegistersTheMachine()
    {
        s.StopAgent();
        // A fresh agent starts unregistered, which the next line checks. Loading the app's page
        // must then make the machine registered.
        s.StartAgent(fresh: true);
        Assert.False((bool?)Stack.Ask(new JsonObject { ["cmd"] = "machine" }).Result["registered"]);
        s.StartLoaded();
        Stack.Until(async () => (bool?)(await Stack.Ask(new JsonObject { ["cmd"] = "machine" }))["registered"] == true, 30, "registered");
    }

    [Fact]
    public void HandsTheStartOverToTheNewApp()
    {
        // The solrevik-desktop package is installed first, so Stack.Exe has a newer program to
        // hand the start over to.
        Stack.Run("dnf", "-y -q install solrevik-desktop");
        var env = new Dictionary<string, string> { ["HOME"] = s.Home };
        var log = Stack.StubState + "/solrevik-desktop.log";
        Assert.Equal(0, Stack.Run(Stack.Exe, "", env, 30).Code);
        // The last log line ends with "[]" for a start with no arguments.
        Assert.EndsWith("[]", File.ReadAllLines(log)[^1]);
        var session = Path.Combine(s.Home, ".local/share/solrevik-rust/session.json");
        Directory.CreateDirectory(Path.GetDirectoryName(session)!);
        // With a session.json present under the solrevik-rust data directory, a --hidden start
        // must exit with 0 and log ["--hidden"].
        File.WriteAllText(session, "{}");
        Assert.Equal(0, Stack.Run(Stack.Exe, "--hidden", env, 30).Code);
        Assert.EndsWith("[\"--hidden\"]", File.ReadAllLines(log)[^1]);
    }

    [Fact]
    public void QuitFromTheMenuEndsTheApp()
    {
        s.StartLoaded("--hidden");
        // The tray menu is polled until it has items, then "Kilépés" is clicked and the process
        // must exit.
        Stack.Until(() => s.Menu().Count > 0, 20, "tray");
        s.Click("Kilépés");
        Stack.Until(() => s.App!.HasExited, 20, "quit");
    }
}
