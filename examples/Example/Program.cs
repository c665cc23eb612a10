/*
 * Drives the trading connector end to end against an in-process server: it sets up the server's
 * exchange, two securities and one user, connects, subscribes to SBER quotes and to portfolio
 * PF-00001, publishes one quote, places a buy limit order and disconnects. Program itself receives
 * the quote and portfolio callbacks. Each step blocks in Wait until the connector's state or a
 * flag set by a callback shows the expected answer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using jelly;
using PelteTra;
using PelviZa;

namespace Example
{
    // A caller of the library: connects to the trading server stand-in, watches a quote, places a limit order.
    class Program : IQuotesSubscriber, IPortfolioListener
    {
        static void Main()
        {
            // the server's world: a user with one account, two securities
            var server = new TradingServer("localhost", 7001);
            server.Exchanges.Add(new Exchange { code = "EQ", name = "EQ", description = "Stocks" });
            server.Securities.Add(new Security { code = "SBER", exchange_name = "EQ", security_type = "EQBR", lot_size = 10, step = 0.01 });
            server.Securities.Add(new Security { code = "GAZP", exchange_name = "EQ", security_type = "EQBR", lot_size = 10, step = 0.01 });
            // The account's portfolio PF-00001 is the same code that is requested and ordered
            // against later in Main.
            server.AddUser("trader", "secret", new[] { new UserAccount { no = "1", name = "Trader", portfolio = "PF-00001", exchange = "EQ" } }, new[] { "EQ" }, new int[0]);

            var program = new Program();
            var connector = new MatrixConnector(1000, 500);
            connector.InitializeConnection("Example");
            connector.Connect(new ConnectionData { Server = "localhost", Port = 7001, Login = "trader", Password = "secret" });
            Wait(() => connector.Connected);
            Console.WriteLine("Connected, {0} securities", connector.GetSymbolsCount());

            connector.SubscribeQuotes("EQ", "SBER", program);
            connector.RequestPortfolio("PF-00001", program);
            server.PublishQuote(new Quote { exchange_name = "EQ", security_name = "SBER", bid = 250.10, ask = 250.20, last = 250.15 });
            // Returns once the connector holds an SBER quote with a positive last price, so the
            // published 250.15 ends the wait.
            Wait(() => connector.GetLastQuote("SBER").last > 0);

            bool reported = false;
            // Buys 1 SBER at a limit price of 250.00, valid for the day; the callback only prints
            // the report and raises the local flag.
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_BUY, 1, 250.00,
                MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 7,
                (id, markId, succeded, message) =>
                {
                    Console.WriteLine("Order report: no {0}, mark {1}, {2}: {3}", id, markId, succeded ? "accepted" : "refused", message);
                    reported = true;
                });
            // Waits for both the order report and at least one order list delivered to
            // SetMyOrders.
            Wait(() => reported && program.ordersSeen);

            connector.Disconnect();
            Console.WriteLine("Disconnected");
        }

        /// <summary>
        /// Set by SetMyOrders and polled by the final Wait in Main.
        /// </summary>
        bool ordersSeen;

        public void QuoteUpdate(Quote quote)
        {
            Console.WriteLine("Quote {0}: bid {1} ask {2} last {3}", quote.security_name, quote.bid, quote.ask, quote.last);
        }

        public void SetMyOrders(IEnumerable<MyOrder> myorders)
        {
            foreach (var order in myorders)
                Console.WriteLine("Order {0} in {1}: {2} {3} {4} x {5} at {6}, {7}", order.orderno, order.portfolio, order.action, order.security, order.type, order.amount, order.price, order.state);
            ordersSeen = true;
        }

        /// <summary>
        /// The other portfolio callbacks are ignored in this example.
        /// </summary>
        public void SetMyTrades(IEnumerable<MyTrade> mytrade) { }
        public void SetMyPortfolio(Portfolio portf) { }
        public void SetOpenPos(IEnumerable<OpenPos> openpos) { }
        public void SetClosePos(IEnumerable<ClosePos> closepos) { }

        static void Wait(Func<bool> done)
        {
            // Polls up to 500 times at 10 ms intervals, about 5 seconds in all; the check after
            // the loop also covers a condition that becomes true during the last sleep.
            for (int i = 0; i < 500 && !done(); i++)
                Thread.Sleep(10);
            if (!done())
                throw new TimeoutException("No answer from the server");
        }
    }
}
