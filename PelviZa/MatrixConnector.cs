using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PelteTra;
using PelraTro.Collections;
using PelraTro.Model;
using PelraTro.ObjectPool;
using Bar = PelteTra.Bar;

namespace PelviZa
{
    /// <summary>
    /// Members such as Connect, IsAllowed, GetErrorText, Disconnect and the order methods use the
    /// Connection field without a null check, so InitializeConnection has to run before any of
    /// them. Server state reaches this class only through the connection's events, which
    /// OnConnectionState and the On...Recieved handlers consume.
    /// </summary>
    [SuppressMessage("ReSharper", "ExceptionNotDocumentedOptional")]
    [SuppressMessage("ReSharper", "FieldCanBeMadeReadOnly.Global")]
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    [SuppressMessage("ReSharper", "InheritdocConsiderUsage")]
    public class MatrixConnector : IMatrixConnector, IDisposable
    {
        #region Constants

        /// <summary>
        /// A listener is called in OnNewValue only while its ErrorCount is at most this value. This
        /// class resets ErrorCount to 0 after every successful call and never raises it, so the
        /// cut-off only takes effect if an OnListnerError override increments the count.
        /// </summary>
        protected const int MaxErrorCount = 20;
         
        #endregion

        #region Protected Members

        /// <summary>
        /// Created once by InitializeConnectionInner; a second initialization throws instead of
        /// replacing it.
        /// </summary>
        protected PelteTra.Connection Connection;

        /// <summary>
        /// Security by code, rebuilt from reference data on every CONNECTED by
        /// LoadSymbolsAndAccounts. If two securities share a code, the later one wins. GetSymbol,
        /// the history methods and RestoreSubscriptions resolve names through this map.
        /// </summary>
        protected readonly Dictionary<string, Security> KnownSymbols;

        /// <summary>
        /// Loaded accounts, sorted with UserAccount.Comparer during load; the position of each
        /// entry is the value UserAccountMap stores for its portfolio.
        /// </summary>
        protected readonly List<UserAccount> Accounts;
        
        /// <summary>
        /// Filled from getExchangeList on each load. GetExchanges returns a read-only wrapper over
        /// this same list, so a later reload shows through a wrapper that was handed out earlier.
        /// </summary>
        protected readonly List<Exchange> Exchanges;

        /// <summary>
        /// Latest quote per security name, written by OnQuoteRecieved and cleared on each
        /// CONNECTED. GetLastQuote reads it, and SubscribeQuotes replays from it to a new listener.
        /// </summary>
        protected readonly Dictionary<string, Quote> Symbols;

        /// <summary>
        /// Portfolio name to index in Accounts. It is filled with Add, so a duplicate portfolio
        /// name in the account list throws during load, and OnConnectionState then reports a
        /// connection error.
        /// </summary>
        protected readonly Dictionary<string, int> UserAccountMap;

        /// <summary>
        /// Starts DISCONNECTED. Connect sets it to CONNECTION_INITIATED before logging in, and
        /// OnConnectionState sets it to the state reported by the connection after handling that
        /// state. Connected and Dispose read it.
        /// </summary>
        protected PelteTra.Connection.ConnectionState CurrentConnectionState = PelteTra.Connection.ConnectionState.DISCONNECTED;

        /// <summary>
        /// Trade listeners keyed by security in Param2. Storage keeps the last trade chunk per
        /// security and holds one reference on it; that reference is released when a newer chunk
        /// arrives or the last listener unsubscribes.
        /// </summary>
        protected readonly SubscriptionManager<ITicksSubscriber, ConcurrentArraySegment<Trade>.ArrayChunkWrapper> TicksListener;

        /// <summary>
        /// Alert listeners carry no parameters, so every registered listener receives every alert
        /// batch, and the server subscription is shared by all of them.
        /// </summary>
        protected readonly SubscriptionManager<IAlertsSubscriber, List<Alert>> AlertsListener;

        /// <summary>
        /// Message listeners keyed by channel in Param1; the server subscription is made per
        /// channel.
        /// </summary>
        protected readonly SubscriptionManager<IMessagesSubscriber, List<SmartMessage>> MessagesListener;

        /// <summary>
        /// Quote listeners keyed by security in Param2. The latest quotes live in Symbols rather
        /// than in this manager's Storage.
        /// </summary>
        protected readonly SubscriptionManager<IQuotesSubscriber, Quote> QuotesListener;

        /// <summary>
        /// Depth snapshot listeners keyed by exchange in Param1 and security in Param2. Storage
        /// keeps the last snapshot per security with one reference held on it.
        /// </summary>
        protected readonly SubscriptionManager<IDomSnapshoptSubscriber, PelraTro.Model.DomSnapshot> SnapshotListener;

        /// <summary>
        /// Built with tickBufferCapacity and given every incoming tick by
        /// TradesAddTickAndRefAction. Tick subscriptions register and unregister securities with
        /// it, and its ticks are cleared on each CONNECTED.
        /// </summary>
        protected readonly SymbolManager symbolManager;

        #endregion
        #region Fields

        /// <summary>
        /// Raised by FireConnectionStatusEvent with true only when the stored state is CONNECTED,
        /// and with false for every other state or for a failure while handling a state change.
        /// </summary>
        public event ConnectionCallbackDelegate ConnectionState;

        /// <summary>
        /// Cached connection info; GetInfo reloads it when asked to or while bytes_received is
        /// still zero or less.
        /// </summary>
        private PelteTra.ConnectionInfo connectionInfo;

        /// <summary>
        /// One-entry cache holding the most recent quote, either from OnQuoteRecieved or from the
        /// last GetLastQuote lookup.
        /// </summary>
        private Quote lastQuote;

        /// <summary>
        /// Count of failed connection attempts since the last successful connect. It rises when a
        /// disconnect carries an error other than USER_DISCONNECT, resets to 0 on CONNECTED, and
        /// CanConnect compares it with the allowed attempts.
        /// </summary>
        private int connectionFailedTry;

        /// <summary>
        /// Set on each CONNECTED from whether Connection.Info.tsVersion is non-empty. It controls
        /// whether matrixSymbols is filled and whether GetMatrixSymbol answers at all, and the
        /// Matrix property exposes it.
        /// </summary>
        private bool isNts;

        /// <summary>
        /// Security by non-zero matrixid, filled only while isNts is true.
        /// </summary>
        private readonly Dictionary<int, Security> matrixSymbols;

        /// <summary>
        /// Initial capacity given to every BarCollection this class creates for history results.
        /// </summary>
        private readonly int defaultBarVectorCapacity;

        #endregion

        #region Properties

        /// <summary>
        /// Only CONNECTED counts. During CONNECTION_INITIATED, and while OnConnectionState is still
        /// loading data for a new connection, this stays false.
        /// </summary>
        public bool Connected
        {
            get { return CurrentConnectionState == PelteTra.Connection.ConnectionState.CONNECTED; }
        }

        public bool Matrix
        {
            get { return isNts; }
        }

        #endregion

        #region Delegates
        
        /// <summary>
        /// The handler delegates are built once in the constructor, so each update hands the same
        /// instances to OnNewValue instead of converting a method group on every event.
        /// </summary>
        private readonly Action<IQuotesSubscriber, Quote> quotesUpdateActionDelegate;
        private readonly Action<IDomSnapshoptSubscriber, PelraTro.Model.DomSnapshot> snapshotUpdateActionDelegate;
        /// <summary>
        /// Begin action for snapshots; it sets the reference count before listeners are called.
        /// </summary>
        private readonly Action<PelraTro.Model.DomSnapshot, int> snapshotRefCountDelegate;
        /// <summary>
        /// Post action for snapshots; it replaces the stored snapshot after listeners have been
        /// called.
        /// </summary>
        private readonly Action<PelraTro.Model.DomSnapshot, int> snapshotStorageUpdateDelegate;

        private readonly Action<ITicksSubscriber, ConcurrentArraySegment<Trade>.ArrayChunkWrapper> tradesUpdateActionDelegate;
        /// <summary>
        /// Begin action for trades; it sets the chunk's reference count and feeds the symbol
        /// manager before any listener sees the chunk.
        /// </summary>
        private readonly Action<ConcurrentArraySegment<Trade>.ArrayChunkWrapper, int> tradesAddTickAndRefActionDelegate;
        private readonly Action<ConcurrentArraySegment<Trade>.ArrayChunkWrapper, int> tradesStorageUpdateDelegate;

        private readonly Action<IAlertsSubscriber, List<Alert>> alertsUpdateActionDelegate;

        private readonly Action<IMessagesSubscriber, List<SmartMessage>> messagesUpdateActionDelegate;

        #endregion

        #region Constructor

        /// <summary>
        /// Sets up the cached delegates, empty collections, the five subscription managers and the
        /// symbol manager. Connection stays null until InitializeConnection is called.
        /// </summary>
        public MatrixConnector(int tickBufferCapacity, int defaultBarVectorCapacity)
        {
            //Delegates
            this.snapshotUpdateActionDelegate = this.SnapshotUpdateAction;
            this.snapshotStorageUpdateDelegate = this.SnapshotStorageUpdate;
            this.snapshotRefCountDelegate = this.SnapshotRefCount;

            this.tradesUpdateActionDelegate = this.TradesUpdateAction;
            this.tradesAddTickAndRefActionDelegate = TradesAddTickAndRefAction;
            this.tradesStorageUpdateDelegate = TradesStorageUpdate;

            this.alertsUpdateActionDelegate = this.AlertsUpdateAction;

            this.messagesUpdateActionDelegate = this.MessagesUpdateAction;

            this.quotesUpdateActionDelegate = this.QuotesUpdateAction;

            this.defaultBarVectorCapacity = defaultBarVectorCapacity;

            //Emptyness
            matrixSymbols = new Dictionary<int, Security>();
            KnownSymbols = new Dictionary<string, Security>();
            Exchanges = new List<Exchange>();
            Symbols = new Dictionary<string, Quote>();
            UserAccountMap = new Dictionary<string, int>();
            Accounts = new List<UserAccount>();

            //Subscription initialization
            this.TicksListener = new SubscriptionManager<ITicksSubscriber, ConcurrentArraySegment<Trade>.ArrayChunkWrapper>(this);
            this.AlertsListener = new SubscriptionManager<IAlertsSubscriber, List<Alert>>(this);
            this.MessagesListener = new SubscriptionManager<IMessagesSubscriber, List<SmartMessage>>(this);
            this.QuotesListener = new SubscriptionManager<IQuotesSubscriber, Quote>(this);

            this.SnapshotListener = new SubscriptionManager<IDomSnapshoptSubscriber, PelraTro.Model.DomSnapshot>(this);

            symbolManager = new SymbolManager(tickBufferCapacity);
        }
        #endregion

        #region Connection

        /// <summary>
        /// Создает объект соединения
        /// </summary>
        /// <param name="applicationName"></param>
        /// <exception cref="System.InvalidOperationException">Если соединение уже инициализировано</exception>
        public void InitializeConnection( string applicationName )
        {
            // Uses fatal-only logging and the two flags source_matrixid and ordernoasid combined
            // with a bitwise OR; a derived class can call InitializeConnectionInner with other
            // values.
            InitializeConnectionInner(applicationName, PelteTra.Connection.eLogLevel.LOG_FATAL, PelteTra.Connection.eFlags.source_matrixid | PelteTra.Connection.eFlags.ordernoasid);
        }

        /// <summary>
        /// Throws InvalidOperationException when a connection already exists, so each instance
        /// holds at most one connection. It then attaches the six handlers that carry state changes
        /// and market data into this class.
        /// </summary>
        protected void InitializeConnectionInner(string applicationName, PelteTra.Connection.eLogLevel logLevel, PelteTra.Connection.eFlags connectionFlags)
        {
            if (Connection != null)
            {
                throw new InvalidOperationException("Connection already initialized");
            }

            // The handlers below are attached only after init returns, so an event raised from
            // inside init would reach no handler of this class.
            Connection = PelteTra.Connection.init(applicationName, logLevel, connectionFlags);

            Connection.connectionStateChanged += OnConnectionState;
            Connection.priceUpdate += OnQuoteRecieved;
            Connection.tradesRecieved += OnTradesRecieved;
            Connection.alertsRecieved += OnAlertsRecieved;
            Connection.messagesRecieved += OnMessagesRecieved;
            Connection.setBidAsks += OnSnapshotUpdate;
        }
        /// <summary>
        /// Здесь могут быть события положенные в очередь
        /// </summary>
        public virtual void Process()
        {
            try
            {
                // Pumps the connection's work, during which the attached handlers can run.
                // Exceptions are only written to the trace log, so a failing call leaves the
                // caller running; with no connection, the resulting exception is traced the same
                // way.
                Connection.Process();
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.TraceError(exc.Message);
            }
        }
        #endregion

        #region Symbols

        public IList<PelteTra.Exchange> GetExchanges()
        {
            // The wrapper is read-only for callers but follows later changes that
            // LoadSymbolsAndAccounts makes to the list.
            return Exchanges.AsReadOnly();
        }

        public IList<Security> GetSymbols()
        {
            // Copies the values into a new array, so the result is a snapshot that a later reload
            // does not change.
            var symbols = new Security[KnownSymbols.Count];
            KnownSymbols.Values.CopyTo(symbols, 0);
            return symbols;
        }

        public int GetSymbolsCount()
        {
            return KnownSymbols.Count;
        }

        public bool IsAllowed( string exchange ) 
        {
            // Passed straight to the connection; also used as the subscribe predicate for quotes,
            // ticks and snapshots.
            return Connection.IsAllowedExchange(exchange);
        }
        #endregion

        #region Connection States
        /// <summary>
        /// Receives exceptions caught on the subscription, history, portfolio and order-callback
        /// paths; it is empty here, so those exceptions are dropped.
        /// </summary>
        protected virtual void OnException(Exception exception)
        {
        }
        /// <summary>
        /// Runs after each reload. For quotes, ticks and snapshots, it collects the distinct
        /// securities held by listeners under a read lock, re-subscribes on the server each one
        /// that still resolves in KnownSymbols and whose exchange is allowed, then clears that
        /// manager's Suspended flag. After that it re-subscribes alerts once, messages once per
        /// channel, and requests all loaded portfolios. The state argument is not read.
        /// </summary>
        protected virtual void RestoreSubscriptions(object state)
        {
            // One set is reused for the three per-security sections. Example: quote listeners on
            // A, A and B give two subscribeQuotes calls, one for A and one for B.
            var hash = new HashSet<string>();

            #region Quotes
            QuotesListener.Locker.EnterReadLock();
            try
            {
                foreach (var listener in this.QuotesListener.Listeners)
                {
                    hash.Add(listener.Param2);
                }

                foreach (var security in hash)
                {
                    var sec = GetSymbol(security);

                    // A security missing from the fresh reference data is skipped, but its
                    // listeners stay registered and will get no server feed.
                    if (sec == null)
                        continue;

                    if (!Connection.IsAllowedExchange(sec.exchange_name))
                        continue;

                    // A failure for one security goes to OnException and does not stop the loop
                    // for the others.
                    try
                    {
                        Connection.subscribeQuotes(sec.exchange_name, security);
                    }
                    catch (Exception exc)
                    {
                        OnException(exc);
                    }
                }

                // Cleared so the tick section below does not resubscribe quote-only securities to
                // trades.
                hash.Clear();
                // While Suspended was true, Subscribe registered listeners without calling the
                // server. Clearing it here, after the catch-up loop, means new first listeners
                // trigger server requests again.
                QuotesListener.Suspended = false;
            }
            finally
            {
                QuotesListener.Locker.ExitReadLock();
            }
            #endregion

            #region Ticks
            TicksListener.Locker.EnterReadLock();
            try
            {
                // Same pattern as quotes, but through subscribeTrades for every security any tick
                // listener holds.
                foreach (var listener in this.TicksListener.Listeners)
                {
                    hash.Add(listener.Param2);
                }

                foreach (var security in hash)
                {
                    var sec = GetSymbol(security);

                    if (sec == null)
                        continue;

                    if (!Connection.IsAllowedExchange(sec.exchange_name))
                        continue;

                    try
                    {
                        Connection.subscribeTrades(sec.exchange_name, security);
                    }
                    catch (Exception exc)
                    {
                        OnException(exc);
                    }
                }

                // Cleared again so snapshot subscriptions come only from snapshot listeners.
                hash.Clear();
                TicksListener.Suspended = false;
            }
            finally
            {
                TicksListener.Locker.ExitReadLock();
            }
            #endregion

            #region Snapshots
            SnapshotListener.Locker.EnterReadLock();
            try
            {
                // Same pattern again, through subscribeBidasks.
                foreach (var listener in this.SnapshotListener.Listeners)
                {
                    hash.Add(listener.Param2);
                }

                foreach (var security in hash)
                {
                    var sec = GetSymbol(security);

                    if (sec == null)
                        continue;

                    if (!Connection.IsAllowedExchange(sec.exchange_name))
                        continue;

                    try
                    {
                        Connection.subscribeBidasks(sec.exchange_name, security);
                    }
                    catch (Exception exc)
                    {
                        OnException(exc);
                    }
                }

                hash.Clear();
                SnapshotListener.Suspended = false;
            }
            finally
            {
                SnapshotListener.Locker.ExitReadLock();
            }
            #endregion

            #region Alerts
            AlertsListener.Locker.EnterReadLock();
            try
            {
                // One server alert subscription serves all alert listeners, so it is requested
                // once if any exist, with no exchange check.
                if (AlertsListener.Listeners.Count > 0)
                {
                    Connection.SubscribeAlerts();
                }

                AlertsListener.Suspended = false;
            }
            finally
            {
                AlertsListener.Locker.ExitReadLock();
            }
            #endregion

            #region Messages
            MessagesListener.Locker.EnterReadLock();
            try
            {
                // Grouping by channel gives one SubscribeMessages call per distinct channel,
                // however many listeners share it.
                foreach (var items in MessagesListener.Listeners.GroupBy(lsn => lsn.Param1))
                {
                    this.Connection.SubscribeMessages(items.Key);
                }

                MessagesListener.Suspended = false;
            }
            finally
            {
                MessagesListener.Locker.ExitReadLock();
            }
            #endregion

            // Requests every portfolio loaded by LoadSymbolsAndAccounts in a single call.
            Connection.PortfoliosMassRequest(Accounts.Select(account => account.portfolio));
        }
        #endregion

        #region Load 

        /// <summary>
        /// Suspends all five managers first, so subscriptions made during the reload are only
        /// registered and are caught up later by RestoreSubscriptions. It then empties and refills
        /// symbols, exchanges and accounts. If reference data or the account list is empty, it
        /// reports failure, logs off and returns with the collections empty. OnConnectionState
        /// still calls RestoreSubscriptions afterwards, which finds no symbols for quotes, ticks
        /// and snapshots, but still re-requests alerts and messages.
        /// </summary>
        private void LoadSymbolsAndAccounts()
        {
            // Pause subscription managers
            AlertsListener.Suspend();
            TicksListener.Suspend();
            SnapshotListener.Suspend();
            QuotesListener.Suspend();
            MessagesListener.Suspend();

            // Only this method takes this lock, so it keeps two reloads on the same instance from
            // interleaving; readers such as GetSymbol do not take it.
            lock (KnownSymbols)
            {
                KnownSymbols.Clear();
                matrixSymbols.Clear();
                Exchanges.Clear();
                Accounts.Clear();
                UserAccountMap.Clear();

                var securities = Connection.getReferenceData();
                // Copied into a list so it can be sorted. A null account list makes the List
                // constructor throw, and OnConnectionState catches that as a connection error.
                var accounts = new List<UserAccount>(Connection.getAccounts());

                // A null or empty instrument list is treated like a failed load, and the
                // connection is ended.
                if (securities == null || securities.Count < 1)
                {
                    OnLoadCompleted(false, "Не удалось получить список инструментов. Соединение будет разорвано");
                    Connection.Logoff();
                    return;
                }
                if (accounts.Count < 1)
                {
                    OnLoadCompleted(false, "Не удалось получить список портфелей. Соединение будет разорвано");
                    Connection.Logoff();
                    return;
                }

                foreach( var security in securities)
                {
                    KnownSymbols[security.code] = security;

                    // A matrixid of zero is never indexed, matching GetMatrixSymbol, which returns
                    // null for zero.
                    if(isNts && security.matrixid != 0)
                    {
                        matrixSymbols[security.matrixid] = security;
                    }
                }

                Exchanges.AddRange(Connection.getExchangeList());
                // Sorting happens before indices are handed out, so UserAccountMap points into the
                // sorted order. Example: if sorting gives [P2, P1], then P2 maps to 0 and P1 maps
                // to 1.
                accounts.Sort( UserAccount.Comparer);

                int index = 0;
                foreach( var userAccount in accounts )
                {
                    Accounts.Add(userAccount);
                    // Add throws on a repeated portfolio, which aborts the load partway through.
                    UserAccountMap.Add(userAccount.portfolio, index++);
                }

                OnLoadCompleted(true, null);
            }
        }

        /// <summary>
        /// Empty hook called once per load attempt, with false and a message on failure or true and
        /// null on success.
        /// </summary>
        protected virtual void OnLoadCompleted(bool isSuccess, string errorMessage)
        {
        }
        #endregion

        #region Query functions
        /// <summary>
        /// Returns null for an unknown, null or empty name. The empty check comes first because
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public Security GetSymbol( string symbol )
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            Security security;
            if (KnownSymbols.TryGetValue(symbol, out security))
            {
                return security;
            }

            return null;
        }

        /// <summary>
        /// Answers only when isNts is true and the id is non-zero; otherwise it returns null
        /// without a lookup.
        /// </summary>
        public Security GetMatrixSymbol(int matrixid)
        {
            if(!isNts || matrixid == 0 )
                return null;

            Security security;
            if(!matrixSymbols.TryGetValue(matrixid, out security))
                return null;

            return security;
        }

        /// <summary>
        /// Returns the cached info unless updated is true or no bytes have been received yet.
        /// Example: on the first call the cached value's bytes_received is 0, so the info is
        /// fetched even with updated false.
        /// </summary>
        public ConnectionInfo GetInfo(bool updated = false)
        {
            if (updated || connectionInfo.bytes_received <= 0)
                connectionInfo = Connection.Info;

            return connectionInfo;
        }
        /// <summary>
        /// Get server date
        /// </summary>
        /// <returns>Server date</returns>
        public DateTime ServerDate
        {
            // Forces a fresh info read on every access. A server time of DateTime.MinValue means
            // the server has not sent one, and the local date is used instead.
            get
            {
                var serverTime = GetInfo(true).server_time;
                if (serverTime > DateTime.MinValue)
                    return serverTime.Date;

                return DateTime.Today;
            }
        }

        /// <summary>
        /// Get server time
        /// </summary>
        /// <returns>Server time</returns>
        public DateTime ServerTime
        {
            get
            {
                // Same fallback as ServerDate, except that the full local time is returned when
                // there is no server time.
                var serverTime = GetInfo(true).server_time;
                if (serverTime > DateTime.MinValue)
                    return serverTime;

                return DateTime.Now;
            }
        }

        public List<String> GetWatchedSymbols()
        {
            // Works on an array copy of the listeners. HashSet.Add returns false for a repeat, so
            // the Where keeps only the first occurrence of each security in listener order.
            // Example: A, B, A gives [A, B].
            var symbols = QuotesListener.Listeners.ToArray();
            var symbolsSet = new HashSet<string>();

            return new List<string>(symbols.Where((item) => symbolsSet.Add(item.Param2)).Select((item) => item.Param2));
        }
        #endregion

        #region History
        /// <summary>
        /// Blocking history request. It returns a zero-length pooled chunk for an unknown symbol, a
        /// disallowed exchange, a null result or an exception; otherwise it returns the server
        /// chunk with its elements reversed in place.
        /// </summary>
        public ConcurrentArraySegment<Bar>.ArrayChunkWrapper GetHistoryOfTime(string symbol, DateTime from, Bar.BarsInterval interval, int bars)
        {
            if (!KnownSymbols.ContainsKey(symbol))
                return ConcurrentArraySegmentManager<PelteTra.Bar>.Instance.GetArrayChunk(0);

            var sec = GetSymbol(symbol);

            if (null == sec)
                return ConcurrentArraySegmentManager<PelteTra.Bar>.Instance.GetArrayChunk(0);

            if (!Connection.IsAllowedExchange(sec.exchange_name))
                return ConcurrentArraySegmentManager<PelteTra.Bar>.Instance.GetArrayChunk(0);

            try
            {
                var bar = Connection.requestHistory(sec.exchange_name, sec.code, interval, from, bars);
                if (bar != null)
                {
                    // Reversed here so both history overloads hand bars to callers in the same
                    // order.
                    bar.Reverse();
                    return bar;
                }
            }
            catch (Exception exc)
            {
                OnException(exc);
            }
            
            // Also reached when requestHistory returns null.
            return ConcurrentArraySegmentManager<PelteTra.Bar>.Instance.GetArrayChunk(0);
        }

        /// <summary>
        /// Получение баров с сервера. Неблокирующий вызов
        /// </summary>
        /// <param name="symbol">Details of the symbol</param>
        /// <param name="from">Datetime from where to start</param>
        /// <param name="interval">Interval of bars.</param>
        /// <param name="bars">Count of the bars</param>
        /// <param name="callback">Callback. Call when data completed loading</param>
        public void GetHistoryOfTime(string symbol, DateTime from, Bar.BarsInterval interval, int bars, Connection.GetHistoryBarsResult callback)
        {

            // Non-blocking version. On success the connection later calls the wrapper, which
            // reverses the chunk and passes it on. On every other path the callback is called
            // here, right away, with an empty chunk.
            if (KnownSymbols.ContainsKey(symbol))
            {
                var sec = GetSymbol(symbol);
                if (null != sec && Connection.IsAllowedExchange(sec.exchange_name))
                {
                    try
                    {
                        Connection.requestHistory(sec.exchange_name, sec.code, interval, from, bars, chunk => { chunk.Reverse(); callback(chunk); });
                        // Returning here keeps the fallback below from calling the callback a
                        // second time after a successful request.
                        return;
                    }
                    catch (Exception exc)
                    {
                        OnException(exc);
                    }
                }
            }

            callback.Invoke(ConcurrentArraySegmentManager<PelteTra.Bar>.Instance.GetArrayChunk(0));
        }
        #endregion

        #region IQuotesProvider Impl

        public IBarList GetBars(string exchange, string security, Bar.BarsInterval timeframe, int bars)
        {
            // Uses the current local time plus one day as the from time for the server request.
            return GetBars(exchange, security, timeframe, DateTime.Now.AddDays(1), bars);
        }

        public IBarList GetBars(string exchange, string security, Bar.BarsInterval timeframe, DateTime fromTime, int count)
        {
            // Builds an empty collection for the timeframe, loads the server bars with the
            // blocking call, and converts them into it; an empty history leaves the collection
            // empty.
            IBarList barList = new BarCollection(TimeFrame.CreateTimeFrame(timeframe), defaultBarVectorCapacity);
            var historyArray = GetHistoryOfTime(security, fromTime, timeframe, count);
            FillBarListFromServerBars(barList, historyArray);
            return barList;
        }

        public void GetBars(string symbol, DateTime from, Bar.BarsInterval interval, int bars, HistoryBarsCallback callback)
        {
            // The pinned wrapper converts the server chunk into a BarCollection before calling the
            // caller's callback.
            this.GetHistoryOfTime(symbol, from, interval, bars, CreatePinedHistoryBarsResult(interval, callback));
        }

        public void GetOrderCancelDescr(long orderId, GetOrderDescrCallback callback)
        {
            // The caller's callback is passed as a method group, which creates a delegate of the
            // connection's callback type.
            Connection.getOrderCancelDescr(orderId, callback.Invoke);
        }

        public PelteTra.Quote GetLastQuote(string symbol)
        {
            // A hit on the one-entry cache skips the dictionary lookup.
            if (lastQuote.security_name == symbol)
                return lastQuote;

            // TryGetValue writes straight into the lastQuote field. A hit replaces the cache with
            // that symbol's quote, and a miss overwrites the cache with the default value before
            // returning it.
            if (!Symbols.TryGetValue(symbol, out lastQuote))
                return default(PelteTra.Quote);

            return lastQuote;
        }
        #endregion

        #region Connect\Disconnect
        public string GetErrorText()
        {
            // Returns an empty string when the status is OK, and the connection's error text
            // otherwise.
            var status = Connection.Status;

            if (status.errorCode == PelteTra.ConnectionStatus.ErrorCode.OK)
                return "";

            return Connection.Status.errorText;
        }

        /// <summary>
        /// Zero here, so a SEVERAL_TRY result never permits another attempt unless a derived class
        /// raises it.
        /// </summary>
        protected virtual int AutoReconnectTry { get { return 0; } }


        /// <summary>
        /// A USER_DISCONNECT error always answers false. SINGLE_TRY allows an attempt only before
        /// the first failure, and SEVERAL_TRY allows attempts while failures stay below
        /// AutoReconnectTry. Example: with AutoReconnectTry at 3, the third failure sets
        /// connectionFailedTry to 3 and the answer becomes false. Any other verdict allows
        /// connecting.
        /// </summary>
        public virtual bool CanConnect()
        {
            var errCode = Connection.Status.errorCode;

            if (errCode == PelteTra.ConnectionStatus.ErrorCode.USER_DISCONNECT)
                return false;

            switch (PelteTra.ConnectionStatus.canConnect(errCode))
            {
                case ConnectionStatus.CanConnect.SINGLE_TRY:
                    return this.connectionFailedTry < 1;
          
                case ConnectionStatus.CanConnect.SEVERAL_TRY:
                    return this.connectionFailedTry < AutoReconnectTry;
            }

            return true;
        }

        /// <summary>
        /// Handles each state from the connection. CONNECTED triggers a full reload and
        /// resubscription. DISCONNECTED with an error other than USER_DISCONNECT is reported and
        /// counted as a failed try. The new state is stored and the event raised only after that
        /// work; if anything throws, the error hook runs and listeners are told the connection is
        /// down.
        /// </summary>
        protected virtual void OnConnectionState(PelteTra.Connection.ConnectionState state)
        {
            try
            {
                if (state == PelteTra.Connection.ConnectionState.CONNECTED)
                {
                    // Quotes from a previous session are dropped so they are not replayed to new
                    // quote subscribers.
                    Symbols.Clear();

                    if (symbolManager != null)
                        symbolManager.ClearTicks();

                    var info = this.Connection.Info;
                    // Has to be set before LoadSymbolsAndAccounts, which uses it to decide whether
                    // to fill matrixSymbols.
                    isNts = !string.IsNullOrEmpty(info.tsVersion);

                    LoadSymbolsAndAccounts();
                    // Runs after the reload so GetSymbol resolves listener securities against the
                    // new reference data.
                    RestoreSubscriptions(null);

                    connectionFailedTry = 0;
                }

                if (state == PelteTra.Connection.ConnectionState.DISCONNECTED)
                {
                    if (Connection.Status.errorCode != PelteTra.ConnectionStatus.ErrorCode.OK)
                    {
                        // A user-cancelled connection attempt is neither reported nor counted
                        // against CanConnect.
                        if(Connection.Status.errorCode != ConnectionStatus.ErrorCode.USER_DISCONNECT) //отменили попытку соединения
                        {
                            // The D format prints the error code enum as its numeric value,
                            // followed by the trimmed error text.
                            OnConnectionError(string.Format("Ошибка соединения: {0:D} {1}", Connection.Status.errorCode, Connection.Status.errorText.Trim()));
                            connectionFailedTry++;
                        }
                    }
                }

                // The stored state changes only here. While the data above is loading, Connected
                // still reports the previous state.
                CurrentConnectionState = state;
                FireConnectionStatusEvent(CurrentConnectionState == PelteTra.Connection.ConnectionState.CONNECTED);
            }
            catch (Exception exc)
            {
                // The state is forced to DISCONNECTED even if the connection itself reported
                // CONNECTED, and false is published.
                OnConnectionError(string.Format("Ошибка соединения: {0}", exc.Message));
                CurrentConnectionState = PelteTra.Connection.ConnectionState.DISCONNECTED;
                FireConnectionStatusEvent(false);
            }
        }

        /// <summary>
        /// Empty hook receiving formatted connection error text.
        /// </summary>
        protected virtual void OnConnectionError(string errorMessage)
        {
        }
        #endregion

        #region CallBacks
        private void OnSnapshotUpdate(PelraTro.Model.DomSnapshot snapshot)
        {
            // Filters by both the snapshot's exchange and its security, matching the exchange and
            // security that SubscribeSnapshots stores in Param1 and Param2.
            SnapshotListener.OnNewValue(snapshotUpdateActionDelegate, snapshot, snapshotRefCountDelegate, snapshotStorageUpdateDelegate, snapshot.Exchange, snapshot.Security);
        }

        private void SnapshotUpdateAction(IDomSnapshoptSubscriber listener, PelraTro.Model.DomSnapshot snapshot)
        {
            listener.UpdateSnapshot(snapshot);
        }

        /// <summary>
        /// One reference per listener plus one for Storage. Example: two matching listeners give a
        /// count of 3.
        /// </summary>
        private void SnapshotRefCount(PelraTro.Model.DomSnapshot snapshot, int listnersCount)
        {
            snapshot.SetReferenceCount(listnersCount + 1);
        }

        private void SnapshotStorageUpdate(PelraTro.Model.DomSnapshot snapshot, int listnersCount)
        {
            // Releases the reference Storage held on the previous snapshot for this security
            // before the new one takes its place.
            PelraTro.Model.DomSnapshot old;
            if (SnapshotListener.Storage.TryGetValue(snapshot.Security, out old))
            {
                old.RemoveReference();
            }

            // Keyed by security only, so snapshots of the same security from different exchanges
            // replace each other.
            SnapshotListener.Storage[snapshot.Security] = snapshot;
        }

        private void OnTradesRecieved(ConcurrentArraySegment<Trade>.ArrayChunkWrapper trades)
        {
            // Empty chunks are dropped here, before any reference count is set.
            if (trades.Length == 0) return;

            // The first trade's security is used as the key for the whole chunk.
            var sec = trades[0].security_name;
            // parameter1 is null, so listeners match on security alone, whatever exchange they
            // subscribed with.
            TicksListener.OnNewValue(tradesUpdateActionDelegate, trades, tradesAddTickAndRefActionDelegate, tradesStorageUpdateDelegate, null, sec);
        }

        private void TradesUpdateAction(ITicksSubscriber listener, ConcurrentArraySegment<Trade>.ArrayChunkWrapper trades)
        {
            listener.OnNewTicks(trades);
        }

        private void TradesAddTickAndRefAction(ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks, int listnersCount)
        {
            // Listener count plus one for the Storage slot that TradesStorageUpdate fills after
            // the fan-out.
            ticks.SetReferenceCount(listnersCount + 1);

            foreach (var tick in ticks)
            {
                // Every tick is handed to the symbol manager before any listener is called.
                symbolManager.AddTick(tick);
            }
        }

        private void TradesStorageUpdate(ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks, int listnersCount)
        {
            // Guards the indexing below. An empty chunk could only get here through OnNewValue,
            // and OnTradesRecieved already filters those out.
            if (ticks.Length == 0) return;

            var sec = ticks[0].security_name;
            ConcurrentArraySegment<Trade>.ArrayChunkWrapper old;
            if (TicksListener.Storage.TryGetValue(sec, out old))
            {
                // Releases the reference Storage held on the previous chunk for this security.
                old.RemoveReference();
            }

            TicksListener.Storage[sec] = ticks;
        }

        private void OnAlertsRecieved(List<Alert> alerts)
        {
            // Empty batches are not delivered.
            if (alerts.Count < 1) return;
            // All parameters are null, so every alert listener is called.
            AlertsListener.OnNewValue(alertsUpdateActionDelegate, alerts, null, null, null, null);
        }

        private void AlertsUpdateAction(IAlertsSubscriber listener, List<Alert> alerts)
        {
            listener.AlertUpdate(alerts);
        }

        private void OnMessagesRecieved(string channel, List<SmartMessage> messages)
        {
            // Empty batches are not delivered.
            if (messages.Count < 1) return;
            // The channel acts as the filter on Param1. A blank channel counts as a wildcard in
            // OnNewValue, so such a batch reaches every message listener.
            MessagesListener.OnNewValue(messagesUpdateActionDelegate, messages, null, null, channel, null);
        }

        private void MessagesUpdateAction(IMessagesSubscriber listener, List<SmartMessage> messages)
        {
            listener.MessageReceived(messages);
        }

        private void OnQuoteRecieved(Quote quote)
        {
            var sec = quote.security_name;
            // Stored before fan-out, so a quote subscriber added during the fan-out replays this
            // quote.
            Symbols[sec] = quote;

            lastQuote = quote;
            // Quotes have no begin or post action: they are not reference counted and are not kept
            // in the manager's Storage.
            QuotesListener.OnNewValue(quotesUpdateActionDelegate, quote, null, null, null, sec);
        }

        private void QuotesUpdateAction(IQuotesSubscriber listener, Quote quote)
        {
            listener.QuoteUpdate(quote);
        }

        /// <summary>
        /// Checks that server, login and password are non-blank, and throws ArgumentException
        /// otherwise, before changing any state.
        /// </summary>
        public void Connect(ConnectionData connectionData)
        {
            var server = connectionData.Server;

            if (string.IsNullOrWhiteSpace(server))
            {
                throw new ArgumentException("Адрес сервера не должен быть пустым"); // The name of the server should not be empty
            }

            if (string.IsNullOrWhiteSpace(connectionData.Login))
            {
                throw new ArgumentException("Имя пользователя не должно быть пустым"); // The username cannot be empty
            }

            if (string.IsNullOrWhiteSpace(connectionData.Password))
            {
                throw new ArgumentException("Пароль не должен быть пустым");
            }

            // Set before Login, so Connected stays false until OnConnectionState stores CONNECTED.
            CurrentConnectionState = PelteTra.Connection.ConnectionState.CONNECTION_INITIATED;
            // The port is cast to ushort. In the default unchecked context this keeps only the low
            // 16 bits, so 65536 becomes 0.
            Connection.Login(server, (ushort)connectionData.Port, connectionData.Login, connectionData.Password);
        }

        private void FireConnectionStatusEvent(bool isConnected)
        {
            // The handler is copied to a local first, so an unsubscription between the null check
            // and the call cannot leave a null delegate to invoke.
            var handler = this.ConnectionState;
            if (handler != null)
            {
                handler(isConnected);
            }

            // The protected hook runs after the public event, with the same value.
            OnConnectionChanged(isConnected);
        }

        protected virtual void OnConnectionChanged(bool isConnected)
        {
        }
        #endregion

        #region Alert
        public bool IsSubscribedAlerts(IAlertsSubscriber listener)
        {
            // Alerts use no parameters, so any entry holding this listener counts.
            return AlertsListener.IsSubscribed(listener, null, null, false, false);
        }
        public void SubscribeAlerts(IAlertsSubscriber listener)
        {
            // The server subscription is made only for the first alert listener, and only while
            // the manager is not suspended. Alerts have no exchange predicate.
            AlertsListener.Subscribe(listener, null, null, (exch ,sec) => Connection.SubscribeAlerts(), null, null, false, false);
        }

        public void UnsubscribeAlerts(IAlertsSubscriber listener)
        {
            // UnsubscribeAlerts is sent once no alert listener remains.
            AlertsListener.Unsubscribe(listener, (exch, sec) => Connection.UnsubscribeAlerts(), null, null, false, false);
        }
        #endregion

        #region Messages
        public void SubscribeMessages(string channel, IMessagesSubscriber listener)
        {
            // Keyed on the channel in Param1. A null or empty channel is rejected without
            // registering.
            MessagesListener.Subscribe(listener, null, null, (chan, item) => this.Connection.SubscribeMessages(chan), channel, null, true, false);
        }

        public void UnsubscribeMessages(string channel, IMessagesSubscriber listener)
        {
            // The server channel is unsubscribed only when no listener for that channel remains.
            MessagesListener.Unsubscribe(listener, (chan, item) => this.Connection.UnsubscribeMessages(chan), channel, null, true, false);
        }

        public void UnsubscribeAllMessages(IMessagesSubscriber listener)
        {
            // Removes every entry of the listener, and sends one server unsubscribe for each
            // channel left with no listeners.
            MessagesListener.UnsubscribeAll(listener, (chan, item) => this.Connection.UnsubscribeMessages(chan), true, false);
        }
        #endregion

        #region Ticks Impl

        public bool IsSubscribedTicks(string exchange, string security, ITicksSubscriber listener)
        {
            // Both exchange and security are required for a match; a null listener answers false.
            return listener != null && TicksListener.IsSubscribed(listener, exchange, security, true, true);
        }

        public void SubscribeTicks(string exchange, string security, ITicksSubscriber listener)
        {
            // The default replays the last stored tick chunk to the new listener.
            this.SubscribeTicks( exchange, security, listener, true );
        }

        public void SubscribeTicks(string exchange, string security, ITicksSubscriber listener, bool getTicks)
        {
            // RegisterSecurity runs on every call, even when Subscribe then rejects the listener
            // as null, a duplicate or missing a parameter; UnsubscribeTicks likewise calls
            // UnregisterSecurity on every call.
            symbolManager.RegisterSecurity(security);

            TicksListener.Subscribe
            (
                listener, l =>
                {
                    // The replay runs only for a new entry and only when getTicks is true; the
                    // server subscription logic is the same either way.
                    if (!getTicks)
                        return;

                    ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks;
                    // The stored chunk is for the security alone, whatever exchange the listener
                    // asked for.
                    if (!TicksListener.Storage.TryGetValue(security, out ticks) || ticks == null) return;

                    try
                    {
                        // A reference is added before handing the chunk over, because live fan-out
                        // also gives each listener one counted reference. Exceptions from the
                        // listener are swallowed here.
                        ticks.AddReference();
                        listener.OnNewTicks(ticks);
                    }
                    catch
                    {
                    }
                }, 
                ( exch, sec ) => Connection.IsAllowedExchange( exch ),
                (exch, sec) => Connection.subscribeTrades( exch, sec ),
                exchange, security, true, true
            );
        }

        public void UnsubscribeTicks(string exchange, string security, ITicksSubscriber listener)
        {
            // When the last listener for this exchange and security is gone, the server feed is
            // dropped, the reference held by Storage is released and the entry is removed.
            TicksListener.Unsubscribe
            (
                listener,
                (exch, sec) =>
                {
                    Connection.unsubscribeTrades(exch, sec);
                    ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks;
                    if (TicksListener.Storage.TryGetValue(sec, out ticks))
                    {
                        ticks.RemoveReference();
                    }

                    // Removed after the release, so a later chunk for this security starts with no
                    // stored predecessor.
                    TicksListener.Storage.Remove(sec);
                },
                exchange,
                security,
                true,
                true
            );

            symbolManager.UnregisterSecurity(security);
        }

        public void UnsubscribeAllTicks(ITicksSubscriber listener)
        {
            // A null listener returns before the symbol manager is touched.
            if (listener == null) return;

            // The write lock keeps the listener list stable while each security this listener
            // holds is unregistered from the symbol manager. One call is made per entry, so
            // duplicates give repeated calls.
            TicksListener.Locker.EnterWriteLock();
            try
            {
                foreach (var lstItem in this.TicksListener.Listeners)
                {
                    if (lstItem.Listener.Equals(listener))
                    {
                        symbolManager.UnregisterSecurity(lstItem.Param2);
                    }
                }
            }
            finally
            {
                TicksListener.Locker.ExitWriteLock();
            }

            // Runs after the lock above is released; UnsubscribeAll takes the write lock itself.
            TicksListener.UnsubscribeAll
            (
                listener,
                (exch, sec) =>
                {
                    // Same cleanup as UnsubscribeTicks, applied to each exchange and security left
                    // with no listeners.
                    Connection.unsubscribeTrades(exch, sec);
                    ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks;
                    if (TicksListener.Storage.TryGetValue(sec, out ticks))
                    {
                        ticks.RemoveReference();
                    }

                    TicksListener.Storage.Remove(sec);
                },
                true,
                true
            );
        }
        #endregion

        #region Quote Impl

        public bool IsSubscribedQuotes(string exchange, string security, IQuotesSubscriber listener)
        {
            // Both exchange and security must match.
            return QuotesListener.IsSubscribed(listener, exchange, security, true, true);
        }

        public void SubscribeQuotes(string exchange, string security, IQuotesSubscriber listener)
        {
            // A new listener immediately gets the last quote stored in Symbols for its security,
            // if there is one. The server subscription is made only for the first listener on an
            // allowed exchange while not suspended.
            QuotesListener.Subscribe
            (
                listener,
                l =>
                {
                    Quote prevQuote;
                    if (Symbols.TryGetValue(security, out prevQuote))
                    {
                        listener.QuoteUpdate(prevQuote);
                    }
                },
                (exch, sec) => Connection.IsAllowedExchange(exch),
                (exch, sec) => Connection.subscribeQuotes(exch, sec),
                exchange,
                security,
                true,
                true
            );
        }

        public void UnsubscribeQuotes(string exchange, string security, IQuotesSubscriber listener)
        {
            // unsubscribeQuotes is sent when the last listener for the exchange and security
            // leaves; quotes keep no Storage to release.
            QuotesListener.Unsubscribe
            (
                listener,
                (exch, sec) => Connection.unsubscribeQuotes(exch, sec),
                exchange,
                security,
                true,
                true
            );
        }

        public void UnsubscribeAllQuotes(IQuotesSubscriber listener)
        {
            // Sends one unsubscribeQuotes per exchange and security left empty after all of this
            // listener's entries are removed.
            QuotesListener.UnsubscribeAll
            (
                listener,
                (exch, sec) => Connection.unsubscribeQuotes(exch, sec),
                true,
                true
            );
        }
        #endregion

        #region Snapshot

        public bool IsSubscribedSnapshots(string exchange, string security, IDomSnapshoptSubscriber listener)
        {
            // Both exchange and security must match.
            return SnapshotListener.IsSubscribed(listener, exchange, security, true, true);
        }

        public void SubscribeSnapshots(string exchange, string security, IDomSnapshoptSubscriber listener)
        {
            // A new listener is first given the stored snapshot for its security, with a reference
            // added for it. The server depth subscription is made only for the first listener on
            // an allowed exchange while not suspended.
            SnapshotListener.Subscribe
            (
                listener,
                l =>
                {
                    PelraTro.Model.DomSnapshot snapshot;
                    if (!SnapshotListener.Storage.TryGetValue(security, out snapshot) || snapshot == null) return;
                    try
                    {
                        snapshot.AddReference();
                        // Exceptions thrown by the listener during replay are swallowed, so
                        // registration still completes.
                        listener.UpdateSnapshot(snapshot);
                    }
                    catch
                    {
                    }
                },
                (exch, sec) => Connection.IsAllowedExchange(exch),
                (exch, sec) => Connection.subscribeBidasks(exch, sec),
                exchange,
                security,
                true,
                true
            );
        }

        public void UnsubscribeSnapshots(string exchange, string security, IDomSnapshoptSubscriber listener)
        {
            // On the last listener, the server depth feed is dropped and the reference held by
            // Storage is released before the entry is removed.
            SnapshotListener.Unsubscribe
            (
                listener,
                (exch, sec) =>
                {
                    Connection.unsubscribeBidasks(exch, sec);
                    PelraTro.Model.DomSnapshot snapshot;
                    if (SnapshotListener.Storage.TryGetValue(sec, out snapshot))
                    {
                        snapshot.RemoveReference();
                    }

                    SnapshotListener.Storage.Remove(sec);
                },
                exchange,
                security,
                true,
                true
            );
        }

        public void UnsubscribeAllSnapshots(IDomSnapshoptSubscriber listener)
        {
            // Same cleanup as UnsubscribeSnapshots, for each exchange and security this listener
            // leaves empty.
            SnapshotListener.UnsubscribeAll
            (
                listener,
                (exch, sec) =>
                {
                    Connection.unsubscribeBidasks(exch, sec);
                    PelraTro.Model.DomSnapshot snapshot;
                    if (SnapshotListener.Storage.TryGetValue(sec, out snapshot))
                    {
                        snapshot.RemoveReference();
                    }

                    SnapshotListener.Storage.Remove(sec);
                },
                true,
                true
            );
        }
        #endregion

        #region Disconnect
        public void Disconnect()
        {
            // Only asks the connection to log off; the stored state changes when OnConnectionState
            // later receives the new state.
            Connection.Logoff();
        }
        #endregion
        #region Alerts
        /// <summary>
        /// Запрос авлекртов. Неблокирующий метод, в метод callBack возвращает результат
        /// </summary>
        /// <param name="alertno">Начальный номер алерта</param>
        /// <param name="method"></param>
        public void GetAlerts(long alertno, Connection.GetAlertResult method)
        {
            try
            {
                // The result arrives later through method.
                Connection.getAlerts(alertno, method);
            }
            catch (Exception exc)
            {
                // On failure the callback is still called once with an empty list; an exception
                // from that call is swallowed.
                System.Diagnostics.Trace.TraceError(exc.Message);
                try
                {
                    method.Invoke(new List<Alert>(0));
                }
                catch { }
            }
        }
        #endregion

        #region Messages
        /// <summary>
        /// Запрос исторических Смарт Сообщений, пришедших в указанный канал за указанный период
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="since">Дата начала запроса</param>
        /// <param name="to">Дата окончания запроса</param>
        /// <param name="method">Метод обратного вызова с результатом запроса</param>
        public void GetMessages(string channel, DateTime since, DateTime to, Connection.GetMessageResult method)
        {
            // A null or empty channel, or a null callback, returns without calling anything.
            if (string.IsNullOrEmpty(channel)) return;
            if (method == null) return;

            try
            {
                Connection.getMessages(channel, since, to, method);
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.TraceError(exc.Message);
                try
                {
                    // On failure the callback still receives the channel and an empty list.
                    method.Invoke(channel, new List<SmartMessage>(0));
                }
                catch { }
            }
        }
        #endregion

        #region Portfolios
        public IList<PelteTra.UserAccount> GetAccounts()
        {
            // Read-only wrapper over the live account list, so it follows later reloads.
            return Accounts.AsReadOnly();
        }

        /// <summary>
        /// Returns null for an empty or unknown portfolio; otherwise uses the map index into
        /// Accounts.
        /// </summary>
        public PelteTra.UserAccount GetAccount(string portfolio)
        {
            if (string.IsNullOrEmpty(portfolio))
            {
                return null;
            }

            int index;
            if (!UserAccountMap.TryGetValue(portfolio, out index))
            {
                return null;
            }

            return Accounts[index];
        }

        /// <summary>
        /// Returns a deferred query over the live list, evaluated only when enumerated. It lists
        /// accounts whose edpId equals the given portfolio, excluding the account with that
        /// portfolio name itself. Null is returned for a null or empty name.
        /// </summary>
        public IEnumerable<PelteTra.UserAccount> GetEDPSlaves(string portfolio)
        {
            if (String.IsNullOrEmpty(portfolio))
            {
                return null;
            }
            return Accounts.Where( uac => uac.edpId == portfolio && uac.portfolio != portfolio);
        }


        /// <summary>
        /// Empty names and null listeners are ignored. A portfolio not in the loaded list goes to
        /// OnPortfoiloNotFound and never reaches the server.
        /// </summary>
        public void RequestPortfolio(string portfolio, IPortfolioListener listener)
        {
            if (string.IsNullOrEmpty(portfolio))
            {
                return;
            }

            if (listener == null)
            {
                return;
            }

            if (!UserAccountMap.ContainsKey(portfolio))
            {
                OnPortfoiloNotFound(portfolio);
                return;
            }

            try
            {
                Connection.subscribePortfolio(portfolio, listener);
            }
            catch (Exception exc)
            {
                OnException(exc);
            }
        }

        /// <summary>
        /// Empty hook for portfolio names that are not in UserAccountMap.
        /// </summary>
        protected virtual void OnPortfoiloNotFound(string portfolio)
        {
        }
        
        /// <summary>
        /// Unlike RequestPortfolio, an unknown portfolio is ignored silently.
        /// </summary>
        public void UnsubscribePortfoio(string portfolio, IPortfolioListener listener)
        {
            if (string.IsNullOrEmpty(portfolio))
            {
                return;
            }

            if (listener == null)
            {
                return;
            }

            if (!UserAccountMap.ContainsKey(portfolio))
            {
                return;
            }

            try
            {
                Connection.unsubscribePortfolio(portfolio, listener);
            }
            catch (Exception exc)
            {
                OnException( exc );
            }
        }

        /// <summary>
        /// Same checks as RequestPortfolio, but subscribes the repo portfolio.
        /// </summary>
        public void RequestPortfolioRepo(string portfolio, IPortfolioListener listener)
        {
            if(string.IsNullOrEmpty(portfolio))
            {
                return;
            }

            if(listener == null)
            {
                return;
            }

            if(!UserAccountMap.ContainsKey(portfolio))
            {
                OnPortfoiloNotFound(portfolio);
                return;
            }

            try
            {
                Connection.subscribeRepoPortfolio(portfolio, listener);
            }
            catch(Exception exc)
            {
                OnException(exc);
            }
        }

        /// <summary>
        /// Same checks as UnsubscribePortfoio, but for the repo portfolio; an unknown name is
        /// ignored silently.
        /// </summary>
        public void UnsubscribePortfoioRepo(string portfolio, IPortfolioListener listener)
        {
            if(string.IsNullOrEmpty(portfolio))
            {
                return;
            }

            if(listener ==null)
            {
                return;
            }

            if(!UserAccountMap.ContainsKey(portfolio))
            {
                return;
            }

            try
            {
                Connection.unsubscribeRepoPortfolio(portfolio,listener);
            } 
            catch(Exception exc)
            {
                OnException(exc);
            }
            
        }
        #endregion

        #region Alerts
        public void AddAlert(string portfolio, string exchange, string security, long alertno, Alert.AlertField field, Alert.AlertCondition cond, double conditionValue, int days, Alert.AlertFlags flags, string workspace, string sound, string email, string sms)
        {
            // No checks are made here. The server's reply comes back through
            // PortfolioResultCallback.
            Connection.addAlert(portfolio, exchange, security, alertno, field, cond, conditionValue, days, flags, workspace, sound, email, sms, PortfolioResultCallback);
        }

        public void RemoveAlert(string portfolio, long alertno)
        {
            // An empty portfolio is ignored. Otherwise the reply also goes to
            // PortfolioResultCallback.
            if (string.IsNullOrEmpty(portfolio)) return;
            Connection.removeAlert(portfolio, alertno, PortfolioResultCallback);
        }
        /// <summary>
        /// Соощение с сервера по PortfolioWatcher
        /// </summary>
        /// <param name="portfolio"></param>
        /// <param name="exchange"></param>
        /// <param name="security"></param>
        /// <param name="message"></param>
        protected virtual void PortfolioResultCallback(string portfolio, string exchange, string security, string message)
        {
        }

        /// <summary>
        /// Default report target for order, cancel and move calls made without a caller callback;
        /// empty here.
        /// </summary>
        protected virtual void OrderPerformedCallback(long id, long extId, bool succeded, string message)
        {
        }
        #endregion

        #region Orders

        /// <summary>
        /// Wraps the caller's callback in a delegate of the connection's callback type. Both are
        /// pinned with GCHandles so the garbage collector keeps them alive while only the
        /// connection holds the wrapper. A null report gives a null result.
        /// </summary>
        protected PelteTra.Connection.OrderActionResult CreatePinedOrderActionResult(OrderActionCallback report)
        {
            if (report == null)
            {
                return null;
            }

            // The array is captured by the lambda, so handles stored below, after the delegate is
            // created, are visible when it runs.
            var handles = new GCHandle[2];

            var orderPerformedCallback = new PelteTra.Connection.OrderActionResult( (id, markOrderId, succeded, message) => 
                {
                    try
                    {
                        report.Invoke(id, markOrderId, succeded, message);
                    }
                    catch( Exception exc )
                    {
                        // An exception from the caller's callback goes to OnException and does not
                        // reach the connection.
                        OnException(exc);
                    }
                    finally
                    {
                        // Freed in finally, so the handles are released after the first invocation
                        // whether or not the callback threw; FreeHandle makes a later invocation
                        // skip freeing them again.
                        FreeHandle(ref handles[0]);
                        FreeHandle(ref handles[1]);
                    }
                }
            );

            // Allocated before the wrapper is returned, so both handles exist by the time the
            // connection can call it.
            handles[0] = GCHandle.Alloc(report);
            handles[1] = GCHandle.Alloc(orderPerformedCallback);

            return orderPerformedCallback;
        }

        private void FillBarListFromServerBars(IBarList barList, ConcurrentArraySegment<PelteTra.Bar>.ArrayChunkWrapper barsFromServer)
        {
            // Pooled chunk sized exactly to the server data; an empty server chunk gives a
            // zero-length one.
            var bars = ConcurrentArraySegmentManager<PelraTro.Model.Bar>.Instance.GetArrayChunk(barsFromServer.Length);
            
            for (int i = 0; i < barsFromServer.Length; i++)
            {
                var serverBar = barsFromServer[i];
                // Doubles are narrowed to float and the time is stored as DateTime ticks. The
                // argument order is open, low, high, close, volume, ticks, open interest.
                bars[i] = new PelraTro.Model.Bar((float)serverBar.open, (float)serverBar.low, (float)serverBar.high, (float)serverBar.close, (float)serverBar.volume, serverBar.datetime.Ticks, (float)serverBar.open_int);
            }

            // The converted bars go in at the start of the list.
            barList.InsertRangeToBegin(bars, 0);

            // Dispose follows the insertion directly, so InsertRangeToBegin has to be done with
            // the chunk before it returns.
            bars.Dispose();
        }

        /// <summary>
        /// Creates one BarCollection per request and pins the caller's callback, the wrapper
        /// delegate and that collection until the wrapper has run once.
        /// </summary>
        private PelteTra.Connection.GetHistoryBarsResult CreatePinedHistoryBarsResult(PelteTra.Bar.BarsInterval timeframe, HistoryBarsCallback report)
        {
            if (report == null)
            {
                return null;
            }

            var handles = new GCHandle[3];

            var result = new BarCollection(TimeFrame.CreateTimeFrame(timeframe), defaultBarVectorCapacity);
            var historyBarsResult = new PelteTra.Connection.GetHistoryBarsResult((bars) =>
            {
                try
                {
                    // Conversion and the caller's callback run in the same try, so a conversion
                    // failure goes to OnException and the caller's callback is not called.
                    FillBarListFromServerBars(result, bars);
                    report.Invoke(result);
                }
                catch (Exception exc)
                {
                    OnException(exc);
                }
                finally
                {
                    FreeHandle(ref handles[0]);
                    FreeHandle(ref handles[1]);
                    FreeHandle(ref handles[2]);
                }
            }
            );

            handles[0] = GCHandle.Alloc(report);
            handles[1] = GCHandle.Alloc(historyBarsResult);
            handles[2] = GCHandle.Alloc(result);

            return historyBarsResult;
        }

        /// <summary>
        /// GCHandle is a struct, so it is passed by ref so that Free clears the caller's copy. A
        /// second call on the same slot then sees IsAllocated false and returns. Any exception from
        /// Free is swallowed.
        /// </summary>
        public static void FreeHandle(ref GCHandle handle)
        {
            if (!handle.IsAllocated) return;
            try
            {
                handle.Free();
            }
            catch
            {
            }
        }

        /// <summary>
        /// When overridden to true, PExecuteOrder and PExecuteIqOrder turn market orders into limit
        /// orders priced at the quote plus or minus slippage.
        /// </summary>
        protected virtual bool UseSlippageForMarketOrder { get { return false; } }
        /// <summary>
        /// When overridden to true, stop orders become stop-limit orders, and take-stop orders
        /// without a limit price get one, at the stop price plus or minus slippage.
        /// </summary>
        protected virtual bool UseSlippageForStopOrder { get { return false; } }

        #region Execute

        public void ExecuteOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double entryPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity, int markId = 0)
        {
            // Report goes to OrderPerformedCallback with the OEB_NORMAL behavior.
            this.PExecuteOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, orderType, orderValidity, PelteTra.MyOrder.OrderExecBehavior.OEB_NORMAL, markId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }

        /// <summary>
        /// Регистрация обычной заявки у брокера на сервере
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена заявки</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="behavior">Способ уведомления</param>
        /// <param name="markId">Ид заявки</param>
        public void ExecuteOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double entryPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity, PelteTra.MyOrder.OrderExecBehavior behavior, int markId = 0)
        {
            // Report goes to OrderPerformedCallback with the caller's behavior.
            this.PExecuteOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, orderType, orderValidity, behavior, markId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }
        
        public void ExecuteOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            int quantity, double entryPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity,
            PelteTra.MyOrder.OrderExecBehavior behavior, int markId, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, orderType, orderValidity, behavior, markId, CreatePinedOrderActionResult(reportCallback));
        }

        public void ExecuteOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            int quantity, double entryPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity,
            int markId, OrderActionCallback reportCallback)
        {
            // Caller's callback with the OEB_NORMAL behavior.
            this.PExecuteOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, orderType, orderValidity, PelteTra.MyOrder.OrderExecBehavior.OEB_NORMAL, markId, CreatePinedOrderActionResult(reportCallback));
        }

        /// <summary>
        /// Регистрация обычной заявки у брокера на сервере
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена заявки</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="behavior">Способ уведомления</param>
        /// <param name="markId">Ид заявки</param>
        /// <param name="report">Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        private void PExecuteOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            int quantity, double entryPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity,
            PelteTra.MyOrder.OrderExecBehavior behavior, int markId, PelteTra.Connection.OrderActionResult report)
        {
            // Only market and limit types pass. A type failure short-circuits the condition below,
            // so CheckOrder is not called and the report gets order id 0 and false.
            string message = "";
            double slippage;

            bool bCheckFailed = false;

            if (orderType != PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_MARKET && orderType != PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_LIMIT)
            {
                message = "Неверно указан тип приказа"; // Entered a type of order
                bCheckFailed = true;
            }
            
            if (bCheckFailed || !CheckOrder(ref portfolioName, exchangeName, symbol, orderAction, quantity, out slippage, out message))
            {
                // The text returned by GetErrorOrderMessage replaces the check message. It is
                // empty here, with the earlier message passed in as prevMessage for overrides.
                message = GetErrorOrderMessage(message, symbol, portfolioName, quantity, orderAction, orderType, entryPrice, 0);
                report(0, markId, false, message);
                return;
            }

            // The slippage conversion needs all three: a market order, the override enabled, and a
            // positive slippage from CheckOrder.
            if (orderType == PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_MARKET && UseSlippageForMarketOrder && slippage > 0)
            {
                // Local copy that shadows the field; GetLastQuote may also update the one-entry
                // cache.
                var lastQuote = GetLastQuote(symbol);
                switch (orderAction)
                {
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_BUY:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_CLOSE_SHORT:
                        // Buying sides cross at the ask. Example: ask 100.5 and slippage 0.2 give
                        // a limit order at 100.7. With no ask (0 or less), the order stays a
                        // market order.
                        if (lastQuote.ask > 0)
                        {
                            entryPrice = lastQuote.ask + slippage;
                            orderType = PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_LIMIT;
                        }
                        break;

                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL_SHORT:
                        // Selling sides price off the bid. Example: bid 100.3 and slippage 0.2
                        // give a limit at 100.1.
                        if (lastQuote.bid > 0)
                        {
                            entryPrice = lastQuote.bid - slippage;
                            orderType = PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_LIMIT;
                        }
                        break;
                }
            }

            // Plain order: no condition, stop price 0, no condition instrument.
            Connection.placeOrder(portfolioName, exchangeName, symbol, orderAction, orderType, orderValidity, PelteTra.MyOrder.OrderCond.ST_ORDER_COND_NONE, entryPrice, 0.0, quantity, null, null, 0, behavior, markId, report);
        }

        protected virtual string GetErrorOrderMessage(
           string prevMessage,
           string symbol, string portfolio,
           int amount, PelteTra.MyOrder.OrderAction orderAction, PelteTra.MyOrder.OrderType type, double limitPrice, double stopPrice
           )
        {
            // Empty in this class, so failed checks are reported with an empty message unless
            // overridden.
            return string.Empty;
        }

        protected virtual string GetErrorTakeStopOrderMessage(
           string prevMessage,
           string symbol, string portfolio,
           int amount, PelteTra.MyOrder.OrderAction orderAction, double priceTake, double priceStop
           )
        {
            // Used only by the take-stop path; empty here.
            return string.Empty;
        }

        /// <summary>
        /// Регистрация приказа StopOrder
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации стоп-заявки;</param>
        /// <param name="stopPrice">Цена активации стоп-заявки</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markId">Ид приказа</param>
        public void ExecuteStopOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double entryPrice, double stopPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity, int markId = 0)
        {
            // Report goes to OrderPerformedCallback.
            this.PExecuteStopOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, stopPrice, orderType, orderValidity, markId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }
        /// <summary>
        /// Регистрация приказа StopOrder
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации стоп-заявки;</param>
        /// <param name="stopPrice">Цена активации стоп-заявки</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markId">Ид приказа</param>
        /// <param name="reportCallback">Callback. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        public void ExecuteStopOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double entryPrice, double stopPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity, int markId, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteStopOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, stopPrice, orderType, orderValidity, markId, CreatePinedOrderActionResult(reportCallback));
        }
        /// <summary>
        /// Регистрация приказа StopOrder
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации стоп-заявки;</param>
        /// <param name="stopPrice">Цена активации стоп-заявки</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markId">Ид приказа</param>
        /// <param name="report">ConnectionCallbacks.OrderActionResult. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        private void PExecuteStopOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double entryPrice, double stopPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity, int markId, PelteTra.Connection.OrderActionResult report)
        {
            // Only stop and stop-limit types pass. The behavior is always OEB_NORMAL on this path.
            string message = "";
            double slippage;

            bool bCheckFailed = false;

            if (orderType != PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_STOP && orderType != PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_STOP_LIMIT)
            {
                message = "Неверно указан тип приказа"; // Entered a type of order
                bCheckFailed = true;
            }
            
            if (bCheckFailed || !CheckOrder(ref portfolioName, exchangeName, symbol, orderAction, quantity, out slippage, out message))
            {
                message = GetErrorOrderMessage(message, symbol, portfolioName, quantity, orderAction, orderType, entryPrice, 0);
                report(0, markId, false, message);
                return;
            }

            // Only a plain stop order is converted. A stop-limit order keeps the caller's entry
            // price.
            if (orderType == PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_STOP && UseSlippageForStopOrder && slippage > 0)
            {
                switch (orderAction)
                {
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_BUY:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_CLOSE_SHORT:
                        // Example: stop 50 and slippage 0.5 on a buy give a stop-limit with limit
                        // 50.5.
                        entryPrice = stopPrice + slippage;
                        orderType = PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_STOP_LIMIT;
                        break;

                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL_SHORT:
                        // Example: stop 50 and slippage 0.5 on a sell give a limit of 49.5.
                        entryPrice = stopPrice - slippage;
                        orderType = PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_STOP_LIMIT;
                        break;
                }
            }

            // The stop price is passed as the order's stop price and entryPrice as the limit.
            Connection.placeOrder(portfolioName, exchangeName, symbol, orderAction, orderType, orderValidity, PelteTra.MyOrder.OrderCond.ST_ORDER_COND_NONE, entryPrice, stopPrice, quantity, null, null, 0, PelteTra.MyOrder.OrderExecBehavior.OEB_NORMAL, markId, report);
        }

        /// <summary>
        /// Регистрация приказа TakeStop
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="priceTake">Цена Take</param>
        /// <param name="priceStop">Цена Stop</param>
        /// <param name="priceLimit">Цен Limit</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markOrderId">Ид заявки</param>
        public void ExecuteTakeStopOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double priceTake, double priceStop, double priceLimit, PelteTra.MyOrder.OrderValidity orderValidity, long markOrderId)
        {
            // Report goes to OrderPerformedCallback.
            this.PExecuteTakeStopOrder(portfolioName, exchangeName, symbol, orderAction, quantity, priceTake, priceStop, priceLimit, orderValidity, markOrderId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }

        /// <summary>
        /// Регистрация приказа TakeStop
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="priceTake">Цена Take</param>
        /// <param name="priceStop">Цена Stop</param>
        /// <param name="priceLimit">Цен Limit</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markOrderId">Ид заявки</param>
        /// <param name="reportCallback">Callback. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        public void ExecuteTakeStopOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double priceTake, double priceStop, double priceLimit, PelteTra.MyOrder.OrderValidity orderValidity, long markOrderId, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteTakeStopOrder(portfolioName, exchangeName, symbol, orderAction, quantity, priceTake, priceStop, priceLimit, orderValidity, markOrderId, CreatePinedOrderActionResult(reportCallback));
        }

        /// <summary>
        /// Регистрация приказа TakeStop
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="priceTake">Цена Take</param>
        /// <param name="priceStop">Цена Stop</param>
        /// <param name="priceLimit">Цен Limit</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markOrderId">Ид заявки</param>
        /// <param name="report">ConnectionCallbacks.OrderActionResult. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        private void PExecuteTakeStopOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, double priceTake, double priceStop, double priceLimit, PelteTra.MyOrder.OrderValidity orderValidity, long markOrderId, PelteTra.Connection.OrderActionResult report)
        {
            // No order-type check here; only CheckOrder decides, and failures are formatted with
            // GetErrorTakeStopOrderMessage.
            string message;
            double slippage;

            if (!CheckOrder(ref portfolioName, exchangeName, symbol, orderAction, quantity, out slippage, out message))
            {
                message = GetErrorTakeStopOrderMessage(message, symbol, portfolioName, quantity, orderAction, priceTake, priceStop);
                report(0, markOrderId, false, message);
                return;
            }

            // A zero limit price is filled from the stop price plus slippage for buying sides or
            // minus it for selling sides; a non-zero limit is kept as given.
            if (priceLimit == 0 && UseSlippageForStopOrder && slippage > 0)
            {
                switch (orderAction)
                {
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_BUY:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_CLOSE_SHORT:
                        priceLimit = priceStop + slippage;
                        break;

                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL_SHORT:
                        priceLimit = priceStop - slippage;
                        break;
                }
            }

            // Take price, stop price and the possibly derived limit go to the dedicated take-stop
            // call.
            Connection.placeTakeStopOrder(portfolioName, exchangeName, symbol, orderAction, quantity, priceTake, priceStop, priceLimit, orderValidity, markOrderId, report);
        }

        /// <summary>
        /// Регистрация приказа IsOrder
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации заявки с условием;</param>
        /// <param name="stopPrice">Цена активации заявки с условием</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="cond">Запись скользящей средней цены (условия исполнения IS-заявок)</param>
        /// <param name="condExchange">Имя площадки, с которой берется текущая котировка для определения срабатывание заявки с условием</param>
        /// <param name="condSymbol">Имя инструмента, с которой берется текущая котировка для определения срабатывание заявки с условием</param>
        /// <param name="markId">Ид приказа</param>
        public void ExecuteIQOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            int quantity, double entryPrice, double stopPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity,
            PelteTra.MyOrder.OrderCond cond, string condExchange, string condSymbol, double condPrice, int markId = 0)
        {
            // Report goes to OrderPerformedCallback.
            this.PExecuteIqOrder(
                portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, stopPrice, orderType, orderValidity, cond, condExchange,
                condSymbol, condPrice, markId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }

        /// <summary>
        /// Регистрация приказа IsOrder
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации заявки с условием;</param>
        /// <param name="stopPrice">Цена активации заявки с условием</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="cond">Запись скользящей средней цены (условия исполнения IS-заявок)</param>
        /// <param name="condExchange">Имя площадки, с которой берется текущая котировка для определения срабатывание заявки с условием</param>
        /// <param name="condSymbol">Имя инструмента, с которой берется текущая котировка для определения срабатывание заявки с условием</param>
        /// <param name="markId">Ид приказа</param>
        /// <param name="reportCallback">Callback. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        public void ExecuteIQOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            int quantity, double entryPrice, double stopPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity,
            PelteTra.MyOrder.OrderCond cond, string condExchange, string condSymbol, double condPrice, int markId, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteIqOrder(portfolioName, exchangeName, symbol, orderAction, quantity, entryPrice, stopPrice, orderType, orderValidity, cond, condExchange, condSymbol, condPrice, markId, CreatePinedOrderActionResult(reportCallback));
        }

        /// <summary>
        /// Регистрация приказа IsOrder
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации заявки с условием;</param>
        /// <param name="stopPrice">Цена активации заявки с условием</param>
        /// <param name="orderType">Тип ордера</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="cond">Запись скользящей средней цены (условия исполнения IS-заявок)</param>
        /// <param name="condExchange">Имя площадки, с которой берется текущая котировка для определения срабатывание заявки с условием</param>
        /// <param name="condSymbol">Имя инструмента, с которой берется текущая котировка для определения срабатывание заявки с условием</param>
        /// <param name="mark_id">Ид приказа</param>
        /// <param name="report">ConnectionCallbacks.PlaceOrder. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        private void PExecuteIqOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            int quantity, double entryPrice, double stopPrice, PelteTra.MyOrder.OrderType orderType, PelteTra.MyOrder.OrderValidity orderValidity,
            PelteTra.MyOrder.OrderCond cond, string condExchange, string condSymbol, double condPrice, int mark_id, PelteTra.Connection.OrderActionResult report)
        {
            // Only the two INTEL types pass. The slippage conversion below mirrors PExecuteOrder,
            // but turns INTEL_MARKET into INTEL_LIMIT.
            string message = "";
            double slippage;

            bool bCheckFailed = false;

            if (orderType != PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_INTEL_LIMIT && orderType != PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_INTEL_MARKET)
            {
                message = "Неверно указан тип приказа"; // Entered a type of order
                bCheckFailed = true;
            }
            
            if (bCheckFailed || !CheckOrder(ref portfolioName, exchangeName, symbol, orderAction, quantity, out slippage, out message))
            {
                message = GetErrorOrderMessage(message, symbol, portfolioName, quantity, orderAction, orderType, entryPrice, 0);
                report(0, mark_id, false, message);
                return;
            }

            if (orderType == PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_INTEL_MARKET && UseSlippageForMarketOrder && slippage > 0)
            {
                // Local copy that shadows the field, as in PExecuteOrder.
                var lastQuote = this.GetLastQuote(symbol);
                switch (orderAction)
                {
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_BUY:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_CLOSE_SHORT:
                        if (lastQuote.ask > 0)
                        {
                            entryPrice = lastQuote.ask + slippage;
                            orderType = PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_INTEL_LIMIT;
                        }
                        break;

                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL:
                    case PelteTra.MyOrder.OrderAction.ST_ORDER_ACTION_SELL_SHORT:
                        if (lastQuote.bid > 0)
                        {
                            entryPrice = lastQuote.bid - slippage;
                            orderType = PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_INTEL_LIMIT;
                        }
                        break;
                }
            }

            // Condition, condition instrument and condition price pass through unchanged, along
            // with the stop price.
            Connection.placeOrder(portfolioName, exchangeName, symbol, orderAction, orderType, orderValidity, cond, entryPrice, stopPrice, quantity, condExchange, condSymbol, condPrice, PelteTra.MyOrder.OrderExecBehavior.OEB_NORMAL, mark_id, report);
        }

        public void ExecuteExpireOrder(string portfolioName, string exchangeName, string symbol, int quantity, int markId = 0)
        {
            // Report goes to OrderPerformedCallback.
            this.PExecuteExpireOrder(portfolioName, exchangeName, symbol, quantity, markId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }

        public void ExecuteExpireOrder(string portfolioName, string exchangeName, string symbol, int quantity, int markId, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteExpireOrder(portfolioName, exchangeName, symbol, quantity, markId, CreatePinedOrderActionResult(reportCallback));
        }

        private void PExecuteExpireOrder(string portfolioName, string exchangeName, string symbol, int quantity, int markId, PelteTra.Connection.OrderActionResult report)
        {
            // Checked with CheckExpireOrder rather than CheckOrder, and the check message is
            // reported as it is, with no formatting hook.
            string message;

            if (!CheckExpireOrder(ref portfolioName, exchangeName, out message))
            {
                report(0, markId, false, message);
                return;
            }

            Connection.placeExpireOrder(portfolioName, exchangeName, symbol, quantity, markId, report);
        }

        /// <summary>
        ///     Регистрация айсберг-заявки - лимитная заявка в заранее задданном количестве.
        ///     Пока есть неисполненная часть заявки, то автоматически выставляется
        ///     идентичная заявка по цене и количеству так, чтобы полное веземое количество не становилось меньше исходного больше чем на величину, заданную оператором
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Размер видимой части айсберг-заявки, в лотах</param>
        /// <param name="quantityStep">Задает доступное количество в лотах, скрываемое по исполнению заявки (должно быть >0)</param>
        /// <param name="entryPrice">Цена заявки</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markId">Ид приказа</param>
        public void ExecuteIcebergOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            PelteTra.MyOrder.OrderValidity orderValidity, double entryPrice, int quantity, int quantityStep, int markId = 0)
        {
            // Report goes to OrderPerformedCallback.
            this.PExecuteIcebergOrder(portfolioName, exchangeName, symbol, orderAction, orderValidity, entryPrice, quantity, quantityStep, markId, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }

        /// <summary>
        ///     Регистрация айсберг-заявки - лимитная заявка в заранее задданном количестве.
        ///     Пока есть неисполненная часть заявки, то автоматически выставляется
        ///     идентичная заявка по цене и количеству так, чтобы полное веземое количество не становилось меньше исходного больше чем на величину, заданную оператором
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Размер видимой части айсберг-заявки, в лотах</param>
        /// <param name="quantityStep">Задает доступное количество в лотах, скрываемое по исполнению заявки (должно быть >0)</param>
        /// <param name="entryPrice">Цена заявки</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markId">Ид приказа</param>
        /// <param name="reportCallback">Callback. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        public void ExecuteIcebergOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            PelteTra.MyOrder.OrderValidity orderValidity, double entryPrice, int quantity, int quantityStep, int markId, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteIcebergOrder(portfolioName, exchangeName, symbol, orderAction, orderValidity, entryPrice, quantity, quantityStep, markId, CreatePinedOrderActionResult(reportCallback));
        }

        /// <summary>
        ///     Регистрация айсберг-заявки - лимитная заявка в заранее задданном количестве.
        ///     Пока есть неисполненная часть заявки, то автоматически выставляется
        ///     идентичная заявка по цене и количеству так, чтобы полное веземое количество не становилось меньше исходного больше чем на величину, заданную оператором
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Размер видимой части айсберг-заявки, в лотах</param>
        /// <param name="quantityStep">Задает доступное количество в лотах, скрываемое по исполнению заявки (должно быть >0)</param>
        /// <param name="entryPrice">Цена заявки</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="markId">Ид приказа</param>
        /// <param name="report">ConnectionCallbacks.OrderActionResult. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        private void PExecuteIcebergOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction,
            PelteTra.MyOrder.OrderValidity orderValidity, double entryPrice, int quantity, int quantityStep, int markId, PelteTra.Connection.OrderActionResult report)
        {
            // Slippage from CheckOrder is not used for icebergs. Failures are formatted with the
            // ICEBERG type.
            string message;
            double slippage;

            if (!CheckOrder(ref portfolioName, exchangeName, symbol, orderAction, quantity, out slippage, out message))
            {
                message = GetErrorOrderMessage(message, symbol, portfolioName, quantity, orderAction, PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_ICEBERG, entryPrice, 0);
                report(0, markId, false, message);
                return;
            }

            Connection.placeIcebergOrder(portfolioName, exchangeName, symbol, orderAction, orderValidity, entryPrice, quantity, quantityStep, markId, report);
        }

        /// <summary>
        ///     Регистрация приказа для открытия/закрытия репо счетов
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации заявки с условием;</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="mark_id">Ид приказа</param>
        public void ExecuteRepoCCOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, PelteTra.MyOrder.OrderValidity orderValidity,
            double entryPrice, int quantity, int mark_id = 0)
        {
            // Report goes to OrderPerformedCallback.
            this.PExecuteRepoCcOrder(portfolioName, exchangeName, symbol, orderAction, orderValidity, entryPrice, quantity, mark_id, CreatePinedOrderActionResult(this.OrderPerformedCallback));
        }

        /// <summary>
        ///     Регистрация приказа для открытия/закрытия репо счетов
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации заявки с условием;</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="mark_id">Ид приказа</param>
        /// <param name="reportCallback">Callback. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        public void ExecuteRepoCCOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, PelteTra.MyOrder.OrderValidity orderValidity,
            double entryPrice, int quantity, int mark_id, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the report.
            this.PExecuteRepoCcOrder(portfolioName, exchangeName, symbol, orderAction, orderValidity, entryPrice, quantity, mark_id, CreatePinedOrderActionResult(reportCallback));
        }

        /// <summary>
        ///     Регистрация приказа для открытия/закрытия репо счетов
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="exchangeName">Имя площадки</param>
        /// <param name="symbol">Имя инструмента</param>
        /// <param name="orderAction">Тип заявки (Купить/продать)</param>
        /// <param name="quantity">Кол-во лотов</param>
        /// <param name="entryPrice">Цена, по которой выставить лимитную заявку при активации заявки с условием;</param>
        /// <param name="orderValidity">Режим регистрации</param>
        /// <param name="mark_id">Ид приказа</param>
        /// <param name="report">ConnectionCallbacks.PlaceOrder. Вызывается когда приказ выполнен, отвергнут или произошла ошибка при размещении заявки</param>
        private void PExecuteRepoCcOrder(string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, PelteTra.MyOrder.OrderValidity orderValidity,
            double entryPrice, int quantity, int mark_id, PelteTra.Connection.OrderActionResult report)
        {
            // The order type is fixed to REPO_CC. Empty strings rather than null are sent for the
            // condition instrument.
            string message;
            double slippage;

            if (!CheckOrder(ref portfolioName, exchangeName, symbol, orderAction, quantity, out slippage, out message))
            {
                message = GetErrorOrderMessage(message, symbol, portfolioName, quantity, orderAction, PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_REPO_CC, entryPrice, 0);
                report(0, mark_id, false, message);
                return;
            }
            
            Connection.placeOrder(portfolioName, exchangeName, symbol, orderAction, PelteTra.MyOrder.OrderType.ST_ORDER_TYPE_REPO_CC, orderValidity, PelteTra.MyOrder.OrderCond.ST_ORDER_COND_NONE, entryPrice, 0.0, quantity, "", "", 0, PelteTra.MyOrder.OrderExecBehavior.OEB_NORMAL, mark_id, report);
        }
        #endregion

        #region Cancel

        /// <summary>
        ///     Отмена исполнения заявки
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="orderId">Номер заявки на загрузку</param>
        /// <param name="exchange">Имя площадки</param>
        /// <param name="security">Имя инструмента</param>
        public void CancelOrder(string portfolioName, long orderId, string exchange, string security, PelteTra.MyOrder.OrderType type)
        {
            // When CheckPreCancel answers false, the method returns without calling any report
            // callback.
            if (!CheckPreCancel(portfolioName, orderId, exchange, security, type))
            {
                return;
            }

            // The cancel result goes to OrderPerformedCallback.
            Connection.cancelOrder(portfolioName, exchange, security, type, orderId, CreatePinedOrderActionResult(OrderPerformedCallback));
        }

        /// <summary>
        /// Отмена исполнения заявки
        /// </summary>
        /// <param name="portfolioName">Имя портфеля</param>
        /// <param name="orderId">Номер заявки на загрузку</param>
        /// <param name="exchange">Имя площадки</param>
        /// <param name="security">Имя инструмента</param>
        /// <param name="type"></param>
        /// <param name="reportCallback"></param>
        public void CancelOrder(string portfolioName, long orderId, string exchange, string security, PelteTra.MyOrder.OrderType type, OrderActionCallback reportCallback)
        {
            // Same gate as the other overload, so a rejected cancel never calls reportCallback.
            if (!CheckPreCancel(portfolioName, orderId, exchange, security, type))
            {
                return;
            }

            Connection.cancelOrder(portfolioName, exchange, security, type, orderId, CreatePinedOrderActionResult(reportCallback));
        }

        protected virtual bool CheckPreCancel(string portfolioName, long orderId, string exchange, string security, PelteTra.MyOrder.OrderType type)
        {
            // Permits every cancel in this class.
            return true;
        }

        #endregion

        #region Move
        /// <summary>
        /// Перенос заявки
        /// </summary>
        /// <param name="portfolio">Имя портфеля</param>
        /// <param name="orderno">Номер заявки для переноса c биржи</param>
        /// <param name="price">Новая цена заявки</param>
        /// <param name="forced">Признак перевыставления заявки</param>
        public void MoveOrder(string portfolio, long orderno, double price, int forced)
        {
            // No checks are made here; the forced flag is passed through as an int.
            Connection.moveOrder(portfolio, orderno, price, forced, CreatePinedOrderActionResult(OrderPerformedCallback));
        }

        /// <summary>
        /// Перенос заявки
        /// </summary>
        /// <param name="portfolio">Имя портфеля</param>
        /// <param name="orderno">Номер заявки для переноса c биржи</param>
        /// <param name="price">Новая цена заявки</param>
        /// <param name="forced">Признак перевыставления заявки</param>
        /// <param name="reportCallback"></param>
        public void MoveOrder(string portfolio, long orderno, double price, int forced, OrderActionCallback reportCallback)
        {
            // The caller's callback is pinned and receives the move result.
            Connection.moveOrder(portfolio, orderno, price, forced, CreatePinedOrderActionResult(reportCallback));
        }
        #endregion

        #region Check Order Params

        /// <summary>
        /// Accepts every order with zero slippage, so no slippage conversion happens in this class.
        /// portfolioName is passed by ref, so an override can change the portfolio the order is
        /// then placed under.
        /// </summary>
        protected virtual bool CheckOrder(ref string portfolioName, string exchangeName, string symbol, PelteTra.MyOrder.OrderAction orderAction, int quantity, out double slippage, out string message)
        {
            message = "OK";
            slippage = 0;
            return true;
        }

        /// <summary>
        /// Accepts every expire order; portfolioName is passed by ref here too.
        /// </summary>
        protected virtual bool CheckExpireOrder(ref string portfolioName, string exchangeName, out string message)
        {
            message = "OK";
            return true;
        }
        #endregion

        #endregion
        #region IDisposable
        public void Dispose()
        {
            // Logs off only while the stored state is CONNECTED. Any other state, including
            // CONNECTION_INITIATED, leaves the connection alone.
            if (CurrentConnectionState == PelteTra.Connection.ConnectionState.CONNECTED)
            {
                Disconnect();
            }
        }
        #endregion
        #region subscription manager

        /// <summary>
        /// Receives the failing subscription item itself, so an override can update its ErrorCount
        /// and make the MaxErrorCount cut-off apply.
        /// </summary>
        protected virtual void OnListnerError<TListener>(SubscriptionItem<TListener> subscriptionItem, Exception exception)
        {
        }

        /// <summary>
        /// One registration: Param1 holds the exchange or channel, Param2 the security, and
        /// ErrorCount gates delivery in OnNewValue.
        /// </summary>
        protected sealed class SubscriptionItem<T>
        {
            public string Param1;
            public string Param2;
            public T Listener;
            public int ErrorCount;
        }

        /// <summary>
        /// A listener list guarded by a reader-writer lock, plus the latest value per security in
        /// Storage and a Suspended flag. Subscribe and Unsubscribe send the server request only
        /// when the first listener for a key arrives or the last one leaves. Fan-out runs under the
        /// read lock, and changes to the list run under the write lock.
        /// </summary>
        protected sealed class SubscriptionManager<TListener, TData>
        {
            private readonly MatrixConnector parent;

            public readonly List<SubscriptionItem<TListener>> Listeners;

            public readonly ReaderWriterLockSlim Locker;

            public readonly Dictionary<string, TData> Storage;

            public bool Suspended;

            public SubscriptionManager(MatrixConnector parent)
            {
                this.parent = parent;
                // SupportsRecursion lets a thread that already holds the lock enter it again, for
                // example when code called under the lock takes a read lock on the same manager.
                this.Locker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
                this.Listeners = new List<SubscriptionItem<TListener>>();
                this.Storage = new Dictionary<string, TData>();
            }

            /// <summary>
            /// Sets the flag under the read lock. While it is set, Subscribe still registers
            /// listeners but sends no server request.
            /// </summary>
            public void Suspend()
            {
                this.Locker.EnterReadLock();
                this.Suspended = true;
                this.Locker.ExitReadLock();
            }

            /// <summary>
            /// A blank parameter acts as a wildcard. The listener count uses the same filter as
            /// delivery and goes to both the begin and post actions. Example: entries (X,A), (Y,A)
            /// and (X,B), with parameter1 null and parameter2 A, give a count of 2 and two calls.
            /// Suspended is not checked, so values are delivered even while suspended.
            /// </summary>
            public void OnNewValue(Action<TListener, TData> listenerAction, TData newValue, Action<TData, int> beginAction, Action<TData, int> postAction, string parameter1, string parameter2)
            {
                Locker.EnterReadLock();
                try
                {
                    int count = Listeners.Count(item => (string.IsNullOrWhiteSpace(parameter1) || item.Param1 == parameter1) && (string.IsNullOrWhiteSpace(parameter2) || item.Param2 == parameter2 ));

                    if (beginAction != null)
                    {
                        beginAction(newValue, count);
                    }

                    foreach (var listener in Listeners)
                    {
                        if (!string.IsNullOrWhiteSpace(parameter1) && listener.Param1 != parameter1) continue;
                        if (!string.IsNullOrWhiteSpace(parameter2) && listener.Param2 != parameter2) continue;

                        // Entries whose ErrorCount is above MaxErrorCount are skipped, but they
                        // are still counted in the reference count above.
                        if (listener.ErrorCount <= MaxErrorCount)
                        {
                            try
                            {
                                listenerAction(listener.Listener, newValue);
                                // Reset on success, so only consecutive failures can build up a
                                // count.
                                listener.ErrorCount = 0;
                            }
                            catch (Exception exc)
                            {
                                // A listener's exception goes to the parent's hook and does not
                                // stop delivery to the others.
                                parent.OnListnerError(listener, exc);
                            }
                        }
                    }

                    if (postAction != null)
                    {
                        postAction(newValue, count);
                    }
                }
                finally
                {
                    Locker.ExitReadLock();
                }
            }

            /// <summary>
            /// Rejects a null listener or a required key that is empty, then works under the write
            /// lock. A duplicate listener for the same key returns without a replay. A new listener
            /// is added and given the first update. The server subscription is requested only if no
            /// entry held the key before, the manager is not suspended and the predicate allows it.
            /// </summary>
            public void Subscribe(
                TListener listener,
                Action<TListener> firstUpdateAction,
                Func<string, string, bool> subscribePredicate,
                Action<string, string> subscribeAction,
                string parameter1,
                string parameter2,
                bool useParameter1,
                bool useParameter2
            )
            {
                if (listener == null)
                {
                    return;
                }

                if (useParameter1 && string.IsNullOrEmpty(parameter1)) 
                {
                    return;
                }

                if (useParameter2 && string.IsNullOrEmpty(parameter2))
                {
                    return;
                }

                Locker.EnterWriteLock();
                try
                {
                    // Entries already holding this key, collected before the new one is added, so
                    // an empty result marks the first subscriber.
                    var subscribed = Listeners.Where(l => (!useParameter1 || l.Param1 == parameter1) && (!useParameter2 || l.Param2 == parameter2)).ToList();

                    var firstSubscription = subscribed.Count == 0;

                    var existingListener = subscribed.FirstOrDefault(l => l.Listener.Equals(listener));

                    if (existingListener != null)
                    {
                        return;
                    }

                    Listeners.Add(new SubscriptionItem<TListener> { Param1 = parameter1, Param2 = parameter2, ErrorCount = 0, Listener = listener });

                    if (firstUpdateAction != null)
                    {
                        // Runs under the write lock, before any server request.
                        firstUpdateAction(listener);
                    }

                    if (!firstSubscription || Suspended)
                    {
                        return;
                    }
                    
                    // When the predicate fails, for example on a disallowed exchange, the listener
                    // stays registered with no server subscription.
                    if (subscribePredicate != null && !subscribePredicate(parameter1, parameter2))
                    {
                        return;
                    }
                    
                    try
                    {
                        // A failure goes to OnException; the new entry is not rolled back.
                        subscribeAction(parameter1, parameter2);
                    }
                    catch (Exception exc)
                    {
                        parent.OnException(exc);
                    }
                }
                finally
                {
                    Locker.ExitWriteLock();
                }
            }

            /// <summary>
            /// Removes the first entry for this listener and key. If no entry for the key remains
            /// afterwards, unsubscribeAction runs, even when the listener had not been registered.
            /// Exceptions from unsubscribeAction are not caught here.
            /// </summary>
            public void Unsubscribe(
                TListener listener,
                Action<string, string> unsubscribeAction,
                string parameter1,
                string parameter2,
                bool useParameter1,
                bool useParameter2
            )
            {
                if (listener == null)
                {
                    return;
                }

                if (useParameter1 && string.IsNullOrEmpty(parameter1))
                {
                    return;
                }

                if (useParameter2 && string.IsNullOrEmpty(parameter2))
                {
                    return;
                }

                Locker.EnterWriteLock();
                try
                {
                    int findIndex = Listeners.FindIndex(l =>
                    {
                        return (!useParameter1 || l.Param1 == parameter1) && (!useParameter2 || l.Param2 == parameter2) && l.Listener.Equals(listener);
                    });

                    if (findIndex >= 0)
                    {
                        Listeners.RemoveAt(findIndex);
                    }

                    findIndex = Listeners.FindIndex(l => (!useParameter1 || l.Param1 == parameter1) && (!useParameter2 || l.Param2 == parameter2));

                    if (findIndex == -1)
                    {
                        unsubscribeAction(parameter1, parameter2);
                    }
                }
                finally
                {
                    Locker.ExitWriteLock();
                }
            }
            
            public void UnsubscribeAll(
                TListener listener,
                Action<string, string> unsubscribeAction,
                bool useParameter1,
                bool useParameter2
            )
            {
                if (listener == null)
                {
                    return;
                }

                Locker.EnterWriteLock();
                try
                {
                    int findIndex;
                    // Each pass removes one entry of the listener, then checks whether its key
                    // still has any other entry. Example: the listener on A and B with another
                    // listener on A sends nothing for A and one unsubscribe for B.
                    while ((findIndex = this.Listeners.FindIndex(l => l.Listener.Equals(listener))) > -1)
                    {
                        var item = this.Listeners[findIndex];

                        Listeners.RemoveAt(findIndex);

                        findIndex = Listeners.FindIndex(l => (!useParameter1 || l.Param1 == item.Param1) && (!useParameter2 || l.Param2 == item.Param2));

                        if (findIndex == -1)
                        {
                            unsubscribeAction( item.Param1, item.Param2 );
                        }
                    }
                }
                finally
                {
                    Locker.ExitWriteLock();
                }
            }

            /// <summary>
            /// Read-only lookup with the same validation and key matching as Subscribe. It answers
            /// true only for an entry with this exact listener and key.
            /// </summary>
            public bool IsSubscribed(TListener listener, string parameter1, string parameter2, bool useParameter1, bool useParameter2)
            {
                if (listener == null)
                {
                    return false;
                }

                if (useParameter1 && string.IsNullOrEmpty(parameter1)) 
                {
                    return false;
                }

                if (useParameter2 && string.IsNullOrEmpty(parameter2))
                {
                    return false;
                }

                Locker.EnterReadLock();
                try
                {
                    return Listeners.Find(
                        l => (!useParameter1 || l.Param1 == parameter1) && (!useParameter2 || l.Param2 == parameter2) && l.Listener.Equals(listener)
                    ) != null;
                }
                finally
                {
                    Locker.ExitReadLock();
                }
            }
        }
        #endregion
    }
}
