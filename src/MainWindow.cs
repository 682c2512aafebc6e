/*
 * Hosts the hub web app in a GTK window with a WebKit view and carries JSON messages between the
 * page and the host. Page scripts post through an injected window.chrome.webview object into a
 * script message handler, and OnMessageAsync routes each message to help listeners, window actions
 * or machine registration. Post sends data back by evaluating script in the page. Load events,
 * load failures, a 15-second timer, network changes and retry clicks all feed one OfflineGuard,
 * and DoAsync carries out the action it returns. Warmup must run for the hub to load, and closing
 * only hides the window unless Quitting is set.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using WebKit;
using Window = Gtk.Window;

namespace Solrevik;

internal sealed class MainWindow
{
    public readonly ApplicationWindow Window;
    private readonly WebView web;
    private readonly Application app;
    private readonly NetworkSession session;
    private const string Home = Core.Machine.Hub + "/";

    /// <summary>
    /// Invoked by the "menu" window action with the position of the last recorded pointer press.
    /// </summary>
    public Action<double, double>? ShowMenu;
    /// <summary>
    /// When true, a close request lets the window close; otherwise closing only hides it.
    /// </summary>
    public bool Quitting;
    /// <summary>
    /// Window actions arrive later as page messages, so the press is stored here to give dragging
    /// and the menu a device, button, position and event time.
    /// </summary>
    private (Gdk.Device? device, int button, double x, double y, uint stamp) lastPress;
    /// <summary>
    /// Only used as a run-once flag; non-null means the hub load has already been started.
    /// </summary>
    private Task? init;

    public MainWindow(Application app, NetworkSession session)
    {
        this.app = app;
        this.session = session;

        Window = ApplicationWindow.New(app);
        Window.SetTitle("Solrevik");
        Window.SetIconName("hu.solrevik.Solrevik");
        Window.SetDefaultSize(1280, 800);
        // A hidden, empty titlebar takes the place of the default one, so the page supplies its
        // own window controls through window actions.
        var empty = Box.New(Orientation.Horizontal, 0);
        empty.SetVisible(false);
        Window.SetTitlebar(empty);
        // A piros X csak elrejti az ablakot
        Window.OnCloseRequest += (_, _) => { if (Quitting) return false; Window.SetVisible(false); return true; };

        var content = UserContentManager.New();
        // Runs at document start in the top frame only, on the hub origin or on about:blank, which
        // is the base URI of the offline page. It skips pages that already have a
        // window.chrome.webview. postMessage JSON-encodes the message and dispatches it as a DOM
        // event. __solrevikRecv passes incoming data to each registered message listener.
        content.AddScript(UserScript.New(Core.LinuxShell.PageScript,
            UserContentInjectedFrames.TopFrame, UserScriptInjectionTime.Start, null, null));
        // CustomEvent.detail a DOM hídon belül csak a világon innen olvasható; hossz-korlát
        content.AddScript(UserScript.NewForWorld(Core.LinuxShell.BridgeScript,
            UserContentInjectedFrames.TopFrame, UserScriptInjectionTime.Start, Core.LinuxShell.World, null, null));
        // The handler exists only in the "solrevik" world, the same world as the second script, so
        // the page reaches it only through the DOM event.
        content.RegisterScriptMessageHandler(Core.LinuxShell.Handler, Core.LinuxShell.World);
        content.OnScriptMessageReceived += (_, args) =>
        {
            // The bridge always posts a JSON string, so any other value is dropped.
            if (!args.Value.IsString()) return;
            OnMessageAsync(args.Value.ToString());
        };

        // The view gets the shared session, so its downloads reach Downloads. It also gets the
        // content manager, so the bridge scripts are present from the first load.
        web = WebView.NewWithProperties(new[] { new GObject.ConstructArgument("network-session", new GObject.Value(session)),
                                        new GObject.ConstructArgument("user-content-manager", new GObject.Value(content)) });
        // Developer tools are enabled only when the variable is exactly "1".
        web.GetSettings().SetEnableDeveloperExtras(Environment.GetEnvironmentVariable("SOLREVIK_DEVTOOLS") == "1");
        // Lets window.open work; the new views come from CreatePopup.
        web.GetSettings().SetJavascriptCanOpenWindowsAutomatically(true);
        Window.SetChild(web);

        var click = GestureClick.New();
        // Button 0 matches every button. The capture phase records the press before the WebView
        // handles it.
        click.SetButton(0);
        click.SetPropagationPhase(PropagationPhase.Capture);
        click.OnPressed += (g, e) => lastPress = (g.GetCurrentEventDevice(), (int)g.GetCurrentButton(), e.X, e.Y, g.GetCurrentEventTime());
        web.AddController(click);

        // Tells the page whenever its maximized or fullscreen state changes.
        Window.OnNotify += (_, e) => { if (e.Pspec.GetName() is "maximized" or "fullscreened") SendWindowState(); };
        web.OnDecidePolicy += (_, e) => OnDecidePolicy(e.Decision, e.DecisionType);
        web.OnCreate += (_, _) => CreatePopup();
        web.OnPermissionRequest += (_, e) =>
        {
            // Csak a saját oldal kaphat engedélyt, minden más elutasítva
            if (Uri.TryCreate(web.GetUri(), UriKind.Absolute, out var u) && Core.Links.IsSolrevik(u)) e.Request.Allow();
            else e.Request.Deny();
            // Returning true marks the request as handled by this handler.
            return true;
        };
        web.OnLoadChanged += (_, e) => OnLoadChanged(e.LoadEvent);
        web.OnLoadFailed += (_, e) => OnLoadFailed(e.FailingUri, e.Error);
        session.OnDownloadStarted += (_, e) => Downloads.Start(app, e.Download);
        // Every 15 seconds the guard receives the current network availability. Returning true
        // keeps the timer running.
        GLib.Functions.TimeoutAdd(0, Core.Offline.RetryMs, () => { DoAsync(offline.OnTick(Gio.NetworkMonitorHelper.GetDefault().GetNetworkAvailable())); return true; });
        Gio.NetworkMonitorHelper.GetDefault().OnNetworkChanged += (_, e) => DoAsync(offline.OnNetwork(e.NetworkAvailable));
    }

    public event Action<Core.WinShell.HelpMsg>? HelpMessage;
    public Gtk.Widget View => web;

    /// <summary>Egyszer betölti a hubot.</summary>
    public void Warmup()
    {
        // init is set before the load starts, so repeated Warmup or Present calls load the hub
        // only once.
        if (init is not null) return;
        init = Task.CompletedTask;
        web.LoadUri(Home);
    }

    public void Present() { Warmup(); Window.Present(); }

    /// <summary>
    /// Ordinal prefix match on Home, and false for null. A URI without Home's trailing slash does
    /// not match.
    /// </summary>
    static bool IsHub(string? uri) => uri?.StartsWith(Home, StringComparison.Ordinal) == true;

    // ---- kommunikáció ---------------------------------------------------

    private async Task OnMessageAsync(string json)
    {
        Program.Debug($"üzenet: {json}");

        // Az offline oldalról csak ablakművelet jöhet.
        if (offline.Showing && !IsHub(web.GetUri()))
        {
            if (Core.WinShell.Action(json) is { } a) OnWindowAction(a);
            return;
        }
        // Messages from any other page that is not the hub are ignored.
        if (!IsHub(web.GetUri())) return;

        // Help messages are checked first, then window actions. Anything else is treated as a
        // reply to machine registration.
        if (Core.WinShell.Help(json) is { } help) HelpMessage?.Invoke(help);
        else if (Core.WinShell.Action(json) is { } action) OnWindowAction(action);
        else await OnMachineMessageAsync(json);
    }

    /// <summary>Üzenet a hubnak: betöltött és elérhető hub esetén igaz.</summary>
    public bool PostToHub(string json)
    {
        // Returns false and drops the message when the view is not on the hub or the offline page
        // is showing.
        if (!IsHub(web.GetUri()) || offline.Showing) return false;
        Post(json);
        return true;
    }

    /// <summary>
    /// The call is not awaited. Reading t.Exception marks a failed evaluation as observed.
    /// </summary>
    private void Post(string json) => web.EvaluateJavascriptAsync(Core.LinuxShell.Deliver(json))
        .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    // ---- hivatkozások ---------------------------------------------------

    private bool OnDecidePolicy(PolicyDecision decision, PolicyDecisionType type)
    {
        // Response decisions only record the main-frame HTTP status for OnLoadChanged. Returning
        // false leaves the decision to WebKit's default.
        if (type == PolicyDecisionType.Response)
        {
            if (decision is ResponsePolicyDecision response && response.IsMainFrameMainResource())
                mainStatus = (int)response.GetResponse().GetStatusCode();
            return false;
        }
        // Only navigations that Links.OpensExternally selects are stopped and sent to xdg-open.
        // All others take the default path.
        if (decision is not NavigationPolicyDecision nav
            || nav.GetNavigationAction().GetRequest().GetUri() is not { } uri
            || !Core.Links.OpensExternally(uri))
            return false;
        decision.Ignore();
        OpenExternal(uri);
        return true;
    }

    public static void OpenExternal(string uri)
    {
        // ArgumentList passes the URI as one argument without a shell. A failure to start is
        // ignored.
        try { Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { uri }, UseShellExecute = false }); }
        catch (Exception) { }
    }

    private Gtk.Widget? CreatePopup()
    {
        // The view returned from WebKit's create signal must be related to the view that asked for
        // it.
        var popup = WebView.NewWithProperties(new[] { new GObject.ConstructArgument("related-view", new GObject.Value(web)) });
        var win = Gtk.Window.New();
        win.SetTransientFor(Window);
        win.SetDefaultSize(560, 720);
        win.SetTitle("Solrevik");
        win.SetChild(popup);
        // The window appears only when the page is ready to show. window.close in the popup
        // destroys it.
        popup.OnReadyToShow += (_, _) => win.Present();
        popup.OnClose += (_, _) => win.Destroy();
        // Popups follow the same external-link and status rules as the main view.
        popup.OnDecidePolicy += (_, e) => OnDecidePolicy(e.Decision, e.DecisionType);
        return popup;
    }

    // ---- betöltés -------------------------------------------------------

    private int mainStatus;
    /// <summary>
    /// Set by OnLoadFailed, so the Finished event after a failure does not classify the load a
    /// second time.
    /// </summary>
    private bool failed;
    /// <summary>
    /// The hub's theme, remembered so the offline page can be styled to match.
    /// </summary>
    private string? theme;

    private void OnLoadChanged(LoadEvent ev)
    {
        Program.Debug($"betöltés {ev} {web.GetUri()} ({mainStatus})");
        // Each new load resets the recorded status and the failure flag.
        if (ev == LoadEvent.Started) { mainStatus = 0; failed = false; return; }
        if (ev != LoadEvent.Finished || failed) return;

        var uri = web.GetUri();
        // A status below 400 counts as success. For example, a 503 response is passed as not OK,
        // with status 503.
        var nav = Core.Offline.Classify(uri, mainStatus < 400, mainStatus,
            "");
        DoAsync(offline.OnNavigation(nav));
        // While the offline page is shown, only the window state is sent; theme and registration
        // wait until the hub is back.
        if (offline.Showing) { SendWindowState(); return; }
        if (nav == Core.Offline.Nav.Online && IsHub(uri))
        {
            SendWindowState();
            _ = RememberThemeAsync();
            _ = TryRegisterAsync();
        }
    }

    private bool OnLoadFailed(string uri, GLib.Error error)
    {
        failed = true;
        Program.Debug($"betöltési hiba {uri}: {error.Code} {error.Message}");
        // These error codes are passed to the classifier as a cancellation; every other code is
        // passed as a failure.
        var cancelled = error.Code is >= 100 and <= 103 or 302;
        var act = offline.OnNavigation(Core.Offline.Classify(uri, false, 0, cancelled ? "OperationCanceled" : "Failed"));
        // Returning true tells WebKit the failure was handled, so its own error page is not shown.
        if (act != Core.OfflineGuard.Act.ShowPage) return false;
        ShowOfflinePage();
        return true;
    }

    /// <summary>
    /// The about:blank base URI lets the injected bridge run on the offline page, so window actions
    /// and retry still work there.
    /// </summary>
    private void ShowOfflinePage() => web.LoadAlternateHtml(Core.Offline.Page(theme), "about:blank", null);

    private async Task RememberThemeAsync()
    {
        // Gives an empty string when the page has no data-theme. A failed evaluation leaves the
        // previous theme in place.
        try { theme = (await web.EvaluateJavascriptAsync("document.documentElement.dataset.theme || ''")).ToString(); }
        catch (Exception) { }
    }

    /// <summary>
    /// One guard state shared by load events, the timer, the network monitor, probe results and
    /// retry.
    /// </summary>
    private readonly Core.OfflineGuard offline = new();
    // /healthz próba, átirányítás nélkül, 5 mp-es időkorláttal
    private static readonly HttpClient probe = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Carries out one guard action. A probe's result goes back to the guard, and the action it
    /// returns runs recursively. Callers discard the task, so exceptions are swallowed here.
    /// </summary>
    private async Task DoAsync(Core.OfflineGuard.Act act)
    {
        try
        {
            switch (act)
            {
                default: return;
                case Core.OfflineGuard.Act.ShowPage: ShowOfflinePage(); return;
                case Core.OfflineGuard.Act.LoadHub: PostOffline("loading"); web.LoadUri(Home); return;
                case Core.OfflineGuard.Act.Still: PostOffline("still"); return;
                case Core.OfflineGuard.Act.Probe:
                    PostOffline("checking");
                    int? status;
                    try
                    {
                        // Reading only the headers is enough for the status. Redirects are not
                        // followed, so a 3xx status is reported as is. A timeout or network error
                        // gives null.
                        using var response = await probe.GetAsync(Core.Machine.Hub + "/healthz", HttpCompletionOption.ResponseHeadersRead);
                        status = (int)response.StatusCode;
                    }
                    catch (Exception) { status = null; }
                    await DoAsync(offline.OnProbe(status));
                    return;
            }
        }
        catch (Exception) { }
    }

    private void PostOffline(string state)
    {
        // Offline status goes only to the offline page. It uses Post directly, because PostToHub
        // refuses while offline.
        if (!offline.Showing) return;
        Post(new JsonObject { ["kind"] = "solrevik-offline", ["state"] = state }.ToJsonString());
    }

    // ---- gép regisztrálása ----------------------------------------------

    private bool registering;
    /// <summary>
    /// Kept so the token in the page's reply can be matched to this machine.
    /// </summary>
    private string? machineId;

    public async Task TryRegisterAsync()
    {
        // Skips while a registration script is still waiting for its reply, while offline, or when
        // not on the hub.
        if (registering || offline.Showing || !IsHub(web.GetUri())) return;
        // Set before the pipe is asked, so a second hub load meanwhile skips. It is cleared when
        // there is nothing to register, by the next routed page message or by an exception.
        registering = true;
        try
        {
            var reply = await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "machine" }, 1500);
            // Stops if the pipe reports the machine as already registered or gives no machine id.
            if (reply["registered"]?.GetValue<bool>() == true || reply["machineId"]?.ToString() is not { } id) { registering = false; return; }
            machineId = id;
            await web.EvaluateJavascriptAsync(Core.Machine.RegisterScript(
                id, Environment.MachineName, Program.Os, Program.Version));
        }
        catch (Exception) { registering = false; }
    }

    private async Task OnMachineMessageAsync(string json)
    {
        // Every message that reaches here clears the flag, even one that carries no token.
        registering = false;
        // A token is taken only when a machine id was saved by TryRegisterAsync.
        if (machineId is null || Core.Machine.TokenFromMessage(json, machineId) is not { } token) return;
        try
        {
            await Core.Pipe.AskAsync(new JsonObject { ["cmd"] = "register", ["token"] = token }, 3000);
        }
        catch (Exception) { }
    }

    // ---- ablak ----------------------------------------------------------

    private void OnWindowAction(string action)
    {
        // Unknown action strings are ignored.
        switch (action)
        {
            case "minimize": Window.Minimize(); break;
            case "maximize":
                // Maximize toggles. Fullscreen is left first, before the maximized state is
                // changed.
                if (Window.IsFullscreen()) Window.Unfullscreen();
                else if (Window.IsMaximized()) Window.Unmaximize();
                else Window.Maximize();
                break;
            // Hides the window the same way as the close button.
            case "close": Window.SetVisible(false); break;
            case "menu": ShowMenu?.Invoke(lastPress.x, lastPress.y); break;
            case "fullscreen":
                if (Window.IsFullscreen()) Window.Unfullscreen(); else Window.Fullscreen();
                break;
            // Press coordinates are relative to the widget, so the surface transform is added. For
            // example, a press at (10, 20) with an offset of (5, 5) starts the move at (15, 25). A
            // recorded button of 0 is passed as 1.
            case "drag" when !Window.IsFullscreen() && lastPress.device is { } dev && Window.GetSurface() is Gdk.Toplevel top:
                Window.GetSurfaceTransform(out var ox, out var oy);
                top.BeginMove(dev, lastPress.button == 0 ? 1 : lastPress.button,
                    lastPress.x + ox, lastPress.y + oy, lastPress.stamp);
                break;
            case "retry": DoAsync(offline.OnRetry()); break;
        }
    }

    /// <summary>
    /// Maximized is reported as false while the window is fullscreen.
    /// </summary>
    private void SendWindowState() => Post(Core.WinShell.State(Window.IsMaximized() && !Window.IsFullscreen(), Window.IsFullscreen()));
}
