// Part of the WebKit stand-in (see Module.cs): network session, cookies and downloads.
using System.Runtime.InteropServices;
using GObject;

namespace WebKit;

/// <summary>
/// Only the cookie manager and the download-started signal are bound here, unlike WebKit's network
/// session, which also offers proxy settings and a TLS errors policy.
/// </summary>
public class NetworkSession : GObject.Object, GTypeProvider, InstanceFactory
{
    private NetworkSession(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_network_session_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new NetworkSession(handle));

    public static NetworkSession New(string dataDirectory, string cacheDirectory)
        => Module.Wrap<NetworkSession>(webkit_network_session_new(dataDirectory, cacheDirectory), true);

    public CookieManager GetCookieManager()
        => Module.Wrap<CookieManager>(webkit_network_session_get_cookie_manager(Handle.DangerousGetHandle()), false);

    private static readonly Signal<NetworkSession, DownloadStartedSignalArgs> DownloadStartedSignal = new("download-started", "DownloadStarted");

    public event SignalHandler<NetworkSession, DownloadStartedSignalArgs> OnDownloadStarted
    {
        add => DownloadStartedSignal.Connect(this, value);
        remove => DownloadStartedSignal.Disconnect(this, value);
    }

    public sealed class DownloadStartedSignalArgs : SignalArgs
    {
        public Download Download => Module.ObjectArg<Download>(Args[1]);
    }

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_network_session_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_network_session_new([MarshalAs(UnmanagedType.LPUTF8Str)] string? dataDirectory, [MarshalAs(UnmanagedType.LPUTF8Str)] string? cacheDirectory);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_network_session_get_cookie_manager(IntPtr session);
}

public enum CookiePersistentStorage
{
    Text = 0,
    Sqlite = 1,
}

public class CookieManager : GObject.Object, GTypeProvider, InstanceFactory
{
    private CookieManager(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_cookie_manager_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new CookieManager(handle));

    public void SetPersistentStorage(string filename, CookiePersistentStorage storage)
        => webkit_cookie_manager_set_persistent_storage(Handle.DangerousGetHandle(), filename, storage);

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_cookie_manager_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_cookie_manager_set_persistent_storage(IntPtr manager, [MarshalAs(UnmanagedType.LPUTF8Str)] string filename, CookiePersistentStorage storage);
}

/// <summary>
/// Only the destination and the decide-destination and finished signals are bound here, unlike
/// WebKit's download, which also has cancel, progress and a failed signal.
/// </summary>
public class Download : GObject.Object, GTypeProvider, InstanceFactory
{
    private Download(IntPtr handle) : base(new GObject.Internal.ObjectHandle(handle)) { }

    static GObject.Type GTypeProvider.GetGType() => new(webkit_download_get_type());
    static object InstanceFactory.Create(IntPtr handle, bool ownsHandle) => Module.Track(new Download(handle));

    /// <summary>The destination is a file path (not a URI) in the 6.0 API.</summary>
    public void SetDestination(string destination) => webkit_download_set_destination(Handle.DangerousGetHandle(), destination);

    public string? GetDestination() => Module.String(webkit_download_get_destination(Handle.DangerousGetHandle()));

    private static readonly ReturningSignal<Download, DecideDestinationSignalArgs, bool> DecideDestinationSignal = new("decide-destination", "DecideDestination");
    private static readonly Signal<Download> FinishedSignal = new("finished", "Finished");

    public event ReturningSignalHandler<Download, DecideDestinationSignalArgs, bool> OnDecideDestination
    {
        add => DecideDestinationSignal.Connect(this, value);
        remove => DecideDestinationSignal.Disconnect(this, value);
    }

    public event SignalHandler<Download> OnFinished
    {
        add => FinishedSignal.Connect(this, value);
        remove => FinishedSignal.Disconnect(this, value);
    }

    public sealed class DecideDestinationSignalArgs : SignalArgs
    {
        public string SuggestedFilename => Args[1].GetString() ?? "";
    }

    [DllImport(Module.WebKitLibrary)]
    private static extern nuint webkit_download_get_type();
    [DllImport(Module.WebKitLibrary)]
    private static extern void webkit_download_set_destination(IntPtr download, [MarshalAs(UnmanagedType.LPUTF8Str)] string destination);
    [DllImport(Module.WebKitLibrary)]
    private static extern IntPtr webkit_download_get_destination(IntPtr download);
}
