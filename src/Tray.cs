/*
 * Publishes the program as a tray item over the session bus. One object at the item path answers
 * StatusNotifierItem property and activation calls, and a nested handler at the menu path serves a
 * dbusmenu tree. SetMenu flattens MenuEntry trees into an immutable Snapshot with 1-based ids and
 * bumps the revision under the gate lock. Both handlers read the shared state under that same lock
 * and then write their replies without holding it. StartAsync must run first, and user actions are
 * never run on the bus thread but posted to the UI SynchronizationContext.
 */
using System.Text;
using Tmds.DBus.Protocol;

namespace Solrevik;

/// <summary>
/// Instances come only from StartAsync, which returns null instead of throwing when any bus setup
/// step fails.
/// </summary>
sealed class Tray : IPathMethodHandler
{
    /// Entries carry their children and a stable id. The dbusmenu layout is only
    /// valid for the revision it was generated from, so ids never move while a
    /// revision is live, and any structural change goes out as LayoutUpdated.
    sealed record Node(MenuEntry Entry, List<int> Kids);
    /// <summary>
    /// Id 0 stands for the root, and ids 1 to Nodes.Count map to Nodes[id - 1], in the order
    /// Flatten appends them.
    /// </summary>
    sealed record Snapshot(List<Node> Nodes, List<int> Root)
    {
        /// <summary>
        /// Ids of 0, below 0 or past the end give null, so a client still using ids from an older
        /// revision gets nothing instead of an exception.
        /// </summary>
        public MenuEntry? Entry(int id) => id < 1 || id > Nodes.Count ? null : Nodes[id - 1].Entry;
        /// <summary>
        /// Id 0 returns Root, and an id past the end yields an empty list, so it is written as a
        /// leaf.
        /// </summary>
        public List<int> Kids(int id) => id == 0 ? Root : id <= Nodes.Count ? Nodes[id - 1].Kids : [];
    }

    const string ItemPath = "/StatusNotifierItem";
    const string MenuPath = "/MenuBar";
    const string Watcher = "org.kde.StatusNotifierWatcher";
    readonly SynchronizationContext ui;
    /// <summary>
    /// activate runs on a primary click of the icon, and refresh runs on other icon gestures and
    /// before the menu opens; both are reached only through ui.Post.
    /// </summary>
    readonly Action activate, refresh;

    readonly DBusConnection bus = new(DBusAddress.Session!);
    /// <summary>
    /// The process id in the name keeps two running copies from claiming the same bus name.
    /// </summary>
    readonly string name = $"org.kde.StatusNotifierItem-{Environment.ProcessId}-1";
    /// <summary>
    /// Guards items, revision, attention and tooltip, which UI callers write and bus handlers read.
    /// </summary>
    readonly Lock gate = new();
    /// <summary>
    /// Starts with an empty menu at revision 1, so a client that asks before SetMenu sees a root
    /// with no children.
    /// </summary>
    Snapshot items = new([], []);
    uint revision = 1;
    bool attention;
    string tooltip = "Solrevik";
    Tray(SynchronizationContext ui, Action activate, Action refresh) => (this.ui, this.activate, this.refresh) = (ui, activate, refresh);

    public string Path => ItemPath;
    /// <summary>
    /// Only the exact item path is served; the menu lives at its own path with its own handler.
    /// </summary>
    public bool HandlesChildPaths => false;

    public static async Task<Tray?> StartAsync(SynchronizationContext ui, Action activate, Action refresh)
    {
        Tray? t = null;
        try
        {
            // Handlers are added before the name is claimed, so calls that arrive as soon as the
            // name is owned are answered.
            t = new Tray(ui, activate, refresh);
            await t.bus.ConnectAsync();
            t.bus.AddMethodHandlers([t, new MenuHandler(t)]);
            // The name may be taken over from an older owner and may be given up to a newer one.
            await t.bus.RequestNameAsync(t.name, RequestNameOptions.ReplaceExisting | RequestNameOptions.AllowReplacement);
            // A restarted watcher forgets its items, so register again whenever it gets a new owner.
            await t.bus.WatchSignalAsync<(string, string, string)>(
                "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameOwnerChanged",
                (msg, _) => { var r = msg.GetBodyReader(); return (r.ReadString(), r.ReadString(), r.ReadString()); },
                (e, c) => { if (e is null && c.Item1 == Watcher && c.Item3.Length > 0) _ = t.RegisterAsync(); },
                null, false, ObserverFlags.None);
            // Registers once now, for a watcher that is already running.
            await t.RegisterAsync();
            return t;
        }
        catch (Exception e)
        {
            Program.Debug($"tálca: {e}");
            // Any failure in connecting, claiming the name or subscribing leaves the program with
            // no tray: the connection is closed and the caller gets null.
            t?.bus.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Failures are swallowed, so a missing watcher never fails StartAsync; the owner-change
    /// subscription retries later.
    /// </summary>
    async Task RegisterAsync()
    {
        // The DE process may genuinely not be up yet (or not own the bus name) --
        // that's an expected transient on boot ordering, not an error to surface.
        try { await bus.CallMethodAsync(Call()); }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds the RegisterStatusNotifierItem call with our bus name as its single string argument.
    /// The writer is disposed only after CreateMessage has taken its contents.
    /// </summary>
    MessageBuffer Call()
    {
        var w = bus.GetMessageWriter();
        w.WriteMethodCallHeader(Watcher, "/StatusNotifierWatcher", Watcher, "RegisterStatusNotifierItem", "s");
        w.WriteString(name);
        var m = w.CreateMessage();
        w.Dispose();
        return m;
    }

    /// <summary>
    /// Builds a fresh Snapshot instead of editing the old one, so a handler still holding the
    /// previous snapshot reads a consistent tree. For example, [A, B{C, D}, E] gives A=1, B=2, C=3,
    /// D=4, E=5, Root=[1, 2, 5] and B's kids [3, 4].
    /// </summary>
    public void SetMenu(List<MenuEntry> entries)
    {
        var nodes = new List<Node>();
        var snapshot = new Snapshot(nodes, Flatten(entries, nodes));
        uint rev;
        // The new revision is read inside the lock, so the signal carries the revision that
        // belongs to this snapshot even if another SetMenu follows at once.
        lock (gate) { items = snapshot; rev = ++revision; }
        // Parent 0 in the signal tells clients to fetch the whole layout again.
        Signal(MenuPath, "com.canonical.dbusmenu", "LayoutUpdated", "ui", (ref MessageWriter w) =>
        {
            w.WriteUInt32(rev);
            w.WriteInt32(0); // the root: the whole menu was rebuilt
        });
    }

    public void SetState(bool needsAttention, string text)
    {
        // Both values change under one lock, so a property read never sees the new status with the
        // old tooltip.
        lock (gate) { attention = needsAttention; tooltip = text; }
        Signal(ItemPath, "org.kde.StatusNotifierItem", "NewStatus", "s",
            (ref MessageWriter w) => w.WriteString(needsAttention ? "NeedsAttention" : "Active"));
        // The signal has no body; clients re-read the ToolTip property to get the new text.
        Signal(ItemPath, "org.kde.StatusNotifierItem", "NewToolTip", "", null);
    }

    /// <summary>
    /// A null destination broadcasts the signal. Exceptions are swallowed, so callers on the UI
    /// thread never see bus failures, and a failed send is dropped.
    /// </summary>
    void Signal(string path, string iface, string member, string sig, Body? body)
    {
        try
        {
            var w = bus.GetMessageWriter();
            w.WriteSignalHeader(null, path, iface, member, sig);
            if (body is not null) body(ref w);
            bus.TrySendMessage(w.CreateMessage());
            w.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Instance methods matching SendOrPostCallback, so ui.Post can run the stored actions on the
    /// UI thread.
    /// </summary>
    void Activate(object? _) => activate();
    void Refresh(object? _) => refresh();

    /// <summary>
    /// Every reply is written synchronously, so the returned task is always already completed.
    /// </summary>
    public ValueTask HandleMethodAsync(MethodContext ctx)
    {
        var m = ctx.Request;
        switch ((m.InterfaceAsString, m.MemberAsString))
        {
            case ("org.freedesktop.DBus.Introspectable", "Introspect"):
                ctx.ReplyIntrospectXml([Encoding.UTF8.GetBytes(ItemXml)], []);
                break;
            case ("org.freedesktop.DBus.Properties", "Get"):
            {
                var r = m.GetBodyReader();
                // The interface argument is skipped, and properties are matched by name alone.
                r.ReadString();
                var prop = r.ReadString();
                var w = ctx.CreateReplyWriter("v");
                WriteItemProp(ref w, prop);
                ctx.Reply(w.CreateMessage());
                w.Dispose();
                break;
            }
            case ("org.freedesktop.DBus.Properties", "GetAll"):
            {
                var w = ctx.CreateReplyWriter("a{sv}");
                var d = w.WriteDictionaryStart();
                foreach (var prop in ItemProps)
                {
                    w.WriteDictionaryEntryStart();
                    w.WriteString(prop);
                    // GetAll writes each property through the same code as Get, so the two replies
                    // always agree.
                    WriteItemProp(ref w, prop);
                }
                w.WriteDictionaryEnd(d);
                ctx.Reply(w.CreateMessage());
                w.Dispose();
                break;
            }
            case ("org.kde.StatusNotifierItem", "Activate"):
                // The click coordinates are not read; the reply goes out at once and does not wait
                // for the UI action to run.
                ui.Post(Activate, null);
                ReplyEmpty(ctx);
                break;
            case ("org.kde.StatusNotifierItem", "SecondaryActivate" or "ContextMenu" or "Scroll"):
                // Secondary click, context-menu requests and scrolling all run the same refresh
                // action, and their arguments are ignored.
                ui.Post(Refresh, null);
                ReplyEmpty(ctx);
                break;
            default:
                ctx.ReplyUnknownMethodError();
                break;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Takes the writer by ref, so what the body writes lands in the caller's message.
    /// </summary>
    delegate void Body(ref MessageWriter w);

    static readonly string[] ItemProps =
        ["Category", "Id", "Title", "Status", "IconName", "IconThemePath", "AttentionIconName", "ToolTip", "ItemIsMenu", "Menu"];

    void WriteItemProp(ref MessageWriter w, string prop)
    {
        bool attn;
        string tip;
        // Status and tooltip are copied once under the lock, so one reply uses a single consistent
        // pair.
        lock (gate) { attn = attention; tip = tooltip; }
        switch (prop)
        {
            case "Category": w.WriteVariantString("ApplicationStatus"); break;
            case "Id": w.WriteVariantString("solrevik"); break;
            case "Title": w.WriteVariantString("Solrevik"); break;
            case "Status": w.WriteVariantString(attn ? "NeedsAttention" : "Active"); break;
            case "IconName": w.WriteVariantString("hu.solrevik.Solrevik"); break;
            case "AttentionIconName": w.WriteVariantString("hu.solrevik.Solrevik-attention"); break;
            // An empty theme path leaves the icon names to be resolved in the normal icon theme.
            case "IconThemePath": w.WriteVariantString(""); break;
            // The menu comes from our own dbusmenu object below.
            case "ItemIsMenu": w.WriteVariantBool(false); break;
            case "Menu": w.WriteVariantObjectPath(MenuPath); break;
            case "ToolTip":
                // Writes the variant's signature and then the struct by hand: icon name, an empty
                // pixmap array, title and the current tooltip text.
                w.WriteSignature("(sa(iiay)ss)");
                w.WriteStructureStart();
                w.WriteString("hu.solrevik.Solrevik");
                w.WriteArrayEnd(w.WriteArrayStart(DBusType.Struct));
                w.WriteString("Solrevik");
                w.WriteString(tip);
                break;
            // Property names that are not listed get an empty string instead of an error.
            default: w.WriteVariantString(""); break;
        }
    }

    static void ReplyEmpty(MethodContext ctx)
    {
        if (ctx.NoReplyExpected) return; // fire-and-forget: a reply would be invalid
        var w = ctx.CreateReplyWriter(null);
        ctx.Reply(w.CreateMessage());
        w.Dispose();
    }

    /// <summary>
    /// Depth-first pre-order: each entry gets its id before its children do, so a parent's id is
    /// always lower than its children's ids.
    /// </summary>
    static List<int> Flatten(IEnumerable<MenuEntry> es, List<Node> nodes)
    {
        var ids = new List<int>();
        foreach (var e in es)
        {
            var n = new Node(e, []);
            nodes.Add(n);
            // The count right after Add is the node's 1-based id.
            ids.Add(nodes.Count);
            // Children are appended to the shared list during recursion, so their ids follow the
            // parent's id directly, before the parent's next sibling.
            if (e.Children is { } cs) n.Kids.AddRange(Flatten(cs, nodes));
        }
        return ids;
    }

    const string ItemXml = """
    <interface name="org.kde.StatusNotifierItem">
      <method name="Activate"><arg name="x" type="i" direction="in"/><arg name="y" type="i" direction="in"/></method>
      <method name="SecondaryActivate"><arg name="x" type="i" direction="in"/><arg name="y" type="i" direction="in"/></method>
      <method name="ContextMenu"><arg name="x" type="i" direction="in"/><arg name="y" type="i" direction="in"/></method>
      <method name="Scroll"><arg name="delta" type="i" direction="in"/><arg name="orientation" type="s" direction="in"/></method>
      <signal name="NewIcon"/><signal name="NewToolTip"/><signal name="NewStatus"><arg name="status" type="s"/></signal>
      <property name="Category" type="s" access="read"/><property name="Id" type="s" access="read"/><property name="Title" type="s" access="read"/>
      <property name="Status" type="s" access="read"/><property name="IconName" type="s" access="read"/><property name="IconThemePath" type="s" access="read"/>
      <property name="AttentionIconName" type="s" access="read"/><property name="ToolTip" type="(sa(iiay)ss)" access="read"/>
      <property name="ItemIsMenu" type="b" access="read"/><property name="Menu" type="o" access="read"/>
    </interface>
    """;

    /// <summary>
    /// Serves the menu object at the menu path and shares the parent Tray's lock, snapshot and UI
    /// context.
    /// </summary>
    sealed class MenuHandler(Tray t) : IPathMethodHandler
    {
        public string Path => MenuPath;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext ctx)
        {
            var m = ctx.Request;
            // Snapshot and revision are read together once per call, so a layout reply is never
            // labelled with a revision from a later rebuild.
            var (items, rev) = SnapshotMenu();
            switch ((m.InterfaceAsString, m.MemberAsString))
            {
                case ("org.freedesktop.DBus.Introspectable", "Introspect"):
                    ctx.ReplyIntrospectXml([Encoding.UTF8.GetBytes(Xml)], []);
                    break;
                case ("org.freedesktop.DBus.Properties", "Get"):
                {
                    var r = m.GetBodyReader();
                    r.ReadString();
                    var prop = r.ReadString();
                    var w = ctx.CreateReplyWriter("v");
                    WriteMenuProp(ref w, prop);
                    ctx.Reply(w.CreateMessage());
                    w.Dispose();
                    break;
                }
                case ("org.freedesktop.DBus.Properties", "GetAll"):
                {
                    var w = ctx.CreateReplyWriter("a{sv}");
                    var d = w.WriteDictionaryStart();
                    // Status is not handled by name and gets the default value from WriteMenuProp.
                    foreach (var prop in new[] { "Version", "TextDirection", "Status" })
                    {
                        w.WriteDictionaryEntryStart(); w.WriteString(prop); WriteMenuProp(ref w, prop);
                    }
                    w.WriteDictionaryEnd(d);
                    ctx.Reply(w.CreateMessage());
                    w.Dispose();
                    break;
                }
                case ("com.canonical.dbusmenu", "GetLayout"):
                {
                    var r = m.GetBodyReader();
                    // Only the parent id is read; the depth and property-filter arguments are
                    // ignored, and the full subtree is always returned.
                    var parentId = r.ReadInt32();
                    var w = ctx.CreateReplyWriter("u(ia{sv}av)");
                    w.WriteUInt32(rev);
                    WriteItem(ref w, parentId, items);
                    ctx.Reply(w.CreateMessage());
                    w.Dispose();
                    break;
                }
                case ("com.canonical.dbusmenu", "GetGroupProperties"):
                {
                    // Empty is "all of them" by spec.
                    var r = m.GetBodyReader();
                    var ids = new List<int>();
                    var idsEnd = r.ReadArrayStart(DBusType.Int32);
                    while (r.HasNext(idsEnd)) ids.Add(r.ReadInt32());
                    if (ids.Count == 0) ids.AddRange(Enumerable.Range(1, items.Nodes.Count));
                    var w = ctx.CreateReplyWriter("a(ia{sv})");
                    var d = w.WriteArrayStart(DBusType.Struct);
                    foreach (var id in ids)
                    {
                        // Ids without an entry, including 0 and stale ids, are left out of the
                        // reply silently.
                        if (items.Entry(id) is not { } e) continue;
                        w.WriteStructureStart(); w.WriteInt32(id);
                        WriteProps(ref w, e, items.Kids(id).Count > 0);
                    }
                    w.WriteArrayEnd(d);
                    ctx.Reply(w.CreateMessage());
                    w.Dispose();
                    break;
                }
                case ("com.canonical.dbusmenu", "GetProperty"):
                {
                    var r = m.GetBodyReader();
                    var id = r.ReadInt32();
                    var prop = r.ReadString();
                    var e = items.Entry(id);
                    var w = ctx.CreateReplyWriter("v");
                    // Only "enabled" is answered as a bool; every other property name returns the
                    // label, and an unknown id gives false or an empty string.
                    if (prop == "enabled") w.WriteVariantBool(e?.Enabled ?? false);
                    else w.WriteVariantString(e?.Label ?? "");
                    ctx.Reply(w.CreateMessage());
                    w.Dispose();
                    break;
                }
                case ("com.canonical.dbusmenu", "Event"):
                {
                    var r = m.GetBodyReader();
                    var id = r.ReadInt32();
                    var ev = r.ReadString();
                    Click(items, id, ev);
                    ReplyEmpty(ctx);
                    break;
                }
                case ("com.canonical.dbusmenu", "EventGroup"):
                {
                    // Same events as Event, batched.
                    var r = m.GetBodyReader();
                    var batch = r.ReadArrayStart(DBusType.Struct);
                    while (r.HasNext(batch))
                    {
                        // Each struct holds id, event name, a data variant and a timestamp; the
                        // variant and timestamp are read only to move past them.
                        r.AlignStruct();
                        var id = r.ReadInt32();
                        var ev = r.ReadString();
                        r.ReadVariantValue();
                        r.ReadUInt32();
                        Click(items, id, ev);
                    }
                    // An empty id array reports that no event in the batch failed.
                    var w = ctx.CreateReplyWriter("ai");
                    w.WriteArrayEnd(w.WriteArrayStart(DBusType.Int32));
                    ctx.Reply(w.CreateMessage());
                    w.Dispose();
                    break;
                }
                case ("com.canonical.dbusmenu", "AboutToShow"):
                    // Replies false right away, without waiting for the refresh; if the refresh
                    // rebuilds the menu through SetMenu, clients learn of it from LayoutUpdated.
                    t.ui.Post(_ => t.refresh(), null);
                    { var w = ctx.CreateReplyWriter("b"); w.WriteBool(false); ctx.Reply(w.CreateMessage()); w.Dispose(); }
                    break;
                case ("com.canonical.dbusmenu", "AboutToShowGroup"):
                    // Same dispatch as AboutToShow above.
                    t.ui.Post(_ => t.refresh(), null);
                    { var w = ctx.CreateReplyWriter("aiai"); w.WriteArrayEnd(w.WriteArrayStart(DBusType.Int32)); w.WriteArrayEnd(w.WriteArrayStart(DBusType.Int32)); ctx.Reply(w.CreateMessage()); w.Dispose(); }
                    break;
                default: ctx.ReplyUnknownMethodError(); break;
            }
            return ValueTask.CompletedTask;
        }

        (Snapshot, uint) SnapshotMenu()
        {
            // Returns references, not copies; this is safe to use outside the lock because SetMenu
            // replaces the snapshot and never edits it.
            lock (t.gate) return (t.items, t.revision);
        }

        void Click(Snapshot items, int id, string ev)
        {
            // Only "clicked" events on enabled entries that have a Click action do anything;
            // hover, open and close events and stale ids are ignored.
            if (ev != "clicked" || items.Entry(id) is not { Enabled: true, Click: { } f }) return;
            t.ui.Post(_ => f(), null);
        }

        static void WriteMenuProp(ref MessageWriter w, string prop)
        {
            switch (prop)
            {
                // Reports version 3 of the dbusmenu protocol.
                case "Version": w.WriteVariantUInt32(3); break;
                case "TextDirection": w.WriteVariantString("ltr"); break;
                default: w.WriteVariantString("normal"); break;
            }
        }

        /// <summary>
        /// Recursive. The root carries only children-display, an id with no entry gets an empty
        /// property map, and every child is wrapped as a variant holding the same (ia{sv}av)
        /// structure.
        /// </summary>
        static void WriteItem(ref MessageWriter w, int id, Snapshot items)
        {
            w.WriteStructureStart();
            w.WriteInt32(id);
            var kids = items.Kids(id);
            if (id == 0)
            {
                var d = w.WriteDictionaryStart();
                w.WriteDictionaryEntryStart();
                w.WriteString("children-display");
                w.WriteVariantString("submenu");
                w.WriteDictionaryEnd(d);
            }
            else if (items.Entry(id) is { } e)
            {
                WriteProps(ref w, e, kids.Count > 0);
            }
            else
            {
                var d = w.WriteDictionaryStart(); w.WriteDictionaryEnd(d);
            }
            var cs = w.WriteArrayStart(DBusType.Variant);
            foreach (var k in kids)
            {
                // Each child in the av array needs its own variant signature before its structure.
                w.WriteSignature("(ia{sv}av)");
                WriteItem(ref w, k, items);
            }
            w.WriteArrayEnd(cs);
        }

        static void WriteProps(ref MessageWriter w, MenuEntry e, bool submenu)
        {
            var d = w.WriteDictionaryStart();
            if (e.Separator)
            {
                w.WriteDictionaryEntryStart(); w.WriteString("type"); w.WriteVariantString("separator");
            }
            else
            {
                // Underscores are doubled so they show literally instead of marking an access key;
                // "a_b" becomes "a__b".
                w.WriteDictionaryEntryStart(); w.WriteString("label"); w.WriteVariantString(e.Label.Replace("_", "__"));
                // An entry shows as enabled only if it is Enabled and either has a Click action or
                // opens a submenu, so a plain label with no action appears greyed out.
                w.WriteDictionaryEntryStart(); w.WriteString("enabled"); w.WriteVariantBool(e.Enabled && (e.Click is not null || submenu));
                if (submenu)
                {
                    w.WriteDictionaryEntryStart(); w.WriteString("children-display"); w.WriteVariantString("submenu");
                }
                if (e.Checked is { } c)
                {
                    w.WriteDictionaryEntryStart(); w.WriteString("toggle-type"); w.WriteVariantString("checkmark");
                    // A checked entry gets 1 and an unchecked one 0; entries whose Checked is null
                    // get no toggle properties.
                    w.WriteDictionaryEntryStart(); w.WriteString("toggle-state"); w.WriteVariantInt32(c ? 1 : 0);
                }
            }
            w.WriteDictionaryEnd(d);
        }

        /// <summary>
        /// Introspection data for the dbusmenu interface, sent as the reply to Introspect.
        /// </summary>
        const string Xml = """
        <interface name="com.canonical.dbusmenu">
          <method name="GetLayout"><arg type="i" direction="in"/><arg type="i" direction="in"/><arg type="as" direction="in"/><arg type="u" direction="out"/><arg type="(ia{sv}av)" direction="out"/></method>
          <method name="GetGroupProperties"><arg type="ai" direction="in"/><arg type="as" direction="in"/><arg type="a(ia{sv})" direction="out"/></method>
          <method name="GetProperty"><arg type="i" direction="in"/><arg type="s" direction="in"/><arg type="v" direction="out"/></method>
          <method name="Event"><arg type="i" direction="in"/><arg type="s" direction="in"/><arg type="v" direction="in"/><arg type="u" direction="in"/></method>
          <method name="EventGroup"><arg type="a(isvu)" direction="in"/><arg type="ai" direction="out"/></method>
          <method name="AboutToShow"><arg type="i" direction="in"/><arg type="b" direction="out"/></method>
          <method name="AboutToShowGroup"><arg type="ai" direction="in"/><arg type="ai" direction="out"/><arg type="ai" direction="out"/></method>
          <signal name="LayoutUpdated"><arg type="u"/><arg type="i"/></signal>
          <property name="Version" type="u" access="read"/><property name="TextDirection" type="s" access="read"/><property name="Status" type="s" access="read"/>
        </interface>
        """;
    }
}
