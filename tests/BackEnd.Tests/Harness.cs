/*
 * Shared fixtures for the tests. TestConnector subclasses MatrixConnector, turns its protected
 * callbacks into public lists, and pumps queued events on the test thread through Process. The
 * listener classes append whatever each subscription delivers. World builds an in-process
 * TradingServer with fixed reference data on a fresh port and can return an already connected
 * TestConnector. Tests call Connected, issue requests, then use WaitFor or Drain, where queued
 * events get processed, before asserting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using jelly;
using PelteTra;
using PelviZa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    // A trading program's connector: runs the queued events itself, records what the connector reports
    public class TestConnector : MatrixConnector
    {
        /// <summary>
        /// Each ConnectionState value is kept in order, for example true then false for a connect
        /// followed by a disconnect.
        /// </summary>
        public readonly List<bool> States = new List<bool>();
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Entries are portfolio|message, for example PF-00001|1 for a new alert, or an empty
        /// portfolio part in front of a failure message.
        /// </summary>
        public readonly List<string> PortfolioResults = new List<string>();
        public readonly List<string> Reports = new List<string>();
        public readonly List<string> NotFound = new List<string>();
        public double Slippage;
        public bool SlippageForMarket;

        public TestConnector(Connection.eFlags flags = Connection.eFlags.FLAGS_CLEAR, Connection.eLogLevel level = Connection.eLogLevel.LOG_FATAL)
            : base(100, 10)
        {
            // DISABLE_UPDATE_TIMER is added to whatever flags the caller passes. The default level
            // LOG_FATAL emits no logon line, as the session log test shows.
            InitializeConnectionInner("tests", level, flags | Connection.eFlags.DISABLE_UPDATE_TIMER);
            ConnectionState += States.Add;
        }

        /// <summary>
        /// Exposes the protected Connection so tests can read its Status, attach to its log event
        /// or call it directly.
        /// </summary>
        public Connection Inner { get { return Connection; } }
        public IEnumerable<Trade> Ticks(string security) { return symbolManager.SelectTicks(security); }

        protected override void OnConnectionError(string errorMessage) { Errors.Add(errorMessage); }
        protected override void PortfolioResultCallback(string portfolio, string exchange, string security, string message) { PortfolioResults.Add(portfolio + "|" + message); }
        /// <summary>
        /// The message is dropped; only id, external id and the success flag are kept.
        /// </summary>
        protected override void OrderPerformedCallback(long id, long extId, bool succeded, string message) { Reports.Add(id + "|" + extId + "|" + succeded); }
        protected override void OnPortfoiloNotFound(string portfolio) { NotFound.Add(portfolio); }
        protected override bool UseSlippageForMarketOrder { get { return SlippageForMarket; } }

        protected override bool CheckOrder(ref string portfolioName, string exchangeName, string symbol, MyOrder.OrderAction orderAction, int quantity, out double slippage, out string message)
        {
            // Approves every order without changing portfolioName, reporting the configured
            // Slippage and OK.
            slippage = Slippage;
            message = "OK";
            return true;
        }

        // runs the queued events until done
        public void WaitFor(Func<bool> done)
        {
            // Checks done before each round, then processes queued events and sleeps 5 ms, for at
            // most 500 rounds (about 2.5 seconds plus processing time). The final assert fails the
            // test with "timed out" if the condition never held.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Process();
                Thread.Sleep(5);
            }
            Assert.True(done(), "timed out");
        }

        // runs what the server has queued so far
        public void Drain()
        {
            // The 20 ms sleep lets the server queue events before a single Process. This lets
            // tests assert that nothing arrived when there is no condition to wait on.
            Thread.Sleep(20);
            Process();
        }
    }

    public class PortfolioListener : IPortfolioListener
    {
        public readonly List<Portfolio> MyPortfolios = new List<Portfolio>();
        public readonly List<MyOrder> Orders = new List<MyOrder>();
        public readonly List<MyTrade> Trades = new List<MyTrade>();
        public readonly List<OpenPos> OpenPositions = new List<OpenPos>();
        public readonly List<ClosePos> ClosedPositions = new List<ClosePos>();
        public void SetMyPortfolio(Portfolio portf) { MyPortfolios.Add(portf); }
        public void SetMyOrders(IEnumerable<MyOrder> myorders) { Orders.AddRange(myorders); }
        public void SetMyTrades(IEnumerable<MyTrade> mytrade) { Trades.AddRange(mytrade); }
        public void SetOpenPos(IEnumerable<OpenPos> openpos) { OpenPositions.AddRange(openpos); }
        public void SetClosePos(IEnumerable<ClosePos> closepos) { ClosedPositions.AddRange(closepos); }
    }

    public class Listener : IQuotesSubscriber, ITicksSubscriber, IDomSnapshoptSubscriber, IAlertsSubscriber, IMessagesSubscriber
    {
        public readonly List<Quote> Quotes = new List<Quote>();
        public readonly List<Trade> Ticks = new List<Trade>();
        public readonly List<PelraTro.Model.DomLevel[]> Bids = new List<PelraTro.Model.DomLevel[]>();
        public readonly List<PelraTro.Model.DomSnapshot> Snapshots = new List<PelraTro.Model.DomSnapshot>();
        public readonly List<Alert> Alerts = new List<Alert>();
        public readonly List<SmartMessage> Messages = new List<SmartMessage>();

        public void QuoteUpdate(Quote quote) { Quotes.Add(quote); }
        /// <summary>
        /// The chunk's trades are added to the list first and the reference is released afterwards,
        /// so the chunk is read before it is given back.
        /// </summary>
        public void OnNewTicks(PelraTro.ObjectPool.ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks) { Ticks.AddRange(ticks); ticks.RemoveReference(); }
        public void UpdateSnapshot(PelraTro.Model.DomSnapshot snapshot) { Snapshots.Add(snapshot); }
        public void AlertUpdate(List<Alert> alerts) { Alerts.AddRange(alerts); }
        public void MessageReceived(List<SmartMessage> messages) { Messages.AddRange(messages); }
    }

    // The server's world: user "trader" (two portfolios, exchanges EQ and FOB), securities SBER and GAZP on EQ, Si on RTS_FUT
    public static class World
    {
        /// <summary>
        /// Each Server call takes the next port via Interlocked.Increment, starting at 9001, so
        /// servers built by different tests get distinct ports.
        /// </summary>
        static int lastPort = 9000;

        public static TradingServer Server(out ConnectionData data)
        {
            data = new ConnectionData { Server = "localhost", Port = Interlocked.Increment(ref lastPort), Login = "trader", Password = "secret" };
            var server = new TradingServer(data.Server, (ushort)data.Port);
            server.TsVersion = "3.1";
            server.Exchanges.Add(new Exchange { code = "EQ", name = "EQ", description = "Stocks" });
            // SBER and GAZP carry matrixid 101 and 102 for matrix lookups. Si has none and sits on
            // RTS_FUT, which the user is not allowed.
            server.Securities.Add(new Security { code = "SBER", exchange_name = "EQ", security_type = "EQBR", lot_size = 10, step = 0.01, matrixid = 101 });
            server.Securities.Add(new Security { code = "GAZP", exchange_name = "EQ", security_type = "EQOB", lot_size = 1, face_value = 1000, secTypeId = '3', matrixid = 102 });
            server.Securities.Add(new Security { code = "Si", exchange_name = "RTS_FUT", security_type = "FUT", lot_size = 1, punkt = 1, step = 1 });
            // Both accounts share edpId PF-00001, which makes PF-00002 its slave in GetEDPSlaves.
            // The allowed exchanges are EQ and FOB.
            server.AddUser("trader", "secret",
                new[] { new UserAccount { no = "1", portfolio = "PF-00001", exchange = "EQ", edpId = "PF-00001" }, new UserAccount { no = "2", portfolio = "PF-00002", exchange = "EQ", edpId = "PF-00001" } },
                new[] { "EQ", "FOB" }, new[] { 7 });
            return server;
        }

        public static TestConnector Connected(out TradingServer server, Connection.eFlags flags = Connection.eFlags.FLAGS_CLEAR)
        {
            ConnectionData data;
            server = Server(out data);
            var connector = new TestConnector(flags);
            connector.Connect(data);
            // Returns only once Connected is true; otherwise WaitFor's timeout assert fails the
            // test.
            connector.WaitFor(() => connector.Connected);
            return connector;
        }

        public static Quote Quote(string security, double bid, double ask, double last)
        {
            // Exchange is always EQ and volume is fixed at 100; callers give bid, ask and last in
            // that order.
            return new Quote { exchange_name = "EQ", security_name = security, bid = bid, ask = ask, last = last, volume = 100 };
        }
    }
}
