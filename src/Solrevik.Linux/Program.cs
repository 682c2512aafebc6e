/*
 * The Linux program's start: `--agent` runs the root agent; otherwise the start is handed to the new
 * desktop app when the bridge says so, else the GTK app runs. Also holds the shared helpers the app
 * calls: its version, the OS name, debug output and notifications.
 */
using System.Diagnostics;
using Solrevik.Core;

namespace Solrevik;

internal static class Program
{
    public static readonly string Version = typeof(Program).Assembly.GetName().Version!.ToString(3);
    public static readonly string Os = LinuxAgent.Os();

    static int Main(string[] args)
    {
        if (args.Contains("--agent")) return LinuxAgent.Run(Version);
        if (StartNewApp(args)) return 0;
        return App.Run(args);
    }

    public static void Debug(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");

    /// <summary>Asztali értesítés az alkalmazás nevében; az azonos id-jű az előzőt váltja.</summary>
    public static void Notify(Gtk.Application app, string title, string body, string id)
    {
        var n = Gio.Notification.New(title);
        n.SetBody(body);
        app.SendNotification(id, n);
    }

    /// <summary>Átadja az indítást az új asztali alkalmazásnak; true, ha az elindult.</summary>
    public static bool StartNewApp(string[] args)
    {
        if (Bridge.HandOff(args, Bridge.LinuxExe, File.Exists, null, Bridge.SessionFile(false)) is not { } relay) return false;
        try
        {
            var psi = new ProcessStartInfo(Bridge.LinuxExe) { UseShellExecute = false };
            foreach (var a in relay) psi.ArgumentList.Add(a);
            using var child = Process.Start(psi);
            return child != null;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
