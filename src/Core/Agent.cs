/*
 * Holds the machine's persisted identity and hub token, answers named requests through a handler
 * map, and runs background loops for update checks, hub reports and commands. Start loads state
 * from the wrapper's state directory, builds the handlers, and launches the server together with
 * the loops into `loops`, all sharing the `stop` token; Stop cancels that token and waits briefly.
 * Hub calls go through HubAsync with the stored bearer token, and a 401 on a report clears that
 * token. A help request is kept as a HelpState in help.json; ending it closes the running app and
 * unpairs the recorded client names through the local API.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

// A központi kezelő: a gép "agya". Egy, minden platformon közös példány – a
// felülettől jövő kérésektől és a háttérfeladatoktól (jelentés, frissítés)
// kapja a hívásokat. Ami platformfüggő, azt a burkolón (AgentHost) keresztül
// kéri, például a frissítés ellenőrzését vagy a NetBird állapotát.
public sealed partial class Agent
{
    /// <summary>
    /// Platform wrapper supplying the directories, logging, version, machine details, update check
    /// and NetBird status used here.
    /// </summary>
    private readonly AgentHost host;

    /// <summary>
    /// Cancelling this ends every loop and aborts in-flight HubAsync, SunshineAsync and update
    /// calls, which all pass its token.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Binary gate for update checks; CheckUpdateAsync takes it with zero wait, so a second
    /// concurrent check reports "folyamatban" instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim updating = new(1, 1);
    /// <summary>
    /// Shared with the wrapper through Http and handed to host.CheckUpdate; the constructor adds
    /// the version User-Agent to it.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(15) };

    // A helyben futó Sunshine saját aláírású tanúsítványt használ; ezt csak
    // a localhost címre fogadjuk el.
    private readonly HttpClient sunshine = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = (m, _, _, _) => m.RequestUri?.Host == "localhost",
    })
    { Timeout = TimeSpan.FromSeconds(15) };

    // A jelentő ciklus ébresztése: regisztrációkor azonnal jelentünk, nem
    // várjuk meg a rendes ritmust.
    private readonly SemaphoreSlim reportNow = new(0, 1);

    /// <summary>
    /// All three paths are fixed in the constructor under host.StateDir.
    /// </summary>
    private readonly string stateFile;
    private readonly string sunshineFile;
    private readonly string helpFile;
    /// <summary>
    /// Until Start replaces it with LoadMachine's result, this is a random, unsaved id with no
    /// token.
    /// </summary>
    private MachineState machine = new(Guid.NewGuid().ToString(), null);
    /// <summary>
    /// Null means no help request; Start restores it from help.json.
    /// </summary>
    private HelpState? help;
    /// <summary>
    /// Empty until Start, so calling Stop first waits on nothing.
    /// </summary>
    private Task[] loops = [];

    public Agent(AgentHost host)
    {
        this.host = host;
        stateFile = Path.Combine(host.StateDir, "machine.json");
        sunshineFile = Path.Combine(host.StateDir, "sunshine.json");
        helpFile = Path.Combine(host.StateDir, "help.json");
        // Verziós UA: platform és programverzió.
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Solrevik{(OperatingSystem.IsWindows() ? "Windows" : "Linux")}/{host.Version}");
    }

    public CancellationToken Stopping => stop.Token;
    public HttpClient Http => http; // a burkolónak

    // A hívó adja a szervert, amely a kéréseket a kezelőknek továbbítja.
    public void Start(Func<Func<JsonObject, Task<JsonObject>>, CancellationToken, Task> serve)
    {
        host.Log("indul " + host.Version);
        // Must run before the handlers and loops are built so that they see the persisted token.
        machine = LoadMachine();
        help = LoadHelp(); // ha közben a folyamat elhalt, a mentett állapotból folytatjuk

        var handlers = new Dictionary<string, Func<JsonObject, Task<JsonObject>>>
        {
            ["machine"] = _ => Task.FromResult<JsonObject>(new()
            {
                ["machineId"] = machine.MachineId,
                ["registered"] = machine.Token is not null,
                ["sunshine"] = HasSunshinePassword,
            }),
            ["sunshine-password"] = req =>
            {
                // A missing password becomes the empty string and fails the length check below.
                var pw = req["password"]?.GetValue<string>() ?? "";
                // Accepts 16 to 100 ASCII letters or digits; a 15-character password or one
                // containing '-' is rejected, and the exception goes back through the server to
                // the caller.
                if (pw.Length is < 16 or > 100 || !pw.All(char.IsAsciiLetterOrDigit))
                    throw new InvalidOperationException("Hibás jelszó");
                SaveSunshinePassword(pw);
                host.Log("Sunshine-jelszó átvéve a felülettől");
                return Task.FromResult<JsonObject>(new() { ["ok"] = true });
            },
            ["register"] = req =>
            {
                var token = req["token"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(token) || token.Length > 200)
                    throw new InvalidOperationException("Hibás token");
                // The `with` copy keeps MachineId and swaps only the token, then the record is
                // persisted immediately.
                machine = machine with { Token = token };
                SaveMachine(machine);
                host.Log("gép regisztrálva a hubban");
                // reportNow allows at most one pending release, so a second registration while a
                // wake-up is still pending does not release it again.
                if (reportNow.CurrentCount == 0) reportNow.Release(); // azonnal bejelentkezik
                return Task.FromResult<JsonObject>(new() { ["ok"] = true });
            },
            ["peers"] = async _ =>
                await HubAsync(HttpMethod.Get, "/api/machines/peers", null),
            ["connect"] = async req =>
                await HubAsync(HttpMethod.Post, "/api/machines/connect", new()
                {
                    ["target"] = req["target"]?.GetValue<string>(),
                    ["pin"] = (string?)req["pin"],
                }),
            // Segítségkérés: a hubon jelezzük; on=false = vége (rendrakás).
            ["help"] = async req =>
            {
                // Only an explicit true starts or refreshes a request; false or a missing flag
                // ends it.
                if (req["on"]?.GetValue<bool>() == true)
                {
                    var extend = req["extend"]?.GetValue<bool>() == true;
                    var note = (req["note"]?.GetValue<string>() ?? "").Trim();
                    var body = new JsonObject { ["on"] = true };
                    // An extension sends no note; otherwise the trimmed note is cut to 500
                    // characters, so a 620-character note sends its first 500.
                    if (extend) body["extend"] = true; else body["note"] = note.Length > 500 ? note[..500] : note;
                    var r = await HubAsync(HttpMethod.Post, "/api/machines/help", body);
                    var until = (long?)r["until"] ?? 0;
                    // An active request keeps its Names and takes Until, Note and ClaimedBy from
                    // the reply, falling back to the old values; otherwise a new state reuses any
                    // previous Names and stamps At with the current milliseconds, which the report
                    // loop's two-minute grace period reads.
                    var wasOn = help is not null && !Remote.HelpExpired(help, DateTimeOffset.UtcNow);
                    help = wasOn
                        ? help! with
                        {
                            Until = until,
                            Note = (string?)r["note"] ?? help!.Note,
                            ClaimedBy = NullIfEmpty((string?)r["byName"]) ?? help!.ClaimedBy,
                        }
                        : new HelpState(until, help?.Names ?? [], [],
                            NullIfEmpty((string?)r["byName"]), (string?)r["note"] ?? "", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // Persisted so that a restarted process resumes the request.
                    SaveHelp(help);
                    host.Log(extend ? "segítségkérés meghosszabbítva" : wasOn ? "segítségkérés frissítve" : "segítségkérés bekapcsolva");
                }
                else await EndHelpAsync(true);
                return HelpStatus();
            },
            ["help-status"] = _ => Task.FromResult(HelpStatus()),
            // NetBird hibakereső csomag a nyilvános mappába.
            ["nb-debug"] = async _ =>
            {
                // A null PublicDir means the platform offers no public folder, so the request
                // fails.
                var dir = host.PublicDir ?? throw new InvalidOperationException("nem támogatott");
                var bundle = await NetBirdClient.DebugBundleAsync();
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "netbird-debug.zip");
                // The bundle is copied then deleted; a failed delete is ignored and the copy still
                // returned.
                File.Copy(bundle, file, overwrite: true);
                try { File.Delete(bundle); } catch (IOException) { }
                // On Unix the copy gets mode 0644 so any local user can read it.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(file,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                host.Log("NetBird hibakereső csomag elkészült");
                return new JsonObject { ["path"] = file };
            },
        };

        // The server gets AgentCore's HandleAsync bound to these handlers; the wrapper's optional
        // Prepare task runs alongside the loops.
        loops =
        [
            serve(new AgentCore(host.Version, CheckUpdateAsync, handlers).HandleAsync, stop.Token),
            UpdateLoopAsync(stop.Token),
            ReportLoopAsync(stop.Token),
            CommandLoopAsync(stop.Token),
            host.Prepare?.Invoke(this) ?? Task.CompletedTask,
        ];
    }

    public void Stop()
    {
        stop.Cancel();
        // Waits at most 5000 ms; a timeout is not reported, and faults from the loops are
        // swallowed.
        try { Task.WaitAll(loops, 5000); } catch (AggregateException) { } // mindegy: kilépünk
        host.Log("leáll");
    }

    // Saját, 6 órás ellenőrzés, indulás után 1 perccel kezdve.
    private async Task UpdateLoopAsync(CancellationToken ct)
    {
        try
        {
            // The first check comes one minute after start; cancellation during any delay ends the
            // loop. CheckUpdateAsync catches its own errors, so one failure does not stop the
            // loop.
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
            while (true)
            {
                await CheckUpdateAsync();
                await Task.Delay(TimeSpan.FromHours(6), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    // Egyszerre csak egy ellenőrzés fut; a tényleges munkát a burkoló végzi.
    private async Task<JsonObject> CheckUpdateAsync()
    {
        if (!await updating.WaitAsync(0))
            return new() { ["state"] = "folyamatban", ["version"] = host.Version };
        // Any exception becomes a "hiba" result carrying the message; the finally block releases
        // the gate on every path.
        try { return await host.CheckUpdate(http, stop.Token); }
        catch (Exception e)
        {
            host.Log("frissítés-ellenőrzési hiba: " + e.Message);
            return new() { ["state"] = "hiba", ["version"] = host.Version, ["error"] = e.Message };
        }
        finally { updating.Release(); }
    }

    private async Task ReportLoopAsync(CancellationToken ct)
    {
        try
        {
            // The first report waits 30 seconds after start.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            while (true)
            {
                // An unregistered machine skips straight to the wait below.
                if (machine.Token is { } token)
                {
                    try
                    {
                        var nb = await host.NetBirdStatus();
                        var body = Machine.Report(host.MachineName, host.Os, host.Version, nb);

                        using var req = new HttpRequestMessage(HttpMethod.Post, Machine.Hub + "/api/machines/report")
                        {
                            Content = JsonContent.Create(body),
                        };
                        req.Headers.Authorization = new("Bearer", token);
                        req.Headers.Add("X-Hub", "1");
                        using var r = await http.SendAsync(req, ct);
                        // Csak az elküldött tokent dobjuk el, a közben regisztráltat nem.
                        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized && machine.Token == token)
                        {
                            machine = machine with { Token = null };
                            SaveMachine(machine);
                            host.Log("a hub visszavonta a gép-tokent");
                        }
                        else if (!r.IsSuccessStatusCode)
                            host.Log($"jelentés: HTTP {(int)r.StatusCode}");
                        else
                        {
                            // Ha a hub szerint már nincs segítségkérés, és nem most
                            // kapcsoltuk be (2 percen belül), helyben is lezárjuk.
                            var current = help;
                            // Needs an active local request older than 120_000 ms and a JSON
                            // object body with help false; with At at 10:00:00, a report at
                            // 10:01:30 (90 s) leaves it, one at 10:03:00 (180 s) ends it. The body
                            // is read only when the first two checks pass.
                            if (current is not null && !Remote.HelpExpired(current, DateTimeOffset.UtcNow)
                                && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - current.At > 120_000
                                && JsonNode.Parse(await r.Content.ReadAsStringAsync(ct)) is JsonObject j
                                && j["help"]?.GetValue<bool>() == false)
                            {
                                host.Log("a hubban már nincs segítségkérés – helyben is vége");
                                // False because the hub has already closed the request and need
                                // not be told.
                                await EndHelpAsync(false);
                            }
                        }
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        host.Log("jelentés hiba: " + e.Message);
                    }
                }
                // Rendszeres jelentés; regisztrációkor azonnal felébresztjük.
                await reportNow.WaitAsync(Machine.ReportEvery, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<JsonObject> HubAsync(HttpMethod method, string path, JsonObject? body)
    {
        // Fails before any request is sent, and the message reaches the caller of the handler.
        if (machine.Token is not { } token)
            throw new InvalidOperationException("A gép még nincs regisztrálva – nyisd meg a Geomegát és lépj be.");
        using var req = new HttpRequestMessage(method, Machine.Hub + path)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        req.Headers.Authorization = new("Bearer", token);
        req.Headers.Add("X-Hub", "1");
        using var r = await http.SendAsync(req, stop.Token);
        var raw = await r.Content.ReadAsStringAsync(stop.Token);
        var j = new JsonObject();
        // A nem JSON hibaoldalnál is a HTTP-állapot jut a hívóhoz.
        try { if (JsonNode.Parse(raw) is JsonObject parsed) j = parsed; }
        catch (JsonException) when (!r.IsSuccessStatusCode) { }
        // Failures throw with the body's "error" text, or e.g. "HTTP 502" when there is none.
        return r.IsSuccessStatusCode
            ? j
            : throw new InvalidOperationException((string?)j["error"] ?? $"HTTP {(int)r.StatusCode}");
    }

    private JsonObject HelpStatus() => Remote.HelpView(help, DateTimeOffset.UtcNow);

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    // ---- Segítségkérés vége: hub értesítése, majd a Sunshine-párosítások törlése ----
    private async Task EndHelpAsync(bool tellHub)
    {
        // Captured first because help is cleared at the end.
        var names = help?.Names ?? [];
        // A hub failure is only logged so that the local cleanup still runs.
        try { if (tellHub) await HubAsync(HttpMethod.Post, "/api/machines/help", new() { ["on"] = false }); }
        catch (Exception e) { host.Log("segítség vége (hub): " + e.Message); }
        try
        {
            var pw = SunshinePassword();
            await SunshineAsync(HttpMethod.Post, "/api/apps/close", new(), pw);
            var clients = Remote.ParseClients(await SunshineAsync(HttpMethod.Get, "/api/clients/list", null, pw));
            // Unpairs each listed client whose name (first tuple item) is among the recorded
            // names, by its uuid; any error stops the remaining unpairs and is logged.
            foreach (var (_, uuid) in clients.Where(c => names.Contains(c.Item1)))
                await SunshineAsync(HttpMethod.Post, "/api/clients/unpair", new() { ["uuid"] = uuid }, pw);
            host.Log("segítség vége, törölt párosítások: " + string.Join(", ", names));
        }
        catch (Exception e) { host.Log("segítség vége (Sunshine): " + e.Message); }
        // Cleared even when the hub or local steps failed.
        help = null;
        try { File.Delete(helpFile); } catch (IOException) { }
    }

    /// <summary>
    /// Checks only that the file exists, not that it holds a usable password.
    /// </summary>
    public bool HasSunshinePassword => File.Exists(sunshineFile);

    /// <summary>
    /// Throws when the file or its "password" key is missing; EndHelpAsync catches this.
    /// </summary>
    private string SunshinePassword() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(sunshineFile))!["password"];

    public void SaveSunshinePassword(string pw)
    {
        // The directory is protected before each write of a state file.
        host.ProtectDir(host.StateDir);
        File.WriteAllText(sunshineFile, JsonSerializer.Serialize(new Dictionary<string, string> { ["password"] = pw }));
    }

    private async Task<JsonObject> SunshineAsync(HttpMethod method, string path, JsonObject? body, string pw)
    {
        using var req = new HttpRequestMessage(method, Remote.SunshineApi + path)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        // Basic auth is rebuilt from the stored password on every call.
        req.Headers.Authorization = new("Basic", Remote.BasicAuth(pw));
        using var r = await sunshine.SendAsync(req, stop.Token);
        // A failure status throws here; a JSON body that is not an object becomes an empty object.
        r.EnsureSuccessStatusCode();
        return JsonNode.Parse(await r.Content.ReadAsStringAsync(stop.Token)) as JsonObject ?? new();
    }

    // ---- Állapotfájlok ----

    private HelpState? LoadHelp()
    {
        // Any read or parse failure counts as no help request.
        try { return JsonSerializer.Deserialize<HelpState>(File.ReadAllText(helpFile)); }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private void SaveHelp(HelpState h)
    {
        host.ProtectDir(host.StateDir);
        File.WriteAllText(helpFile, JsonSerializer.Serialize(h));
    }

    private MachineState LoadMachine()
    {
        try
        {
            // A stored id that fails Machine.ValidId is replaced by a fresh id with no token,
            // which is saved, so the machine must register again.
            if (JsonSerializer.Deserialize<MachineState>(File.ReadAllText(stateFile)) is { } m
                && Machine.ValidId(m.MachineId))
                return m;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        var fresh = new MachineState(Guid.NewGuid().ToString(), null);
        SaveMachine(fresh);
        return fresh;
    }

    private void SaveMachine(MachineState m)
    {
        host.ProtectDir(host.StateDir);
        File.WriteAllText(stateFile, JsonSerializer.Serialize(m));
    }

    /// <summary>
    /// Persisted identity; a null Token means the machine is not registered.
    /// </summary>
    private sealed record MachineState(string MachineId, string? Token);
}
