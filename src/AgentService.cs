/*
 * Runs the agent as a Windows service: it builds an AgentHost from callbacks defined here and
 * hands it to an Agent, which starts with a named-pipe server factory. CheckUpdateAsync fetches a
 * release manifest, and if a newer version exists it downloads and launches the installer on a
 * background task, guarded by a shared in-progress flag. EnsureSunshineAsync configures the
 * streaming host when its executable is present, rotating credentials only when needed. Protect
 * and CreatePipe apply the access rules for the state folder and the pipe, and Log appends to a
 * size-capped file.
 */
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using System.IO.Pipes;
using Solrevik.Core;

namespace Solrevik;

sealed class AgentService : ServiceBase
{
    static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solrevik", "agent.log");
    static readonly string UpdateDir = Path.Combine(AppContext.BaseDirectory, "update");
    static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solrevik", "state");
    static readonly string SunshineDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sunshine");

    Agent? agent;
    /// <summary>
    /// Download flag shared between callers and the background install task: 1 while a download
    /// runs, 0 otherwise.
    /// </summary>
    int downloading;
    string version = "0.0.0";

    public AgentService()
    {
        ServiceName = "SolrevikAgent";
    }

    protected override void OnStart(string[] args)
    {
        // Drops build metadata after '+', so "1.4.2+abc" becomes "1.4.2", a form Version.Parse
        // accepts in CheckUpdateAsync.
        version = Application.ProductVersion.Split('+')[0];
        var host = new AgentHost(
            version,
            Environment.MachineName,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            StateDir,
            Log,
            Protect,
            NetBirdClient.StatusAsync,
            CheckUpdateAsync,
            EnsureSunshineAsync,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Solrevik"),
            () => RunAsync("sc.exe", "start SunshineService"));
        agent = new Agent(host);
        agent.Start(
            (handle, ct) => Pipe.ServeAsync(CreatePipe, handle, ct));
    }

    protected override void OnStop() => agent?.Stop();

    private async Task<JsonObject> CheckUpdateAsync(HttpClient http, CancellationToken ct)
    {
        // A cheap pre-check that skips the network fetch while a download is running; it does not
        // claim the flag.
        if (Volatile.Read(ref downloading) == 1)
            return new JsonObject { ["state"] = "folyamatban", ["version"] = version };
        var json = await http.GetStringAsync(Update.ManifestUrl, ct);
        var update = Update.Newer(json, Version.Parse(version));
        if (update is null)
            return new JsonObject { ["state"] = "naprakesz", ["version"] = version };
        // Exchange atomically claims the flag, so when two callers both find an update, only the
        // one that sees 0 starts a download and the other reports in-progress.
        if (Interlocked.Exchange(ref downloading, 1) == 1)
            return new JsonObject { ["state"] = "folyamatban", ["version"] = version };
        Log($"új verzió: {update.Version}");
        // Not awaited: the caller gets the installing state right away. The caller's token still
        // flows into the download.
        _ = Task.Run(async () =>
        {
            try
            {
                var path = await Update.DownloadAsync(http, update, UpdateDir, ct);
                Log("telepítés: " + path);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/S")
                { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Log("frissítési hiba: " + ex.Message);
            }
            finally
            {
                // Cleared on success and failure alike, so a failed download does not block later
                // checks.
                Volatile.Write(ref downloading, 0);
            }
        });
        return new JsonObject
        {
            ["state"] = "telepites",
            ["version"] = version,
            ["latest"] = update.Version.ToString()
        };
    }

    static async Task EnsureSunshineAsync(Agent agent)
    {
        var exe = Path.Combine(SunshineDir, "sunshine.exe");
        var conf = Path.Combine(SunshineDir, "config", "sunshine.conf");
        // Without the executable the step is skipped silently, with no log entry.
        if (!File.Exists(exe)) return;
        try
        {
            await RunAsync("sc.exe", "config SunshineService start= auto");
            await RunAsync("sc.exe", "start SunshineService");
            // A missing config file is treated as empty text, which ApplySettings then builds on.
            var current = File.Exists(conf) ? File.ReadAllText(conf) : "";
            // New credentials are generated only when a saved password exists and the config lacks
            // the settings, or when no saved password exists.
            if (agent.HasSunshinePassword && Remote.HasSettings(current))
                return;
            var wanted = Remote.ApplySettings(current);
            var pw = Remote.NewPassword();
            // Credentials are set before the config is written and the password is saved, then the
            // service is restarted with a three-second gap to load both.
            if (await RunAsync(exe, $"--creds {Remote.SunshineUser} {pw}", SunshineDir) != 0)
                throw new InvalidOperationException("sunshine --creds: sikertelen");
            Directory.CreateDirectory(Path.GetDirectoryName(conf)!);
            File.WriteAllText(conf, wanted);
            agent.SaveSunshinePassword(pw);
            await RunAsync("sc.exe", "stop SunshineService");
            await Task.Delay(3000);
            await RunAsync("sc.exe", "start SunshineService");
            Log("Sunshine beállítva");
        }
        catch (Exception ex)
        {
            // Every failure, including a RunAsync timeout, is logged and swallowed, so the caller
            // never sees an exception.
            Log("Sunshine-beállítás hiba: " + ex.Message);
        }
    }

    static async Task<int> RunAsync(string exe, string args, string? cwd = null)
    {
        using var p = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(exe, args)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd ?? "" })!;
        // If the process runs past 60 seconds, WaitForExitAsync throws OperationCanceledException
        // and the process keeps running. The exit code is returned to the caller.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await p.WaitForExitAsync(cts.Token);
        return p.ExitCode;
    }

    static void Protect(string stateDir)
    {
        var security = new DirectorySecurity();
        // Turns off inheritance and drops inherited rules, so only the two rules added below
        // apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        var dir = new DirectoryInfo(stateDir);
        // A new folder is created with the rules already applied. An existing folder has its
        // access list replaced.
        if (!dir.Exists) dir.Create(security);
        else dir.SetAccessControl(security);
    }

    static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        // SYSTEM gets full control, and any authenticated user may read and write but not change
        // the pipe's security.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        // Allowing the maximum instance count lets several clients connect at once. The zero
        // buffer sizes leave the system defaults in place.
        return NamedPipeServerStreamAcl.Create(
            Pipe.Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security, HandleInheritability.None);
    }

    static void Log(string msg)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            // Rotation simply deletes the log once it passes 1,000,000 bytes, so older entries are
            // lost.
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 1_000_000)
                File.Delete(LogFile);
            File.AppendAllText(LogFile, $"{DateTimeOffset.Now:o} {msg}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
