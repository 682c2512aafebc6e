/*
 * Holds peer and network records: a peer's name falls back to its IP, and full-range networks
 * count as exit nodes.
 */
using System.Text.Json;

namespace Solrevik.Core;

public sealed record NbPeer(string Fqdn, string Ip, bool Online)
{
    public string Name => Fqdn.Split('.')[0] is { Length: > 0 } n ? n : Ip;
}

public sealed record NbNetwork(string Id, string Range, bool Selected)
{
    public bool IsExitNode => Range is "0.0.0.0/0" or "::/0";
}
