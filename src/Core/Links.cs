namespace Solrevik.Core;

public static class Links
{
    /// Saját domain (vagy aldomainje) HTTPS-en: ez az asztalban maradhat.
    public static bool IsSolrevik(Uri u) => u.Scheme == Uri.UriSchemeHttps &&
        (u.Host.Equals("solrevik.example", StringComparison.OrdinalIgnoreCase) ||
         u.Host.EndsWith(".solrevik.example", StringComparison.OrdinalIgnoreCase));

    /// Külső-e: a böngészőnek / a levelezőnek küldendő. A saját oldalak az asztalban maradnak.
    public static bool OpensExternally(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
        return u.Scheme is "http" or "https" ? !IsSolrevik(u) : u.Scheme is "mailto" or "tel";
    }
}
