/*
 * Checks how quotes, ticks and order-book snapshots published by a test server reach listeners
 * subscribed through the connector. Only listeners for the matching exchange and security receive
 * data, and a late subscriber is handed the last known data. Unsubscribing stops delivery, and
 * subscriptions are restored after a disconnect and reconnect. OldListener, wrapped in the
 * adapters, covers the older subscriber interfaces.
 */
using System.Collections.Generic;
using System.Linq;
using jelly;
using PelteTra;
using PelviZa;
using Xunit;

namespace BackEnd.Tests
{
    public class MarketDataTests
    {
        /// <summary>
        /// Implements only the older trade and snapshot interfaces, so it receives data solely
        /// through TradesSubscriberAdapter or DomSubscriberAdapter.
        /// </summary>
        class OldListener : ITradesSubscriber, IBidAskSubscriber
        {
            public readonly List<Trade> Trades = new List<Trade>();
            public readonly List<BidaskSnapshot> Snapshots = new List<BidaskSnapshot>();
            public void PriceUpdate(List<Trade> trades) { Trades.AddRange(trades); }
            public void updateBidask(BidaskSnapshot snapshot) { Snapshots.Add(snapshot); }
        }

        /// <summary>
        /// Volume is always 1, and tradeno is the value the asserts use to tell trades apart.
        /// </summary>
        static Trade Tick(string security, double price, long tradeno)
        {
            return new Trade { exchange_name = "EQ", security_name = security, price = price, volume = 1, tradeno = tradeno };
        }

        [Fact]
        public void QuotesReachTheSubscribersOfTheirSecurityOnly()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var first = new Listener();
            var second = new Listener();
            connector.SubscribeQuotes("EQ", "SBER", first);
            server.PublishQuote(World.Quote("SBER", 250.1, 250.2, 250.15));
            server.PublishQuote(World.Quote("GAZP", 150.1, 150.2, 150.15));
            connector.WaitFor(() => first.Quotes.Count > 0);
            // second subscribes after the quote has arrived and still holds it in the assert
            // below, so a new subscriber is handed the last known quote.
            connector.SubscribeQuotes("EQ", "SBER", second);

            Assert.Equal(new[] { 250.15 }, first.Quotes.Select(q => q.last));
            Assert.Equal(new[] { 250.15 }, second.Quotes.Select(q => q.last));
            Assert.True(connector.IsSubscribedQuotes("EQ", "SBER", first));
            Assert.False(connector.IsSubscribedQuotes("EQ", "GAZP", first));
            Assert.Equal(250.2, connector.GetLastQuote("SBER").ask);
            // Nothing subscribed to GAZP, so its last quote is a default one with ask 0.
            Assert.Equal(0, connector.GetLastQuote("GAZP").ask);
            Assert.Equal(new[] { "SBER" }, connector.GetWatchedSymbols());

            connector.UnsubscribeQuotes("EQ", "SBER", first);
            connector.UnsubscribeAllQuotes(second);
            // This quote is published after both listeners have left. Each listener keeps only its
            // one earlier quote, and no symbol stays watched.
            server.PublishQuote(World.Quote("SBER", 251.1, 251.2, 251.15));
            connector.Drain();
            Assert.Single(first.Quotes);
            Assert.Single(second.Quotes);
            Assert.Empty(connector.GetWatchedSymbols());
        }

        [Fact]
        public void ASecurityOnAForbiddenExchangeIsNotSubscribed()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var listener = new Listener();
            connector.SubscribeQuotes("RTS_FUT", "Si", listener);
            // The security is subscribed both through the connector and directly on Inner, yet the
            // published quote never reaches the listener.
            connector.Inner.subscribeQuotes("RTS_FUT", "Si");
            server.PublishQuote(new Quote { exchange_name = "RTS_FUT", security_name = "Si", last = 90000 });
            connector.Drain();

            Assert.Empty(listener.Quotes);
        }

        [Fact]
        public void SubscriptionsComeBackAfterAReconnect()
        {
            ConnectionData data;
            var server = World.Server(out data);
            var connector = new TestConnector();
            var listener = new Listener();
            connector.Connect(data);
            connector.WaitFor(() => connector.Connected);
            connector.SubscribeQuotes("EQ", "SBER", listener);
            connector.SubscribeTicks("EQ", "GAZP", listener);
            // The listener is not subscribed again after the second Connect, so the data published
            // below can arrive only if the earlier subscriptions are restored.
            connector.Disconnect();
            connector.Connect(data);
            connector.WaitFor(() => connector.Connected);
            server.PublishQuote(World.Quote("SBER", 250.1, 250.2, 250.15));
            server.PublishTrades(new[] { Tick("GAZP", 150, 1) });

            connector.WaitFor(() => listener.Quotes.Count > 0 && listener.Ticks.Count > 0);
        }

        [Fact]
        public void TicksGoToListenersAndTheSymbolManager()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var first = new Listener();
            connector.SubscribeTicks("EQ", "SBER", first);
            server.PublishTrades(new[] { Tick("SBER", 250, 1), Tick("GAZP", 150, 2), Tick("SBER", 251, 3) });
            // Two of the three published trades are SBER, so first waits for tradeno 1 and 3.
            connector.WaitFor(() => first.Ticks.Count == 2);

            var late = new Listener();
            var quiet = new Listener();
            // With true, late is handed the stored ticks 1 and 3 at once. With false, quiet gets
            // nothing but still counts as subscribed.
            connector.SubscribeTicks("EQ", "SBER", late, true);
            connector.SubscribeTicks("EQ", "SBER", quiet, false);
            Assert.Equal(new long[] { 1, 3 }, late.Ticks.Select(t => t.tradeno));
            Assert.Empty(quiet.Ticks);
            Assert.True(connector.IsSubscribedTicks("EQ", "SBER", quiet));
            Assert.Equal(new long[] { 1, 3 }, connector.Ticks("SBER").Select(t => t.tradeno));

            var old = new OldListener();
            // The adapter, subscribed without the flag, receives the stored ticks 1 and 3 and then
            // tick 4, which is why old ends with three trades.
            connector.SubscribeTicks("EQ", "SBER", new TradesSubscriberAdapter(old));
            server.PublishTrades(new[] { Tick("SBER", 252, 4) });
            connector.WaitFor(() => old.Trades.Count == 3);
            Assert.Equal(new long[] { 1, 3, 4 }, connector.Ticks("SBER").Select(t => t.tradeno));
            Assert.Equal(new double[] { 250, 251, 252 }, old.Trades.Select(t => t.price));

            connector.UnsubscribeTicks("EQ", "SBER", first);
            // Fresh adapters around old are enough to remove the one registered earlier, as the
            // unchanged count of three trades shows. Once every SBER listener is gone, no ticks
            // are kept for SBER.
            foreach (var listener in new ITicksSubscriber[] { late, quiet, new TradesSubscriberAdapter(old) })
                connector.UnsubscribeAllTicks(listener);
            server.PublishTrades(new[] { Tick("SBER", 253, 5) });
            connector.Drain();
            Assert.Equal(3, first.Ticks.Count);
            Assert.Equal(3, old.Trades.Count);
            Assert.Empty(connector.Ticks("SBER"));
        }

        [Fact]
        public void SnapshotsAreSortedLevelsThatTheAdapterTurnsBack()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var listener = new Listener();
            var old = new OldListener();
            connector.SubscribeSnapshots("EQ", "SBER", listener);
            connector.SubscribeSnapshots("EQ", "SBER", new DomSubscriberAdapter(old));
            // The levels are unsorted on purpose: bids are 99/30, 100/10 and 98/20, and asks are
            // 102/5 and 101/20.
            var levels = new List<BidAsk>
            {
                new BidAsk { price = 99, volume = 30, type = OrderType.Bid },
                new BidAsk { price = 102, volume = 5, type = OrderType.Ask },
                new BidAsk { price = 100, volume = 10, type = OrderType.Bid },
                new BidAsk { price = 101, volume = 20, type = OrderType.Ask },
                new BidAsk { price = 98, volume = 20, type = OrderType.Bid },
            };
            server.PublishBidAsks(new BidaskSnapshot { exchange = "EQ", security = "SBER", snapshot = levels });
            server.PublishBidAsks(new BidaskSnapshot { exchange = "EQ", security = "GAZP", snapshot = levels });
            connector.WaitFor(() => listener.Snapshots.Count > 0 && old.Snapshots.Count > 0);

            var snapshot = listener.Snapshots.Single();
            // Bids sort down to 100, 99, 98 with running volumes 10, 10+30=40 and 40+20=60. Asks
            // sort up to 101, 102 with 20 and 20+5=25. The largest single bid is 30 at index 1,
            // and the largest ask is 20 at index 0.
            Assert.Equal(new double[] { 100, 99, 98 }, snapshot.SortedBids.Select(l => l.Price));
            Assert.Equal(new double[] { 10, 40, 60 }, snapshot.SortedBids.Select(l => l.SumVolume));
            Assert.Equal(new double[] { 101, 102 }, snapshot.SortedAsks.Select(l => l.Price));
            Assert.Equal(new double[] { 20, 25 }, snapshot.SortedAsks.Select(l => l.SumVolume));
            Assert.Equal(1, snapshot.MaxBidsVolumeIndex);
            Assert.Equal(0, snapshot.MaxAsksVolumeIndex);
            // Only the SBER snapshot is delivered. The adapter hands back the raw levels, which
            // are compared after ordering both sides by price.
            Assert.Equal("SBER", old.Snapshots.Single().security);
            Assert.Equal(levels.OrderBy(l => l.price), old.Snapshots.Single().snapshot.OrderBy(l => l.price));

            var late = new Listener();
            connector.SubscribeSnapshots("EQ", "SBER", late);
            // A late subscriber receives the same snapshot object that was last delivered, not a
            // copy.
            Assert.Same(snapshot, late.Snapshots.Single());
            connector.UnsubscribeSnapshots("EQ", "SBER", listener);
            connector.UnsubscribeAllSnapshots(late);
            // As with ticks, a new adapter around old removes the earlier one, so the last publish
            // adds nothing to old.
            connector.UnsubscribeAllSnapshots(new DomSubscriberAdapter(old));
            server.PublishBidAsks(new BidaskSnapshot { exchange = "EQ", security = "SBER", snapshot = levels });
            connector.Drain();
            Assert.Single(old.Snapshots);
        }
    }
}
