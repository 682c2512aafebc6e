/*
 * Polls the hub for queued commands every three seconds while the machine has a token, and runs
 * each returned command in order. A pair command first starts Sunshine if the host offers a way
 * to, then accepts the first pending Moonlight request with the hub's PIN. A help-end command ends
 * the help session, and any other help command stores who claimed the open help request. A failed
 * poll is only logged, and the loop ends only when ct is cancelled.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Solrevik.Core;

// A hub parancsai: amíg a gép regisztrálva van, néhány másodpercenként lekérdezzük és végrehajtjuk
// őket (párosítás elfogadása a helyi Sunshine-ban, segítség-foglalás, segítség vége).
public sealed partial class Agent
{
    private static readonly TimeSpan CommandEvery = TimeSpan.FromSeconds(3);

    private async Task CommandLoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(CommandEvery, ct);
                // An unregistered machine skips the call but keeps looping, so polling starts by
                // itself once a token arrives.
                if (machine.Token is null) continue;
                try
                {
                    var r = await HubAsync(HttpMethod.Get, "/api/machines/commands", null);
                    // A missing or non-array commands field means there are no commands, and
                    // entries that are not objects are skipped.
                    foreach (var c in (r["commands"] as JsonArray ?? []).OfType<JsonObject>())
                        await CommandAsync(c);
                }
                catch (Exception e) when (e is not OperationCanceledException) { host.Log("hub-parancs: " + e.Message); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CommandAsync(JsonObject c)
    {
        if (Remote.PairCommand(c) is { } pair) await PairAsync(pair.Pin, pair.Name, pair.Help, pair.By);
        else if (Remote.HelpCommand(c) is { } cmd)
        {
            if (cmd.Kind == "help-end") await EndHelpAsync(false);
            else if (help is { } h)
            {
                // A claim that arrives while no help request is open is dropped.
                help = h with { ClaimedBy = cmd.ByName };
                SaveHelp(help);
                host.Log("segítségkérés vállalva: " + cmd.ByName);
            }
        }
    }

    // A Moonlight párosítási kérése a helyi Sunshine-ban vár a PIN-re: legfeljebb fél percig
    // keressük, és az elsőt a hubtól kapott PIN-nel fogadjuk el.
    private async Task PairAsync(string pin, string name, bool forHelp, string by)
    {
        if (host.StartSunshine is { } start) await start();
        var pw = SunshinePassword();
        // Thirty tries one second apart make the half-minute limit; if no request arrives, only a
        // log line is written.
        for (var i = 0; i < 30; i++)
        {
            var pending = Remote.ParsePending(await SunshineAsync(HttpMethod.Get, "/api/pin", null, pw));
            if (pending.Count > 0)
            {
                await SunshineAsync(HttpMethod.Post, "/api/pin", Remote.PinBody(pending[0].Id, pin, name), pw);
                host.Log($"párosítás elfogadva: {name} ({pending[0].Address})");
                if (forHelp && help is { } h)
                {
                    help = h with { Names = [.. h.Names, name], People = [.. h.People ?? [], by] };
                    SaveHelp(help);
                }
                return;
            }
            await Task.Delay(1000, stop.Token);
        }
        host.Log("párosítás: nem érkezett kérés a Sunshine-ba");
    }
}
