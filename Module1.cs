internal static partial class Module1
{
    /// <summary>
    /// These entry points, marked Unmanaged and PreserveSig, call native code directly with no
    /// HRESULT translation. UnmanagedType.U1 reads the bool return as a single byte, where any
    /// nonzero byte means true.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe extern bool JellyStartUp(global::jelly.JellyLogger* p0, global::jelly.JellyLogger.eLogLevel p1, global::std.NativeAnsiString* p2);

    /// <summary>
    /// Returns the native configuration struct by value; its address is the kind of argument
    /// JellyCreateQueuedInstance takes.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static extern global::jelly.st_jelly_conf GetDefaultConfig();

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe extern bool JellyDestroyQueuedInstance(global::jelly.JellyQueuedInstance* p0);

    /// <summary>
    /// Creates a native queued instance from a configuration pointer. The returned pointer is the
    /// type that JellyDestroyQueuedInstance accepts.
    /// </summary>
    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern global::jelly.JellyQueuedInstance* JellyCreateQueuedInstance(global::jelly.st_jelly_conf* p0);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static extern bool JellyCleanUp();

    /// <summary>
    /// The C runtime atoi from msvcrt.dll, called with the cdecl convention. It parses optional
    /// leading whitespace, an optional sign and digits from a zero-terminated byte string, and
    /// returns 0 when no digits lead, which is what OnLogon gets for non-numeric news entries.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImportAttribute("msvcrt.dll", CallingConvention=global::System.Runtime.InteropServices.CallingConvention.Cdecl, EntryPoint="atoi", SetLastError=true)]
    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern int atoi(sbyte* p0);
}
