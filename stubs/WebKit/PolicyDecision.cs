// Part of the WebKit stand-in (see Module.cs): policy decisions and the request/response they carry.
using System.Runtime.InteropServices;
using GObject;

namespace WebKit;

public enum PolicyDecisionType
{
    NavigationAction = 0,
    NewWindowAction = 1,
    Response = 2,
}

/// <summary>
/// Only Ignore is bound here, unlike WebKit's policy decision, which also offers use and download.
/// </summary>
public class PolicyDecision : GObject.Object, GTypeProvider, InstanceFactory
{
    protected PolicyDecision(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_policy_decision_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new PolicyDecision(handle));

    public void Ignore() => webkit_policy_decision_ignore(Handle.DangerousGetHandle());

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_policy_decision_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_policy_decision_ignore(IntPtr decision);
}

public class NavigationPolicyDecision : PolicyDecision, GTypeProvider, InstanceFactory
{
    private NavigationPolicyDecision(IntPtr handle) : base(handle) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_navigation_policy_decision_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new NavigationPolicyDecision(handle));

    /// <summary>The action is owned by the decision, so the wrapper keeps its own copy.</summary>
    public NavigationAction GetNavigationAction() => new(webkit_navigation_policy_decision_get_navigation_action(Handle.DangerousGetHandle()));

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_navigation_policy_decision_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);
}

public class ResponsePolicyDecision : PolicyDecision, GTypeProvider, InstanceFactory
{
    private ResponsePolicyDecision(IntPtr handle) : base(handle) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_response_policy_decision_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new ResponsePolicyDecision(handle));

    public bool IsMainFrameMainResource() => webkit_response_policy_decision_is_main_frame_main_resource(Handle.DangerousGetHandle());

    public URIResponse GetResponse() => Module.Wrap<URIResponse>(webkit_response_policy_decision_get_response(Handle.DangerousGetHandle()), false);

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_response_policy_decision_get_type();
    [DllImport(Module.WebKitLibrary)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool webkit_response_policy_decision_is_main_frame_main_resource(IntPtr decision);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_response_policy_decision_get_response(IntPtr decision);
}

/// <summary>A boxed type in C; the wrapper owns a copy and frees it when collected.</summary>
public sealed class NavigationAction
{
    private readonly ActionHandle handle;

    internal NavigationAction(IntPtr unowned) => handle = new ActionHandle(webkit_navigation_action_copy(unowned));

    public URIRequest GetRequest() => Module.Wrap<URIRequest>(webkit_navigation_action_get_request(handle), false);

    private sealed class ActionHandle : SafeHandle
    {
        public ActionHandle(IntPtr handle) : base(IntPtr.Zero, true) => SetHandle(handle);
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() { webkit_navigation_action_free(handle); return true; }
    }

    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_navigation_action_copy(IntPtr action);
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_navigation_action_free(IntPtr action);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_navigation_action_get_request(ActionHandle action);
}

/// <summary>
/// Only GetUri is bound here, unlike WebKit's URI request, which also sets the URI and gives the
/// HTTP method and headers.
/// </summary>
public class URIRequest : GObject.Object, GTypeProvider, InstanceFactory
{
    private URIRequest(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_uri_request_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new URIRequest(handle));

    public string? GetUri() => Module.String(webkit_uri_request_get_uri(Handle.DangerousGetHandle()));

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_uri_request_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_uri_request_get_uri(IntPtr request);
}

/// <summary>
/// Only the status code is bound here, unlike WebKit's URI response, which also gives the URI, MIME
/// type and HTTP headers.
/// </summary>
public class URIResponse : GObject.Object, GTypeProvider, InstanceFactory
{
    private URIResponse(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_uri_response_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new URIResponse(handle));

    public uint GetStatusCode() => webkit_uri_response_get_status_code(Handle.DangerousGetHandle());

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_uri_response_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern uint webkit_uri_response_get_status_code(IntPtr response);
}
