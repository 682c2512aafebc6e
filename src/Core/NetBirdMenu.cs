/*
 * Turns a network status snapshot into a tray menu tree and maps the command ids on its items back
 * to CLI argument lists. Build tags items with command strings. CliSteps turns those strings into
 * argument arrays and returns null for anything that does not change network selection or
 * auto-connect. KeepsMenuOpen decides whether a click leaves the menu up. CliSteps checks each id
 * against the network list it is given, so an unknown id yields null.
 */
namespace Solrevik.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>A tálca NetBird menüjének logikája. Csak a menü fája, a menüpont-
/// azonosítók és a parancssori lépések – platform-semleges, tesztelhető.</summary>
public static class NetBirdMenu
{
    /// <summary>
    /// Caps the peer submenu. With 55 peers, 40 rows are shown, followed by one disabled row
    /// counting the remaining 15.
    /// </summary>
    private const int MaxPeers = 40;

    /// <summary>A koppintható azonosítók: nb-toggle, copy:&lt;ip&gt;, exit:&lt;id&gt;, net-on:/net-off:&lt;id&gt;,
    /// auto-on, auto-off, debug. A felső státuszsor nem kattintható.</summary>
    public static NbMenuItem Build(NbStatus s, IReadOnlyList<NbNetwork> nets, bool? autoConnect, bool busy)
    {
        bool conn = s.State == NbState.Connected;
        // The first row is a disabled header. When not connected, it shows the status text with
        // the prefix removed and its first letter capitalized by Capital.
        var items = new List<NbMenuItem>
        {
            new(conn
                ? $"Kapcsolódva – {s.Ip} ({s.PeersOnline}/{s.Peers} gép elérhető)"
                : Capital(s.Text.Replace("Céges hálózat: ", "")), null, false),
        };
        // The label follows the state: Connected or Connecting offers turning off, NeedsLogin
        // offers login, and every other state offers turning on. The command is "nb-toggle" in
        // every case, so the receiver must pick the action from the current state.
        items.Add(new(s.State is NbState.Connected or NbState.Connecting
                ? "Kikapcsolás"
                : s.State == NbState.NeedsLogin ? "Bejelentkezés (Solrevik-fiókkal)" : "Bekapcsolás", "nb-toggle",
            !busy && s.State != NbState.Missing));
        // The address, exit, network and peer sections appear only when Connected. Other states
        // get just the toggle, a separator, auto-connect and debug.
        if (conn)
        {
            items.Add(NbMenuItem.Line);
            items.Add(new NbMenuItem("IP másolása (" + s.Ip + ")", "copy:" + s.Ip));
            if (s.Fqdn.Length > 0) items.Add(new NbMenuItem("Név másolása (" + s.Fqdn + ")", "copy:" + s.Fqdn));
            // This is a radio-style exit submenu. "Nincs" is checked when no exit is selected, and
            // its command "exit:" has an empty id, which CliSteps turns into deselecting every
            // exit node.
            var exits = nets.Where(n => n.IsExitNode).ToList();
            if (exits.Count > 0)
            {
                items.Add(new NbMenuItem("Exit node (internet a céges hálózaton át)", null, true, null,
                [
                    new NbMenuItem("Nincs", "exit:", true, !exits.Any(e => e.Selected)),
                    ..exits.Select(e => new NbMenuItem(e.Id, "exit:" + e.Id, true, e.Selected)),
                ]));
            }
            // Each item's command flips its current selection. The range is appended, clipped to
            // 50 characters, only when it is non-empty and differs from the id.
            var routes = nets.Where(n => !n.IsExitNode).ToList();
            if (routes.Count > 0)
            {
                items.Add(new NbMenuItem("Hálózatok", null, true, null,
                    [..routes.Select(n => new NbMenuItem(
                        n.Range.Length > 0 && n.Range != n.Id ? $"{n.Id} ({Clip(n.Range, 50)})" : n.Id,
                        (n.Selected ? "net-off:" : "net-on:") + n.Id, true, n.Selected))]));
            }
            // A null PeerList counts as empty. Online peers sort first and then by name ignoring
            // case, so truncation keeps online machines.
            var peers = (s.PeerList ?? []).OrderByDescending(p => p.Online).ThenBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
            if (peers.Count > 0)
            {
                items.Add(new NbMenuItem($"Gépek ({s.PeersOnline}/{s.Peers})", null, true, null,
                    [..peers.Take(MaxPeers).Select(p => new NbMenuItem($"{(p.Online ? "●" : "○")} {p.Name} – {p.Ip}", "copy:" + p.Ip))
                        , ..(peers.Count > MaxPeers ? new[] { new NbMenuItem($"… és még {peers.Count - MaxPeers}", null, false) } : System.Array.Empty<NbMenuItem>())]));
            }
        }
        items.Add(NbMenuItem.Line);
        // The item appears only when the flag is known. Its command is the opposite of the current
        // value, and it is enabled only when connected and not busy.
        if (autoConnect is { } auto)
            items.Add(new NbMenuItem("Kapcsolódás induláskor", auto ? "auto-off" : "auto-on", conn && !busy, auto));
        items.Add(new NbMenuItem("Hibakereső csomag készítése…", "debug", !busy && s.State != NbState.Missing));
        // The root's title is the raw status text, and the items built above become its children.
        return new NbMenuItem(s.Text, null, Children: items);
    }

    /// <summary>Egy menüponthoz tartozó parancssori lépések,
    /// vagy null, ha ez a pont nem NetBird-állapotváltoztató.</summary>
    public static IReadOnlyList<string[]>? CliSteps(string command, IReadOnlyList<NbNetwork> nets)
    {
        // The exit ids serve both to validate the chosen id and to build the deselect list.
        var exits = nets.Where(n => n.IsExitNode).Select(n => n.Id).ToList();
        if (command.StartsWith("exit:", System.StringComparison.Ordinal))
        {
            // This skips the 5-character "exit:" prefix. An empty id means none, while a non-empty
            // id that is not an exit node returns null.
            var id = command[5..];
            if (id.Length > 0 && !exits.Contains(id)) return null;
            // With exits A, B, C and "exit:B", the result is [networks deselect A C] followed by
            // [networks select --append B]. "exit:" alone yields only the deselect of A, B and C.
            // If B is the sole exit, only the select step remains.
            var others = exits.Where(e => e != id).ToArray();
            return
            [
                ..others.Length == 0 ? System.Array.Empty<string[]>() : [["networks", "deselect", ..others]],
                ..id.Length > 0 ? [new[] { "networks", "select", "--append", id }] : System.Array.Empty<string[]>(),
            ];
        }
        // The prefixes are 7 and 8 characters long. The id must match some network in the list,
        // and exit nodes count too.
        if (command.StartsWith("net-on:", System.StringComparison.Ordinal) && nets.Any(n => n.Id == command[7..]))
            return [["networks", "select", "--append", command[7..]]];
        if (command.StartsWith("net-off:", System.StringComparison.Ordinal) && nets.Any(n => n.Id == command[8..]))
            return [["networks", "deselect", command[8..]]];
        // Auto-connect is switched through the up command's flag rather than a separate
        // subcommand.
        if (command == "auto-on") return [["up", "--disable-auto-connect=false"]];
        if (command == "auto-off") return [["up", "--disable-auto-connect=true"]];
        return null;
    }

    /// <summary>A "nyitott marad" szemantika: másolás és a kapcsolók (exit: / net-),
    /// valamint az auto-on/off; a többi pont bezárja a menüt.</summary>
    public static bool KeepsMenuOpen(string command) =>
        command is not null
        && (command.StartsWith("copy:", System.StringComparison.Ordinal)
            || command.StartsWith("exit:", System.StringComparison.Ordinal)
            || command.StartsWith("net-", System.StringComparison.Ordinal)
            || command is "auto-on" or "auto-off");

    /// <summary>
    /// An empty string is returned unchanged. Otherwise the first character is uppercased with the
    /// invariant culture.
    /// </summary>
    private static string Capital(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    /// <summary>
    /// A 60-character range becomes its first 50 characters plus an ellipsis.
    /// </summary>
    private static string Clip(string s, int max) => s.Length <= max ? s : s[..max] + "…";
}
