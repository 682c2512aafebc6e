/*
 * Fixed locations for the bundled program: its executable, a data folder under the user's data
 * directory, and a paired-machines file. Env gives it its own XDG config and cache folders inside
 * that data folder.
 */
using System.IO;
using Gio;

namespace Solrevik;

/// <summary>A beépített Moonlight útvonalai és környezete.</summary>
internal static class Moonlight
{
    public const string Exe = "/usr/libexec/solrevik/moonlight/AppRun";
    public static readonly string Home = Path.Combine(GLib.Functions.GetUserDataDir(), "solrevik", "moonlight");
    public static readonly string Known = Path.Combine(Home, "paired-machines");

    /// <summary>Saját XDG konfigurációs és gyorsítótár-könyvtár a Moonlightnak.</summary>
    public static readonly IReadOnlyDictionary<string, string> Env = new Dictionary<string, string>
    {
        ["XDG_CONFIG_HOME"] = Path.Combine(Home, "config"),
        ["XDG_CACHE_HOME"] = Path.Combine(Home, "cache"),
    };
}
