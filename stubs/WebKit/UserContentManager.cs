// Part of the WebKit stand-in (see Module.cs): user scripts and script message handlers.
using System.Runtime.InteropServices;
using GObject;
using GLib.Internal;

namespace WebKit;

public enum UserContentInjectedFrames
{
    AllFrames = 0,
    TopFrame = 1,
}

public enum UserScriptInjectionTime
{
    Start = 0,
    End = 1,
}

/// <summary>
/// Only adding scripts and registering message handlers are bound here, unlike WebKit's content
/// manager, which can also remove scripts, unregister handlers and add style sheets.
/// </summary>
public class UserContentManager : GObject.Object, GTypeProvider, InstanceFactory
{
    private UserContentManager(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_user_content_manager_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new UserContentManager(handle));

    public static UserContentManager New() => Module.Wrap<UserContentManager>(webkit_user_content_manager_new(), true);

    public void AddScript(UserScript script) => webkit_user_content_manager_add_script(Handle.DangerousGetHandle(), script.Handle);

    /// <summary>A null world means the page's default world.</summary>
    public bool RegisterScriptMessageHandler(string name, string? worldName)
        => webkit_user_content_manager_register_script_message_handler(Handle.DangerousGetHandle(), name, worldName);

    /// <summary>Connected without a detail, so it fires for every registered handler name.</summary>
    private static readonly Signal<UserContentManager, ScriptMessageReceivedSignalArgs> ScriptMessageReceivedSignal = new("script-message-received", "ScriptMessageReceived");

    public event SignalHandler<UserContentManager, ScriptMessageReceivedSignalArgs> OnScriptMessageReceived
    {
        add => ScriptMessageReceivedSignal.Connect(this, value);
        remove => ScriptMessageReceivedSignal.Disconnect(this, value);
    }

    public sealed class ScriptMessageReceivedSignalArgs : SignalArgs
    {
        public JavaScriptCore.Value Value => Module.ObjectArg<JavaScriptCore.Value>(Args[1]);
    }

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_user_content_manager_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_user_content_manager_new();
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_user_content_manager_add_script(IntPtr manager, UserScript.ScriptHandle script);
    [DllImport(Module.WebKitLibrary)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool webkit_user_content_manager_register_script_message_handler(IntPtr manager, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName);
}

/// <summary>A reference-counted boxed type in C; the wrapper owns one reference.</summary>
public sealed class UserScript
{
    internal ScriptHandle Handle { get; }

    private UserScript(IntPtr handle) => Handle = new ScriptHandle(handle);

    public static UserScript New(string source, UserContentInjectedFrames injectedFrames, UserScriptInjectionTime injectionTime,
        string[]? allowList, string[]? blockList)
    {
        using var allow = List(allowList);
        using var block = List(blockList);
        return new(webkit_user_script_new(source, injectedFrames, injectionTime, Ptr(allow), Ptr(block)));
    }

    public static UserScript NewForWorld(string source, UserContentInjectedFrames injectedFrames, UserScriptInjectionTime injectionTime,
        string worldName, string[]? allowList, string[]? blockList)
    {
        using var allow = List(allowList);
        using var block = List(blockList);
        return new(webkit_user_script_new_for_world(source, injectedFrames, injectionTime, worldName, Ptr(allow), Ptr(block)));
    }

    private static Utf8StringArrayNullTerminatedOwnedHandle? List(string[]? list)
        => list is null ? null : Utf8StringArrayNullTerminatedOwnedHandle.Create(list);

    private static IntPtr Ptr(SafeHandle? list) => list?.DangerousGetHandle() ?? IntPtr.Zero;

    internal sealed class ScriptHandle : SafeHandle
    {
        public ScriptHandle(IntPtr handle) : base(IntPtr.Zero, true) => SetHandle(handle);
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() { webkit_user_script_unref(handle); return true; }
    }

    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_user_script_new([MarshalAs(UnmanagedType.LPUTF8Str)] string source, UserContentInjectedFrames injectedFrames,
        UserScriptInjectionTime injectionTime, IntPtr allowList, IntPtr blockList);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_user_script_new_for_world([MarshalAs(UnmanagedType.LPUTF8Str)] string source, UserContentInjectedFrames injectedFrames,
        UserScriptInjectionTime injectionTime, [MarshalAs(UnmanagedType.LPUTF8Str)] string worldName, IntPtr allowList, IntPtr blockList);
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_user_script_unref(IntPtr script);
}
