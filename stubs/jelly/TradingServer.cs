// Stand-in for the broker's trading server and for the queued client session of the native Jelly
// library (jelly::JellyQueuedInstance), in process, with no network. Its caller (the example, the
// tests) creates a server for a host and port, fills its world (users, exchanges, securities,
// history bars) and publishes market data, messages and portfolio data; Connection.Login finds the
// server by host and port. The answers are queued per session and run by Connection.Process(),
// through the managed entry points that Module1's callbacks call in the original.
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTra;

namespace jelly
{
    public class TradingServer
    {
        internal class User
        {
            internal string Login;
            internal string Password;
            internal List<UserAccount> Accounts;
            internal List<string> Exchanges;
            internal List<int> News;
            internal readonly List<Alert> Alerts = new List<Alert>();
        }

        internal class PortfolioData
        {
            internal Portfolio? Portfolio;
            internal readonly List<MyOrder> Orders = new List<MyOrder>();
            internal readonly List<MyTrade> Trades = new List<MyTrade>();
            internal readonly List<OpenPos> OpenPositions = new List<OpenPos>();
            internal readonly List<ClosePos> ClosedPositions = new List<ClosePos>();
        }

        static readonly Dictionary<string, TradingServer> servers = new Dictionary<string, TradingServer>();

        internal readonly object sync = new object();
        internal readonly List<User> users = new List<User>();
        internal readonly List<QueuedSession> sessions = new List<QueuedSession>();
        internal readonly Dictionary<string, PortfolioData> portfolios = new Dictionary<string, PortfolioData>();
        internal readonly Dictionary<string, List<SmartMessage>> messages = new Dictionary<string, List<SmartMessage>>();
        internal readonly Dictionary<string, List<Bar>> history = new Dictionary<string, List<Bar>>();
        internal readonly Dictionary<long, string> cancelDescriptions = new Dictionary<long, string>();
        internal readonly Dictionary<long, double> priceLimits = new Dictionary<long, double>();
        internal readonly Dictionary<long, double> amountSteps = new Dictionary<long, double>();
        internal long lastOrderNo, lastAlertNo, lastMessageId;

        public readonly List<Exchange> Exchanges = new List<Exchange>();
        public readonly List<Security> Securities = new List<Security>();
        public string TsVersion { get; set; }

        /// <summary>
        /// A server that Connection.Login(host, port, ...) finds
        /// </summary>
        public TradingServer(string host, ushort port)
        {
            lock (servers)
                servers[host + ":" + port] = this;
        }

        internal static TradingServer Find(string host, ushort port)
        {
            TradingServer server;
            lock (servers)
                servers.TryGetValue(host + ":" + port, out server);
            return server;
        }

        public void AddUser(string login, string password, IEnumerable<UserAccount> accounts, IEnumerable<string> exchanges, IEnumerable<int> news)
        {
            lock (sync)
                users.Add(new User { Login = login, Password = password, Accounts = accounts.ToList(), Exchanges = exchanges.ToList(), News = news.ToList() });
        }

        public void AddBars(string security, Bar.BarsInterval interval, IEnumerable<Bar> bars)
        {
            lock (sync)
            {
                List<Bar> list;
                if (!history.TryGetValue(security + "|" + interval, out list))
                    history.Add(security + "|" + interval, list = new List<Bar>());
                list.AddRange(bars);
            }
        }

        /// <summary>
        /// A quote goes to the sessions that subscribed its security and fires the pending alerts it meets
        /// </summary>
        public void PublishQuote(Quote quote)
        {
            lock (sync)
            {
                foreach (var session in sessions.Where(s => s.IsSubscribed(Connection.eFeedType.FEED_PRICES, quote.exchange_name, quote.security_name)))
                    session.Enqueue(c => c.FirePricesCb(quote));

                foreach (var user in users)
                {
                    for (int i = 0; i < user.Alerts.Count; i++)
                    {
                        var alert = user.Alerts[i];
                        double value = AlertValue(alert.field, quote);
                        bool met = alert.cond == Alert.AlertCondition.ST_ALERT_COND_RAISE ? value >= alert.cond_value : value <= alert.cond_value;
                        if (alert.security != quote.security_name || alert.status != Alert.AlertStatus.ST_ALERT_PENDING_STATUS || !met)
                            continue;
                        alert.status = Alert.AlertStatus.ST_ALERT_FIRE_STATUS;
                        alert.fired = DateTime.Now;
                        alert.fired_value = value;
                        user.Alerts[i] = alert;
                        foreach (var session in sessions.Where(s => s.user == user && s.IsSubscribed(Connection.eFeedType.FEED_MESSAGES, null, "*ALERTS")))
                            session.Enqueue(c => c.NotifyMessages("*ALERTS", 0, alert.alertno));
                    }
                }
            }
        }

        static double AlertValue(Alert.AlertField field, Quote quote)
        {
            switch (field)
            {
                case Alert.AlertField.ST_ALERT_FIELD_BID: return quote.bid;
                case Alert.AlertField.ST_ALERT_FIELD_ASK: return quote.ask;
                case Alert.AlertField.ST_ALERT_FIELD_VOLUME: return quote.volume;
                default: return quote.last;
            }
        }

        public void PublishTrades(IEnumerable<Trade> trades)
        {
            lock (sync)
            {
                foreach (var group in trades.GroupBy(trade => new { trade.exchange_name, trade.security_name }))
                {
                    var list = group.ToList();
                    foreach (var session in sessions.Where(s => s.IsSubscribed(Connection.eFeedType.FEED_ALL_TRADES, group.Key.exchange_name, group.Key.security_name)))
                        session.Enqueue(c => c.FireTradesCb(list));
                }
            }
        }

        public void PublishBidAsks(BidaskSnapshot snapshot)
        {
            lock (sync)
            {
                foreach (var session in sessions.Where(s => s.IsSubscribed(Connection.eFeedType.FEED_BIDASK, snapshot.exchange, snapshot.security)))
                    session.Enqueue(c => c.FireBidAsksCb(snapshot));
            }
        }

        /// <summary>
        /// Keeps the message in its channel and tells the sessions that subscribed the channel
        /// </summary>
        /// <returns>The id of the message</returns>
        public long PostMessage(string channel, SmartMessage message)
        {
            lock (sync)
            {
                List<SmartMessage> list;
                if (!messages.TryGetValue(channel, out list))
                    messages.Add(channel, list = new List<SmartMessage>());
                int channelId = messages.Keys.ToList().IndexOf(channel);
                message.id = ++lastMessageId;
                if (message.datetime == default(DateTime))
                    message.datetime = DateTime.Now;
                list.Add(message);
                foreach (var session in sessions.Where(s => s.IsSubscribed(Connection.eFeedType.FEED_MESSAGES, null, channel)))
                    session.Enqueue(c => c.NotifyMessages(channel, channelId, message.id));
                return message.id;
            }
        }

        public void PushPortfolio(Portfolio portfolio)
        {
            lock (sync)
            {
                Data(portfolio.name).Portfolio = portfolio;
                Send(portfolio.name, group => true, group => group.NotifyMyPortfolio(portfolio.name, portfolio));
            }
        }

        public void PushTrade(MyTrade trade)
        {
            lock (sync)
            {
                Data(trade.portfolio).Trades.Add(trade);
                Send(trade.portfolio, group => true, group => group.NotifyMyTrades(trade.portfolio, new List<MyTrade> { trade }));
            }
        }

        public void PushOpenPos(OpenPos position)
        {
            lock (sync)
            {
                var positions = Data(position.portfolio).OpenPositions;
                positions.RemoveAll(p => p.security == position.security && p.settledate == position.settledate);
                positions.Add(position);
                Send(position.portfolio, group => true, group => group.NotifyOpenPos(position.portfolio, new List<OpenPos> { position }));
            }
        }

        public void PushClosePos(string portfolio, ClosePos position)
        {
            lock (sync)
            {
                Data(portfolio).ClosedPositions.Add(position);
                Send(portfolio, group => true, group => group.NotifyMyClosePos(portfolio, new List<ClosePos> { position }));
            }
        }

        internal PortfolioData Data(string portfolio)
        {
            PortfolioData data;
            if (!portfolios.TryGetValue(portfolio, out data))
                portfolios.Add(portfolio, data = new PortfolioData());
            return data;
        }

        // a repo group gets the REPO_CC orders, a standard group the others
        static bool Receives(PortfolioGroup group, MyOrder order)
        {
            return (group.portfolioMode() == PortfolioGroup.ePortfolioMode.MODE_REPO) == (order.type == MyOrder.OrderType.ST_ORDER_TYPE_REPO_CC);
        }

        internal void PushOrder(MyOrder order)
        {
            Send(order.portfolio, group => Receives(group, order), group => group.NotifyMyOrders(order.portfolio, new List<MyOrder> { order }));
        }

        // to the groups that subscribed the portfolio
        void Send(string portfolio, Predicate<PortfolioGroup> receives, Action<PortfolioGroup> notify)
        {
            foreach (var session in sessions)
                foreach (var subscription in session.portfolioGroups)
                    if (subscription.Key == portfolio && receives(subscription.Value))
                        session.Enqueue(c => notify(subscription.Value));
        }

        // all that the server holds for the portfolio
        internal void SendPortfolio(QueuedSession session, PortfolioGroup group, string portfolio)
        {
            PortfolioData data;
            if (!portfolios.TryGetValue(portfolio, out data))
                return;
            if (data.Portfolio.HasValue)
            {
                var portf = data.Portfolio.Value;
                session.Enqueue(c => group.NotifyMyPortfolio(portfolio, portf));
            }
            SendList(session, data.Orders.FindAll(order => Receives(group, order)), orders => group.NotifyMyOrders(portfolio, orders));
            SendList(session, new List<MyTrade>(data.Trades), trades => group.NotifyMyTrades(portfolio, trades));
            SendList(session, new List<OpenPos>(data.OpenPositions), positions => group.NotifyOpenPos(portfolio, positions));
            SendList(session, new List<ClosePos>(data.ClosedPositions), positions => group.NotifyMyClosePos(portfolio, positions));
        }

        static void SendList<T>(QueuedSession session, List<T> items, Action<List<T>> notify)
        {
            if (items.Count > 0)
                session.Enqueue(c => notify(items));
        }

        internal bool Owns(User user, string portfolio)
        {
            return user.Accounts.Exists(account => account.portfolio == portfolio);
        }

        internal string Refusal(User user, string portfolio, string exchange, string security)
        {
            if (!Owns(user, portfolio))
                return "Портфель не найден: " + portfolio;
            if (!Securities.Exists(s => s.code == security && s.exchange_name == exchange))
                return "Инструмент не найден: " + security;
            return null;
        }
    }

    /// <summary>
    /// The client session: its requests, its subscriptions at the server and its queue of answers
    /// </summary>
    internal class QueuedSession
    {
        readonly Connection connection;
        readonly Queue<Action<Connection>> events = new Queue<Action<Connection>>();
        readonly object processSync = new object();
        bool closed;

        internal TradingServer server;
        internal TradingServer.User user;
        internal readonly Dictionary<Connection.eFeedType, HashSet<string>> subscriptions = new Dictionary<Connection.eFeedType, HashSet<string>>();
        internal readonly List<KeyValuePair<string, PortfolioGroup>> portfolioGroups = new List<KeyValuePair<string, PortfolioGroup>>();

        internal QueuedSession(Connection connection)
        {
            this.connection = connection;
        }

        internal void Enqueue(Action<Connection> action)
        {
            lock (events)
            {
                if (!closed)
                    events.Enqueue(action);
            }
        }

        internal void Process()
        {
            lock (processSync)
            {
                while (true)
                {
                    Action<Connection> action;
                    lock (events)
                    {
                        if (closed || events.Count == 0)
                            return;
                        action = events.Dequeue();
                    }
                    action(connection);
                }
            }
        }

        void Log(Connection.eLogLevel level, string message)
        {
            if (level <= connection.mLogLevel)
                connection.FireLogEvent(message);
        }

        /// <summary>
        /// In this stub the logon is decided within the call, against servers registered in this
        /// process, with no network traffic. The outcome still waits in the queue until the next
        /// Process: either NotifyLogon, or a FEED_LOGON error with LOOKUP_FAILED or UNAUTHORIZED.
        /// </summary>
        internal void Logon(string host, ushort port, string login, string password)
        {
            Log(Connection.eLogLevel.LOG_INFO, string.Format("{0}: logon {1} to {2}:{3}", connection.mVersion, login, host, port));
            var found = TradingServer.Find(host, port);
            if (found == null)
            {
                Fail(ConnectionStatus.ErrorCode.LOOKUP_FAILED);
                return;
            }
            lock (found.sync)
            {
                var account = found.users.Find(u => u.Login == login);
                if (account == null || account.Password != password)
                {
                    Fail(ConnectionStatus.ErrorCode.UNAUTHORIZED);
                    return;
                }
                server = found;
                user = account;
                found.sessions.Add(this);
                var accounts = new List<UserAccount>(account.Accounts);
                var exchanges = account.Exchanges.ConvertAll(code => new Exchange { code = code });
                var news = new List<int>(account.News);
                Enqueue(c => c.NotifyLogon(accounts, exchanges, news));
            }
        }

        void Fail(ConnectionStatus.ErrorCode code)
        {
            Log(Connection.eLogLevel.LOG_ERROR, ConnectionStatus.getErrorText(code));
            Enqueue(c => c.FeedErrorDetected(string.Empty, (int)code, Connection.eFeedType.FEED_LOGON));
        }

        internal void Logoff()
        {
            lock (events)
            {
                closed = true;
                events.Clear();
            }
            if (server != null)
            {
                lock (server.sync)
                    server.sessions.Remove(this);
            }
            Log(Connection.eLogLevel.LOG_INFO, "logoff");
        }

        internal ConnectionInfo Info
        {
            get { return new ConnectionInfo { server_time = DateTime.Now, tsVersion = server == null ? null : server.TsVersion }; }
        }

        internal void RequestReferenceData(Action<List<Security>, List<Exchange>> answer)
        {
            lock (server.sync)
            {
                var securities = new List<Security>(server.Securities);
                var exchanges = new List<Exchange>(server.Exchanges);
                Enqueue(c => answer(securities, exchanges));
            }
        }

        /// <summary>
        /// Subscribes or unsubscribes a security on an exchange (one the user may use) or a messages channel (exchange null)
        /// </summary>
        internal void Subscribe(Connection.eFeedType feed, string exchange, string item, bool subscribe)
        {
            lock (server.sync)
            {
                HashSet<string> items;
                if (!subscriptions.TryGetValue(feed, out items))
                    subscriptions.Add(feed, items = new HashSet<string>());
                if (!subscribe)
                    items.Remove(exchange + ":" + item);
                else if (exchange == null || user.Exchanges.Contains(exchange))
                    items.Add(exchange + ":" + item);
            }
        }

        internal bool IsSubscribed(Connection.eFeedType feed, string exchange, string item)
        {
            HashSet<string> items;
            return subscriptions.TryGetValue(feed, out items) && items.Contains(exchange + ":" + item);
        }

        internal void SubscribePortfolio(string portfolio, PortfolioGroup group, bool subscribe)
        {
            lock (server.sync)
            {
                portfolioGroups.RemoveAll(p => p.Key == portfolio && p.Value == group);
                if (subscribe && server.Owns(user, portfolio))
                {
                    portfolioGroups.Add(new KeyValuePair<string, PortfolioGroup>(portfolio, group));
                    server.SendPortfolio(this, group, portfolio);
                }
            }
        }

        internal void RequestPortfolios(IEnumerable<string> portfolios)
        {
            lock (server.sync)
            {
                foreach (var portfolio in portfolios.Where(p => server.Owns(user, p)))
                {
                    server.SendPortfolio(this, connection.mCommonPortfolioGroup, portfolio);
                    server.SendPortfolio(this, connection.mRepoPortfolioGroup, portfolio);
                }
            }
        }

        void Report(Connection.OrderActionResult report, long orderno, long markId, bool succeded, string message)
        {
            if (report != null)
                Enqueue(c => report(orderno, markId, succeded, message));
        }

        /// <summary>
        /// The condition's security must be on condExchange; the limit price of a take-stop order and the amount step of an iceberg are kept by its number
        /// </summary>
        internal void PlaceOrder(MyOrder order, string condExchange, double priceLimit, double amountStep, Connection.OrderActionResult report)
        {
            lock (server.sync)
            {
                var refusal = server.Refusal(user, order.portfolio, order.exchange, order.security);
                if (refusal == null && order.cond != MyOrder.OrderCond.ST_ORDER_COND_NONE)
                    refusal = server.Refusal(user, order.portfolio, condExchange, order.condSecurity);
                if (refusal != null)
                {
                    Report(report, 0, order.mark_order_id, false, refusal);
                    return;
                }
                order.id = order.orderno = ++server.lastOrderNo;
                order.state = MyOrder.OrderState.ST_ORDER_STATE_OPEN;
                order.dateTime = DateTime.Now;
                order.version = 1;
                server.Data(order.portfolio).Orders.Add(order);
                if (order.type == MyOrder.OrderType.ST_ORDER_TYPE_SPOTLOSS_TAKEPROFIT)
                    server.priceLimits[order.orderno] = priceLimit;
                if (order.type == MyOrder.OrderType.ST_ORDER_TYPE_ICEBERG)
                    server.amountSteps[order.orderno] = amountStep;
                Report(report, order.orderno, order.mark_order_id, true, "Заявка принята");
                server.PushOrder(order);
            }
        }

        internal void CancelOrder(string portfolio, long orderno, Connection.OrderActionResult report)
        {
            ChangeOrder(portfolio, orderno, report, "Заявка снята", order =>
            {
                order.state = MyOrder.OrderState.ST_ORDER_STATE_CANCEL;
                server.cancelDescriptions[orderno] = "Заявка снята пользователем " + user.Login;
                return order;
            });
        }

        internal void MoveOrder(string portfolio, long orderno, double price, Connection.OrderActionResult report)
        {
            ChangeOrder(portfolio, orderno, report, "Заявка перенесена", order =>
            {
                order.price = price;
                return order;
            });
        }

        // an active order of the user's portfolio
        void ChangeOrder(string portfolio, long orderno, Connection.OrderActionResult report, string message, Func<MyOrder, MyOrder> change)
        {
            lock (server.sync)
            {
                var orders = server.Data(portfolio).Orders;
                int index = orders.FindIndex(o => o.orderno == orderno);
                if (!server.Owns(user, portfolio) || index < 0 || MyOrder.IsNotActive(orders[index]))
                {
                    Report(report, orderno, 0, false, "Активная заявка не найдена: " + orderno);
                    return;
                }
                var order = change(orders[index]);
                order.version++;
                orders[index] = order;
                Report(report, orderno, order.mark_order_id, true, message);
                server.PushOrder(order);
            }
        }

        internal void GetOrderCancelDescr(long orderno, Connection.GetOrderCancelDescr answer)
        {
            lock (server.sync)
            {
                string descr;
                if (server.cancelDescriptions.TryGetValue(orderno, out descr))
                    Enqueue(c => answer(orderno, descr));
            }
        }

        internal void AddAlert(string portfolio, Alert alert, Connection.PortfolioActionResult result)
        {
            lock (server.sync)
            {
                var refusal = server.Refusal(user, portfolio, alert.exchange, alert.security);
                if (refusal != null)
                {
                    Enqueue(c => result(string.Empty, string.Empty, string.Empty, refusal));
                    return;
                }
                int index = user.Alerts.FindIndex(a => a.alertno == alert.alertno);
                if (index < 0)
                    alert.alertno = ++server.lastAlertNo;
                else
                    user.Alerts.RemoveAt(index);
                alert.status = Alert.AlertStatus.ST_ALERT_PENDING_STATUS;
                alert.created = DateTime.Now;
                user.Alerts.Add(alert);
                Enqueue(c => result(portfolio, alert.exchange, alert.security, alert.alertno.ToString()));
            }
        }

        internal void RemoveAlert(string portfolio, long alertno, Connection.PortfolioActionResult result)
        {
            lock (server.sync)
            {
                int index = user.Alerts.FindIndex(a => a.alertno == alertno);
                if (!server.Owns(user, portfolio) || index < 0)
                {
                    Enqueue(c => result(string.Empty, string.Empty, string.Empty, "Алерт не найден: " + alertno));
                    return;
                }
                var alert = user.Alerts[index];
                alert.status = Alert.AlertStatus.ST_ALERT_CANCEL_STATUS;
                user.Alerts[index] = alert;
                Enqueue(c => result(portfolio, alert.exchange, alert.security, alertno.ToString()));
            }
        }

        // the alerts from alertno on
        internal void GetAlerts(long alertno, Connection.GetAlertResult answer)
        {
            lock (server.sync)
            {
                var alerts = user.Alerts.FindAll(a => a.alertno >= alertno);
                Enqueue(c => answer(alerts));
            }
        }

        internal void GetMessages(string channel, Predicate<SmartMessage> match, Connection.GetMessageResult answer)
        {
            lock (server.sync)
            {
                List<SmartMessage> list;
                var found = server.messages.TryGetValue(channel, out list) ? list.FindAll(match) : new List<SmartMessage>();
                Enqueue(c => answer(channel, found));
            }
        }

        /// <summary>
        /// The count newest bars that close no later than from, newest first
        /// </summary>
        internal void RequestHistory(Connection.HistoryBarsRequest request, string security, Bar.BarsInterval interval, DateTime from, int count)
        {
            List<Bar> bars;
            lock (server.sync)
            {
                List<Bar> all = null;
                if (!server.Securities.Exists(s => s.code == security))
                {
                    request.ErrorCode = (int)ConnectionStatus.ErrorCode.DENIED;
                    request.ErrorString = "Инструмент не найден: " + security;
                }
                else
                    server.history.TryGetValue(security + "|" + interval, out all);
                bars = (all ?? new List<Bar>()).Where(bar => bar.datetime <= from).OrderByDescending(bar => bar.datetime).Take(count).ToList();
            }
            request.DataBack = Connection.ToChunk(bars);
            if (request.isAsync)
                Enqueue(c => request.Callback(request.DataBack));
            else
                request.WaitEvent.Set();
        }
    }
}
