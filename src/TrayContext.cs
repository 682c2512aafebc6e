/*
 * Runs a tray icon whose context menu and periodic timers show and drive three things: NetBird
 * network status, remote connections to other machines, and help requests, mostly by sending JSON
 * commands to a background agent through Core.Pipe.AskAsync. The NetBird submenu is built from a
 * model by NetBirdMenu.Build and updated in place when its shape is unchanged. Otherwise it is
 * rebuilt, or the rebuild waits until the menu closes. A 60-second timer restarts the app when the
 * agent reports a newer version, and a 5-second timer polls the help state. That state is mirrored
 * into the tray icon, the menu item and the main form's hub. All state lives in fields touched
 * only from the UI thread, so several boolean flags guard against overlapping async calls.
 */
using Solrevik.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Solrevik;

/// Tray icon with a status menu; left click or "Solrevik megnyitása" opens the app.
internal sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Loaded from the embedded "solrevik.ico" resource; HelpIcon below is derived from it, so it
    /// must stay declared before HelpIcon for static initialization order.
    /// </summary>
    public static Icon AppIcon { get; } = new Icon(
        Assembly.GetExecutingAssembly().GetManifestResourceStream("solrevik.ico")!);

    /// Own version (informational assembly version: "0.9.0[+sha]" → "0.9.0").
    private static readonly Version Own = Version.Parse(
        Application.ProductVersion.Split('+')[0]);

    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu = new();
    private readonly MainForm form = new();

    private readonly System.Windows.Forms.Timer watch = new() { Interval = 60_000 };
    private readonly ToolStripMenuItem nbItem = new("Céges hálózat: …");
    /// <summary>
    /// Placeholder until the first real status arrives; because it starts as Error, a NeedsLogin
    /// status at startup raises no re-login balloon in ShowNetBird.
    /// </summary>
    private NbStatus nb = new NbStatus(NbState.Error, "", "", 0, 0, "", "", null);
    private IReadOnlyList<NbNetwork> nets = Array.Empty<NbNetwork>();
    /// <summary>
    /// Null means the NetBird client is missing, so auto-connect is unknown; RefreshNetBirdAsync
    /// sets this.
    /// </summary>
    private bool? autoConnect;
    /// <summary>
    /// True while a NetBird command runs; it is passed to NetBirdMenu.Build so the model can
    /// reflect the busy state.
    /// </summary>
    private bool nbBusy;
    private bool keepOpen;      // a menüelemet most kattintottuk – nem csukjuk le
    /// <summary>
    /// Set when a structural rebuild was needed while the menu was open; the menu.Closed handler
    /// performs it and clears the flag.
    /// </summary>
    private bool rebuildPending;
    private readonly ToolStripMenuItem remoteItem = new("Irodai gépem");
    /// <summary>
    /// Blocks a second ConnectAsync while one is running, and disables peer items built during that
    /// time.
    /// </summary>
    private bool connecting;
    private readonly ToolStripMenuItem helpItem = new("Segítséget kérek…");
    private readonly System.Windows.Forms.Timer helpTimer = new() { Interval = 5_000 };
    private bool helpOn;
    private bool helpWarned;
    private bool helpEnding;           // tudott leállítás: nem „lezárult” üzenet
    private bool helpChecking;         // a gyakori lekérdezés ne torlódjon
    private int peopleSeen;            // hányan segítenek – új belépő értesítéséhez
    private string claimedSeen = "";   // a foglaló – változáskor szólunk

    /// <summary>
    /// Asks the agent for its status with a short 800 ms timeout; any failure (no pipe, missing or
    /// unparsable "version") yields null instead of an exception.
    /// </summary>
    private static async Task<Version?> AgentVersionAsync()
    {
        try
        {
            var info = await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "status" }, timeoutMs: 800);
            return Version.Parse((string)info["version"]!);
        }
        catch { return null; }
    }

    public TrayContext(bool hidden, EventWaitHandle show)
    {
        menu.Items.Add("Solrevik megnyitása", null, (_, _) => ShowMain());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(nbItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(remoteItem);
        menu.Items.Add(helpItem);
        menu.Items.Add(new ToolStripSeparator());
        var agentItem = new ToolStripMenuItem(
            $"Solrevik {Own.ToString(3)}") { Enabled = false };
        menu.Items.Add(agentItem);
        menu.Items.Add("Frissítés keresése", null, async (_, _) => await CheckUpdateAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Kilépés", null, (_, _) => Exit());

        // Only the root menu and the NetBird drop-down get Keep here; nested NetBird submenus get
        // it in Render when they are created.
        Keep(menu);
        Keep(nbItem.DropDown);
        menu.Closed += (_, _) =>
        {
            if (!rebuildPending) return;
            rebuildPending = false;
            FillNetBird();
        };
        // Each opening re-queries everything in this order: agent version label, NetBird status
        // and networks, peer list, help state. The async handler means these updates land after
        // the menu is already showing.
        menu.Opening += async (_, _) =>
        {
            agentItem.Text = $"Solrevik {Own.ToString(3)} · {await AgentStatusAsync()}";
            await RefreshNetBirdAsync();
            await FillPeersAsync();
            await ShowHelpAsync();
        };

        helpItem.Click += async (_, _) => await ToggleHelpAsync();
        form.HelpMessage += async m => await OnHelpMessageAsync(m);
        helpTimer.Tick += async (_, _) => await ShowHelpAsync();
        helpTimer.Start();

        icon = new NotifyIcon
        {
            Icon = AppIcon,
            Text = "Solrevik",
            ContextMenuStrip = menu,
            Visible = true,
        };
        form.AppMenu = menu;   // a fejlécben lévő „≡” pont ezt nyitja – a tálca menüjével
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMain(); };

        // Captured here so thread-pool callbacks and posted startup work can run on the UI thread.
        var ui = SynchronizationContext.Current!;

        // The launched instance (Solrevik.exe) signals this event when it finds us already
        // running.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => ui.Post(_ => ShowMain(), null), null, -1, false);

        // Every 60 s: if the agent's version is newer, restart and skip the rest. A null version
        // from an unreachable agent compares as not greater than Own, so no restart happens then.
        watch.Tick += async (_, _) =>
        {
            if (await AgentVersionAsync() > Own) { RestartForUpdate(); return; }
            ShowNetBird(await NetBirdClient.StatusAsync());
            await form.TryRegisterAsync();
        };
        watch.Start();

        // Indítás után rögtön: betöltődik az oldal, a „Céges hálózat” eleve kitöltődve.
        if (!hidden) ShowMain(); else ui.Post(async _ => await form.WarmupAsync(), null);
        // Posted so the NetBird submenu already holds real data before the first time the menu is
        // opened.
        ui.Post(async _ => ShowNetBird(await NetBirdClient.StatusAsync()), null);
    }

    /// Refreshes the NetBird submenu model: status, networks, auto-connect.
    private async Task RefreshNetBirdAsync()
    {
        // Networks are fetched only when connected, and auto-connect only when the client exists;
        // ShowNetBird then rebuilds the submenu from the refreshed fields.
        var s = await NetBirdClient.StatusAsync();
        nets = s.State == NbState.Connected ? await NetBirdClient.NetworksAsync() : Array.Empty<NbNetwork>();
        autoConnect = s.State == NbState.Missing ? null : await NetBirdClient.AutoConnectAsync();
        ShowNetBird(s);
    }

    /// Menu items whose command keeps the menu open don't close it on click – otherwise
    /// you couldn't pick several options in a row.
    private void Keep(ToolStripDropDown dd)
    {
        // ItemClicked fires before the drop-down's Closing, so the flag set here is what the
        // Closing handler below sees for the same click.
        dd.ItemClicked += (_, e) =>
        {
            // An item keeps the menu open only if its Tag is a NbMenuItem whose Command
            // NetBirdMenu.KeepsMenuOpen accepts; separators and other items leave it false.
            keepOpen = e.ClickedItem?.Tag is NbMenuItem m && NetBirdMenu.KeepsMenuOpen(m.Command);
            // Only for THIS drop-down click – BeginInvoke defers it past the click handling.
            menu.BeginInvoke(() => keepOpen = false);
        };
        dd.Closing += (_, e) =>
        {
            // Only item-click closes are cancelled; clicking outside or pressing Escape still
            // closes the menu.
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && keepOpen)
                e.Cancel = true;
        };
    }

    /// Menu model → submenu items, in place where it is possible: the menu is rebuilt
    /// while it is open would flash/collapse, so a structurally equal tree is only
    /// re-labelled/-enabled (in place, invisibly).
    private void FillNetBird()
    {
        // Reads the shared fields nb, nets, autoConnect and nbBusy, so every caller must update
        // those before calling.
        var model = NetBirdMenu.Build(nb, nets, autoConnect, nbBusy);
        nbItem.Text = model.Label;
        // The menu label is always set. If the children match in shape, Sync has already updated
        // them and nothing more is needed.
        if (Sync(nbItem.DropDownItems, model.Children ?? Array.Empty<NbMenuItem>(), top: true)) return;

        // Checks the root menu's visibility: while it is open, clearing would collapse the submenu
        // under the user's cursor, so the rebuild waits for menu.Closed.
        if (menu.Visible) { rebuildPending = true; return; }   // rebuilt once it closes
        nbItem.DropDownItems.Clear();
        Render(model.Children ?? Array.Empty<NbMenuItem>(), nbItem.DropDownItems);
    }

    /// In-place update when the shape matches; with a different shape (the top one
    /// is never replaced – only the `nbItem` text is set on it) `false`, the caller
    /// rebuilds.
    private static bool Sync(ToolStripItemCollection items, IReadOnlyList<NbMenuItem> model, bool top = false)
    {
        // An empty collection never counts as a match, so a submenu that has never been filled is
        // always rendered fresh.
        if (items.Count != model.Count || items.Count == 0) return false;
        for (var i = 0; i < model.Count; i++)
        {
            // Compares the model's separator flag with the item's actual type position by
            // position; a separator that moved means a different shape.
            if (model[i].Separator != items[i] is ToolStripSeparator) return false;
            if (items[i] is not ToolStripMenuItem ti) continue;
            // Labels must match except for the first top-level entry, whose text may change in
            // place. For example, a first child going from one label to another still syncs, while
            // a changed third label forces a rebuild.
            if (ti.Text != model[i].Label && !(top && i == 0)) return false;
            // The recursive call returns false for two empty child lists as well, so that case is
            // let through; only a real mismatch with children on either side fails.
            if (!Sync(ti.DropDownItems, model[i].Children ?? Array.Empty<NbMenuItem>()))
                if ((model[i].Children?.Count ?? 0) + ti.DropDownItems.Count > 0) return false;
            // Items are updated as the loop goes, so a mismatch found later leaves earlier items
            // already updated; the caller's rebuild replaces them anyway.
            ti.Text = model[i].Label;
            ti.Enabled = model[i].Enabled;
            ti.Checked = model[i].Checked == true;
            // Click handlers read the Tag when clicked, so replacing it here makes in-place
            // updated items run the new model's command.
            ti.Tag = model[i];
        }
        return true;
    }

    private void Render(IEnumerable<NbMenuItem> items, ToolStripItemCollection into)
    {
        foreach (var it in items)
        {
            if (it.Separator) { into.Add(new ToolStripSeparator()); continue; }
            var mi = new ToolStripMenuItem(it.Label) { Enabled = it.Enabled, Checked = it.Checked == true, Tag = it };
            // Children are rendered recursively, and each nested drop-down gets Keep so keep-open
            // commands work at every depth.
            if (it.Children is { } kids) { Render(kids, mi.DropDownItems); Keep(mi.DropDown); }
            mi.Click += async (s, _) => { if (((ToolStripItem)s!).Tag is NbMenuItem m && m.Command is { } c) await RunNetBirdAsync(c); };
            into.Add(mi);
        }
    }

    private async Task RunNetBirdAsync(string command)
    {
        // Toggling has its own busy, login and cleanup handling, so it bypasses the busy and
        // refresh logic below.
        if (command == "nb-toggle") { await ToggleNetBirdAsync(); return; }
        if (command.StartsWith("copy:", StringComparison.Ordinal))
        {
            // The text after the five-character "copy:" prefix goes to the clipboard; for example
            // "copy:abc" copies "abc".
            Clipboard.SetText(command[5..]);
            icon.ShowBalloonTip(3000, "Solrevik", $"Vágólapra másolva: {command[5..]}", ToolTipIcon.Info);
            return;
        }
        // Only commands that close the menu mark the submenu busy and re-render; keep-open
        // commands leave it interactive.
        nbBusy = !NetBirdMenu.KeepsMenuOpen(command);
        if (nbBusy) FillNetBird();
        try
        {
            if (command == "debug")
            {
                icon.ShowBalloonTip(5000, "Solrevik", "Hibakereső csomag készül (fél perc is lehet)…", ToolTipIcon.Info);
                // The long timeout covers the agent building the debug bundle; the agent replies
                // either with an error or with the bundle's path.
                var d = await Core.Pipe.AskAsync(
                    new JsonObject { ["cmd"] = "nb-debug" }, timeoutMs: 200_000);
                if (d["error"] is { } bad) throw new InvalidOperationException((string)bad!);
                var dir = Path.Combine(System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.UserProfile), "Downloads");
                Directory.CreateDirectory(dir);
                // The file name carries a timestamp down to the second, so successive bundles get
                // distinct names in the user's Downloads folder.
                var dest = Path.Combine(dir, $"netbird-debug-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
                File.Copy((string)d["path"]!, dest);
                // Opens Explorer with the copied bundle selected.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dest}\"") { UseShellExecute = false });
                return;
            }
            var msg = await NetBirdClient.RunMenuCommandAsync(command, nets);
            if (msg is not null) icon.ShowBalloonTip(8000, "Solrevik", "NetBird: " + msg, ToolTipIcon.Warning);
        }
        catch (Exception ex) { icon.ShowBalloonTip(8000, "Solrevik", "Nem sikerült: " + ex.Message, ToolTipIcon.Error); }
        finally { nbBusy = false; await RefreshNetBirdAsync(); }
    }

    private void ShowNetBird(NbStatus s)
    {
        // Compares with the previous status before nb is overwritten, so the balloon appears only
        // on the change from connected or connecting to needing login, not on every poll that
        // still says NeedsLogin.
        if (s.State == NbState.NeedsLogin && nb.State is NbState.Connected or NbState.Connecting)
            icon.ShowBalloonTip(10000, "Solrevik", "Jelentkezz be újra a céges hálózatba: tálca → Bejelentkezés.",
                ToolTipIcon.Warning);

        nb = s;
        icon.Text = s.State == NbState.Connected ? "Solrevik – céges hálózat: kapcsolódva" : "Solrevik";
        FillNetBird();
    }

    private async Task ToggleNetBirdAsync()
    {
        nbBusy = true;
        FillNetBird();
        LoginForm? login = null;
        using var cancel = new CancellationTokenSource();
        try
        {
            // Connecting or connected means the toggle disconnects; any other state tries to
            // connect.
            if (nb.State is NbState.Connecting or NbState.Connected)
                await NetBirdClient.DownAsync();
            else
            {
                var ui = SynchronizationContext.Current!;
                // UpAsync reports a login URL through the callback; posting to ui creates and
                // shows the LoginForm on the UI thread whatever thread calls back.
                if (!await NetBirdClient.UpAsync(url => ui.Post(_ =>
                {
                    login = new LoginForm(url);
                    // Closing the login window cancels the token, and that cancellation also
                    // suppresses the failure balloon below.
                    login.FormClosed += (_, _) => cancel.Cancel();   // closing the window → give up
                    login.Show();
                }, null), cancel.Token) && !cancel.IsCancellationRequested)
                    icon.ShowBalloonTip(8000, "Solrevik", "Nem sikerült csatlakozni a céges hálózathoz.",
                        ToolTipIcon.Warning);
            }
        }
        catch (Exception ex) { icon.ShowBalloonTip(8000, "Solrevik", "NetBird-hiba: " + ex.Message, ToolTipIcon.Error); }
        finally
        {
            // Closes a login window still left open once connecting ends; its FormClosed handler
            // then cancels a source that is not yet disposed, because the using scope ends after
            // this block.
            if (login is { IsDisposed: false })
                login.Close();
            nbBusy = false;
            ShowNetBird(await NetBirdClient.StatusAsync());
        }
    }

    /// The machines the agent lists for this user (and those asking for help); clicking
    /// one fetches a PIN and starts Moonlight on it.
    private async Task FillPeersAsync()
    {
        // Cleared on every call, so each menu opening rebuilds the list from the agent's current
        // answer; on an error the list holds only the error item.
        remoteItem.DropDownItems.Clear();
        try
        {
            var r = await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "peers" }, timeoutMs: 5000);
            var peers = Remote.ParsePeers(r);
            foreach (var p in peers)
            {
                // Help requests show the owner and machine name, plus the note cut to 40
                // characters with an ellipsis when it is longer.
                var label = p.Help
                    ? $"🛟 Segítséget kér: {p.OwnerName} – {p.Name}" +
                      (p.Note.Length > 0 ? " (" + (p.Note.Length > 40 ? p.Note[..40] + "…" : p.Note) + ")" : "")
                    : p.Name;
                // Adds one separator, before the first help entry, and only when other entries
                // already precede it.
                if (p.Help && remoteItem.DropDownItems.OfType<ToolStripSeparator>().Any() == false
                    && remoteItem.DropDownItems.Count > 0)
                    remoteItem.DropDownItems.Add(new ToolStripSeparator());
                var item = new ToolStripMenuItem(p.Online ? label : $"{label} (nem elérhető)")
                {
                    Enabled = p.Online && p.Ip.Length > 0 && !connecting
                };
                item.Click += async (_, _) => await ConnectAsync(p);
                remoteItem.DropDownItems.Add(item);
            }
            if (peers.Count == 0)
                remoteItem.DropDownItems.Add(new ToolStripMenuItem("Nincs másik géped a Geomegában") { Enabled = false });
        }
        catch (Exception ex)
        {
            remoteItem.DropDownItems.Add(new ToolStripMenuItem($"Nem elérhető: {ex.Message}") { Enabled = false });
        }
    }

    /// Red dot in the corner of the normal icon — "asking for help" at a glance.
    private static readonly Icon HelpIcon = WithBadge(AppIcon);
    /// <summary>
    /// Draws on a 32×32 copy: a 15 px white disc at (17,17) reaching the corner, then an 11 px red
    /// disc at (19,19), which leaves a 2 px white ring around the red dot.
    /// </summary>
    private static Icon WithBadge(Icon baseIcon)
    {
        using var bmp = new Icon(baseIcon, 32, 32).ToBitmap();
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(Brushes.White, 17, 17, 15, 15);
            using var red = new SolidBrush(Color.FromArgb(198, 40, 40));
            g.FillEllipse(red, 19, 19, 11, 11);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    /// One round-trip: the open window and the tray menu both ask this way, so they
    /// never fight over their own cached picture of the situation.
    private async Task ShowHelpAsync()
    {
        // The 5 s timer, menu openings, hub messages and SetHelpAsync all call this; a call made
        // while another is running returns at once instead of queuing.
        if (helpChecking) return;
        helpChecking = true;
        try { await ShowHelpCoreAsync(); }
        finally { helpChecking = false; }
    }

    private async Task ShowHelpCoreAsync()
    {
        JsonObject r;
        // When the agent can't be reached, only the menu text is reset; helpOn and the other
        // tracking fields keep their values until a later successful poll.
        try { r = await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "help-status" }, timeoutMs: 1500); }
        catch (Exception) { helpItem.Text = "Segítséget kérek…"; return; }

        var on = (bool?)r["on"] == true;
        // until is a Unix time in milliseconds; a missing value becomes 0.
        var until = (long?)r["until"] ?? 0;
        var people = ((r["people"] as JsonArray) ?? new JsonArray())
            .Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList();
        var claimed = (string?)r["claimedBy"] ?? "";
        var untilText = DateTimeOffset.FromUnixTimeMilliseconds(until).ToLocalTime().ToString("HH:mm");

        // Valaki épp most zárta le a segítségkérést – nem csendben tűnünk el.
        if (helpOn && !on && !helpEnding)
            icon.ShowBalloonTip(8000, "Solrevik",
                "A segítségkérés lezárult – a rendszergazdák hozzáférése megszűnt.",
                ToolTipIcon.Info);

        if (on)
        {
            // A rising helper count announces the newest helper, taken as the last list entry;
            // otherwise a new or changed claimant is announced, never both in one poll.
            if (people.Count > peopleSeen)
                icon.ShowBalloonTip(15000, "Solrevik – valaki a gépeden",
                    $"{people[^1]} csatlakozott: látja és vezérelheti a képernyődet. " +
                    "Befejezés: a Solrevik ablak tetején vagy itt a tálcán.",
                    ToolTipIcon.Warning);
            else if (claimed.Length > 0 && claimed != claimedSeen)
                icon.ShowBalloonTip(10000, "Solrevik",
                    $"{claimed} foglalkozik a kéréseddel – hamarosan csatlakozik, vagy ír a Csevegésben.",
                    ToolTipIcon.Info);
            // Warns once when under ten minutes remain: for example, with 480 000 ms left, which
            // is less than 600 000, the warning shows and helpWarned blocks repeats until help
            // ends or is extended.
            if (!helpWarned && until - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < 10 * 60_000)
            {
                helpWarned = true;
                icon.ShowBalloonTip(10000, "Solrevik",
                    $"A segítségkérés {untilText}-kor lejár. Hosszabbítás: a Solrevik ablak tetején „+1 óra”.",
                    ToolTipIcon.Info);
            }
        }

        helpOn = on;
        // helpEnding is cleared only once the agent reports off, so polls that still see help on
        // during a stop don't lose the flag.
        if (!on) helpEnding = false;   // amíg a leállítás fut, a lekérdezés még bekapcsolva láthatja
        // The baselines reset to zero or empty when help is off, so the next session announces its
        // first helper and claimant.
        peopleSeen = on ? people.Count : 0;
        claimedSeen = on ? claimed : "";
        if (!on) helpWarned = false;
        helpItem.Text = !on
            ? "Segítséget kérek…"
            : people.Count > 0
                ? $"Segítség folyamatban ({string.Join(", ", people)}) – befejezés"
                : $"Segítségkérés aktív ({untilText}-ig) – befejezés";
        icon.Icon = on ? HelpIcon : AppIcon;    // állapot a tálcán is
        // The same agent reply is forwarded to the hub, so the window and the tray show one state.
        form.PostToHub(WinShell.HelpState(r));   // a natív fejléc csíkja — ugyanaz, mint a menüben
    }

    private async Task ToggleHelpAsync()
    {
        // When help is on, the item ends it at once without asking.
        if (helpOn)
        {
            await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = false });
            return;
        }
        ShowMain();
        // A hubon a kérés ablaka a HTML-ben él; a rendszer-üzenetdoboz csak akkor jön,
        // ha a hub nem vette át.
        if (form.PostToHub(WinShell.HelpAsk())) return;
        var ok = MessageBox.Show(
            "A Solrevik rendszergazdái értesítést kapnak, és legfeljebb 2 óráig csatlakozhatnak a gépedhez " +
            "(látják a képernyődet, és vezérelhetik).\n\n" +
            "A segítséget bármikor befejezheted a tálcán; ekkor a hozzáférésük megszűnik.\n\n" +
            "Kérsz segítséget?",
            "Solrevik – segítségkérés", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (ok != DialogResult.Yes) return;
        await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = true });
    }

    private async Task SetHelpAsync(JsonObject cmd)
    {
        var on = (bool?)cmd["on"] == true;
        try
        {
            // Marks the stop as expected before the request, so the poll that first sees help off
            // does not report it as ended by someone else.
            if (!on) helpEnding = true;   // tudott leállítás
            var r = await Core.Pipe.AskAsync(cmd, timeoutMs: 20000);
            // An "error" field in the reply is turned into an exception, so it reaches the same
            // failure balloon as pipe errors.
            if (r["error"] is { } e) throw new InvalidOperationException((string)e!);
            // Extension requests carry on=true plus extend=true and get a balloon with the new end
            // time taken from the reply's "until".
            if ((bool?)cmd["extend"] == true)
                icon.ShowBalloonTip(6000, "Solrevik",
                    $"Meghosszabbítva: {DateTimeOffset.FromUnixTimeMilliseconds((long?)r["until"] ?? 0).ToLocalTime():HH:mm}-ig.",
                    ToolTipIcon.Info);
            else
                icon.ShowBalloonTip(8000, "Solrevik",
                    on ? "A rendszergazdák értesítést kaptak. A Solrevik ablak tetején látod az állapotát, és bármikor befejezheted."
                       : "Segítség befejezve – a hozzáférés megszűnt.",
                    ToolTipIcon.Info);
            if ((bool?)cmd["extend"] == true) helpWarned = false;   // az új időkorláton újra figyelmeztetünk
        }
        catch (Exception ex)
        {
            // The stop failed, so the flag is dropped; otherwise a later real shutdown by someone
            // else would go unreported.
            helpEnding = false;
            icon.ShowBalloonTip(8000, "Solrevik", "Nem sikerült: " + ex.Message, ToolTipIcon.Error);
        }
        // Re-polls after success or failure, so menu, icon and hub reflect the agent's answer
        // rather than the request.
        await ShowHelpAsync();
    }

    /// Actions coming from the hub's own UI (help modal, the connect button) — the
    /// same calls the tray's own menu items make.
    private async Task OnHelpMessageAsync(WinShell.HelpMsg m)
    {
        // Each action builds the same command object the tray path uses; actions not listed here
        // are ignored.
        switch (m.Action)
        {
            case "help":      await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = true, ["note"] = m.Note }); break;
            case "help-end":  await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = false }); break;
            case "help-extend": await SetHelpAsync(new JsonObject { ["cmd"] = "help", ["on"] = true, ["extend"] = true }); break;
            case "help-state": await ShowHelpAsync(); break;
            case "help-connect":
                try
                {
                    // Re-fetches the peer list instead of trusting the hub's data, so a request
                    // that ended or was never visible to this user is caught by the Id lookup.
                    var peers = Remote.ParsePeers(await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "peers" }, timeoutMs: 5000));
                    var p = peers.FirstOrDefault(p => p.Id == m.Id);
                    if (p is null)
                        icon.ShowBalloonTip(8000, "Solrevik", "Ez a gép már nem kér segítséget (vagy nincs jogod hozzá).", ToolTipIcon.Warning);
                    else if (!p.Online || p.Ip.Length == 0)
                        icon.ShowBalloonTip(8000, "Solrevik", $"{p.Name} most nem érhető el a céges hálózaton.", ToolTipIcon.Warning);
                    else
                        await ConnectAsync(p);
                }
                catch (Exception ex) { icon.ShowBalloonTip(8000, "Solrevik", "Nem sikerült: " + ex.Message, ToolTipIcon.Error); }
                break;
        }
    }

    private async Task ConnectAsync(Peer peer)
    {
        // Returns at once while a connection is in progress, covering both menu clicks and hub
        // requests.
        if (connecting) return;
        connecting = true;
        try
        {
            // Remote peers are reached over the NetBird network, so a connection is refused while
            // NetBird is not connected.
            if (nb.State != NbState.Connected)
            {
                icon.ShowBalloonTip(8000, "Solrevik", "Előbb kapcsold be a céges hálózatot.", ToolTipIcon.Warning);
                return;
            }
            var moonlight = Path.Combine(AppContext.BaseDirectory, "moonlight", "Moonlight.exe");
            if (!File.Exists(moonlight))
            {
                icon.ShowBalloonTip(8000, "Solrevik", "A távoli asztal kliense (Moonlight) nincs telepítve.", ToolTipIcon.Error);
                return;
            }

            icon.ShowBalloonTip(5000, "Solrevik", $"Csatlakozás: {peer.Name}…", ToolTipIcon.Info);
            // A fresh PIN is sent to the agent with the connect request and then used for pairing
            // with the target below.
            var pin = Remote.NewPin();
            var r = await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "connect", ["target"] = peer.Id, ["pin"] = pin }, timeoutMs: 15000);
            if (r["error"] is { } bad) throw new InvalidOperationException((string)bad!);
            // The agent's reply may supply the IP; the peer list's IP is the fallback.
            var ip = (string?)r["ip"] ?? peer.Ip;

            // Per-user folder where paired machine Ids are recorded, so known machines skip
            // pairing.
            var known = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Solrevik", "paired-machines");
            // Help-request machines are paired every time and never recorded; own machines pair
            // only until one succeeds with Result.Paired.
            if (peer.Help || !MoonlightPair.IsKnown(known, peer.Id))
            {
                var res = await MoonlightPair.RunAsync(moonlight, ip, pin);
                if (res == MoonlightPair.Result.Failed)
                    throw new InvalidOperationException("a párosítás nem sikerült (a célgépen fut a Solrevik?)");
                if (res == MoonlightPair.Result.Paired && !peer.Help)
                    MoonlightPair.Remember(known, peer.Id);
            }

            // The stream is requested at the primary screen's full pixel size.
            var b = Screen.PrimaryScreen!.Bounds;
            Process.Start(new ProcessStartInfo(moonlight, Remote.StreamArgs(ip, b.Width, b.Height)) { UseShellExecute = false });
        }
        catch (Exception ex) { icon.ShowBalloonTip(10000, "Solrevik", "Nem sikerült csatlakozni: " + ex.Message, ToolTipIcon.Error); }
        finally { connecting = false; }
    }

    private void ShowMain()
    {
        form.Show();
        // Show alone does not restore a minimized window, so the state is reset before activating.
        if (form.WindowState == FormWindowState.Minimized)
            form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    private void Exit()
    {
        watch.Stop();
        // Hide the icon first so it doesn't linger until the next mouse hover.
        icon.Visible = false;
        // Lets the form actually close; the flag is set just before Close so the close request is
        // not refused.
        form.AllowClose = true;
        form.Close();
        // Ends the message loop running this context, which lets the process exit.
        ExitThread();
    }

    /// The tray is the one always-running process, so it is the one that notices
    /// the agent has been updated and starts the new build — otherwise it would keep
    /// running the previous logic indefinitely.
    private void RestartForUpdate()
    {
        // Stopped first so no further tick can start another copy while this one shuts down.
        watch.Stop();
        // If the window is open, the new app starts open too, not hidden in the tray.
        var args = form.Visible ? "--after-update" : "--after-update --hidden";
        Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Solrevik.exe"), args)
        { UseShellExecute = false });
        Exit();
    }

    /// Manual update check through the agent; the result is just a balloon tip.
    private async Task CheckUpdateAsync()
    {
        string msg;
        try
        {
            var r = await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "update-check" }, timeoutMs: 30000);
            // Three known state values each map to their own message; anything else, including a
            // missing state, shows the reply's error field.
            msg = (string?)r["state"] switch
            {
                "naprakesz" => $"A Solrevik naprakész ({r["version"]}).",
                "telepites" => $"Új verzió: {r["latest"]} – letöltés és telepítés a háttérben, utána a Solrevik magától újraindul.",
                "folyamatban" => "A frissítés már folyamatban van.",
                _ => $"Nem sikerült ellenőrizni: {r["error"]}",
            };
        }
        catch { msg = "A háttérszolgáltatás nem fut – a frissítéshez telepítsd újra a Geomegát."; }
        icon.ShowBalloonTip(8000, "Solrevik frissítés", msg, ToolTipIcon.Info);
    }

    private static async Task<string> AgentStatusAsync()
    {
        var v = await AgentVersionAsync();
        // Formats the agent's version as major.minor.build for the disabled version item shown on
        // each menu opening.
        return v is null ? "háttérszolgáltatás nem fut" : $"háttérszolgáltatás fut ({v.ToString(3)})";
    }
}
