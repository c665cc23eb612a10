/*
 * Wraps a native trading and market-data session as a .NET object. Internal Fire*, Process* and
 * Notify* methods take data and errors from the native side and raise the public events, record
 * error status, or fetch messages and alerts. Quotes are merged into both portfolio groups before
 * priceUpdate is raised. FinalizeConnection releases the raw listener pointers and the queued
 * instance, and getters return cached lists, or a new empty list when a cache is null. Request
 * objects and delegates go to native code as GCHandle pointers: a *ToPointer call allocates a
 * handle, which stays allocated until the matching *FromPointer call frees it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using PelraTro.Model;
using PelraTro.ObjectPool;


namespace PelteTra
{
    public partial class Connection : IDisposable
    {
        public static Int32 EXT_ID_SMX = 1349007;
        // Order action result cb
        public delegate void OrderActionResult(Int64 id, Int64 markOrderId, [MarshalAs(UnmanagedType.U1)]bool succeded, String message);
        // Portfolio events cb
        public delegate void PortfolioActionResult(String portfolio, String exchange, String security, String result);

        // Connection segment
        public delegate void ConnectionStateChanged(ConnectionState connectState);
        // Connection state subscribe event
        public event Connection.ConnectionStateChanged connectionStateChanged;

        // trades recieved event
        public delegate void TradesRecievedCb(ConcurrentArraySegment<Trade>.ArrayChunkWrapper trades);
        public event Connection.TradesRecievedCb tradesRecieved;
        
        // alerts recieved callback
        public delegate void AlertsRecievedCb(List<Alert> alerts);
        public event Connection.AlertsRecievedCb alertsRecieved;

        // Current prices cb
        public delegate void PriceUpdateCb(Quote quote);
        public event Connection.PriceUpdateCb priceUpdate;

        // Current Bid Ask 
        public delegate void SetBidAsks(DomSnapshot bidasks);
        public event Connection.SetBidAsks setBidAsks;

        // logger cb 
        public delegate void LogEvent(String message);
        public event Connection.LogEvent jellyLogEvent;

        // messages callback
        public delegate void MessagesRecievedCb(String channel, List<SmartMessage> messages);
        public event Connection.MessagesRecievedCb messagesRecieved;
        
        public enum eOperationType
        {
		    PLACE = 0,
		    CANCEL = 1,
		    MOVE = 2,
		    PLACE_TAKE = 3
        }

        /// <summary>
        /// Computes 10 to the power of -y by recursion, one level per unit of y. For y = 2 it gives
        /// 1.0 * 0.1 * 0.1 (about 0.01), for y = -1 it gives 10.0, and for 0 it gives 1.0 without
        /// recursing.
        /// </summary>
        internal static double StepRecurse(int y)
        {
            if (y > 0)
                return StepRecurse(y - 1) * 0.1;
            else if (y < 0)
                return StepRecurse(y + 1) * 10.0;
            return 1.0;
        }
        internal void FireLogEvent(string message)
        {
            // With no handler attached the message is dropped.
            if (jellyLogEvent != null)
                jellyLogEvent(message);
        }
        internal void FireConnectionStateChanged(ConnectionState connectState)
        {
            if (connectionStateChanged != null)
                connectionStateChanged(connectState);
        }
        internal void FireTradesCb(List<Trade> trades)
        { 
            // The list goes through ToChunk only when a handler is attached, so the conversion
            // costs nothing without subscribers.
            if(tradesRecieved != null)
                tradesRecieved(ToChunk(trades));
        }
        internal void FireAlertsCb(List<Alert> alerts)
        {
            if (alertsRecieved != null)
                alertsRecieved(alerts);
        }
        internal void FirePricesCb(Quote quote)
        {
            // The quote is merged into the common and repo portfolio groups on every call, even
            // with no priceUpdate handler. Both groups are used without a null check, so they must
            // be set before any quote arrives.
            mCommonPortfolioGroup.MergePricesCb(quote, mFlags);
            mRepoPortfolioGroup.MergePricesCb(quote, mFlags);
            if(priceUpdate != null)
                 priceUpdate(quote);
        }
        internal void FireBidAsksCb(BidaskSnapshot bidasks)
        {
            // All the work is skipped when no handler is attached.
            if (setBidAsks != null)
            {
                int maxBidsVolumeIndex, maxAsksVolumeIndex;
                var bids = ToDomLevels(bidasks.snapshot.Where(level => level.type == OrderType.Bid).OrderByDescending(level => level.price), out maxBidsVolumeIndex);
                var asks = ToDomLevels(bidasks.snapshot.Where(level => level.type == OrderType.Ask).OrderBy(level => level.price), out maxAsksVolumeIndex);
                // The snapshot object comes from a pool, so Reset must overwrite every field it
                // carries before the handler sees it.
                var snapshot = DirtyPoolHelper.Get<DomSnapshot>();
                snapshot.Reset(bids, asks, bidasks.exchange, bidasks.security, maxBidsVolumeIndex, maxAsksVolumeIndex);
                setBidAsks(snapshot);
            }
        }

        internal void ProcessNetworkError(string reason, int code, eFeedType type)
        {
            string errorText;
            // An empty or null reason falls back to the text looked up for the numeric code.
            if (string.IsNullOrEmpty(reason))
                errorText = ConnectionStatus.getErrorText((ConnectionStatus.ErrorCode)code);
            else
                errorText = reason;
            // The raw code is kept as systemCode, while errorCode is always WINSOCKERR for network
            // errors. Status is filled in before the abort, so anything reacting to the abort can
            // read it.
            mStatus.systemCode = code;
            mStatus.errorCode = ConnectionStatus.ErrorCode.WINSOCKERR;
            mStatus.errorText = errorText;
            Trace.WriteLine("Network error detected: " + errorText + ", code: " + code.ToString());
            AbortConnection(false, true);
        }
        internal void ProcessProtocolError(string reason, int code, eFeedType type)
        {
            string errorText;
            if (string.IsNullOrEmpty(reason))
                errorText = ConnectionStatus.getErrorText((ConnectionStatus.ErrorCode)code);
            else
                errorText = reason;
            Trace.WriteLine("Protocol error detected.. Aborting connection: " + errorText + code.ToString());
            // Unlike the network path, the code itself becomes errorCode and systemCode is cleared
            // to 0.
            mStatus.systemCode = 0;
            mStatus.errorCode = (ConnectionStatus.ErrorCode)code;
            mStatus.errorText = errorText;
            AbortConnection(false, true);
        }
        internal void NotifySecurities(List<Security> securitiesList, List<Exchange> exchangeDescr)
        {
            // The caches are replaced before the event fires, so a handler that calls
            // getReferenceData or getExchangeList sees the new lists. The event carries the
            // current mState, not a new state.
            mSecuritiesCache = securitiesList;
            mExchanges = exchangeDescr;
            FireConnectionStateChanged(mState);
        }
        internal void NotifyMessages(string channel, int channelId, long messageId)
        {
            // The "*ALERTS" channel reads alerts starting at messageId. Any other channel reads
            // the message range messageId to messageId + 1. Results arrive through OnSetAlerts or
            // OnSetMessages. A null channel throws here.
            if (channel.CompareTo("*ALERTS") == 0)
                getAlerts(messageId, new GetAlertResult(OnSetAlerts));
            else
                getMessages(channel, messageId, messageId + 1, new GetMessageResult(OnSetMessages));
        }
        internal void CleanPortfolioSubscribers()
        {
            // Clears the subscribers of both portfolio groups, common and repo.
            mCommonPortfolioGroup.CleanPortfolioSubscribers();
            mRepoPortfolioGroup.CleanPortfolioSubscribers();
        }

        /// <summary>
        /// Raw native pointers; null means not created or already released. FinalizeConnection
        /// deletes each non-null pointer and sets it back to null.
        /// </summary>
        unsafe internal jelly.JellyQueuedInstance* mQueuedInstance = null;
        /// <summary>
        /// Static, so one logger pointer is shared by every Connection. FinalizeConnection on any
        /// instance deletes it and sets it to null.
        /// </summary>
        unsafe internal static NativeLogger* mLogger = null;
        internal ConnectionState mState = ConnectionState.DISCONNECTED;
        internal ConnectionStatus mStatus = new ConnectionStatus();
        internal bool mTimerStarted = false;

        internal string mLastLogin = string.Empty;
        internal string mLastPass = string.Empty;
        internal string mLastServer = string.Empty;
        internal ushort mLastPort = 0;
     
        unsafe internal NativeTradesListener* mTradesListener = null;
        unsafe internal NativeQuotesListener* mQuotesListener = null;
        unsafe internal NativeBidAskListener* mBidAskListener = null;
        unsafe internal NativeMessagesListener* mMessagesListener = null;
        unsafe internal NativeLogonListener* mLogonListener = null;
        unsafe internal NativeReferenceSecuritiesListener* mReferenceSecuritiesListener = null;
        unsafe internal NativePortfolioListener* mPortfolioListener = null;
        unsafe internal NativePortfolioListener* mRepoPortfolioListener = null;
        unsafe internal NativeOrderActionResultListener* mOrderActionResultListener = null;
        unsafe internal NativeHistoryBarsListener* mHistoryBarsListener = null;
        unsafe internal NativeRealPosListener* mRealPosListener = null;
        unsafe internal NativePortfolioResultListener* mPortfolioResultListener = null;
        unsafe internal NativeGetAlertsListener* mGetAlertsListener = null;
        unsafe internal NativeGetCancelOrderDescrListener* mGetCancelOrderDescrListener = null;
        unsafe internal NativeGetMessagesListener* mGetMessagesListener = null;
        unsafe internal NativeGetMyOrdersListener* mGetMyOrdersListener = null;
        unsafe internal NativeGetMyTradesListener* mGetMyTradesListener = null;
        unsafe internal NativeGetMyClosePosListener* mGetMyClosePosListener = null;

        /// <summary>
        /// These stay null until filled. The public getters map a null cache to a new empty list,
        /// but IsAllowedExchange uses mKnownExchangesList directly.
        /// </summary>
        internal List<UserAccount> mAccounts = null;
        internal List<Exchange> mExchanges = null;
        internal List<Security> mSecuritiesCache = null;
        internal List<int> mSubscriptions = null;
        internal HashSet<String> mKnownExchangesList = null;
        internal HashSet<String> mQuotesSubscr = null;

        /// <summary>
        /// Stopped by AbortConnectionTimer, which also tolerates it being null.
        /// </summary>
        System.Timers.Timer mPushTimer = null;

        /// <summary>
        /// Bit flags from eFlags, combined with OR. They are passed to both portfolio groups on
        /// every quote merge.
        /// </summary>
        internal eFlags mFlags = eFlags.FLAGS_CLEAR;

        internal PortfolioGroup mCommonPortfolioGroup = null;
        internal PortfolioRepoGroup mRepoPortfolioGroup = null;

        // CB structures for GetHistoryBars
        public class HistoryBarsRequest
        {
            /// <summary>
            /// Holds a wait event, a callback, an isAsync flag and result fields. An instance
            /// reaches native code as a pointer from HistoryBarsRequestToPointer and is recovered
            /// by HistoryBarsRequestFromPointer, which frees the handle.
            /// </summary>
            public AutoResetEvent WaitEvent { get; set; }
            public GetHistoryBarsResult Callback { get; set; }
            public ConcurrentArraySegment<Bar>.ArrayChunkWrapper DataBack { get; set; }
            public String ErrorString { get; set; }
            public Int32 ErrorCode { get; set; }
            public Boolean isAsync { get; set; }
        }
        // CB structures for GetAlerts
        public class AlertsRequest
        {
            /// <summary>
            /// Same layout as HistoryBarsRequest, for alerts. It crosses to native code through
            /// AlertsRequestToPointer and AlertsRequestFromPointer.
            /// </summary>
            public AutoResetEvent WaitEvent { get; set; }
            public GetAlertResult Callback { get; set; }
            public List<Alert> DataBack { get; set; }
            public String ErrorString { get; set; }
            public Int32 ErrorCode { get; set; }
            public Boolean isAsync { get; set; }
        }
        // CB structures for GetMessages
        public class MessagesRequest
        {
            /// <summary>
            /// Same layout, for channel messages. It crosses through MessagesRequestToPointer and
            /// MessagesRequestFromPointer.
            /// </summary>
            public AutoResetEvent WaitEvent { get; set; }
            public GetMessageResult Callback { get; set; }
            public List<SmartMessage> DataBack { get; set; }
            public String ErrorString { get; set; }
            public Int32 ErrorCode { get; set; }
            public Boolean isAsync { get; set; }
        }
        // CB structures for GetRealPos
        public class RealPosRequest
        {
            /// <summary>
            /// Same layout, for real positions. It crosses through RealPosRequestToPointer and
            /// RealPosRequestFromPointer.
            /// </summary>
            public AutoResetEvent WaitEvent { get; set; }
            public GetRealPosResult Callback { get; set; }
            public List<MyRealPos> DataBack { get; set; }
            public String ErrorString { get; set; }
            public Int32 ErrorCode { get; set; }
            public Boolean isAsync { get; set; }
        }
        
        private void AbortConnectionTimer()
        {
            // Aborts first and then stops the timer. A null mPushTimer is allowed.
            AbortConnection(false, true);
            if(mPushTimer != null)
                mPushTimer.Stop();
        }
        /// <summary>
        /// Unmanaged virtual destructor, native part of connection is incapsulated in a JQI (JellyQueuedInstance)
        /// All other native objects attached to it
        /// </summary>
        unsafe void FinalizeConnection()
        {
            // Dispose(true) runs first, which aborts the connection and stops the timer. The
            // native teardown below is then guarded by mQueuedInstance. A second call still aborts
            // again, but skips the native part because the pointer is already null. If
            // mQueuedInstance is null, no listener is deleted, even a non-null one.
            Dispose(true);
            GC.SuppressFinalize(this);
            if (mQueuedInstance != null)
            {
                // The queued instance is destroyed before any listener is deleted. JellyCleanUp
                // runs after all the listeners, and the shared logger goes last.
                Module1.JellyDestroyQueuedInstance(mQueuedInstance);
                mQueuedInstance = null;
            
                if (mTradesListener != null)
                    Module1.DeleteTradesListenerCb(mTradesListener, 1);
                mTradesListener = null;
                if (mQuotesListener != null)
                    Module1.DeleteQuotesListenerCb(mQuotesListener, 1);
                mQuotesListener = null;
                if (mBidAskListener != null)
                    Module1.DeleteBidAskListenerCb(mBidAskListener, 1);
                mBidAskListener = null;
                if (mMessagesListener != null)
                    Module1.DeleteMessagesListenerCb(mMessagesListener, 1);
                mMessagesListener = null;
                if (mLogonListener != null)
                    Module1.DeleteLogonListenerCb(mLogonListener, 1);
                mLogonListener = null;
                if (mReferenceSecuritiesListener != null)
                    Module1.DeleteReferenceSecuritiesListenerCb(mReferenceSecuritiesListener, 1);
                mReferenceSecuritiesListener = null;
                if (mPortfolioListener != null)
                {
                    // Portfolio listeners and the GetMy* listeners are torn down in two calls,
                    // delete_… then delete. The other listeners use a single Delete…Cb call with
                    // 1.
                    Module1.delete_PortfolioListener(mPortfolioListener);
                    Module1.delete(mPortfolioListener);
                }
                mPortfolioListener = null;
                if (mRepoPortfolioListener != null) 
                {
                    Module1.delete_PortfolioListener(mRepoPortfolioListener);
                    Module1.delete(mRepoPortfolioListener);
                }
                mRepoPortfolioListener = null;
                if (mOrderActionResultListener != null)
                    Module1.DeleteOrderActionResultCb(mOrderActionResultListener, 1);
                mOrderActionResultListener = null;
                if (mHistoryBarsListener != null)
                    Module1.DeleteGetHistoryBarsResultCb(mHistoryBarsListener, 1);
                mHistoryBarsListener = null;
                if (mRealPosListener != null)
                    Module1.DeleteGetMyRealPosListenerCb(mRealPosListener, 1);
                mRealPosListener = null;
                if (mPortfolioResultListener != null)
                    Module1.DeletePortfolioResultCb(mPortfolioResultListener, 1);
                mPortfolioResultListener = null;
                if (mGetAlertsListener != null)
                    Module1.DeleteGetAlertsResultCb(mGetAlertsListener, 1);
                mGetAlertsListener = null;
                if (mGetCancelOrderDescrListener != null)
                    Module1.DeleteGetCancelOrderDescrCb(mGetCancelOrderDescrListener, 1);
                mGetCancelOrderDescrListener = null;
                if (mGetMessagesListener != null)
                    Module1.DeleteGetMessagesResultListenerCb(mGetMessagesListener, 1);
                mGetMessagesListener = null;
                if (mGetMyOrdersListener != null)
                {
                    Module1.delete_GetMyOrdersListener(mGetMyOrdersListener);
                    Module1.delete(mGetMyOrdersListener);
                }
                mGetMyOrdersListener = null;
                if (mGetMyTradesListener != null)
                {
                    Module1.delete_GetMyTradesListener(mGetMyTradesListener);
                    Module1.delete(mGetMyTradesListener);
                }
                mGetMyTradesListener = null;
                if (mGetMyClosePosListener != null)
                {
                    Module1.delete_GetMyClosePosListener(mGetMyClosePosListener);
                    Module1.delete(mGetMyClosePosListener);
                }
                mGetMyClosePosListener = null;
                Module1.JellyCleanUp();
                if (mLogger != null)
                    Module1.DeleteJellyLoggerCb(mLogger, 1);
                mLogger = null;
            }
        }

        /// <summary>
        /// Static functions
        /// </summary>
        public static DateTime BCDTimeToDateTime(ulong datetime)
        {
            try
            {
                // The input packs one decimal digit per 4 bits: year in bits 63–48, then month,
                // day, hour, minute and second one byte each down to bits 15–8. The low byte is
                // ignored and milliseconds are always 0. For example, 0x2024030514070900 decodes
                // to 2024-03-05 14:07:09.
                if (datetime != 0)
                {
                    return new DateTime(
                        (((int)((datetime >> 60) & 0xF) * 10 + (int)((datetime >> 56) & 0xF)) * 10 + (int)((datetime >> 52) & 0xF)) * 10 + (int)((datetime >> 48) & 0xF),
                        ((int)((datetime >> 44) & 0xF) * 10 + (int)((datetime >> 40) & 0xF)),
                        ((int)((datetime >> 36) & 0xF) * 10 + (int)((datetime >> 32) & 0xF)),
                        ((int)((datetime >> 28) & 0xF) * 10 + (int)((datetime >> 24) & 0xF)),
                        ((int)((datetime >> 20) & 0xF) * 10 + (int)((datetime >> 16) & 0xF)),
                        ((int)((datetime >> 12) & 0xF) * 10 + (int)((datetime >> 8) & 0xF)),
                        0);
                }
            }
            catch (Exception)
            {
                // Digits that form an invalid date, such as month 13 or day 32, make the DateTime
                // constructor throw. That case lands here.
                return DateTime.MinValue;
            }
            // Zero decodes to new DateTime(), which equals DateTime.MinValue. So callers cannot
            // tell a zero input from an invalid one.
            return new DateTime();
        }
        public static ulong DateTimeToBCDTime(DateTime datetime)
        {
            int yearEnc;
            ulong y100Enc, y1000Enc;
            int yearTimeEnc;
            ulong secondsEnc;
            int minutesEnc;
            ulong minutesDec;
            int hoursEnc;
            ulong hoursDec;
            int daysEnc;
            ulong daysDec;
            int monthsEnc;
            ulong monthsDec;

            // Each field becomes one BCD byte: tens * 16 + units. For example, month 12 gives
            // 0x12. Each byte is ORed in and the whole value shifted left by 8, so after the
            // seconds step the month is in bits 47–40, the seconds in bits 15–8, and the low byte
            // is 0.
            monthsEnc = datetime.Month / 10 * 16;
            monthsDec = (ulong)(datetime.Month % 10 + monthsEnc) << 8;
            daysEnc = datetime.Day / 10 * 16;
            daysDec = ((ulong)(datetime.Day % 10 + daysEnc) | monthsDec) << 8;
            hoursEnc = datetime.Hour / 10 * 16;
            hoursDec = ((ulong)(datetime.Hour % 10 + hoursEnc) | daysDec) << 8;
            minutesEnc = datetime.Minute / 10 * 16;
            minutesDec = ((ulong)(datetime.Minute % 10 + minutesEnc) | hoursDec) << 8;
            secondsEnc = ((ulong)(datetime.Second % 10 + (datetime.Second / 10 * 16)) | minutesDec) << 8;
            // The year is split into a century byte and a year-in-century byte, which together
            // form a 16-bit BCD value. For 2024, the century is 20 (0x20), shifted by 8 to 0x2000,
            // and then 0x24 is added to give 0x2024.
            yearTimeEnc = datetime.Year / 100 / 10 * 16;
            y1000Enc = (ulong)(datetime.Year / 100 % 10 + yearTimeEnc) * 256ul;
            yearEnc = datetime.Year % 100 / 10 * 16;
            y100Enc = (ulong)(datetime.Year % 100 % 10 + yearEnc) + y1000Enc;
            // Multiplying by 2^48 moves the year into bits 63–48. Encoding 2024-03-05 14:07:09
            // gives 0x2024030514070900, the input BCDTimeToDateTime decodes back. Milliseconds are
            // lost.
            return y100Enc * 281474976710656ul | secondsEnc;
        }
        /// <param name="flags">Дополнительные флаги регулирующие поведение коннектора</param>
        /// <param name="level">Log level</param>
        public static Connection init(String version, eLogLevel level, eFlags flags)
        {            
            // Each call builds a separate instance. The native logger pointer is still static and
            // shared across them.
            return new Connection(version, level, flags);
        }

        public static double GetStep(double step, int decimals, String exchange_name)
        {
            // A NaN step always becomes 1.0, before the exchange name is looked at. A null
            // exchange_name throws after that check.
            if (double.IsNaN(step))
                return 1.0;
            // Далее костыли из-за кривизны сервера
            if ((exchange_name.Equals("CETS"))
                || (exchange_name.Equals("RTS_FUT")) || (exchange_name.Equals("PMX")) || (exchange_name.Equals("FOB")))
            {
                // For these four exchanges, and for any exchange not named here, the step is
                // returned unchanged.
                return step;
            }
            else
            {
                if ((exchange_name.Equals("EQ"))
                    || (exchange_name.Equals("RUSIDX")))
                {
                    // For EQ and RUSIDX the step is read as a negative power of ten and rounded to
                    // the given decimals. Step 2 with decimals 4 gives 0.01, and step 0 gives 1.0.
                    return Math.Round(Math.Pow(10.0, -step), decimals);
                }
            }
            return step;
        }

        public static void Initialize(Object state)
        { 
            
        }


        /// <summary>
        /// Non-static functions
        /// </summary>
        public ConnectionState state 
        {
            get { return mState; }
        }
        public ConnectionStatus Status
        {
            get { return mStatus; }
        }

        /// <summary>
        /// asynchronous methods
        /// </summary>
        public void Login(String host, UInt16 port, String login, String password)
        {
            // DoLogin runs on a thread-pool thread through the delegate's BeginInvoke, and this
            // method returns at once. No callback is passed and EndInvoke is never called, so
            // nothing from DoLogin, including an exception, comes back through this call.
            new Action<String,UInt16,String,String>(DoLogin).BeginInvoke(host, port, login, password, null, null);
        }

        public List<Security> getReferenceData()
        {
            // The field is read once, so the null check and the returned value refer to the same
            // list even if NotifySecurities swaps it in between. The cached list itself is
            // returned, so changes made by the caller affect the cache.
            var refdata = mSecuritiesCache;
            List<Security> retvalue;
            if (refdata == null)
                retvalue = new List<Security>();
            else
                retvalue = refdata;
            return retvalue;
        }

        /// <summary>
        /// портфели с ценами, заявками и сделками
        /// </summary>
        public void subscribePortfolio(string portfolio, IPortfolioListener listener)
        {
            // Forwards to the common portfolio group, which must already be set.
            mCommonPortfolioGroup.subscribePortfolio(portfolio, listener);
        }
        public void unsubscribePortfolio(string portfolio, IPortfolioListener listener)
        {
           mCommonPortfolioGroup.unsubscribePortfolio(portfolio, listener);
        }
        /// <summary>
        /// Subscribe trading accounts with repo operations
        /// </summary>
        public void subscribeRepoPortfolio(string portfolio, IPortfolioListener listener)
        {
            // Forwards to the repo portfolio group, which must already be set.
            mRepoPortfolioGroup.subscribePortfolio(portfolio, listener);
        }
        public void unsubscribeRepoPortfolio(string portfolio, IPortfolioListener listener)
        {
            mRepoPortfolioGroup.unsubscribePortfolio(portfolio, listener);
        }

        public void Logoff()
        {
            // Passes true as the first argument, where the error paths and AbortConnectionTimer
            // pass false.
            AbortConnection(true, true);
        }

        public List<UserAccount> getAccounts()
        {
            // Same single-read pattern as getReferenceData. The cached list is returned by
            // reference, and a null cache gives a new empty list.
            var accounts = mAccounts;
            List<UserAccount> retvalue;
            if (accounts == null)
                retvalue = new List<UserAccount>();
            else
                retvalue = accounts;
            return retvalue;
        }

        public List<Exchange> getExchangeList()
        {
            // A null cache gives a new empty list, otherwise the cached list itself is returned.
            var exchanges = mExchanges;
            List<Exchange> retvalue;
            if (exchanges == null)
                retvalue = new List<Exchange>();
            else
                retvalue = exchanges;
            return retvalue;
        
        }

        public List<int> getSubscriptions()
        {
            // A null cache gives a new empty list, otherwise the cached list itself is returned.
            var subscriptions = mSubscriptions;
            List<int> retvalue;
            if (subscriptions == null)
                retvalue = new List<int>();
            else
                retvalue = subscriptions;
            return retvalue;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsAllowedExchange(String exchange)
        {
            // Throws if mKnownExchangesList has not been set, because no null check guards it.
            return mKnownExchangesList.Contains(exchange);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsAllowedAccount(String account)
        {
            // A linear scan that compares each account's portfolio with the argument. An empty or
            // null accounts cache gives false. The result is marshaled as a one-byte bool.
            foreach (UserAccount ua in getAccounts())
            {
                if (ua.portfolio.Equals(account))
                    return true;
            }
            return false;
        }

        public ConnectionInfo GetInfoUpdated()
        {
            return Info;
        }

        private void OnSetMessages(string channel, List<SmartMessage> messages)
        {
            try
            {
                // Handler exceptions are caught and traced, so they do not travel back into
                // whatever delivered the message result. Only the exception message is logged.
                if (messagesRecieved != null)
                    messagesRecieved(channel, messages);
            }
            catch (Exception e)
            {
                Trace.TraceError("OnSetMessages: " + e.Message);
            }
        }
        private void OnSetAlerts(List<Alert> messages)
        {
            try
            {
                // Same guard as OnSetMessages: a throwing alerts handler is traced and swallowed.
                if (alertsRecieved != null)
                    alertsRecieved(messages);
            }
            catch (Exception e)
            {
                Trace.TraceError("OnSetAlerts: " + e.Message);
            }
        }

       /// <summary>
       /// Disposable Pattern
       /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // When disposing is true, only the connection and the timer are stopped. When it is
            // false, the full FinalizeConnection runs, and that calls back into Dispose(true).
            if (disposing)
            {
                // abort connection timer
                AbortConnectionTimer();
            }
            else
            {
                FinalizeConnection();
            }
        }
        public void Dispose()
        {
            // Dispose(true), GC.SuppressFinalize and the native part's release
            FinalizeConnection();
        }

        /// <summary>
        /// Allocates a normal GCHandle so the delegate stays alive while native code holds only the
        /// raw pointer. A null delegate gives a null pointer with no handle. The handle stays
        /// allocated until OrderActionResultFromPointer frees it.
        /// </summary>
        public unsafe static void* OrderActionResultToPointer(Connection.OrderActionResult delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }
        /// <summary>
        /// Same pattern for history-bar requests. The request object is kept alive until
        /// HistoryBarsRequestFromPointer frees its handle.
        /// </summary>
        public unsafe static void* HistoryBarsRequestToPointer(Connection.HistoryBarsRequest delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }
        /// <summary>
        /// Same pattern for alert requests, paired with AlertsRequestFromPointer.
        /// </summary>
        public unsafe static void* AlertsRequestToPointer(Connection.AlertsRequest delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }
        /// <summary>
        /// Same pattern for message requests, paired with MessagesRequestFromPointer.
        /// </summary>
        public unsafe static void* MessagesRequestToPointer(Connection.MessagesRequest delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }
        /// <summary>
        /// Same pattern for portfolio action callbacks, paired with
        /// PortfolioActionResultFromPointer.
        /// </summary>
        public unsafe static void* PortfolioActionResultToPointer(Connection.PortfolioActionResult delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }
        /// <summary>
        /// Same pattern for real-position requests, paired with RealPosRequestFromPointer.
        /// </summary>
        public unsafe static void* RealPosRequestToPointer(Connection.RealPosRequest delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }
        /// <summary>
        /// Same pattern for cancel-description callbacks, paired with OrderCancelDescrFromPointer.
        /// </summary>
        public unsafe static void* OrderCancelDescrToPointer(Connection.GetOrderCancelDescr delegateObject)
        {
            if (delegateObject == null)
                return null;
            return GCHandle.ToIntPtr(GCHandle.Alloc(delegateObject)).ToPointer();
        }

        public unsafe static Connection.OrderActionResult OrderActionResultFromPointer(void* ptr)
        {
            // Recovers the delegate and frees the handle in the same call, so each pointer may be
            // converted back only once. A null pointer gives null and frees nothing.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.OrderActionResult ret_handle = (Connection.OrderActionResult)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        public unsafe static Connection.HistoryBarsRequest HistoryBarsRequestFromPointer(void* ptr) 
        {
            // Frees the handle after reading the target, so the pointer is no longer usable once
            // this returns.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.HistoryBarsRequest ret_handle = (Connection.HistoryBarsRequest)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        public unsafe static Connection.RealPosRequest RealPosRequestFromPointer(void* ptr)
        {
            // One-shot conversion: the handle is freed here.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.RealPosRequest ret_handle = (Connection.RealPosRequest)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        public unsafe static Connection.PortfolioActionResult PortfolioActionResultFromPointer(void* ptr)
        {
            // One-shot conversion: the handle is freed here.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.PortfolioActionResult ret_handle = (Connection.PortfolioActionResult)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        public unsafe static Connection.AlertsRequest AlertsRequestFromPointer(void* ptr)
        {
            // One-shot conversion: the handle is freed here.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.AlertsRequest ret_handle = (Connection.AlertsRequest)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        public unsafe static Connection.GetOrderCancelDescr OrderCancelDescrFromPointer(void* ptr)
        {
            // One-shot conversion: the handle is freed here.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.GetOrderCancelDescr ret_handle = (Connection.GetOrderCancelDescr)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        public unsafe static Connection.MessagesRequest MessagesRequestFromPointer(void* ptr)
        {
            // One-shot conversion: the handle is freed here.
            if (ptr == null)
                return null;
            GCHandle gchandle = GCHandle.FromIntPtr((IntPtr)ptr);
            Connection.MessagesRequest ret_handle = (Connection.MessagesRequest)gchandle.Target;
            gchandle.Free();
            return ret_handle;
        }
        

        /// <summary>
        /// Delegates
        /// </summary>
        public delegate void GetHistoryBarsResult(ConcurrentArraySegment<Bar>.ArrayChunkWrapper bars);
        public delegate void GetRealPosResult(List<MyRealPos> mypos);
        public delegate void GetAlertResult(List<Alert> alerts);
        public delegate void GetMessageResult(String channel, List<SmartMessage> messages);
        public delegate void GetOrderCancelDescr(Int64 order_id, string descr);
        public enum eAlertField
        {
		    /// <summary>
		    /// Implicit values run from 0 for ALERT_INVALID to 4 for ALERT_VOLUME.
		    /// </summary>
		    ALERT_INVALID,
		    ALERT_LAST,
		    ALERT_BID,
		    ALERT_ASK,
		    ALERT_VOLUME
        }
        public enum ConnectionState
        {
            /// <summary>
            /// Only CONNECTED has an explicit value; DISCONNECTED is 1 and CONNECTION_INITIATED is
            /// 2.
            /// </summary>
            CONNECTED = 0, // authorized
            DISCONNECTED, // connection block
            CONNECTION_INITIATED, // connection block
        }
		public enum eFlags 
		{
            /// <summary>
            /// Each flag is a separate bit, so flags combine with OR. FLAGS_CLEAR, which is 0,
            /// means none are set.
            /// </summary>
            DISABLE_MERGE_ORDERS_WITH_PRICES = 0x1,
		    DISABLE_CANCEL_ORDER_CACHING	 = 0x2,
		    DISABLE_MO_ORDER_REQUEST	     = 0x4,
            DISABLE_UPDATE_TIMER             = 0x8, // do not use this timer
            USE_LOCAL_SYMBOL_CACHE           = 0x10,
            source_matrixid                  = 0x20,
            ordernoasid                      = 0x40,
            FLAGS_CLEAR                      = 0,
		};
		public enum eLogLevel
		{
		    /// <summary>
		    /// Values rise from LOG_FATAL at 1 to LOG_BINARY_TRACE at 7.
		    /// </summary>
		    LOG_FATAL = 1,
		    LOG_ERROR = 2,
		    LOG_WARN   = 3,
		    LOG_INFO   = 4,
		    LOG_TRACE  = 5,
		    LOG_DEBUG  = 6,
		    LOG_BINARY_TRACE = 7 // записывает request и response как есть (in и out соответственно)
		};
        public enum eFeedType
        {
            /// <summary>
            /// Passed to ProcessNetworkError and ProcessProtocolError along with the error details.
            /// </summary>
            FEED_UNKNOWN = 0,
            FEED_DO_NOT_MATTER = 1, // flag
            FEED_ALL_TRADES = 2,
            FEED_BIDASK = 3,
            FEED_MESSAGES = 4,
            FEED_PRICES = 5,
            FEED_LOGON = 6
        };
    };
};
