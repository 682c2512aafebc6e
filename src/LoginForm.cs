/*
 * Shows a sign-in URL in an embedded WebView2 window and injects a script that runs before page
 * scripts in every top-level document of one fixed host. On each such page the script either
 * follows an auth link whose text matches a case-insensitive pattern, or submits the device-code
 * verification form. It submits the form at most once per code value, because the code is kept in
 * sessionStorage and a reload with the same code is skipped.
 */
using Microsoft.Web.WebView2.WinForms;

namespace Solrevik;

/// <summary>Bejelentkezés a céges hálózatba, beágyazott ablakban. A device flow kódlapját az ablak
/// magától továbbküldi.</summary>
internal sealed class LoginForm : Form
{
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };

    public LoginForm(string url)
    {
        Text = "Solrevik – bejelentkezés a céges hálózatba";
        Icon = TrayContext.AppIcon;
        ClientSize = new(560, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(web);
        Load += async (_, _) =>
        {
            // The WebView2 core must be ready before a document-creation script can be registered.
            await web.EnsureCoreWebView2Async(await WebEnv.GetAsync());
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("""
                (() => {
                  if (window.top !== window || location.host !== 'netbird.corp.example') return;
                  const go = () => {
                    const a = [...document.querySelectorAll('a[href*="/oauth2/auth/"]')].find((x) => /authentik/i.test(x.textContent || ''));
                    if (a) { location.replace(a.href); return; }
                    const f = document.querySelector('form[action*="/device/auth/verify_code"]');
                    const code = f && f.querySelector('input[name="user_code"]');
                    if (code && code.value.trim() && sessionStorage.getItem('solrevik-code') !== code.value) { sessionStorage.setItem('solrevik-code', code.value); f.submit(); }
                  };
                  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', go); else go();
                })();
                """);
            // Source is set only after the script is registered, so the first page loaded already
            // gets it.
            web.Source = new(url);
        };
    }
}
