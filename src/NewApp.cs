using System.Diagnostics;
using System.Security;
using Solrevik.Core;
using Microsoft.Win32;

namespace Solrevik;

/// <summary>Az új asztali alkalmazás indítása: ha telepítve van, átadja neki az indítást, és
/// bezárja a régi felületet.</summary>
internal static class NewApp
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SolrevikApp";

    public static string Exe()
    {
        string? path = null;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(Uninstall);
            path = key?.GetValue("InstallLocation") as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { }
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Solrevik App");
        return Path.Combine(path, "solrevik-desktop.exe");
    }

    /// <summary>True, ha az új alkalmazás elindult; false esetén a régi felület fut tovább.</summary>
    public static bool TryStart(string[] args)
    {
        var exe = Exe();
        var relay = Bridge.HandOff(args, exe, File.Exists, null, Bridge.SessionFile(true));
        if (relay == null) return false;
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            foreach (var a in relay) psi.ArgumentList.Add(a);
            using var child = Process.Start(psi);
            if (child == null) return false;
        }
        // az exe létezése nem jelenti, hogy el is indítható
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            return false;
        }
        CloseOldUi();
        return true;
    }

    /// <summary>Bezárja a régi felület többi példányát ugyanabban a munkamenetben.</summary>
    private static void CloseOldUi()
    {
        using var me = Process.GetCurrentProcess();
        foreach (var old in Process.GetProcessesByName("Solrevik").Concat(Process.GetProcessesByName("Solrevik.old")))
            using (old)
            {
                try
                {
                    if (old.Id != me.Id && old.SessionId == me.SessionId && !old.WaitForExit(5000)) old.Kill();
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
                {
                }
            }
    }
}
