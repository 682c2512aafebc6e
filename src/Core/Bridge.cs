namespace Solrevik.Core;

public static class Bridge
{
    /// Alapértelmezés szerint a natív héj kapja meg az indítást.
    public static readonly bool Active = true;

    public const string LinuxExe = "/usr/bin/solrevik-desktop";

    /// Az indítás átadása a natív héjnak: null, ha nem adható át; egyébként a továbbadandó argumentumok.
    public static string[]? HandOff(string[] args, string exe, Func<string, bool> exists,
        bool? active = null, string? session = null)
    {
        if (!(active ?? Active) || args.Contains("--classic") || !exists(exe)) return null;
        if (!args.Contains("--hidden")) return [];
        // A háttérindítás csak akkor adódik tovább, ha nincs megadott munkamenet, vagy az létezik.
        return session != null && !exists(session) ? [] : ["--hidden"];
    }

    /// A munkamenet-fájl helye a helyi alkalmazásadatok között.
    public static string SessionFile(bool windows)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        return windows ? Path.Combine(local, "Solrevik", "rust", "session.json")
            : Path.Combine(local, "solrevik-rust", "session.json");
    }

    /// Telepíteni kell, ha aktív, nincs jelen, és korábban sem volt telepítve.
    public static bool ShouldInstall(bool present, bool installedBefore, bool? active = null) =>
        (active ?? Active) && !present && !installedBefore;
}
