/*
 * Integration tests that drive a connector against a TradingServer obtained from World.Connected
 * and check what portfolio listeners receive. In each test the listeners subscribe, the server
 * pushes data, and connector.WaitFor or Drain blocks until the asynchronous deliveries have
 * arrived before anything is asserted. The connector keeps a cache for each portfolio that is
 * replayed at once to a listener that subscribes later, prices open positions from the quotes it
 * is subscribed to, and routes repo orders and standard orders to separate subscriptions.
 */
using System;
using System.Linq;
using jelly;
using PelteTra;
using Xunit;

namespace BackEnd.Tests
{
    public class PortfolioTests
    {
        [Fact]
        public void AListenerGetsThePortfolioItsTradesAndPositionsWithPrices()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var listener = new PortfolioListener();
            // Quotes are subscribed before the portfolio, so that the open position pushed later
            // can be priced with bid 250 and ask 251.
            connector.SubscribeQuotes("EQ", "SBER", new Listener());
            server.PublishQuote(World.Quote("SBER", 250, 251, 250.5));
            connector.RequestPortfolio("PF-00001", listener);
            var trade = new MyTrade { portfolio = "PF-00001", exchange = "EQ", security = "SBER", tradeno = 11, price = 250, amount = 10 };
            server.PushPortfolio(new Portfolio { name = "PF-00001", cash = 1000 });
            server.PushTrade(trade);
            server.PushTrade(trade);
            server.PushOpenPos(new OpenPos { portfolio = "PF-00001", exchange = "EQ", security = "SBER", amount = 10 });
            server.PushClosePos("PF-00001", new ClosePos { exchange = "EQ", security = "SBER", buyOrder = 1, sellOrder = 2 });
            // A trade for another portfolio must not reach this listener.
            server.PushTrade(new MyTrade { portfolio = "PF-00002", exchange = "EQ", security = "SBER", tradeno = 12 });
            // The close position is the last PF-00001 push, so once it arrives the earlier pushes
            // are expected to be there too.
            connector.WaitFor(() => listener.ClosedPositions.Count > 0);

            Assert.Equal(1000, listener.MyPortfolios.Single().cash);
            Assert.Equal(11, listener.Trades.Single().tradeno);
            Assert.Equal(new[] { 250.0, 251.0 }, new[] { listener.OpenPositions.Single().Bid, listener.OpenPositions.Single().Ask });

            // A new quote delivers the open position again with the new prices, so the count rises
            // to 2.
            server.PublishQuote(World.Quote("SBER", 252, 253, 252.5));
            connector.WaitFor(() => listener.OpenPositions.Count == 2);
            Assert.Equal(252, listener.OpenPositions.Last().Bid);

            // a second listener gets what the cache holds
            var late = new PortfolioListener();
            // A late listener is asserted without waiting: it must get the cached trade and the
            // latest ask (253) as soon as it subscribes.
            connector.RequestPortfolio("PF-00001", late);
            Assert.Equal(11, late.Trades.Single().tradeno);
            Assert.Equal(253, late.OpenPositions.Single().Ask);

            connector.UnsubscribePortfoio("PF-00001", listener);
            connector.UnsubscribePortfoio("PF-00001", late);
            server.PushTrade(new MyTrade { portfolio = "PF-00001", exchange = "EQ", security = "SBER", tradeno = 13 });
            // Drain flushes pending deliveries, so trade 13 would already show up if an
            // unsubscribed listener still received it.
            connector.Drain();
            Assert.Single(listener.Trades);
            Assert.Single(late.Trades);

            connector.RequestPortfolio("PF-99999", listener);
            // An unknown portfolio is recorded in NotFound instead of being delivered.
            Assert.Equal(new[] { "PF-99999" }, connector.NotFound);
        }

        [Fact]
        public void ARepoListenerGetsTheRepoOrdersOnly()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var standard = new PortfolioListener();
            var repo = new PortfolioListener();
            connector.RequestPortfolio("PF-00001", standard);
            connector.RequestPortfolioRepo("PF-00001", repo);
            // The last argument becomes mark_order_id: repo order 1 should reach only the repo
            // listener, and limit order 2 only the standard one.
            connector.ExecuteRepoCCOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_BUY, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 250, 1, 1);
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_BUY, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 2);
            // Reports counts the server's replies; waiting for both and then draining makes sure
            // the listener callbacks have run.
            connector.WaitFor(() => connector.Reports.Count == 2);
            connector.Drain();

            Assert.Equal(1, repo.Orders.Single().mark_order_id);
            Assert.Equal(2, standard.Orders.Single().mark_order_id);

            connector.UnsubscribePortfoioRepo("PF-00001", repo);
            // After the repo subscription is dropped, repo order 3 must not add a second order to
            // the repo listener.
            connector.ExecuteRepoCCOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_SELL, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 250, 1, 3);
            connector.WaitFor(() => connector.Reports.Count == 3);
            connector.Drain();
            Assert.Single(repo.Orders);
        }

        [Theory]
        [InlineData(Connection.eFlags.FLAGS_CLEAR, 1)]
        [InlineData(Connection.eFlags.DISABLE_CANCEL_ORDER_CACHING, 0)]
        public void CancelledOrdersAreCachedUnlessTheFlagSaysNo(Connection.eFlags flags, int cachedOrders)
        {
            TradingServer server;
            // The connection is opened with the flags under test, which decide whether a cancelled
            // order stays in the portfolio cache.
            var connector = World.Connected(out server, flags);
            var listener = new PortfolioListener();
            connector.RequestPortfolio("PF-00001", listener);
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_BUY, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 1);
            connector.WaitFor(() => listener.Orders.Count == 1);
            connector.CancelOrder("PF-00001", listener.Orders[0].orderno, "EQ", "SBER", MyOrder.OrderType.ST_ORDER_TYPE_LIMIT);
            // The cancel reaches the listener as a second order update.
            connector.WaitFor(() => listener.Orders.Count == 2);

            var late = new PortfolioListener();
            connector.RequestPortfolio("PF-00001", late);
            // A late listener sees the cached order only if caching of cancelled orders is
            // enabled: 1 with FLAGS_CLEAR, 0 with DISABLE_CANCEL_ORDER_CACHING.
            Assert.Equal(cachedOrders, late.Orders.Count);
        }
    }
}
