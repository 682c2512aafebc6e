namespace Solrevik.Core;

using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>A szolgáltatás-ügynök JSON-proxyjának transzportja (async, soronként egy
/// kérés és egy válasz; Windows: named pipe, Linux: Unix-socket).</summary>
public static class Pipe
{
    public static readonly string Name = OperatingSystem.IsWindows() ? "solrevik-agent" : "/run/solrevik/agent.sock";

    /// <summary>Named pipe-kiszolgáló: minden csatlakozáshoz új példányt hoz létre a
    /// megadott gyárral.</summary>
    public static Task ServeAsync(Func<NamedPipeServerStream> create, Func<JsonObject, Task<JsonObject>> handle, CancellationToken ct)
        => ServeAsync(async c => { var server = create(); try { await server.WaitForConnectionAsync(c); return server; } catch { await server.DisposeAsync(); throw; } }, handle, ct);

    /// <summary>Unix-socket-kiszolgáló a szolgáltatás-ügynöknek (Linux).
    /// Induláskor törli az elavult socket-fájlt, majd beállítja a megadott jogosultságot.</summary>
    public static Task ServeUnixAsync(string path, UnixFileMode mode, Func<JsonObject, Task<JsonObject>> handle, CancellationToken ct)
    {
        File.Delete(path);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        File.SetUnixFileMode(path, mode);
        listener.Listen(16);
        ct.Register(listener.Dispose);          // AcceptAsync kilép ObjectDisposedException -re
        return ServeAsync(async c => new NetworkStream(await listener.AcceptAsync(c), ownsSocket: true), handle, ct);
    }

    /// <summary>Fogadó ciklus: minden csatlakozást külön feladat szolgál ki (egy sor
    /// kérés, egy sor válasz); a hibák a kliensnek "error" mezőként mennek vissza.</summary>
    public static async Task ServeAsync(Func<CancellationToken, Task<Stream>> accept, Func<JsonObject, Task<JsonObject>> handle, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Stream client;
            try { client = await accept(ct); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { break; }
            // Egy félresikerült csatlakozás (pl. azonnal bontó kliens) nem állítja le a kiszolgálót.
            catch (Exception e) when (e is IOException or SocketException) { continue; }

            _ = Task.Run(async () =>
            {
                await using var server = client;
                try
                {
                    using var reader = new StreamReader(server, leaveOpen: true);
                    JsonObject response;
                    try
                    {
                        var line = await reader.ReadLineAsync(ct);
                        response = await handle(JsonNode.Parse(line ?? "")!.AsObject());
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        response = new JsonObject { ["error"] = e.Message };
                    }

                    await using var writer = new StreamWriter(server, leaveOpen: true);
                    await writer.WriteLineAsync(response.ToJsonString());
                }
                catch (Exception e) when (e is IOException or OperationCanceledException) { }
            });
        }
    }

    /// <summary>Egy kérés elküldése és a válasz beolvasása, időkorláttal.</summary>
    public static async Task<JsonObject> AskAsync(JsonObject request, int timeoutMs = 2000, string? name = null)
    {
        name ??= Name;
        using var cts = new CancellationTokenSource(timeoutMs);
        await using var client = await ConnectAsync(name, cts.Token);
        await using (var writer = new StreamWriter(client, leaveOpen: true))
            await writer.WriteLineAsync(request.ToJsonString().AsMemory(), cts.Token);

        using var reader = new StreamReader(client, leaveOpen: true);
        var line = await reader.ReadLineAsync(cts.Token) ?? throw new IOException("A szolgáltatás nem válaszolt");
        return JsonNode.Parse(line)!.AsObject();
    }
    private static async Task<Stream> ConnectAsync(string name, CancellationToken ct)
    {
        if (name.StartsWith('/'))           // Linux: Unix-domain-socket útvonal
        {
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try { await s.ConnectAsync(new UnixDomainSocketEndPoint(name), ct); } catch { s.Dispose(); throw; }
            return new NetworkStream(s, ownsSocket: true);
        }
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(ct); } catch { await pipe.DisposeAsync(); throw; }
        return pipe;
    }
}
