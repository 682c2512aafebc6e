// Stand-in for GirCore.WebKit-6.0, which is not served here: a hand-written binding of just the
// members the app calls, over Debian's libwebkitgtk-6.0 and libjavascriptcoregtk-6.0.
using System.Runtime.InteropServices;
using GObject.Internal;

namespace WebKit;

public static class Module
{
    internal const string WebKitLibrary = "libwebkitgtk-6.0.so.4";
    internal const string JavaScriptCoreLibrary = "libjavascriptcoregtk-6.0.so.1";
    private const string GObjectLibrary = "libgobject-2.0.so.0";

    private static bool initialized;

    /// <summary>
    /// Registers the wrapped types, so pointers that come back from WebKit (and `GObject.Value`s)
    /// are wrapped as the most-derived C# type of the instance's GType.
    /// </summary>
    public static void Initialize()
    {
        if (initialized) return;
        initialized = true;
        GObject.Module.Initialize();
        Register<NetworkSession>();
        Register<CookieManager>();
        Register<Download>();
        Register<UserContentManager>();
        Register<WebView>();
        Register<Settings>();
        Register<PolicyDecision>();
        Register<NavigationPolicyDecision>();
        Register<ResponsePolicyDecision>();
        Register<URIRequest>();
        Register<URIResponse>();
        Register<PermissionRequestHelper>();
        Register<JavaScriptCore.Value>();
    }

    private static void Register<T>() where T : GObject.GTypeProvider, GObject.InstanceFactory
        => DynamicInstanceFactory.Register(T.GetGType(), T.Create);

    /// <summary>Wraps an instance pointer, reusing the existing wrapper if there is one.</summary>
    internal static T Wrap<T>(IntPtr handle, bool owned) where T : GObject.Object, GObject.InstanceFactory, GObject.GTypeProvider
        => (T)InstanceWrapper.WrapHandle<T>(handle, owned);

    /// <summary>Wraps a fresh instance and adds the toggle reference GirCore keeps on it.</summary>
    internal static T Track<T>(T obj) where T : GObject.Object
    {
        InstanceCache.AddToggleRef(obj);
        return obj;
    }

    /// <summary>The object held by a signal argument (transfer none).</summary>
    internal static T ObjectArg<T>(GObject.Value value) where T : GObject.Object, GObject.InstanceFactory, GObject.GTypeProvider
        => Wrap<T>(g_value_get_object(value.Handle.DangerousGetHandle()), false);

    internal static string? String(IntPtr utf8) => Marshal.PtrToStringUTF8(utf8);

    [DllImport(GObjectLibrary)]
    private static extern IntPtr g_value_get_object(IntPtr value);
}
