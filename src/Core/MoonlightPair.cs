/*
 * Runs the Moonlight pair command against a host and judges the outcome from its log lines, while
 * a text file remembers paired machines. RunAsync merges stdout and stderr into one channel and
 * classifies each line. It stops on the pairing challenge, on a quiet spell after server info with
 * no pair step, on end of output, or on the overall timeout. A process still running after that is
 * killed.
 */
using System.Diagnostics;
using System.Threading.Channels;

namespace Solrevik.Core;

/// Párosítás a streaming-szerverrel a Moonlight `pair` parancsával.
public static class MoonlightPair
{
    public enum Event { None, ServerInfo, Step, Done }
    public enum Result { Paired, AlreadyPaired, Failed }

    /// A már párosított gépek listája egy fájlban, soronként egy azonosító.
    public static bool IsKnown(string file, string machineId)
    {
        // A missing or unreadable file counts as unknown; lines are compared whole and
        // case-sensitively.
        try { return File.ReadAllLines(file).Contains(machineId); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public static void Remember(string file, string machineId)
    {
        if (IsKnown(file, machineId)) return;
        // The parent folder is created so the append has somewhere to write.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.AppendAllLines(file, [machineId]);
    }

    /// A Moonlight naplósorainak besorolása.
    public static Event Classify(string line)
    {
        if (!line.Contains("Executing request", StringComparison.Ordinal)) return Event.None;
        // Only the pairchallenge request counts as Done; any other pair request is a Step.
        if (line.Contains("/pair?", StringComparison.Ordinal))
            return line.Contains("phrase=pairchallenge", StringComparison.Ordinal) ? Event.Done : Event.Step;
        return line.Contains("/serverinfo", StringComparison.Ordinal) ? Event.ServerInfo : Event.None;
    }

    /// A serverinfo-lekérés után ennyi idő lépés nélkül „már párosítva” ítéletet ad.
    public static TimeSpan AlreadyPairedAfter = TimeSpan.FromSeconds(15);

    /// `env`: a folyamatnak átadandó további környezeti változók.
    public static async Task<Result> RunAsync(string exe, string ip, string pin,
        TimeSpan? total = null, IReadOnlyDictionary<string, string>? env = null,
        Action<string>? log = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
        };
        psi.Arguments = Remote.PairArgs(ip, pin);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var lines = Channel.CreateUnbounded<string>();
        // Both streams are drained at once so neither pipe fills and stalls the process.
        Task[] readers = [pump(p.StandardOutput), pump(p.StandardError)];
        async Task pump(StreamReader r)
        {
            while (await r.ReadLineAsync() is { } l) await lines.Writer.WriteAsync(l);
        }
        // The channel completes when both readers reach end of stream, so WaitToReadAsync returns
        // false and the loop ends with Failed unless corrected below.
        _ = Task.WhenAll(readers).ContinueWith(_ => lines.Writer.TryComplete());
        using var all = new CancellationTokenSource(total ?? TimeSpan.FromSeconds(90));
        var result = Result.Failed;
        bool sawStep = false;
        DateTimeOffset? serverInfoAt = null;
        try
        {
            while (true)
            {
                // A new linked source is made on each pass. After server info and before any step,
                // the wait is capped to what is left of AlreadyPairedAfter. For example, with
                // server info at t=0 and the 15 s default, a read starting at t=6 s waits at most
                // 9 s.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(all.Token);
                if (serverInfoAt is { } by && !sawStep)
                {
                    var until = by + AlreadyPairedAfter - DateTimeOffset.UtcNow;
                    wait.CancelAfter(until > TimeSpan.Zero ? until : TimeSpan.Zero);
                }
                string line;
                try
                {
                    if (!await lines.Reader.WaitToReadAsync(wait.Token)) break;
                    line = await lines.Reader.ReadAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!all.IsCancellationRequested)
                {
                    // Reached only when the quiet-period cap fired, not the overall timeout.
                    result = Result.AlreadyPaired;
                    break;
                }
                log?.Invoke(line);
                switch (Classify(line))
                {
                    case Event.ServerInfo: serverInfoAt ??= DateTimeOffset.UtcNow; break;
                    case Event.Step: sawStep = true; break;
                    case Event.Done: result = Result.Paired; break;
                }
                if (result == Result.Paired)
                {
                    // Gives the process half a second to finish before it may be killed.
                    await Task.Delay(500);
                    break;
                }
            }
        }
        catch (OperationCanceledException) { /* lejárt az idő */ }
        if (!p.HasExited)
        {
            // Kills the whole tree; a process that exits in between is ignored.
            try { p.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* kilépett már */ }
        }
        // Lépés nélkül, sikeres kilépéssel lezárt futás: már párosítva volt.
        else if (result == Result.Failed && p.ExitCode == 0 && !sawStep) result = Result.AlreadyPaired;
        return result;
    }
}
