/*
 * Runs the tray app's single controller: a GTK application that polls a local background service
 * over `Pipe`, keeps the network, remote-desktop and help-request state in fields, and turns that
 * state into one menu shown both in the tray and in a popover over the main window. Timers drive
 * everything: every 60 seconds `WatchAsync` checks for a newer service version, a handoff to a new
 * app instance, remote-desktop setup and a full refresh. Every 5 seconds `ShowHelpCoreAsync` polls
 * the help-request status. Each refresh ends in `BuildMenu`, which rebuilds the entry list and
 * pushes it to the tray and to any open popover. Most async calls are started without awaiting, so
 * boolean flags such as `refreshing`, `helpChecking` and `connecting` stop overlapping runs.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using GLib;
using Gio;
using GObject;
using Gdk;
using Gtk;
using WebKit;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;
using TimeSpan = System.TimeSpan;
using File = System.IO.File;
using DateTime = System.DateTime;
using Solrevik.Core;

namespace Solrevik;

internal sealed class App
{
    private readonly Gtk.Application app;
    private readonly NetworkSession session;
    private readonly MainWindow main;
    /// <summary>
    /// Captured in the constructor, which runs inside activation and so under the context installed
    /// by `RunWithSynchronizationContext`. It is used to post work such as the login window back to
    /// the GTK thread.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? ui;
    private readonly System.Version own = System.Version.Parse(Program.Version);
    private Tray? tray;
    private List<MenuEntry> menu = [];
    /// <summary>
    /// Starts as Error, so before the first status arrives the menu shows the not-running state and
    /// `ToggleNetBirdAsync` would take the connect branch.
    /// </summary>
    private NbStatus nb = new(NbState.Error, "", "", 0, 0, "", "", null);
    private IReadOnlyList<NbNetwork> nets = [];
    /// <summary>
    /// Null means unknown: it stays null while the status reports Error, because the auto-connect
    /// query is skipped then.
    /// </summary>
    private bool? autoConnect;
    /// <summary>
    /// True while a network command runs. `NetBirdMenu.Build` receives it, and `ShowNetBird` will
    /// not start an automatic login while it is set.
    /// </summary>
    private bool nbBusy;
    private string agentText = "…";
    private bool refreshing;
    private bool classic;
    private const string SunshineExe = "/usr/bin/sunshine";
    private const string SunshineUnit = "app-dev.lizardbyte.app.Sunshine.service";
    private bool sunshineReady;
    /// <summary>
    /// Set by an open popover to its own rebuild routine, so each `BuildMenu` also refreshes the
    /// visible popover. It is cleared when that popover closes.
    /// </summary>
    private Action? menuChanged;
    /// <summary>
    /// Starts at the default minimum value, so the first NeedsLogin status always passes the
    /// 30-minute throttle in `ShowNetBird`.
    /// </summary>
    private DateTimeOffset autoLoginAt;
    /// <summary>
    /// The login window currently in use. The 8-second reveal timer compares against it, so an
    /// older window whose flow ended is never presented.
    /// </summary>
    private Gtk.Window? loginWin;
    private IReadOnlyList<Peer> peers = [];
    private string? peersError;
    private bool connecting;
    private bool helpOn;
    private bool helpWarned;
    /// <summary>
    /// Set while the user ends the help request, so the next poll does not report the end as if
    /// administrators had closed it.
    /// </summary>
    private bool helpEnding;
    private bool helpChecking;
    private string helpLabel = "Segítséget kérek…";
    /// <summary>
    /// Number of helpers seen in the last poll, used to spot a new arrival. It is reset to 0
    /// whenever help is off.
    /// </summary>
    private int peopleSeen;
    private string claimedSeen = "";

    /// <summary>
    /// The first activation builds the `App` and starts it. Later activations, such as a second
    /// launch of the same application ID, only present the main window.
    /// </summary>
    public static int Run(string[] args)
    {
        Gtk.Module.Initialize();
        WebKit.Module.Initialize();
        var hidden = args.Contains("--hidden");
        var classic = args.Contains("--classic");
        var app = Gtk.Application.New("hu.solrevik.Solrevik", Gio.ApplicationFlags.FlagsNone);
        App? self = null;
        app.OnActivate += (_, _) =>
        {
            Program.Debug($"activate: hidden={hidden} első={self is null}");
            if (self is null) { self = new App(app) { classic = classic }; self.Start(hidden); }
            else self.ShowMain();
        };
        // An empty argument array is passed so GTK never parses `--hidden` or `--classic`; those
        // were already read from `args` above.
        return app.RunWithSynchronizationContext([]);
    }

    private App(Gtk.Application app)
    {
        this.app = app;
        ui = System.Threading.SynchronizationContext.Current;
        // Keeps the application running with no visible window, for tray-only (`--hidden`) starts.
        // `Quit` releases it.
        app.Hold();
        var dataRoot = Path.Combine(GLib.Functions.GetUserDataDir(), "solrevik", "webkit");
        var cacheRoot = Path.Combine(GLib.Functions.GetUserCacheDir(), "solrevik", "webkit");
        session = NetworkSession.New(dataRoot, cacheRoot);
        // Cookies are persisted in SQLite under the data directory, so the built-in browser's
        // sign-in survives restarts.
        session.GetCookieManager().SetPersistentStorage(Path.Combine(dataRoot, "cookies.sqlite"), CookiePersistentStorage.Sqlite);
        main = new MainWindow(app, session) { ShowMenu = ShowMenuAt };
    }

    private void Start(bool hidden)
    {
        // A hidden start only warms up the main window without showing it.
        if (hidden) main.Warmup(); else ShowMain();
        StartTrayAsync();
        RefreshAsync();
        StartHelp();
        EnsureSunshineReadyAsync();
        // Priority 0 with a 60-second interval. Returning true keeps the timer repeating for the
        // life of the app.
        GLib.Functions.TimeoutAddSeconds(0, 60, () => { WatchAsync(); return true; });
    }

    private async Task StartTrayAsync()
    {
        // The tray's refresh callback discards the task, so a refresh requested from the tray runs
        // in the background.
        tray = await Tray.StartAsync(ui, ShowMain, () => RefreshAsync());
        Program.Debug("tálca: " + (tray is null ? "nincs" : "kész"));
        // The menu may already have been built by a refresh that finished before the tray was
        // ready, so it is pushed again here.
        tray?.SetMenu(menu);
    }

    /// <summary>
    /// Ha a Sunshine telepítve van, előre végigmegy a beállításán; ha a háttérszolgáltatás
    /// szerint már kész, többször nem fut le.
    /// </summary>
    private async Task EnsureSunshineReadyAsync()
    {
        // `sunshineReady` only turns true after the service confirms it. Until then, each
        // 60-second watch tick repeats the setup.
        if (sunshineReady || !File.Exists(SunshineExe)) return;
        await EnsureSunshineAsync();
        // Any failure of the query becomes an empty object, so a missing or crashed service leaves
        // `sunshineReady` false instead of throwing.
        var reply = await Pipe.AskAsync(new JsonObject { ["cmd"] = "machine" })
            .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : new JsonObject());
        sunshineReady = (bool?)reply["sunshine"] == true;
    }

    private async Task WatchAsync()
    {
        // A null version (service unreachable) never triggers a restart. Only a strictly greater
        // version does, for example 1.5.0 against own 1.4.2.
        var v = await AgentVersionAsync();
        if (v is not null && v > own) { RestartForUpdate(); return; }
        // In non-classic mode, when `Program.StartNewApp` reports true, this instance quits. It
        // passes `--hidden` through if the main window is not currently visible.
        if (!classic && Program.StartNewApp(main.Window.GetVisible() ? [] : ["--hidden"]))
        {
            Quit();
            return;
        }
        await EnsureSunshineReadyAsync();
        await RefreshAsync();
        await main.TryRegisterAsync();
    }

    public void ShowMain() => main.Present();

    private async Task RefreshAsync()
    {
        // Refreshes can be requested by the timer, the tray, the popover and finished commands at
        // the same time; only one runs, and the others return immediately.
        if (refreshing) return;
        refreshing = true;
        try
        {
            var v = await AgentVersionAsync();
            agentText = v is null ? "háttérszolgáltatás nem fut" : "háttérszolgáltatás fut (" + v.ToString(3) + ")";

            var status = await NetBirdClient.StatusAsync();
            // Networks are only queried while connected; in any other state the list is emptied.
            nets = status.State == NbState.Connected ? await NetBirdClient.NetworksAsync() : [];
            autoConnect = status.State == NbState.Error ? null : await NetBirdClient.AutoConnectAsync();
            await RefreshPeersAsync();
            // The last step: `ShowNetBird` stores the status and rebuilds the menu, unless it
            // starts an automatic login instead.
            ShowNetBird(status);
        }
        finally { refreshing = false; }
    }

    private void BuildMenu()
    {
        // Entry order defines the menu: open window, network submenu, remote machines, help
        // toggle, version line, update check, quit. `MenuEntry.Line` marks separators.
        menu =
        [
            new("Solrevik megnyitása", true, ShowMain),
            MenuEntry.Line,
            Entry(NetBirdMenu.Build(nb, nets, autoConnect, nbBusy)),
            MenuEntry.Line,
            RemoteMenu(),
            HelpMenu(),
            MenuEntry.Line,
            new("Solrevik " + own.ToString(3) + " · " + agentText, false),
            new("Frissítés keresése", true, () => CheckUpdateAsync()),
            MenuEntry.Line,
            new("Kilépés", true, Quit),
        ];
        tray?.SetMenu(menu);
        menuChanged?.Invoke();
    }

    /// <summary>
    /// Converts the network menu model recursively. Items with a command run it through
    /// `RunNetBirdAsync`, and children keep their tree shape.
    /// </summary>
    private MenuEntry Entry(NbMenuItem m) => m.Separator
        ? MenuEntry.Line
        : new(m.Label, m.Enabled, m.Command is null ? null : (Action)(() => RunNetBirdAsync(m.Command)),
            m.Children?.Select(Entry).ToList(), m.Checked, NetBirdMenu.KeepsMenuOpen(m.Command));

    private void ShowMenuAt(double x, double y)
    {
        // A menü a főablakhoz kötött popoverben jelenik meg.
        BuildMenu();
        var box = Box.New(Gtk.Orientation.Vertical, 0);
        var pop = Popover.New();

        // Flattens the entry tree into one vertical list of flat buttons. Each nesting level adds
        // four spaces of indentation.
        void Populate(IEnumerable<MenuEntry> entries, int depth)
        {
            foreach (var e in entries)
            {
                if (e.Separator) { box.Append(Gtk.Separator.New(Gtk.Orientation.Horizontal)); continue; }
                // Check marks use a fixed width: "✓ " for true, four spaces for false, nothing for
                // null. For example, a checked child at depth 1 reads "    ✓ Name".
                var label = new string(' ', depth * 4) + e.Checked switch { true => "✓ ", false => "    ", null => "" } + e.Label;
                var b = Button.NewWithLabel(label);
                b.AddCssClass("flat");
                if (b.GetChild() is Label l) l.SetXalign(0);
                // Entries with no click action are shown greyed out even when marked enabled, for
                // example submenu headers.
                b.SetSensitive(e.Enabled && e.Click is not null);
                // Entries with `KeepOpen` leave the popover up, so toggles can be clicked
                // repeatedly. All other entries close it before running their action.
                b.OnClicked += (_, _) => { if (!e.KeepOpen) pop.Popdown(); e.Click?.Invoke(); };
                box.Append(b);
                if (e.Children is { } sub) Populate(sub, depth + 1);
            }
        }
        // Empties the box and repopulates it from the current `menu` field. `BuildMenu` calls it
        // through `menuChanged` so the open popover follows state changes.
        void Rebuild()
        {
            while (box.GetFirstChild() is { } old) box.Remove(old);
            Populate(menu, 0);
        }
        Rebuild();

        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        // Natural height is used until 640 pixels, after which the list scrolls vertically.
        scroll.SetMaxContentHeight(640);
        scroll.SetChild(box);
        pop.SetChild(scroll);
        pop.SetHasArrow(false);
        pop.SetParent(main.View);
        // Anchors the popover to a 1×1 rectangle at the click point inside the main view.
        pop.SetPointingTo(new Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        menuChanged = Rebuild;
        pop.OnClosed += (_, _) =>
        {
            // Clears the hook only if it still points to this popover's rebuild routine, so a
            // newer popover's hook is not removed.
            if (menuChanged == (Action)Rebuild) menuChanged = null;
            // Unparenting is deferred to an idle callback at priority 200, so it runs after the
            // closed signal handler has returned.
            GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
        };
        pop.Popup();

        // The menu is shown at once from cached state and refreshed in the background; the refresh
        // updates it through `menuChanged`.
        RefreshAsync();
    }

    private async Task RunNetBirdAsync(string command)
    {
        if (command == "nb-toggle") { await ToggleNetBirdAsync(); return; }
        if (command.StartsWith("copy:", StringComparison.Ordinal))
        {
            Display.GetDefault()?.GetClipboard().SetText(command[5..]);
            Program.Notify(app, "Solrevik", "Vágólapra másolva: " + command[5..], "netbird");
            return;
        }
        // Only commands that close the menu mark it busy, so toggles that keep it open do not grey
        // it out.
        nbBusy = !NetBirdMenu.KeepsMenuOpen(command);
        if (nbBusy) BuildMenu();
        try
        {
            if (command == "debug")
            {
                Program.Notify(app, "Solrevik", "Hibakereső csomag készül (fél perc is lehet)…", "netbird");
                // Building the debug bundle can take a long time, hence the 200-second timeout.
                // The service replies with either an error or a file path.
                var dbg = await Pipe.AskAsync(new JsonObject { ["cmd"] = "nb-debug" }, timeoutMs: 200_000);
                if (dbg["error"] is { } de) throw new InvalidOperationException(de.GetValue<string>());
                // The bundle is copied to the Downloads folder, or the home folder when there is
                // none, under a timestamped name.
                var dest = Path.Combine(GLib.Functions.GetUserSpecialDir(UserDirectory.DirectoryDownload) ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    $"netbird-debug-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                File.Copy((string)dbg["path"]!, dest);
                Program.Notify(app, "Solrevik", "Hibakereső csomag: " + dest, "netbird");
                return;
            }
            var error = await NetBirdClient.RunMenuCommandAsync(command, nets);
            if (error is not null) Program.Notify(app, "Solrevik", "NetBird: " + error, "netbird");
        }
        catch (Exception ex) { Program.Notify(app, "Solrevik", "Nem sikerült: " + ex.Message, "netbird"); }
        finally
        {
            // Runs on success, failure or early return (the debug path included), so the busy
            // state always clears and the menu reflects the outcome.
            nbBusy = false;
            await RefreshAsync();
        }
    }

    private void ShowNetBird(NbStatus s)
    {
        // A céges hálózatnál, ha bejelentkezés kell, magától elindítjuk
        // (30 percenként legfeljebb egyszer).
        if (s.State == NbState.NeedsLogin && NetBird.IsCompany(s.Management)
            && !nbBusy && DateTimeOffset.UtcNow - autoLoginAt > TimeSpan.FromMinutes(30))
        {
            autoLoginAt = DateTimeOffset.UtcNow;
            // The status is stored before toggling, so `ToggleNetBirdAsync` sees NeedsLogin and
            // takes the connect branch.
            nb = s;
            _ = ToggleNetBirdAsync(auto: true);
            return;
        }
        nb = s;
        ShowTrayState();
        BuildMenu();
    }

    /// <summary>
    /// An active help request keeps the tray's attention state and text; otherwise the tooltip
    /// distinguishes only connected from everything else.
    /// </summary>
    private void ShowTrayState() =>
        tray?.SetState(helpOn, helpOn ? "Segítségkérés aktív" : nb.State == NbState.Connected ? "Céges hálózat: kapcsolódva" : "Solrevik");

    private async Task ToggleNetBirdAsync(bool auto = false)
    {
        nbBusy = true;
        BuildMenu();
        using var cancel = new CancellationTokenSource();
        Gtk.Window? login = null;
        try
        {
            // Connected or Connecting disconnects; any other state, including NeedsLogin and
            // Error, connects.
            if (nb.State is NbState.Connected or NbState.Connecting)
                await NetBirdClient.DownAsync();
            else
            {
                var done = await NetBirdClient.UpAsync(
                    url => ui?.Post(_ => login = LoginWindow(url, cancel), null),
                    cancel.Token);
                // Failure is reported only when the user did not close the login window and the
                // attempt was manual. Success is reported only for automatic logins.
                if (!done && !cancel.IsCancellationRequested && !auto)
                    Program.Notify(app, "Solrevik", "Nem sikerült csatlakozni a céges hálózathoz.", "netbird");
                if (done && auto)
                    Program.Notify(app, "Solrevik", "Céges hálózat: kapcsolódva a Solrevik-fiókoddal.", "netbird");
            }
        }
        catch (Exception ex) { Program.Notify(app, "Solrevik", "NetBird-hiba: " + ex.Message, "netbird"); }
        finally
        {
            login?.Destroy();
            loginWin = null;
            nbBusy = false;
            // The fresh status goes through `ShowNetBird` again. If login is still needed, the
            // 30-minute throttle keeps this from looping straight into another automatic login.
            ShowNetBird(await NetBirdClient.StatusAsync());
        }
    }

    private Gtk.Window LoginWindow(string url, CancellationTokenSource cancel)
    {
        var win = Gtk.Window.New();
        win.SetTitle("Solrevik – bejelentkezés a céges hálózatba");
        win.SetIconName("hu.solrevik.Solrevik");
        win.SetDefaultSize(560, 720);
        var content = UserContentManager.New();
        // Runs in the top frame of each loaded page on the network's management host. It follows a
        // sign-in link whose text matches the identity provider, or submits the device-code form
        // once. The last code submitted is kept in session storage, so a reload does not resubmit
        // the same code.
        content.AddScript(UserScript.New(
            """
            (() => {
              if (window.top !== window || location.host !== 'netbird.corp.example') return;
              const go = () => {
                const a = [...document.querySelectorAll('a[href*="/oauth2/auth/"]')].find((x) => /authentik/i.test(x.textContent || ''));
                if (a) { location.replace(a.href); return; }
                const f = document.querySelector('form[action*="/device/auth/verify_code"]');
                const code = f && f.querySelector('input[name="user_code"]');
                if (code && code.value.trim() && sessionStorage.getItem('solrevik-code') !== code.value) { sessionStorage.setItem('solrevik-code', code.value); f.submit(); }
              };
              if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', go); else go();
            })();
            """,
            UserContentInjectedFrames.TopFrame, UserScriptInjectionTime.End, null, null));
        var view = WebView.NewWithProperties([
            new ConstructArgument("network-session", new Value(session)),
            new ConstructArgument("user-content-manager", new Value(content))]);
        win.SetChild(view);
        // Closing the window cancels the pending connect through the shared token. Returning false
        // lets the close go ahead.
        win.OnCloseRequest += (_, _) => { cancel.Cancel(); return false; };
        view.LoadUri(url);
        // The window starts hidden so a sign-in that completes on stored cookies never flashes on
        // screen.
        loginWin = win;
        // ha a bejelentkezés 8 másodpercen belül nem zárul le magától, megjelenik az ablak
        GLib.Functions.TimeoutAddSeconds(0, 8, () =>
        {
            // Shows the window only if it is still the active login and has not been cancelled.
            if (ReferenceEquals(loginWin, win) && !cancel.IsCancellationRequested) win.Present();
            return false;
        });
        return win;
    }


    private async Task CheckUpdateAsync()
    {
        string text;
        try
        {
            var reply = await Pipe.AskAsync(new JsonObject { ["cmd"] = "update-check" }, timeoutMs: 300_000);
            // Maps the service's state word to a message: up to date with the version, installing
            // a newer version in the background, already in progress, or the error text for
            // anything else.
            text = (string?)reply["state"] switch
            {
                "naprakesz" => $"A Solrevik naprakész ({reply["version"]}).",
                "telepites" => $"Új verzió: {reply["latest"]} – telepítés a háttérben, utána a Solrevik magától újraindul.",
                "folyamatban" => "A frissítés már folyamatban van.",
                _ => $"Nem sikerült ellenőrizni: {reply["error"]}",
            };
        }
        catch { text = "A háttérszolgáltatás nem fut – telepítsd újra a Geomegát (sudo dnf reinstall solrevik)."; }
        Program.Notify(app, "Solrevik frissítés", text, "update");
    }

    private static async Task<System.Version?> AgentVersionAsync()
    {
        try
        {
            // The short 800 ms timeout keeps the refresh and the watch tick from stalling. Any
            // failure (no reply, missing or unparsable version) yields null.
            var reply = await Pipe.AskAsync(new JsonObject { ["cmd"] = "status" }, timeoutMs: 800);
            return System.Version.Parse((string)reply["version"]!);
        }
        catch { return null; }
    }

    private void RestartForUpdate()
    {
        var args = main.Window.GetVisible() ? "" : " --hidden";
        // `sh` receives the executable path as `$0`. It waits 2 seconds while this instance quits,
        // then replaces itself with the new executable, adding `--hidden` if the window was
        // hidden. Start failures are ignored, so the app still quits.
        try { Process.Start(new ProcessStartInfo("sh", ["-c", "sleep 2; exec \"$0\"" + args, Environment.ProcessPath ?? ""]) { UseShellExecute = false }); }
        catch (Exception) { }
        Quit();
    }

    // --- Irodai gépem ---

    private void Quit()
    {
        // `Quitting` is set before `Destroy`, so the main window sees the flag during its
        // teardown. `Release` balances the constructor's `Hold`.
        main.Quitting = true;
        main.Window.Destroy();
        app.Release();
        app.Quit();
    }

    private MenuEntry RemoteMenu()
    {
        return new("Irodai gépem", true, null, PeerEntries());

        // Three cases: the last peer query failed (its message is shown), no peers were returned,
        // or one entry per peer.
        IReadOnlyList<MenuEntry> PeerEntries() => peersError is not null
            ? [new MenuEntry("Nem elérhető: " + peersError, false)]
            : peers.Count == 0
                ? [new MenuEntry("Nincs másik géped a Geomegában", false)]
                : [.. peers.Select(p =>
                {
                    // Help requesters are labelled with owner, machine and note. Notes over 40
                    // characters are cut to 40 plus "…".
                    var name = p.Help
                        ? $"🛟 Segítséget kér: {p.OwnerName} – {p.Name}{(p.Note.Length > 0 ? " (" + (p.Note.Length > 40 ? p.Note[..40] + "…" : p.Note) + ")" : "")}"
                        : p.Name;
                    return new MenuEntry(
                        p.Online ? name : name + " (nem elérhető)",
                        p.Online && p.Ip.Length > 0 && !connecting,
                        () => ConnectAsync(p));
                })];
    }

    private MenuEntry HelpMenu()
        => new(helpLabel, true, () => ToggleHelpAsync());

    private async Task RefreshPeersAsync()
    {
        try
        {
            var reply = await Pipe.AskAsync(new JsonObject { ["cmd"] = "peers" }, timeoutMs: 5000);
            peers = Remote.ParsePeers(reply);
            peersError = null;
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and the message is kept for the menu, so stale peers
            // are never offered.
            peers = [];
            peersError = ex.Message;
        }
    }

    /// <summary>
    /// Beállítja a Sunshine jelszavát és konfigurációját, ha még nincs meg,
    /// majd engedélyezi és elindítja a szolgáltatást.
    /// </summary>
    private async Task EnsureSunshineAsync()
    {
        if (!File.Exists(SunshineExe)) return;
        try
        {
            var dir = Path.Combine(GLib.Functions.GetUserConfigDir(), "sunshine");
            var conf = Path.Combine(dir, "sunshine.conf");
            var current = File.Exists(conf) ? await File.ReadAllTextAsync(conf) : "";
            var machine = await Pipe.AskAsync(new JsonObject { ["cmd"] = "machine" });
            // New credentials and settings are written when the service does not report the
            // remote-desktop host as configured, or when the config file lacks the required
            // settings.
            if ((bool?)machine["sunshine"] != true || !Remote.HasSettings(current))
            {
                var password = Remote.NewPassword();
                // Order matters: set the host's credentials, write the config, hand the same
                // password to the service, then restart so the running host loads both.
                if (await RunAsync(SunshineExe, ["--creds", Remote.SunshineUser, password], TimeSpan.FromSeconds(30)) != 0)
                    throw new InvalidOperationException("sunshine --creds: sikertelen");
                Directory.CreateDirectory(dir);
                // Line endings are normalised to `\n` before writing.
                await File.WriteAllTextAsync(conf, Remote.ApplySettings(current).Replace("\r\n", "\n"));
                var pw = await Pipe.AskAsync(new JsonObject { ["cmd"] = "sunshine-password", ["password"] = password },
                    timeoutMs: 3000);
                if (pw["error"] is { } pwError) throw new InvalidOperationException(pwError.GetValue<string>());
                // újraindítjuk, hogy a futó példány is az új beállításokkal menjen
                await RunAsync("systemctl", ["--user", "restart", SunshineUnit], TimeSpan.FromSeconds(30));
                Program.Debug("Sunshine beállítva");
            }
            // Runs on every call, configured or not, so the host is enabled and started. Errors
            // are only logged.
            await RunAsync("systemctl", ["--user", "enable", "--now", SunshineUnit], TimeSpan.FromSeconds(30));
        }
        catch (Exception ex) { Program.Debug("Sunshine-beállítás: " + ex.Message); }
    }

    private async Task ConnectAsync(Peer peer)
    {
        // `connecting` also greys out the peer entries. It is cleared in `finally` on every path,
        // early returns included.
        if (connecting) return;
        connecting = true;
        try
        {
            if (nb.State != NbState.Connected)
            {
                Program.Notify(app, "Solrevik", "Előbb kapcsold be a céges hálózatot.", "remote");
                return;
            }
            if (!File.Exists(Moonlight.Exe))
            {
                Program.Notify(app, "Solrevik", "A távoli asztal kliense (Moonlight) még nincs telepítve – a Solrevik-szolgáltatás pár percen belül felteszi.", "remote");
                return;
            }
            Program.Notify(app, "Solrevik", "Csatlakozás: " + peer.Name + "…", "remote");
            // A fresh PIN is sent to the service for the target and reused for pairing below.
            var pin = Remote.NewPin();
            var reply = await Pipe.AskAsync(new JsonObject { ["cmd"] = "connect", ["target"] = peer.Id, ["pin"] = pin }, timeoutMs: 15000);
            if (reply["error"] is { } error) throw new InvalidOperationException((string?)error);
            // Falls back to the peer's known IP when the reply carries none.
            var ip = (string?)reply["ip"] ?? peer.Ip;
            Program.Debug($"csatlakozás: {peer.Name} ({peer.Id}) {ip}, segítség: {peer.Help}, ismert: {MoonlightPair.IsKnown(Moonlight.Known, peer.Id)}");
            // Help targets are paired on every connection and never remembered. Other peers are
            // paired only until a successful pairing is recorded.
            if (peer.Help || !MoonlightPair.IsKnown(Moonlight.Known, peer.Id))
            {
                var r = await MoonlightPair.RunAsync(Moonlight.Exe, ip, pin, null, Moonlight.Env,
                    l => Program.Debug("moonlight: " + l));
                Program.Debug($"párosítás: {r}");
                if (r == MoonlightPair.Result.Failed)
                    throw new InvalidOperationException("a párosítás nem sikerült (a célgépen fut a Solrevik és be van jelentkezve valaki?)");
                if (r == MoonlightPair.Result.Paired && !peer.Help) MoonlightPair.Remember(Moonlight.Known, peer.Id);
            }
            var (w, h) = ScreenSize();
            // The stream arguments are one command line, with the host quoted.
            var psi = new ProcessStartInfo(Moonlight.Exe, Remote.StreamArgs(ip, w, h)) { UseShellExecute = false };
            foreach (var (key, val) in Moonlight.Env) psi.Environment[key] = val;
            Program.Debug($"stream: {ip} {w}x{h}");
            Process.Start(psi);
        }
        catch (Exception ex) { Program.Notify(app, "Solrevik", "Nem sikerült csatlakozni: " + ex.Message, "remote"); }
        finally { connecting = false; }
    }

    private (int W, int H) ScreenSize()
    {
        // Physical size is the monitor's logical geometry times its integer scale. For example,
        // 1280×800 at scale 2 gives 2560×1600.
        if (Display.GetDefault() is { } display && main.Window.GetSurface() is { } surface
            && display.GetMonitorAtSurface(surface) is { } monitor)
        {
            monitor.GetGeometry(out var g);
            var scale = monitor.GetScaleFactor();
            return (g.Width * scale, g.Height * scale);
        }
        // Used when the window has no surface yet, for example after a hidden start, or when no
        // monitor is found.
        return (1920, 1080);
    }

    // --- Segítségkérés ---

    private void StartHelp()
    {
        main.HelpMessage += m => OnHelpMessageAsync(m);
        // Polls the help status every 5 seconds for the app's lifetime.
        GLib.Functions.TimeoutAddSeconds(0, 5, () => { ShowHelpAsync(); return true; });
    }

    private async Task ShowHelpAsync()
    {
        // The timer and `SetHelpAsync` can both request a poll; the flag drops a request that
        // overlaps one already running.
        if (helpChecking) return;
        helpChecking = true;
        try { await ShowHelpCoreAsync(); }
        finally { helpChecking = false; }
    }

    private async Task ShowHelpCoreAsync()
    {
        JsonObject status;
        try { status = await Pipe.AskAsync(new JsonObject { ["cmd"] = "help-status" }); }
        catch { return; } // a szolgáltatás épp indul vagy frissül, a következő körben újra próbáljuk
        var on = (bool?)status["on"] == true;
        // A missing `until` becomes 0, so the end-time text then shows the Unix epoch in local
        // time.
        var until = (long?)status["until"] ?? 0;
        var people = ((status["people"] as JsonArray) ?? []).Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList();
        var claimedBy = (string?)status["claimedBy"] ?? "";
        var untilText = DateTimeOffset.FromUnixTimeMilliseconds(until).ToLocalTime().ToString("HH:mm");
        // Help was on, is now off, and the user did not end it themselves, so the end came from
        // elsewhere.
        if (helpOn && !on && !helpEnding)
            Program.Notify(app, "Solrevik", "A segítségkérés lezárult – a rendszergazdák hozzáférése megszűnt.", "help");
        if (on)
        {
            // A rise in the helper count announces the newest helper, `people[^1]`. Otherwise a
            // new claimant is announced, at most one notice per poll.
            if (people.Count > peopleSeen)
                Program.Notify(app, "Solrevik – valaki a gépeden", people[^1] + " csatlakozott: látja és vezérelheti a képernyődet. Befejezés: a Solrevik ablak tetején vagy a menüben.", "help");
            else if (claimedBy.Length > 0 && claimedBy != claimedSeen)
                Program.Notify(app, "Solrevik", claimedBy + " foglalkozik a kéréseddel – hamarosan csatlakozik, vagy ír a Csevegésben.", "help");
            // Warns once when under 10 minutes (600000 ms) remain. For example, until = now + 9
            // minutes gives 540000 < 600000. `helpWarned` resets when help ends or is extended.
            if (!helpWarned && until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < 10 * 60_000)
            {
                helpWarned = true;
                Program.Notify(app, "Solrevik", "A segítségkérés " + untilText + "-kor lejár. Hosszabbítás: a Solrevik ablak tetején „+1 óra”.", "help");
            }
        }
        // The menu and tray are rebuilt only when the on flag or the helper count changes. Other
        // label changes wait for the next `BuildMenu`.
        var changed = on != helpOn || people.Count != peopleSeen;
        helpOn = on;
        // Cleared only once help is seen off: a poll that overlaps the user's own end still sees it on.
        if (!on) helpEnding = false;
        // Seen-state is reset while help is off, so the next request starts counting from zero.
        peopleSeen = on ? people.Count : 0;
        claimedSeen = on ? claimedBy : "";
        if (!on) helpWarned = false;
        helpLabel = !on ? "Segítséget kérek…"
            : people.Count > 0 ? "Segítség folyamatban (" + string.Join(", ", people) + ") – befejezés"
            : "Segítségkérés aktív (" + untilText + "-ig) – befejezés";
        if (changed)
        {
            ShowTrayState();
            BuildMenu();
        }
        // The status is forwarded to the window on every poll, changed or not.
        main.PostToHub(WinShell.HelpState(status)); // az ablak ugyanazt az állapotot kapja, mint a menü
    }

    private async Task ToggleHelpAsync()
    {
        // While help is on, the menu entry ends it. Otherwise the window is shown and asked to
        // collect the request, which returns through `OnHelpMessageAsync`.
        if (helpOn) { await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = false }); return; }
        ShowMain();
        if (!main.PostToHub(WinShell.HelpAsk()))
            Program.Notify(app, "Solrevik", "A segítségkéréshez a Geomegának el kell érnie a hubot – próbáld újra, ha van hálózat.", "help");
    }

    private async Task SetHelpAsync(JsonObject cmd)
    {
        var on = (bool?)cmd["on"] == true;
        try
        {
            if (!on) helpEnding = true; // a saját befejezésünkről ne jöjjön „lezárult” értesítés
            // A new request prepares the remote-desktop host first. An extension skips this, since
            // the host was set up when the request began.
            if (on && cmd["extend"] is null) await EnsureSunshineAsync(); // segítségkéréskor a távoli asztalnak készen kell állnia
            var reply = await Pipe.AskAsync(cmd, timeoutMs: 20_000);
            if (reply["error"] is { } err) throw new InvalidOperationException(err.GetValue<string>());
            if ((bool?)cmd["extend"] == true)
            {
                helpWarned = false; // hosszabbítás után a lejárati figyelmeztetés újra jöhet
                Program.Notify(app, "Solrevik", $"Meghosszabbítva: {DateTimeOffset.FromUnixTimeMilliseconds((long?)reply["until"] ?? 0).ToLocalTime():HH:mm}-ig.", "help");
            }
            else Program.Notify(app, "Solrevik", on
                ? "A rendszergazdák értesítést kaptak. A Solrevik ablak tetején látod az állapotát, és bármikor befejezheted."
                : "Segítség befejezve – a hozzáférés megszűnt.", "help");
        }
        catch (Exception ex)
        {
            // On failure the ending flag is cleared, so a later end that does not come from the
            // user is reported again.
            helpEnding = false;
            Program.Notify(app, "Solrevik", "Nem sikerült: " + ex.Message, "help");
        }
        // Polls right away so the menu and window reflect the change without waiting for the
        // 5-second timer.
        await ShowHelpAsync();
    }

    private async Task OnHelpMessageAsync(WinShell.HelpMsg m)
    {
        switch (m.Action)
        {
            case "help":
                // The window's message actions map to help commands for the service. "help-state"
                // only triggers a poll.
                await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = true, ["note"] = m.Note });
                break;
            case "help-end":
                await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = false });
                break;
            case "help-extend":
                await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = true, ["extend"] = true });
                break;
            case "help-state":
                await ShowHelpAsync();
                break;
            case "help-connect":
                try
                {
                    // The peer list is fetched again and the peer matched by ID, so the connection
                    // uses current online state and IP rather than the cached menu list.
                    var peer = Remote.ParsePeers(await Pipe.AskAsync(new JsonObject { ["cmd"] = "peers" }, timeoutMs: 5000))
                        .FirstOrDefault(p => p.Id == m.Id);
                    if (peer is null) Program.Notify(app, "Solrevik", "Ez a gép már nem kér segítséget (vagy nincs jogod hozzá).", "remote");
                    else if (!peer.Online || peer.Ip.Length == 0) Program.Notify(app, "Solrevik", peer.Name + " most nem érhető el a céges hálózaton.", "remote");
                    else await ConnectAsync(peer);
                }
                catch (Exception ex) { Program.Notify(app, "Solrevik", "Nem sikerült: " + ex.Message, "remote"); }
                break;
        }
    }

    private static System.Diagnostics.ProcessStartInfo Psi(string exe, IEnumerable<string> args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>
    /// Returns the exit code for the caller to check. A timeout kills the process tree and throws
    /// a `TimeoutException`.
    /// </summary>
    private static async Task<int> RunAsync(string exe, IEnumerable<string> args, TimeSpan timeout)
    {
        using var p = Process.Start(Psi(exe, args))!;
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await p.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // ami nem fejeződik be időben, azt leállítjuk
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw new TimeoutException(Path.GetFileName(exe) + ": nem fejeződött be");
        }
        return p.ExitCode;
    }

}
