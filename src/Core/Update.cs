using System.Security.Cryptography;

namespace Solrevik.Core;

/// <summary>A frissítési manifest adatai: verzió, letöltési cím, sha256 és kiadási megjegyzés.</summary>
public sealed record UpdateInfo(Version Version, Uri Url, string Sha256, string Notes);

/// <summary>Automatikus frissítés: manifest-olvasás, verzió-összevetés, letöltés sha256-ellenőrzéssel.</summary>
public static class Update
{
    public const string ManifestUrl = "https://app.solrevik.example/windows.json";

    /// <summary>Az újabb kiadás a manifestből, ha a cím a saját domainünkre mutat, a sha256 érvényes
    /// és a fő verzió 0; egyébként (hibás manifestnél is) null.</summary>
    public static UpdateInfo? Newer(string json, Version current)
    {
        try
        {
            var o = System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();
            var v = Version.Parse((string)o["version"]!);
            var url = new Uri((string)o["url"]!);
            var sha = ((string)o["sha256"]!).ToLowerInvariant();
            if (!Links.IsSolrevik(url) || sha.Length != 64 || !sha.All(c => Uri.IsHexDigit(c)))
                return null;
            if (v.Major != 0) return null;
            return Full(v) > Full(current)
                ? new UpdateInfo(v, url, sha, (string?)o["notes"] ?? "")
                : null;
        }
        catch { return null; }
    }

    /// <summary>Négytagú verzió (a hiányzó Build/Revision 0) az összevetéshez.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Letöltés .part fájlba, sha256-ellenőrzés, majd átnevezés a végleges névre; eltérő
    /// ellenőrzőösszegnél a .part törlődik és kivétel keletkezik.</summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdateInfo u, string dir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(dir);
        // A korábbi letöltések törlése; a zárolt fájlok maradnak.
        foreach (var old in Directory.GetFiles(dir))
            try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        var file = Path.Combine(dir, $"Solrevik-Setup-{u.Version}.exe");
        using (var src = await http.GetStreamAsync(u.Url, ct))
        using (var dst = File.Create(file + ".part"))
            await src.CopyToAsync(dst, ct);
        string sha;
        await using (var bytes = File.OpenRead(file + ".part"))
            sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(bytes, ct));
        if (sha != u.Sha256)
        {
            File.Delete(file + ".part");
            throw new InvalidDataException("Hibás ellenőrzőösszeg: " + sha);
        }
        File.Move(file + ".part", file, overwrite: true);
        return file;
    }
}
