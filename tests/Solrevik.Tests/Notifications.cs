// Test helper: owns org.freedesktop.Notifications on the session bus and records what the app shows.
using Tmds.DBus.Protocol;

namespace Solrevik.Tests;

/// <summary>
/// Serves the Notifications path on its own session bus connection and keeps each Notify's summary
/// and body.
/// </summary>
public sealed class Notifications : IPathMethodHandler
{
    private readonly DBusConnection bus = new(DBusAddress.Session!);
    /// <summary>
    /// Reads and writes of `seen` are made under a lock on the list itself, because D-Bus calls and
    /// test code may touch it at the same time.
    /// </summary>
    private readonly List<(string Summary, string Body)> seen = [];
    /// <summary>
    /// The source of notification ids. Interlocked.Increment makes the first reply 1, the next 2,
    /// and so on.
    /// </summary>
    private uint next;

    public string Path => "/org/freedesktop/Notifications";
    public bool HandlesChildPaths => false;

    /// <summary>
    /// The handler is registered before the well-known name is requested, so calls that arrive once
    /// the name is taken already find it. ReplaceExisting asks to take over a name another owner
    /// holds.
    /// </summary>
    public static async Task<Notifications> StartAsync()
    {
        var n = new Notifications();
        await n.bus.ConnectAsync();
        n.bus.AddMethodHandlers([n]);
        await n.bus.RequestNameAsync("org.freedesktop.Notifications", RequestNameOptions.ReplaceExisting);
        return n;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate without holding it.
    /// </summary>
    public List<(string Summary, string Body)> Seen { get { lock (seen) return [.. seen]; } }

    public void Clear() { lock (seen) seen.Clear(); }

    /// <summary>
    /// Matches when the text appears in either the summary or the body of any recorded
    /// notification.
    /// </summary>
    public bool Has(string text) => Seen.Any(n => n.Summary.Contains(text) || n.Body.Contains(text));

    public ValueTask HandleMethodAsync(MethodContext ctx)
    {
        switch (ctx.Request.MemberAsString)
        {
            case "Notify":
            {
                var r = ctx.Request.GetBodyReader();
                // Skips app_name, replaces_id and app_icon from the Notify signature. The actions,
                // hints and timeout after the body are never read.
                r.ReadString(); r.ReadUInt32(); r.ReadString();
                var summary = r.ReadString();
                var body = r.ReadString();
                lock (seen) seen.Add((summary, body));
                var w = ctx.CreateReplyWriter("u");
                // Replies with the new id as a single uint32.
                w.WriteUInt32(Interlocked.Increment(ref next));
                ctx.Reply(w.CreateMessage());
                w.Dispose();
                break;
            }
            case "GetCapabilities":
            {
                var w = ctx.CreateReplyWriter("as");
                // Lists "body" as the only capability.
                w.WriteArray(new[] { "body" });
                ctx.Reply(w.CreateMessage());
                w.Dispose();
                break;
            }
            case "GetServerInformation":
            {
                var w = ctx.CreateReplyWriter("ssss");
                // Returns the name, vendor, version and spec version strings, in that order.
                w.WriteString("tests"); w.WriteString("solrevik"); w.WriteString("1"); w.WriteString("1.2");
                ctx.Reply(w.CreateMessage());
                w.Dispose();
                break;
            }
            // Any other member gets the standard unknown-method error.
            default: ctx.ReplyUnknownMethodError(); break;
        }
        return ValueTask.CompletedTask;
    }
}
