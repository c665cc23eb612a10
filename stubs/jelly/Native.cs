// Stand-in for the native Jelly client library (32-bit C++, namespaces jelly and std) that the
// original C++/CLI assembly linked in: declarations only, so that Module1's glue, Connection and
// PortfolioGroup compile. Nothing here runs; the in-process server in TradingServer.cs answers instead.
namespace std
{
    internal struct NativeAnsiString { }
    internal struct UserAccountVector { }
    internal struct StringVector { }
}

namespace jelly
{
    internal struct JellyLogger
    {
        internal enum eLogLevel { LOG_FATAL = 1, LOG_ERROR, LOG_WARN, LOG_INFO, LOG_TRACE, LOG_DEBUG, LOG_BINARY_TRACE }
    }
    internal struct JellyQueuedInstance { }
    internal struct st_jelly_conf { }
    internal struct st_quote { }
    internal struct st_message_id { }
    internal struct st_portfolio { }
    internal struct st_my_order { }
    internal struct st_my_trailing_order { }
    internal struct st_my_spread_order { }
    internal struct st_my_expiry_order { }
    internal struct st_my_trade { }
    internal struct st_open_pos { }
    internal struct st_close_pos { }
    internal struct st_order_cancel_descr { }
}

namespace PelteTra
{
    internal struct NativeLogger { }
    internal struct NativeTradesListener { }
    internal struct NativeQuotesListener { }
    internal struct NativeBidAskListener { }
    internal struct NativeMessagesListener { }
    internal struct NativeLogonListener { }
    internal struct NativeReferenceSecuritiesListener { }
    internal struct NativePortfolioListener { }
    internal struct NativeOrderActionResultListener { }
    internal struct NativeHistoryBarsListener { }
    internal struct NativeRealPosListener { }
    internal struct NativePortfolioResultListener { }
    internal struct NativeGetAlertsListener { }
    internal struct NativeGetCancelOrderDescrListener { }
    internal struct NativeGetMessagesListener { }
    internal struct NativeGetMyOrdersListener { }
    internal struct NativeGetMyTradesListener { }
    internal struct NativeGetMyClosePosListener { }
}

internal static partial class Module1
{
    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteTradesListenerCb(global::PelteTra.NativeTradesListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteQuotesListenerCb(global::PelteTra.NativeQuotesListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteBidAskListenerCb(global::PelteTra.NativeBidAskListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteMessagesListenerCb(global::PelteTra.NativeMessagesListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteLogonListenerCb(global::PelteTra.NativeLogonListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteReferenceSecuritiesListenerCb(global::PelteTra.NativeReferenceSecuritiesListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteOrderActionResultCb(global::PelteTra.NativeOrderActionResultListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteGetHistoryBarsResultCb(global::PelteTra.NativeHistoryBarsListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteGetMyRealPosListenerCb(global::PelteTra.NativeRealPosListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeletePortfolioResultCb(global::PelteTra.NativePortfolioResultListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteGetAlertsResultCb(global::PelteTra.NativeGetAlertsListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteGetCancelOrderDescrCb(global::PelteTra.NativeGetCancelOrderDescrListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteGetMessagesResultListenerCb(global::PelteTra.NativeGetMessagesListener* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void DeleteJellyLoggerCb(global::PelteTra.NativeLogger* p0, uint p1);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void delete_PortfolioListener(global::PelteTra.NativePortfolioListener* p0);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void delete_GetMyOrdersListener(global::PelteTra.NativeGetMyOrdersListener* p0);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void delete_GetMyTradesListener(global::PelteTra.NativeGetMyTradesListener* p0);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void delete_GetMyClosePosListener(global::PelteTra.NativeGetMyClosePosListener* p0);

    [global::System.Runtime.CompilerServices.MethodImplAttribute(global::System.Runtime.CompilerServices.MethodImplOptions.PreserveSig|global::System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [global::System.Security.SuppressUnmanagedCodeSecurityAttribute()]
    internal static unsafe extern void delete(void* p0);
}
