using Microsoft.Web.WebView2.Core;

namespace Solrevik;

/// <summary>One shared WebView2 environment for the whole process. WebView2 enforces one per
/// user-data folder, so the first caller creates it and the rest join it.</summary>
static class WebEnv
{
    static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrevik", "WebView2");
    static Task<CoreWebView2Environment>? env;
    public static Task<CoreWebView2Environment> GetAsync() => env ??= CoreWebView2Environment.CreateAsync(null, Data);
}
