/*
 * Runs as a long-lived root agent that serves requests on a Unix pipe and keeps the Solrevik
 * packages, the Sunshine capture capability and the NetBird management address in place. Run
 * passes the logging, directory-protection, status, update-check and preparation callbacks to an
 * AgentHost, starts the pipe server and blocks until SIGTERM or Ctrl+C. CheckUpdateAsync and
 * PrepareAsync both go through EnsureSetupAsync first, which installs missing packages, sets the
 * file capability and retargets NetBird. All external work goes through RunAsync, which runs the
 * process with a timeout and kills the process tree when it is cancelled.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Solrevik.Core;

namespace Solrevik;

/// <summary>The agent mode of the Linux executable: it serves the pipe, prepares
/// the components and checks for updates. The pipe is world-accessible because
/// the agent runs as root while the desktop user talks to it.</summary>
internal static class LinuxAgent {
    /// <summary>Store packages the component manages: name, and the binary whose
    /// presence means "already installed". A check of the package itself wastes a
    /// dnf call per component per start.</summary>
    private static readonly (string Name, string Marker)[] Packages = {
        ("netbird", "/usr/bin/netbird"),
        ("Sunshine", SunshineExe),
        ("solrevik-moonlight", Moonlight.Exe),
    };
    /// <summary>
    /// Holds the desktop-installed marker and is restricted to the owner by Protect before that
    /// marker is written.
    /// </summary>
    private const string StateDir = "/var/lib/solrevik";
    private const string Repo = "solrevik";
    /// <summary>The Sunshine binary.</summary>
    private const string SunshineExe = "/usr/bin/sunshine";

    /// <summary>The executable's agent mode: serve the pipe until SIGTERM or Ctrl+C.</summary>
    public static int Run(string version) {
        Agent agent = new(new AgentHost(
            version, Environment.MachineName, Os(), StateDir,
            Log, Protect, NetBirdClient.StatusAsync, CheckUpdateAsync,
            PrepareAsync, "/run/solrevik", null));
        // The socket's parent directory must exist before ServeUnixAsync can bind the pipe name.
        Directory.CreateDirectory(Path.GetDirectoryName(Pipe.Name)!);
        // The mode grants read and write to owner, group and others (0666), so a desktop user's
        // process can connect to the root agent.
        agent.Start((handle, ct) => Pipe.ServeUnixAsync(
            Pipe.Name, UnixFileMode.UserRead | UnixFileMode.UserWrite
                | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite, handle, ct));
        using ManualResetEventSlim done = new();
        using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => {
            // Cancelling the default SIGTERM handling keeps the process alive until agent.Stop has
            // run below.
            c.Cancel = true;
            done.Set();
        });
        Console.CancelKeyPress += (_, e) => {
            // Keeps Ctrl+C from killing the process at once, so shutdown follows the same path as
            // SIGTERM.
            e.Cancel = true;
            done.Set();
        };
        // Blocks the calling thread until either handler sets the event.
        done.Wait();
        agent.Stop();
        return 0;
    }

    /// <summary>The OS description from os-release, "Linux" if unreadable.</summary>
    internal static string Os() {
        // Only an IOException falls back to "Linux". Other exceptions from reading os-release
        // propagate to the caller.
        try { return LinuxShell.OsName(File.ReadAllText("/etc/os-release")); }
        catch (IOException) { return "Linux"; }
    }

    private static void Log(string msg) => Console.WriteLine(msg);

    private static void Protect(string dir) {
        Directory.CreateDirectory(dir);
        // Sets the mode to 0700 on every call, so a directory that already existed is also
        // tightened.
        File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>dnf against the Solrevik repo alone. A possible upgrade is installed
    /// through a transient systemd unit, so systemd owns the process and the agent
    /// may stop meanwhile. dnf exit codes: 0 up-to-date, 100 upgrades, else error.</summary>
    private static async Task<JsonObject> CheckUpdateAsync(HttpClient _, CancellationToken ct) {
        // Runs setup first, so missing packages are installed before the repo is checked for
        // upgrades. Setup failures are only logged there, so the check still runs.
        await EnsureSetupAsync(ct);
        // ToString(3) gives major.minor.build, for example "1.4.2".
        string version = typeof(LinuxAgent).Assembly.GetName().Version!.ToString(3);
        (int check, string checkOut) = await RunAsync("dnf", new[] {
            "-q", "check-upgrade", "--refresh", "--repo=" + Repo }, TimeSpan.FromMinutes(5), ct);
        // dnf exits with 0 when nothing in the repo is newer.
        if (check == 0)
            return new JsonObject { ["state"] = "naprakesz", ["version"] = version };
        IReadOnlyList<(string Name, string Evr)> ups = LinuxShell.Upgrades(checkOut);
        // Any code other than 100 is an error. So is a 100 whose output parses to no packages. The
        // message carries the exit code and the last output line.
        if (check != 100 || ups.Count == 0)
            throw new InvalidOperationException(
                $"dnf check-upgrade: {check} {checkOut.Trim().Split('\n')[^1]}");

        string unit = $"solrevik-update-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        Log($"frissítés: {string.Join(", ", ups.Select(u => u.Name + " " + u.Evr))} ({unit})");
        // Only the packages just reported as upgradable.
        // There is no --wait, so systemd-run returns as soon as the unit starts. That is why 30
        // seconds is enough, and the agent may be stopped by the upgrade it started.
        List<string> args = new() { "--unit", unit, "--collect", "--quiet",
            "dnf", "-y", "-q", "upgrade" };
        args.AddRange(ups.Select(u => u.Name));
        (int code, string output) = await RunAsync("systemd-run", args,
            TimeSpan.FromSeconds(30), ct);
        if (code != 0) throw new InvalidOperationException("systemd-run: " + output.Trim());
        // When the solrevik package is not in the list, FirstOrDefault returns a default tuple
        // whose Evr is null.
        string evr = ups.FirstOrDefault(u => u.Name == Repo).Evr;
        // The version part of the EVR, without epoch and release.
        string latest = evr is null ? version : evr.Split(':')[^1].Split('-')[0];
        return new JsonObject { ["state"] = "telepites", ["version"] = version,
            ["latest"] = latest };
    }

    /// <summary>
    /// Preparation is cancelled through the agent's Stopping token.
    /// </summary>
    private static Task PrepareAsync(Agent agent) => EnsureSetupAsync(agent.Stopping);

    private static async Task EnsureSetupAsync(CancellationToken ct) {
        // Every failure except cancellation is logged and swallowed, so neither the update check
        // nor preparation fails because of setup.
        try {
        // One batched install for the missing pieces from the Solrevik repo.
        // Presence by binary path, not dnf queries.
        string[] missing = Packages.Where(p => !File.Exists(p.Marker))
            .Select(p => p.Name).ToArray();
        // Missing packages are found by their marker binaries, not by dnf queries.
        if (missing.Length > 0) {
            Log("telepítés a Solrevik-tárolóból: " + string.Join(", ", missing));
            List<string> args = new() { "--unit", $"solrevik-install-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                "--collect", "--wait", "--quiet", "dnf", "-y", "-q", "install" };
            args.AddRange(missing);
            // --wait makes this await the whole install. The exit code is ignored: a failed
            // package keeps its marker missing and is retried on the next call.
            await RunAsync("systemd-run", args, TimeSpan.FromMinutes(15), ct);
        }
        await EnsureNewAppAsync(ct);
        // Sunshine needs CAP_SYS_ADMIN for screen capture on Wayland. A file
        // capability does not survive a package update, so set it whenever missing.
        if (File.Exists(SunshineExe) && !(await RunAsync("getcap", new[] { SunshineExe },
                TimeSpan.FromSeconds(10), ct)).Out.Contains("cap_sys_admin")) {
            (int code, string setOut) = await RunAsync("setcap",
                new[] { "cap_sys_admin+p", SunshineExe }, TimeSpan.FromSeconds(10), ct);
            Log(code == 0 ? "Sunshine: cap_sys_admin beállítva (képernyő-átvitel Waylanden)"
                : "Sunshine setcap: " + setOut.Trim());
        }
        // Without the binary there is nothing to retarget, so the method returns early.
        if (!File.Exists("/usr/bin/netbird")) { Log("a NetBird nincs telepítve"); return; }
        NbStatus status = await NetBirdClient.StatusAsync();
        // An empty management address or one that is already the company's leaves NetBird
        // untouched.
        if (status.Management.Length == 0 || NetBird.IsCompany(status.Management)) return;
        // Points elsewhere - retarget to the company management server.
        const string target = "https://netbird.corp.example:443";
        Log($"NetBird: a management-cím {status.Management} → {target}");
        // `down` first so `login` re-enrolls. Non-interactive, so no browser opens;
        // a login that times out still leaves the new URL stored.
        await RunAsync("/usr/bin/netbird", new[] { "down" }, TimeSpan.FromSeconds(30), ct);
        // Only the login's own 20-second timeout is swallowed, and RunAsync has already killed it
        // by then. A cancellation of ct propagates instead.
        try {
            await RunAsync("/usr/bin/netbird", new[] {
                "login", "--management-url", target, "--no-browser" }, TimeSpan.FromSeconds(20), ct);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        // Status is read again, so the log reports the stored address rather than assuming the
        // login worked.
        NbStatus after = await NetBirdClient.StatusAsync();
        Log(NetBird.IsCompany(after.Management)
            ? "NetBird: céges management-cím beállítva"
            : "NetBird: a cím nem változott (" + after.Management + ")");
        } catch (Exception e) when (e is not OperationCanceledException)
            { Log("NetBird-előkészítés hiba: " + e.Message); }
    }

    /// <summary>Installs solrevik-desktop from the same repo when the bridge asks
    /// for it, and records once it is really present.</summary>
    private static async Task EnsureNewAppAsync(CancellationToken ct) {
        // Its presence is one of the two inputs that decide whether solrevik-desktop is installed.
        string marker = Path.Combine(StateDir, "desktop-installed");
        if (Bridge.ShouldInstall(File.Exists(Bridge.LinuxExe),
                File.Exists(marker)))
        {
            Log("telepítés a Solrevik-tárolóból: solrevik-desktop");
            (int code, string installOut) = await RunAsync(
                "systemd-run", new[] { "--unit", $"solrevik-desktop-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}",
                    "--collect", "--wait", "--quiet", "dnf", "-y", "-q",
                    "--refresh", "install", "solrevik-desktop" },
                TimeSpan.FromMinutes(15), ct);
            // A failed install is logged, not thrown, so the rest of setup still runs.
            if (code != 0)
                Log($"solrevik-desktop telepítése nem sikerült ({code}) {installOut.Trim()}");
        }
        // Mark only after confirming the client is really there.
        if (Bridge.Active && File.Exists(Bridge.LinuxExe) && !File.Exists(marker)) {
            // Creates StateDir and limits it to root before the marker is written. The marker is
            // written only when the binary actually exists.
            Protect(StateDir);
            File.WriteAllText(marker, "1");
        }
    }

    private static async Task<(int Code, string Out)> RunAsync(
        string exe, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct) {
        // ArgumentList passes each argument unquoted and unsplit. No shell is involved.
        ProcessStartInfo start = new(exe) { UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) start.ArgumentList.Add(a);
        using Process p = Process.Start(start)!;
        // Both streams are read before waiting, so a child that fills a pipe buffer cannot stall
        // while the exit is awaited.
        Task<string> output = p.StandardOutput.ReadToEndAsync(ct);
        Task<string> error = p.StandardError.ReadToEndAsync(ct);
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the wait on either the caller's cancellation or the timeout.
        cts.CancelAfter(timeout);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) {
            // InvalidOperationException means the process had already exited, so there is nothing
            // to kill.
            try { p.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            // Callers tell a timeout from a shutdown by checking their own token.
            throw;
        }
        string o = await output;
        int code = p.ExitCode;
        // Stdout is returned when it has content. Stderr is returned only when stdout is empty.
        return (code, o.Length > 0 ? o : await error);
    }
}
