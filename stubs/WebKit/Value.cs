// Part of the WebKit stand-in (see Module.cs): the JavaScriptCore value WebKit hands back.
using System.Runtime.InteropServices;
using GObject;

namespace JavaScriptCore;

/// <summary>
/// Only IsString and ToString are bound here, unlike JavaScriptCore's value, which has many more
/// checks and conversions.
/// </summary>
public class Value : GObject.Object, GTypeProvider, InstanceFactory
{
    private Value(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(jsc_value_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => WebKit.Module.Track(new Value(handle));

    public bool IsString() => jsc_value_is_string(Handle.DangerousGetHandle());

    /// <summary>The value converted to a string as JavaScript would (jsc_value_to_string).</summary>
    public override string ToString()
    {
        var utf8 = jsc_value_to_string(Handle.DangerousGetHandle());
        try { return Marshal.PtrToStringUTF8(utf8) ?? ""; }
        finally { g_free(utf8); }
    }

    [DllImport(WebKit.Module.JavaScriptCoreLibrary)]
    private static extern nuint jsc_value_get_type();
    [DllImport(WebKit.Module.JavaScriptCoreLibrary)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool jsc_value_is_string(IntPtr value);
    [DllImport(WebKit.Module.JavaScriptCoreLibrary)]
    private static extern IntPtr jsc_value_to_string(IntPtr value);
    [DllImport("libglib-2.0.so.0")]
    private static extern void g_free(IntPtr mem);
}
