/*
 * Hosts the hub web app in a WebView2 window whose title bar is drawn by the page. The page sends
 * window commands, help messages and registration results as web messages, and the form posts back
 * window state and idle time. Navigation results, a retry timer and network-availability events
 * all go to an OfflineGuard, and DoAsync carries out the action it returns: show a local offline
 * page, probe a health endpoint, or reload the hub. After a successful hub load the form asks a
 * local pipe whether the machine is registered. If it is not, it runs a registration script and
 * forwards the token the page posts back to the pipe.
 */
using Solrevik.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Solrevik;

/// <summary>A hub beágyazva, saját címsorral: az ablakkezelő utasításokat a hub üzenetben küldi.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Machine.Hub is compared with location.origin in the injected script, so it is a bare origin,
    /// and the trailing slash makes every StartsWith check match only pages on that origin, not a
    /// longer host name that begins with the same text.
    /// </summary>
    private const string Home = Machine.Hub + "/";
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly System.Windows.Forms.Timer idleTimer = new() { Interval = 15000 };
    private readonly OfflineGuard offline = new();
    private readonly System.Windows.Forms.Timer offlineTimer = new() { Interval = Offline.RetryMs };
    /// <summary>
    /// Redirects are off so the probe reports the hub's own status code rather than a redirect
    /// target's, and the 5 s timeout bounds each probe; one client is shared by all instances.
    /// </summary>
    private static readonly HttpClient probe = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Holds each navigation's URI from start to completion, keyed by NavigationId, because the
    /// completion handler reads the URI only from here; entries are removed on completion so the
    /// map does not grow.
    /// </summary>
    private readonly Dictionary<ulong, string> navUris = new();
    public bool AllowClose;
    public ContextMenuStrip? AppMenu;
    /// <summary>A hub súgóüzenetei.</summary>
    public event Action<WinShell.HelpMsg>? HelpMessage;
    /// <summary>
    /// Caches the single initialization task so WarmupAsync and OnLoad never run InitAsync twice.
    /// </summary>
    private Task? init;
    /// <summary>
    /// Blocks a second registration script while one is waiting for the hub's answer.
    /// </summary>
    private bool registering;
    private string? machineId;
    private bool fullScreen;
    private FormWindowState beforeFull;

    public MainForm()
    {
        Text = "Solrevik";
        Icon = TrayContext.AppIcon;
        ClientSize = new(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
    }

    /// <summary>Előre létrehozza az ablakot és elindítja a hub betöltését, hogy megnyitáskor már
    /// kész legyen.</summary>
    public Task WarmupAsync()
    {
        // Reading the handles creates the form and WebView2 windows, so initialization can start
        // before the form is ever shown.
        _ = Handle;
        _ = web.Handle;
        return init ??= InitAsync();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        WarmupAsync();
    }

    private async Task InitAsync()
    {
        // When the runtime is missing no handlers are attached and CoreWebView2 stays null, so
        // DoAsync, PostToHub and TryRegisterAsync all return early afterwards.
        try { await web.EnsureCoreWebView2Async(await WebEnv.GetAsync()); }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
        {
            MessageBox.Show("Hiányzik a Microsoft Edge WebView2 futtatókörnyezet. Telepítsd a Windows Update-ből vagy a microsoft.com-ról, majd indítsd újra a Geomegát.", "Solrevik");
            return;
        }
        var core = web.CoreWebView2;
        core.Settings.IsNonClientRegionSupportEnabled = true;
        // Sets the global flag only in top-level documents of the hub origin; frames and other
        // origins never get it.
        await core.AddScriptToExecuteOnDocumentCreatedAsync($"if (window.top === window && location.origin === '{Machine.Hub}') window.__solrevikWin = 1;");
        // A külső linkek a gép böngészőjében nyílnak meg.
        core.NewWindowRequested += (_, e) =>
        {
            if (Links.OpensExternally(e.Uri)) { e.Handled = true; OpenExternal(e.Uri); }
        };
        core.NavigationStarting += (_, e) =>
        {
            // A cancelled navigation is never recorded, so only navigations that proceed have an
            // entry in navUris.
            if (Links.OpensExternally(e.Uri)) { e.Cancel = true; OpenExternal(e.Uri); return; }
            navUris[e.NavigationId] = e.Uri;
        };
        core.NavigationCompleted += async (_, e) =>
        {
            // If no entry was recorded, uri comes out null and Classify receives null.
            navUris.Remove(e.NavigationId, out var uri);
            var nav = Offline.Classify(uri, e.IsSuccess, (int)e.HttpStatusCode, e.WebErrorStatus.ToString());
            await DoAsync(offline.OnNavigation(nav));
            // While the offline page shows, a successful load only refreshes the window state so
            // its title bar buttons match; registration is tried only after a successful load when
            // not offline.
            if (offline.Showing) { if (e.IsSuccess) SendWindowState(); }
            else if (e.IsSuccess) await TryRegisterAsync();
        };
        core.WebMessageReceived += async (_, e) =>
        {
            // The offline page comes from NavigateToString, so its messages have a non-http
            // Source; in that state only window actions such as retry are accepted from it.
            if (offline.Showing && !e.Source.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (WinShell.Action(e.WebMessageAsJson) is { } a) OnWindowAction(a);
                return;
            }
            // Anything not from the hub is ignored; the parsers are tried in order help, window
            // action, machine message, and the first match wins.
            if (!e.Source.StartsWith(Home, StringComparison.Ordinal)) return;
            if (WinShell.Help(e.WebMessageAsJson) is { } help) { HelpMessage?.Invoke(help); return; }
            if (WinShell.Action(e.WebMessageAsJson) is { } act) { OnWindowAction(act); return; }
            await OnMachineMessageAsync(e.Source, e.WebMessageAsJson);
        };
        web.Source = new(Home);
        // A tétlenségi időt rendszeresen elküldi a hubnak.
        idleTimer.Tick += (_, _) =>
        {
            // Idle time is posted only while the view is on the hub and the system can report it.
            if (web.CoreWebView2 is { } c && (web.Source?.AbsoluteUri.StartsWith(Home, StringComparison.Ordinal) ?? false) && Native.IdleMs() is { } ms)
                c.PostWebMessageAsJson(WinShell.Idle(ms));
        };
        idleTimer.Start();
        offlineTimer.Tick += async (_, _) => await DoAsync(offline.OnTick(NetworkInterface.GetIsNetworkAvailable()));
        offlineTimer.Start();
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            // The event is raised off the UI thread, so the work is marshalled with BeginInvoke,
            // and it is skipped once the form has no handle or is disposed.
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(async () => await DoAsync(offline.OnNetwork(e.IsAvailable)));
        };
    }

    // ---------- Kapcsolat nélküli felület ----------

    private async Task DoAsync(OfflineGuard.Act act)
    {
        // Every exception is swallowed, because this runs from event handlers and untracked calls
        // where nothing would observe it.
        try
        {
            var core = web.CoreWebView2;
            if (core == null) return;
            switch (act)
            {
                case OfflineGuard.Act.ShowPage:
                    // The offline page gets the theme from the hub's cookie so it looks the same;
                    // the theme is null when the cookie is absent.
                    core.NavigateToString(Offline.Page(await ThemeAsync(core)));
                    break;
                case OfflineGuard.Act.LoadHub:
                    // Posted before navigating, since the offline page that receives it is
                    // replaced once the hub starts loading.
                    PostOffline(core, "loading");
                    core.Navigate(Home);
                    break;
                case OfflineGuard.Act.Still:
                    PostOffline(core, "still");
                    break;
                case OfflineGuard.Act.Probe:
                    PostOffline(core, "checking");
                    int? code;
                    // Only the status code is needed, so the call returns after the headers; any
                    // failure, including the timeout, gives null.
                    try { using var r = await probe.GetAsync(Machine.Hub + "/healthz", HttpCompletionOption.ResponseHeadersRead); code = (int)r.StatusCode; }
                    catch (Exception) { code = null; }
                    // The guard's answer to the probe is carried out right away by a nested
                    // DoAsync.
                    await DoAsync(offline.OnProbe(code));
                    break;
            }
        }
        catch (Exception) { }
    }

    private void PostOffline(CoreWebView2 core, string state)
    {
        if (offline.Showing) core.PostWebMessageAsJson(new JsonObject { ["kind"] = "solrevik-offline", ["state"] = state }.ToJsonString());
    }

    /// <summary>A hubon választott téma, a hub sütijéből.</summary>
    private static async Task<string?> ThemeAsync(CoreWebView2 core)
    {
        try { return (await core.CookieManager.GetCookiesAsync(Home)).FirstOrDefault(c => c.Name == "solrevik_theme")?.Value; }
        catch (Exception) { return null; }
    }

    /// <summary>Üzenet a hubnak. False, ha épp nincs betöltve a hub.</summary>
    public bool PostToHub(string json)
    {
        var core = web.CoreWebView2;
        // Comparing with true treats a null Source as not on the hub.
        if (core == null || web.Source?.AbsoluteUri.StartsWith(Home, StringComparison.Ordinal) != true) return false;
        core.PostWebMessageAsJson(json);
        return true;
    }

    /// <summary>Kezelt gép regisztrációja, hogy legyen tokenje.</summary>
    public async Task TryRegisterAsync()
    {
        if (registering || web.CoreWebView2 is not { } core || !web.Source.AbsoluteUri.StartsWith(Home, StringComparison.Ordinal)) return;
        try
        {
            var r = await Pipe.AskAsync(new JsonObject { ["cmd"] = "machine" }, 1500);
            // Stops when the pipe reports the machine as registered or gives no machine id; the
            // pipe gets 1500 ms to answer.
            if (r["registered"]?.GetValue<bool>() == true || r["machineId"]?.GetValue<string>() is not { } id) return;
            machineId = id;
            // Cleared again when the hub sends a non-window message or when the pipe or script
            // call throws.
            registering = true;
            // The version is cut at '+', so "1.2.3+abc" is sent as "1.2.3".
            await core.ExecuteScriptAsync(Machine.RegisterScript(id, Environment.MachineName, RuntimeInformation.OSDescription, Application.ProductVersion.Split('+')[0]));
        }
        catch (Exception) { registering = false; }
    }

    private async Task OnMachineMessageAsync(string source, string json)
    {
        if (!source.StartsWith(Home, StringComparison.Ordinal)) return;
        // Any hub message reaching this point ends the pending registration, even one that carries
        // no token.
        registering = false;
        // A token is looked for only after a registration attempt has stored the machine id it
        // must match.
        if (machineId == null || Machine.TokenFromMessage(json, machineId) is not { } token) return;
        try { await Pipe.AskAsync(new JsonObject { ["cmd"] = "register", ["token"] = token }, 3000); }
        catch (Exception) { }
    }

    /// <summary>A hub címsorának ablak-utasításai. A "close" nem bezár, csak elrejt.</summary>
    private void OnWindowAction(string action)
    {
        switch (action)
        {
            case "minimize": WindowState = FormWindowState.Minimized; break;
            case "maximize":
                // In full screen the maximize button leaves full screen instead of toggling the
                // maximized state.
                if (fullScreen) ToggleFullScreen();
                else WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            case "close": Hide(); break;
            case "menu": AppMenu?.Show(Cursor.Position); break;
            case "fullscreen": ToggleFullScreen(); break;
            case "drag":
                if (fullScreen) break;
                Native.ReleaseCapture();
                // Releasing capture and sending a caption click makes Windows start a normal
                // title-bar drag from the current cursor position.
                Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, Native.HTCAPTION, 0);
                break;
            case "retry": DoAsync(offline.OnRetry()); break;
        }
    }

    /// <summary>Teljes képernyő be/ki: keret nélkül, maximalizálva; kilépéskor visszaáll az előző
    /// ablakállapot.</summary>
    private void ToggleFullScreen()
    {
        fullScreen = !fullScreen;
        if (fullScreen)
        {
            beforeFull = WindowState;
            // Going through Normal makes the later Maximized assignment take effect even if the
            // window was already maximized, so it is maximized again without a border.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = beforeFull;
        }
        SendWindowState();
    }

    private void SendWindowState()
    {
        if (web.CoreWebView2 is { } core)
            core.PostWebMessageAsJson(WinShell.State(WindowState == FormWindowState.Maximized && !fullScreen, fullScreen));
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        SendWindowState();
    }

    protected override void WndProc(ref Message m)
    {
        // With a nonzero wParam the first rectangle is the proposed window rectangle, and default
        // processing turns it into the client area. Restoring its original top drops the standard
        // caption while the side and bottom frames stay. A maximized window extends past the
        // screen edge by the frame thickness, so its top is pushed down by that much. Full screen
        // has no border and uses default processing.
        if (m.Msg == Native.WM_NCCALCSIZE && m.WParam != nint.Zero && !fullScreen)
        {
            var top = Marshal.PtrToStructure<Native.RECT>(m.LParam).Top;
            base.WndProc(ref m);
            var rc = Marshal.PtrToStructure<Native.RECT>(m.LParam);
            rc.Top = top + (WindowState == FormWindowState.Maximized ? Native.FrameThickness() : 0);
            Marshal.StructureToPtr(rc, m.LParam, false);
            // Zero makes Windows use the adjusted rectangle as the client area.
            m.Result = 0;
            return;
        }
        base.WndProc(ref m);
    }

    private static void OpenExternal(string uri) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user is turned into hiding; other close reasons such as shutdown go
        // through.
        if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }
}

internal static class Native
{
    public const int WM_NCCALCSIZE = 0x0083;
    public const int WM_NCLBUTTONDOWN = 0x00A1;
    public const int HTCAPTION = 2;
    private const int SM_CYSIZEFRAME = 33;
    private const int SM_CXPADDEDBORDER = 92;

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")] public static extern bool ReleaseCapture();
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] public static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")] private static extern int GetSystemMetrics(int index);

    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint cbSize, dwTime; }

    /// <summary>Mióta nem volt billentyű vagy egérmozgás, ms-ben; null, ha nem kérdezhető.</summary>
    public static long? IdleMs()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return null;
        // The difference is taken modulo 2^32, so it survives the tick counter wrapping: dwTime
        // 4294967290 and TickCount 10 give 16 ms.
        return (uint)(Environment.TickCount - info.dwTime);
    }

    [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    // A maximalizált ablak kereteinek vastagsága.
    public static int FrameThickness() => GetSystemMetrics(SM_CYSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
}
