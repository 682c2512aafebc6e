// Part of the WebKit stand-in (see Module.cs): the web view widget, its settings and permission requests.
using System.Runtime.InteropServices;
using GObject;

namespace WebKit;

public enum LoadEvent
{
    Started = 0,
    Redirected = 1,
    Committed = 2,
    Finished = 3,
}

/// <summary>
/// Only loading, settings, script evaluation and the signals below are bound here, unlike WebKit's
/// view, which also has reload, stop and back and forward navigation.
/// </summary>
public class WebView : Gtk.Widget, GTypeProvider, InstanceFactory
{
    private WebView(IntPtr handle) : base(new Gtk.Internal.WidgetHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_web_view_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new WebView(handle));

    /// <summary>Construct-only properties such as "network-session", "user-content-manager" and
    /// "related-view" can only be given here.</summary>
    public static new WebView NewWithProperties(ConstructArgument[] constructArguments)
        => Module.Wrap<WebView>(GObject.Internal.Object.NewWithProperties(webkit_web_view_get_type(), constructArguments), true);

    public new Settings GetSettings() => Module.Wrap<Settings>(webkit_web_view_get_settings(Handle.DangerousGetHandle()), false);

    public void LoadUri(string uri) => webkit_web_view_load_uri(Handle.DangerousGetHandle(), uri);

    public string? GetUri() => Module.String(webkit_web_view_get_uri(Handle.DangerousGetHandle()));

    public void LoadAlternateHtml(string content, string contentUri, string? baseUri)
        => webkit_web_view_load_alternate_html(Handle.DangerousGetHandle(), content, contentUri, baseUri);

    /// <summary>Runs the script in the page's default world. A JavaScript exception faults the task
    /// with a GLib.GException. The task completes on the GTK main thread.</summary>
    public unsafe Task<JavaScriptCore.Value> EvaluateJavascriptAsync(string script)
    {
        var completion = new TaskCompletionSource<JavaScriptCore.Value>();
        var state = GCHandle.Alloc(completion);
        // The C call also takes a world name, a source URI and a cancellable, but this stub always
        // passes the default world, no source URI and no cancellable. The -1 length tells WebKit
        // that the script is NUL-terminated.
        webkit_web_view_evaluate_javascript(Handle.DangerousGetHandle(), script, -1, null, null, IntPtr.Zero,
            &OnEvaluated, GCHandle.ToIntPtr(state));
        return completion.Task;
    }

    [UnmanagedCallersOnly]
    private static void OnEvaluated(IntPtr source, IntPtr result, IntPtr data)
    {
        var state = GCHandle.FromIntPtr(data);
        var completion = (TaskCompletionSource<JavaScriptCore.Value>)state.Target!;
        state.Free();
        try
        {
            var value = webkit_web_view_evaluate_javascript_finish(source, result, out var error);
            if (value != IntPtr.Zero) completion.SetResult(Module.Wrap<JavaScriptCore.Value>(value, true));
            else completion.SetException(new GLib.GException(new GLib.Internal.ErrorOwnedHandle(error)));
        }
        catch (Exception e) { completion.TrySetException(e); }
    }

    private static readonly ReturningSignal<WebView, DecidePolicySignalArgs, bool> DecidePolicySignal = new("decide-policy", "DecidePolicy");
    private static readonly ReturningSignal<WebView, CreateSignalArgs, Gtk.Widget?> CreateSignal = new("create", "Create");
    private static readonly ReturningSignal<WebView, PermissionRequestSignalArgs, bool> PermissionRequestSignal = new("permission-request", "PermissionRequest");
    private static readonly Signal<WebView, LoadChangedSignalArgs> LoadChangedSignal = new("load-changed", "LoadChanged");
    private static readonly ReturningSignal<WebView, LoadFailedSignalArgs, bool> LoadFailedSignal = new("load-failed", "LoadFailed");
    private static readonly Signal<WebView> ReadyToShowSignal = new("ready-to-show", "ReadyToShow");
    private static readonly Signal<WebView> CloseSignal = new("close", "Close");

    public event ReturningSignalHandler<WebView, DecidePolicySignalArgs, bool> OnDecidePolicy
    {
        add => DecidePolicySignal.Connect(this, value);
        remove => DecidePolicySignal.Disconnect(this, value);
    }

    /// <summary>The handler returns the new view for window.open (made with "related-view"), or null.</summary>
    public event ReturningSignalHandler<WebView, CreateSignalArgs, Gtk.Widget?> OnCreate
    {
        add => CreateSignal.Connect(this, value);
        remove => CreateSignal.Disconnect(this, value);
    }

    public event ReturningSignalHandler<WebView, PermissionRequestSignalArgs, bool> OnPermissionRequest
    {
        add => PermissionRequestSignal.Connect(this, value);
        remove => PermissionRequestSignal.Disconnect(this, value);
    }

    public event SignalHandler<WebView, LoadChangedSignalArgs> OnLoadChanged
    {
        add => LoadChangedSignal.Connect(this, value);
        remove => LoadChangedSignal.Disconnect(this, value);
    }

    public event ReturningSignalHandler<WebView, LoadFailedSignalArgs, bool> OnLoadFailed
    {
        add => LoadFailedSignal.Connect(this, value);
        remove => LoadFailedSignal.Disconnect(this, value);
    }

    public event SignalHandler<WebView> OnReadyToShow
    {
        add => ReadyToShowSignal.Connect(this, value);
        remove => ReadyToShowSignal.Disconnect(this, value);
    }

    public event SignalHandler<WebView> OnClose
    {
        add => CloseSignal.Connect(this, value);
        remove => CloseSignal.Disconnect(this, value);
    }

    public sealed class DecidePolicySignalArgs : SignalArgs
    {
        public PolicyDecision Decision => Module.ObjectArg<PolicyDecision>(Args[1]);
        public PolicyDecisionType DecisionType => (PolicyDecisionType)Args[2].GetEnum();
    }

    public sealed class CreateSignalArgs : SignalArgs
    {
        public NavigationAction NavigationAction => new(Args[1].GetBoxed());
    }

    public sealed class PermissionRequestSignalArgs : SignalArgs
    {
        public PermissionRequest Request => Module.ObjectArg<PermissionRequestHelper>(Args[1]);
    }

    public sealed class LoadChangedSignalArgs : SignalArgs
    {
        public LoadEvent LoadEvent => (LoadEvent)Args[1].GetEnum();
    }

    public sealed class LoadFailedSignalArgs : SignalArgs
    {
        public LoadEvent LoadEvent => (LoadEvent)Args[1].GetEnum();
        public string FailingUri => Args[2].GetString() ?? "";
        public GLib.Error Error => new(GLib.Internal.ErrorOwnedHandle.FromUnowned(Args[3].GetBoxed()));
    }

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_web_view_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_web_view_get_settings(IntPtr webView);
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_web_view_load_uri(IntPtr webView, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_web_view_get_uri(IntPtr webView);
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_web_view_load_alternate_html(IntPtr webView, [MarshalAs(UnmanagedType.LPUTF8Str)] string content,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string contentUri, [MarshalAs(UnmanagedType.LPUTF8Str)] string? baseUri);
    [DllImport(Module.WebKitLibrary)]
    private static extern unsafe void webkit_web_view_evaluate_javascript(IntPtr webView, [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint length,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName, [MarshalAs(UnmanagedType.LPUTF8Str)] string? sourceUri, IntPtr cancellable,
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, void> callback, IntPtr userData);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr webView, IntPtr result, out IntPtr error);
}

/// <summary>
/// Only these two setters are bound here, unlike WebKit's settings object, which has many more.
/// </summary>
public class Settings : GObject.Object, GTypeProvider, InstanceFactory
{
    private Settings(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_settings_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new Settings(handle));

    public void SetEnableDeveloperExtras(bool enabled) => webkit_settings_set_enable_developer_extras(Handle.DangerousGetHandle(), enabled);

    public void SetJavascriptCanOpenWindowsAutomatically(bool enabled)
        => webkit_settings_set_javascript_can_open_windows_automatically(Handle.DangerousGetHandle(), enabled);

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_settings_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_settings_set_enable_developer_extras(IntPtr settings, [MarshalAs(UnmanagedType.Bool)] bool enabled);
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_settings_set_javascript_can_open_windows_automatically(IntPtr settings, [MarshalAs(UnmanagedType.Bool)] bool enabled);
}

/// <summary>A GInterface in C, implemented by WebKit's concrete permission request classes.</summary>
public interface PermissionRequest
{
    void Allow();
    void Deny();
}

/// <summary>Wraps any object that implements the interface, as GirCore does for interfaces.</summary>
public sealed class PermissionRequestHelper : GObject.Object, PermissionRequest, GTypeProvider, InstanceFactory
{
    private PermissionRequestHelper(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_permission_request_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new PermissionRequestHelper(handle));

    public void Allow() => webkit_permission_request_allow(Handle.DangerousGetHandle());

    public void Deny() => webkit_permission_request_deny(Handle.DangerousGetHandle());

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_permission_request_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_permission_request_allow(IntPtr request);
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_permission_request_deny(IntPtr request);
}
