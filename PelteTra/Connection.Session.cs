/*
 * Drives one client session of the connection. The constructor sets up both portfolio groups and,
 * unless DISABLE_UPDATE_TIMER is set, a 50 ms timer that calls Process to run the session's queued
 * events. DoLogin replaces any earlier session with a new jelly.QueuedSession and starts the
 * logon. NotifyLogon then marks the connection CONNECTED and asks for reference data, and
 * AbortConnection drops the session and the quote subscriptions. Requests read the Session
 * property, which throws a JellyException unless a session exists and the state is CONNECTED, so
 * requests made before NotifyLogon or after AbortConnection fail at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PelraTro.Model;
using PelraTro.ObjectPool;

namespace PelteTra
{
    /// <summary>
    /// Connection's part that drives the client session (jelly.QueuedSession)
    /// </summary>
    public partial class Connection
    {
        /// <summary>
        /// Milliseconds, as System.Timers.Timer takes its interval, so Process runs about twenty
        /// times a second.
        /// </summary>
        internal const double PushTimerInterval = 50;

        internal string mVersion;
        internal eLogLevel mLogLevel;
        internal jelly.QueuedSession mSession = null;

        /// <summary>
        /// Both portfolio groups get the same flags. The timer starts here, so Process can run as
        /// soon as 50 ms later while mSession is still null, and Process allows for that.
        /// </summary>
        internal unsafe Connection(String version, eLogLevel level, eFlags flags)
        {
            mVersion = version;
            mLogLevel = level;
            mFlags = flags;
            mCommonPortfolioGroup = new PortfolioGroup(this, mQueuedInstance, flags);
            mRepoPortfolioGroup = new PortfolioRepoGroup(this, mQueuedInstance, flags);
            mKnownExchangesList = new HashSet<String>();
            mQuotesSubscr = new HashSet<String>();
            // With DISABLE_UPDATE_TIMER set, no timer is made and the owner must call Process
            // itself, or queued session events never run.
            if ((flags & eFlags.DISABLE_UPDATE_TIMER) == 0)
            {
                mPushTimer = new System.Timers.Timer(PushTimerInterval);
                // Elapsed runs on a thread-pool thread, so Process can overlap with calls made
                // from the owner's threads.
                mPushTimer.Elapsed += (sender, args) => Process();
                mPushTimer.Start();
                mTimerStarted = true;
            }
        }

        /// <summary>
        /// The logged on session; requests need it
        /// </summary>
        internal jelly.QueuedSession Session
        {
            get
            {
                // Read once into a local, so an AbortConnection on another thread that sets
                // mSession to null cannot make the check and the returned value disagree.
                var session = mSession;
                // Between DoLogin and NotifyLogon the session exists but the state is
                // CONNECTION_INITIATED, so requests throw then too. The error code is whatever
                // mStatus last held, for example USER_DISCONNECT after a user abort.
                if (session == null || mState != ConnectionState.CONNECTED)
                    throw new JellyException("Нет соединения с торговым сервером", (int)mStatus.errorCode);
                return session;
            }
        }

        internal void DoLogin(String host, UInt16 port, String login, String password)
        {
            // Drops any earlier session without firing a state change, so a new login does not
            // first report DISCONNECTED to listeners.
            AbortConnection(false, false);
            mLastServer = host;
            mLastPort = port;
            mLastLogin = login;
            mLastPass = password;
            // A fresh status clears the error left by an earlier session.
            mStatus = new ConnectionStatus();
            mState = ConnectionState.CONNECTION_INITIATED;
            // The session is stored in mSession before Logon is called, so events it queues during
            // Logon find mSession already set when Process runs.
            mSession = new jelly.QueuedSession(this);
            mSession.Logon(host, port, login, password);
        }

        internal void NotifyLogon(List<UserAccount> accounts, List<Exchange> exchanges, List<int> news)
        {
            // The state must become CONNECTED before the Session property is read below, or that
            // read would throw.
            mAccounts = accounts;
            // Only the exchange codes are kept, and a duplicate code becomes a single set entry.
            mKnownExchangesList = new HashSet<String>(exchanges.Select(exchange => exchange.code));
            mSubscriptions = news;
            mState = ConnectionState.CONNECTED;
            // SetType is run on every security before NotifySecurities, so listeners see the types
            // already set.
            Session.RequestReferenceData((securities, exchangeDescr) =>
            {
                foreach (Security security in securities)
                    security.SetType();
                NotifySecurities(securities, exchangeDescr);
            });
        }

        internal void FeedErrorDetected(string reason, int code, eFeedType feedType)
        {
            // A code that is a member of ConnectionStatus.ErrorCode is treated as a protocol
            // error, and any other number takes the network-error path.
            if (Enum.IsDefined(typeof(ConnectionStatus.ErrorCode), code))
                ProcessProtocolError(reason, code, feedType);
            else
                ProcessNetworkError(reason, code, feedType);
        }

        internal void AbortConnection(bool byUser, bool notify)
        {
            // Only a user abort overwrites the status. Otherwise the status of the error that led
            // to the abort is kept for the Session exception and for listeners.
            if (byUser)
            {
                mStatus.systemCode = 0;
                mStatus.errorCode = ConnectionStatus.ErrorCode.USER_DISCONNECT;
                mStatus.errorText = ConnectionStatus.getErrorText(mStatus.errorCode);
            }
            // mSession is cleared before Logoff, so Session and Process already see no session
            // while Logoff runs.
            var session = mSession;
            mSession = null;
            if (session != null)
                session.Logoff();
            mState = ConnectionState.DISCONNECTED;
            // Cleared under the same lock that the subscribe and unsubscribe calls use. After
            // reconnecting, each security must be subscribed again, because this set no longer
            // holds its key.
            lock (mQuotesSubscr)
                mQuotesSubscr.Clear();
            CleanPortfolioSubscribers();
            // DoLogin passes false, so a state-change event fires only for callers that ask for
            // one.
            if (notify)
                FireConnectionStateChanged(mState);
        }

        public ConnectionInfo Info
        {
            get
            {
                // With no session this returns an empty ConnectionInfo instead of throwing as
                // Session does.
                var session = mSession;
                return session == null ? new ConnectionInfo() : session.Info;
            }
        }

        /// <summary>
        /// Runs the events queued by the session
        /// </summary>
        public void Process()
        {
            // Taken into a local because the timer thread and AbortConnection may change mSession
            // meanwhile. With no session the call does nothing.
            var session = mSession;
            if (session != null)
                session.Process();
        }

        internal static ConcurrentArraySegment<T>.ArrayChunkWrapper ToChunk<T>(List<T> items)
        {
            // The chunk comes from the shared pool, sized to the list, and items are copied in
            // list order. An empty list asks for a zero-length chunk.
            var chunk = ConcurrentArraySegmentManager<T>.Instance.GetArrayChunk(items.Count);
            for (int i = 0; i < items.Count; i++)
                chunk[i] = items[i];
            return chunk;
        }

        /// <summary>
        /// Levels from the best price on, each with the volume summed up to it
        /// </summary>
        internal static ConcurrentArraySegment<DomLevel>.ArrayChunkWrapper ToDomLevels(IEnumerable<BidAsk> sortedLevels, out int maxVolumeIndex)
        {
            // Levels keep the order they are given in, since nothing here sorts them, so SumVolume
            // accumulates in that order.
            var levels = sortedLevels.ToList();
            var chunk = ConcurrentArraySegmentManager<DomLevel>.Instance.GetArrayChunk(levels.Count);
            double sumVolume = 0;
            maxVolumeIndex = -1;
            for (int i = 0; i < levels.Count; i++)
            {
                // Example: volumes 5, 3 and 8 give SumVolume values of 5, 8 and 16, and
                // maxVolumeIndex 2.
                sumVolume += levels[i].volume;
                chunk[i] = new DomLevel { Price = levels[i].price, Volume = levels[i].volume, SumVolume = sumVolume };
                // A strict greater-than keeps the first of equal volumes, so 4, 7, 7 gives index
                // 1. An empty input leaves maxVolumeIndex at -1.
                if (maxVolumeIndex < 0 || levels[i].volume > levels[maxVolumeIndex].volume)
                    maxVolumeIndex = i;
            }
            return chunk;
        }

        /// <summary>
        /// quotes, all trades and bid/asks
        /// </summary>
        public void subscribeQuotes(string exchange, string security)
        {
            // Session is read before the set is touched, so with no connection the call throws and
            // no key is recorded.
            var session = Session;
            lock (mQuotesSubscr)
            {
                // The key "exchange:security" removes duplicates: a repeated subscribe returns
                // here without calling the session again.
                if (!mQuotesSubscr.Add(exchange + ":" + security))
                    return;
            }
            session.Subscribe(eFeedType.FEED_PRICES, exchange, security, true);
        }
        public void unsubscribeQuotes(string exchange, string security)
        {
            // The key is removed even while disconnected, when Unsubscribe sends nothing, so a
            // later subscribe is not skipped.
            lock (mQuotesSubscr)
                mQuotesSubscr.Remove(exchange + ":" + security);
            Unsubscribe(eFeedType.FEED_PRICES, exchange, security);
        }
        public void subscribeTrades(string exchange, string security)
        {
            // Unlike quotes, trade and bid/ask subscriptions are not checked for duplicates here,
            // and each call reaches the session.
            Session.Subscribe(eFeedType.FEED_ALL_TRADES, exchange, security, true);
        }
        public void unsubscribeTrades(string exchange, string security)
        {
            Unsubscribe(eFeedType.FEED_ALL_TRADES, exchange, security);
        }
        public void subscribeBidasks(string exchange, string security)
        {
            Session.Subscribe(eFeedType.FEED_BIDASK, exchange, security, true);
        }
        public void unsubscribeBidasks(string exchange, string security)
        {
            Unsubscribe(eFeedType.FEED_BIDASK, exchange, security);
        }
        private void Unsubscribe(eFeedType feed, string exchange, string item)
        {
            // When not CONNECTED, unsubscribing is skipped silently instead of throwing through
            // Session.
            if (mState == ConnectionState.CONNECTED)
                Session.Subscribe(feed, exchange, item, false);
        }

        /// <summary>
        /// alerts come on the messages channel *ALERTS
        /// </summary>
        public void SubscribeAlerts()
        {
            // Alerts use the messages feed with a null exchange and the channel name *ALERTS.
            Session.Subscribe(eFeedType.FEED_MESSAGES, null, "*ALERTS", true);
        }
        public void UnsubscribeAlerts()
        {
            Unsubscribe(eFeedType.FEED_MESSAGES, null, "*ALERTS");
        }
        public void addAlert(string portfolio, string exchange, string security, long alertno, Alert.AlertField field, Alert.AlertCondition cond, double value, int days, Alert.AlertFlags flags, string workspace, string sound, string email, string sms, PortfolioActionResult result)
        {
            // Alert fields not passed in keep their default values.
            Session.AddAlert(portfolio, new Alert { exchange = exchange, security = security, alertno = alertno, field = field, cond = cond, cond_value = value, days = days, flags = flags, workspace = workspace, sound = sound, email = email, sms = sms }, result);
        }
        public void removeAlert(string portfolio, long alertno, PortfolioActionResult result)
        {
            Session.RemoveAlert(portfolio, alertno, result);
        }
        public void getAlerts(long alertno, GetAlertResult callback)
        {
            Session.GetAlerts(alertno, callback);
        }

        /// <summary>
        /// Smart messages
        /// </summary>
        public void SubscribeMessages(string channel)
        {
            Session.Subscribe(eFeedType.FEED_MESSAGES, null, channel, true);
        }
        public void UnsubscribeMessages(string channel)
        {
            Unsubscribe(eFeedType.FEED_MESSAGES, null, channel);
        }
        public void getMessages(string channel, long from, long to, GetMessageResult callback)
        {
            // The id range is half-open, so from 10 to 13 gives ids 10, 11 and 12.
            Session.GetMessages(channel, message => message.id >= from && message.id < to, callback);
        }
        public void getMessages(string channel, DateTime since, DateTime to, GetMessageResult callback)
        {
            // Unlike the id overload, both ends of the time range are included.
            Session.GetMessages(channel, message => message.datetime >= since && message.datetime <= to, callback);
        }

        /// <summary>
        /// History bars, newest first
        /// </summary>
        public ConcurrentArraySegment<Bar>.ArrayChunkWrapper requestHistory(string exchange, string security, Bar.BarsInterval interval, DateTime from, int count)
        {
            // The synchronous form blocks the calling thread on WaitOne, with no timeout, until
            // the session sets the event. DataBack is read only after that.
            var request = new HistoryBarsRequest { WaitEvent = new AutoResetEvent(false), isAsync = false };
            Session.RequestHistory(request, security, interval, from, count);
            request.WaitEvent.WaitOne();
            return request.DataBack;
        }
        public void requestHistory(string exchange, string security, Bar.BarsInterval interval, DateTime from, int count, GetHistoryBarsResult callback)
        {
            // The asynchronous form leaves WaitEvent unset, and the bars arrive through Callback.
            Session.RequestHistory(new HistoryBarsRequest { Callback = callback, isAsync = true }, security, interval, from, count);
        }

        public void PortfoliosMassRequest(IEnumerable<string> portfolios)
        {
            Session.RequestPortfolios(portfolios);
        }

        /// <summary>
        /// Orders
        /// </summary>
        public void placeOrder(string portfolio, string exchange, string security, MyOrder.OrderAction action, MyOrder.OrderType type, MyOrder.OrderValidity validity, MyOrder.OrderCond cond, double price, double stopPrice, double amount, string condExchange, string condSecurity, double condValue, MyOrder.OrderExecBehavior behavior, long markId, OrderActionResult report)
        {
            // The public overload passes 0 for both priceLimit and amountStep.
            placeOrder(portfolio, exchange, security, action, type, validity, cond, price, stopPrice, amount, condExchange, condSecurity, condValue, behavior, markId, 0, 0, report);
        }
        // priceLimit of a take-stop order, amountStep of an iceberg: MyOrder has no field for them
        private void placeOrder(string portfolio, string exchange, string security, MyOrder.OrderAction action, MyOrder.OrderType type, MyOrder.OrderValidity validity, MyOrder.OrderCond cond, double price, double stopPrice, double amount, string condExchange, string condSecurity, double condValue, MyOrder.OrderExecBehavior behavior, long markId, double priceLimit, double amountStep, OrderActionResult report)
        {
            // condExchange also travels beside the order, because MyOrder carries only
            // condSecurity and condVal for the condition.
            Session.PlaceOrder(new MyOrder { portfolio = portfolio, exchange = exchange, security = security, action = action, type = type, validity = validity, cond = cond, price = price, priceStop = stopPrice, amount = amount, condSecurity = condSecurity, condVal = condValue, behavior = behavior, mark_order_id = markId }, condExchange, priceLimit, amountStep, report);
        }
        public void placeExpireOrder(string portfolio, string exchange, string security, double amount, long markId, OrderActionResult report)
        {
            // An expiry order uses action 0, day validity, no condition, zero prices and no
            // condition security. Only amount and markId come from the caller.
            placeOrder(portfolio, exchange, security, 0, MyOrder.OrderType.ST_ORDER_TYPE_EXPIRY_ORDER, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, MyOrder.OrderCond.ST_ORDER_COND_NONE, 0, 0, amount, null, null, 0, MyOrder.OrderExecBehavior.OEB_NORMAL, markId, report);
        }
        public void placeIcebergOrder(string portfolio, string exchange, string security, MyOrder.OrderAction action, MyOrder.OrderValidity validity, double price, double amount, double amountStep, long markId, OrderActionResult report)
        {
            // An iceberg takes its price and amount as given, with a stop price of 0, and
            // amountStep travels beside the order.
            placeOrder(portfolio, exchange, security, action, MyOrder.OrderType.ST_ORDER_TYPE_ICEBERG, validity, MyOrder.OrderCond.ST_ORDER_COND_NONE, price, 0, amount, null, null, 0, MyOrder.OrderExecBehavior.OEB_NORMAL, markId, 0, amountStep, report);
        }
        public void placeTakeStopOrder(string portfolio, string exchange, string security, MyOrder.OrderAction action, double amount, double priceTake, double priceStop, double priceLimit, MyOrder.OrderValidity validity, long markId, OrderActionResult report)
        {
            // For a take-stop order, priceTake goes in the price field and priceStop in the stop
            // price field.
            placeOrder(portfolio, exchange, security, action, MyOrder.OrderType.ST_ORDER_TYPE_SPOTLOSS_TAKEPROFIT, validity, MyOrder.OrderCond.ST_ORDER_COND_NONE, priceTake, priceStop, amount, null, null, 0, MyOrder.OrderExecBehavior.OEB_NORMAL, markId, priceLimit, 0, report);
        }
        public void cancelOrder(string portfolio, string exchange, string security, MyOrder.OrderType type, long orderno, OrderActionResult report)
        {
            Session.CancelOrder(portfolio, orderno, report);
        }
        public void moveOrder(string portfolio, long orderno, double price, int forced, OrderActionResult report)
        {
            Session.MoveOrder(portfolio, orderno, price, report);
        }
        public void getOrderCancelDescr(long orderno, GetOrderCancelDescr callback)
        {
            Session.GetOrderCancelDescr(orderno, callback);
        }
    }
}
