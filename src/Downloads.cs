/*
 * Picks a save path for each download in the user's download folder, never overwriting an existing
 * file, and sends a notification when the file is saved. The folder is created if it is missing.
 */
using System.IO;
using Gtk;
using WebKit;
using Window = Gtk.Window;

namespace Solrevik;

internal static class Downloads
{
    public static void Start(Application app, Download download)
    {
        download.OnDecideDestination += (_, e) =>
        {
            var dir = GLib.Functions.GetUserSpecialDir(GLib.UserDirectory.DirectoryDownload)
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            // GetFileName strips any directory part from the suggested name. A blank name is
            // replaced with a fixed one.
            var name = Path.GetFileName(e.SuggestedFilename);
            if (string.IsNullOrWhiteSpace(name)) name = "letoltes";
            var path = Path.Combine(dir, name);
            // The number grows until a free name is found. For example, if "a.pdf" exists the next
            // tries are "a (1).pdf", then "a (2).pdf".
            for (var i = 1; File.Exists(path); i++)
                path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            download.SetDestination(path);
            return true;
        };
        download.OnFinished += (_, _) =>
        {
            if (download.GetDestination() is { } path && File.Exists(path))
                Program.Notify(app, "Letöltve", Path.GetFileName(path), "solrevik");
        };
    }
}
