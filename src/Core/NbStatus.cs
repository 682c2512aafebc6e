namespace Solrevik.Core;

/// <summary>A NetBird állapota a `netbird status --json` alapján; Text a menü státuszsora.</summary>
public sealed record NbStatus(NbState State, string Ip = "", string Fqdn = "", int Peers = 0, int PeersOnline = 0,
    string Management = "", string Error = "", IReadOnlyList<NbPeer>? PeerList = null)
{
    public string Text => "Céges hálózat: " + State switch
    {
        NbState.Missing => "nincs telepítve",
        NbState.Off => "kikapcsolva",
        NbState.Connecting => "kapcsolódás…",
        NbState.Connected => "kapcsolódva",
        NbState.NeedsLogin => "bejelentkezés szükséges",
        _ => "nem fut",
    };
}

/// <summary>A NetBird menü egy pontja: parancs-azonosító, gyerekek; a "-" felirat elválasztó.</summary>
public sealed record NbMenuItem(string Label, string? Command = null, bool Enabled = true, bool? Checked = null,
    IReadOnlyList<NbMenuItem>? Children = null)
{
    public static readonly NbMenuItem Line = new("-");
    public bool Separator => Label == "-";
}
