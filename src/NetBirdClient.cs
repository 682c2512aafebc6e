/*
 * Runs the locally installed netbird command-line tool as a child process without a shell, and
 * turns its output into status, network list, auto-connect setting, menu-command results and a
 * debug bundle path, with parsing done by the NetBird helper. The executable is looked up again on
 * every call. CliAsync passes arguments as a list and returns stdout followed by stderr. RunAsync
 * takes one argument string and returns stdout, or stderr only when stdout is empty. Both wait
 * through WaitAsync and kill the child on timeout.
 */
using Solrevik.Core;
using System.Diagnostics;

namespace Solrevik;

/// <summary>A helyi NetBird parancssoros kliens hívásai. Ha nincs telepítve, Missing állapotot ad.
/// Sosem hívunk shellt.</summary>
public static class NetBirdClient
{
    /// <summary>
    /// Evaluated on every access, so installing or removing the tool takes effect without a
    /// restart; null means it was not found.
    /// </summary>
    private static string? Exe => OperatingSystem.IsWindows()
        ? NetBird.FindExe(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppContext.BaseDirectory)
        : File.Exists("/usr/bin/netbird") ? "/usr/bin/netbird" : null;

    public static async Task<NbStatus> StatusAsync()
    {
        var exe = Exe;
        if (exe == null) return new(NbState.Missing);
        try
        {
            // The exit code is ignored and the output is parsed anyway; a timeout or parse error
            // becomes an Error status with the exception message.
            var (_, json) = await RunAsync(exe, "status --json", TimeSpan.FromSeconds(8));
            return NetBird.ParseStatus(json);
        }
        catch (Exception e) { return new(NbState.Error, Error: e.Message); }
    }

    public static async Task<IReadOnlyList<NbNetwork>> NetworksAsync()
    {
        try
        {
            // Any failure, including a missing tool (CliAsync throws), gives an empty list.
            var (_, output) = await CliAsync(["networks", "list"], TimeSpan.FromSeconds(8));
            return NetBird.ParseNetworks(output);
        }
        catch (Exception) { return []; }
    }

    // null = nem lehet kideríteni.
    public static async Task<bool?> AutoConnectAsync()
    {
        try
        {
            var (_, output) = await CliAsync(["debug", "config"], TimeSpan.FromSeconds(8));
            return NetBird.AutoConnect(output);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Egy menüparancs lépéseit futtatja. null, ha sikerült; különben a hibás lépés
    /// kimenetének utolsó sora.</summary>
    public static async Task<string?> RunMenuCommandAsync(string command, IReadOnlyList<NbNetwork> nets)
    {
        var steps = NetBirdMenu.CliSteps(command, nets);
        // Returned as text so callers see it as a failure, since null means success.
        if (steps == null) return "ismeretlen parancs";
        foreach (var args in steps)
        {
            var (code, output) = await CliAsync(args, TimeSpan.FromSeconds(30));
            // Stops at the first failing step and later steps do not run; for output "a\nb\n" the
            // result is "b".
            if (code != 0) return output.Trim().Split('\n')[^1];
        }
        return null;
    }

    // -------- diagnosztika (`netbird debug bundle`) --------

    /// <summary>Anonimizált diagnosztikai csomagot készít, és a csomag helyét adja vissza.</summary>
    public static async Task<string> DebugBundleAsync()
    {
        var (code, output) = await CliAsync(["debug", "bundle", "--anonymize"], TimeSpan.FromMinutes(3));
        // Throws when no path is found; the message is the tool's output unless the exit code was
        // 0.
        return NetBird.BundlePath(output) ?? throw new InvalidOperationException(code == 0 ? "a NetBird nem adta meg a csomag helyét" : output.Trim());
    }

    private static async Task<(int Code, string Out)> CliAsync(string[] args, TimeSpan timeout)
    {
        var exe = Exe ?? throw new InvalidOperationException("a NetBird nincs telepítve");
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Both streams are read before waiting, so a child that fills one pipe buffer cannot stall
        // while the wait runs.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!await WaitAsync(p, timeout))
        {
            // Kill may throw if the process exited between the timeout and this call.
            try { p.Kill(); } catch (InvalidOperationException) { }
            throw new TimeoutException("a NetBird nem válaszolt");
        }
        var stdout = await output;
        // Stderr is appended directly after stdout, with no separator.
        return (p.ExitCode, stdout.Length > 0 ? stdout + await error : await error);
    }

    /// <summary>Lebontja a NetBird-kapcsolatot.</summary>
    public static async Task DownAsync()
    {
        // Does nothing when the tool is missing; the output and exit code are ignored, but a
        // timeout still throws.
        if (Exe is { } exe) await RunAsync(exe, "down", TimeSpan.FromSeconds(30));
    }

    /// <summary>Felhozza a kapcsolatot, a bejelentkezési URL-t a login hívásnak adja át. true = felhozta.</summary>
    public static async Task<bool> UpAsync(Action<string> login, CancellationToken cancel)
    {
        var exe = Exe;
        if (exe == null) return false;
        using var p = Start(exe, OperatingSystem.IsWindows()
            ? "up --management-url https://netbird.corp.example:443 --no-browser" : "up --no-browser");
        var connected = false;
        // Reads stdout line by line on a pool thread, so login may run off the UI thread and more
        // than once; connected is read only after this task finishes.
        var reading = Task.Run(async () =>
        {
            while (await p.StandardOutput.ReadLineAsync() is { } line)
            {
                if (NetBird.LoginUrl(line) is { } url) login(url);
                var l = line.Trim();
                if (l == "Connected" || l == "Already connected") connected = true;
            }
        });
        // On timeout or cancellation the process is killed and awaited, so the reader reaches end
        // of stream and finishes.
        if (!await WaitAsync(p, TimeSpan.FromMinutes(5), cancel))
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            await p.WaitForExitAsync();
        }
        await reading;
        // Success means a connected line was seen, or the tool exited with code 0 without being
        // cancelled.
        return connected || (!cancel.IsCancellationRequested && p.ExitCode == 0);
    }

    private static Process Start(string exe, string args) => Process.Start(new ProcessStartInfo(exe, args)
    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;

    private static async Task<(int, string)> RunAsync(string exe, string args, TimeSpan timeout)
    {
        using var p = Start(exe, args);
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!await WaitAsync(p, timeout))
        {
            try { p.Kill(); } catch (InvalidOperationException) { }
            throw new TimeoutException("a NetBird nem válaszolt");
        }
        var stdout = await output;
        return (p.ExitCode, stdout.Length > 0 ? stdout : await error);
    }

    private static async Task<bool> WaitAsync(Process p, TimeSpan timeout, CancellationToken cancel = default)
    {
        // The linked source ends the wait on either the caller's token or the timeout, and both
        // give false; the process itself is not stopped here.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        cts.CancelAfter(timeout);
        try
        {
            await p.WaitForExitAsync(cts.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
