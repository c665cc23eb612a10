using System.Collections.Generic;
using System.Linq;
using jelly;
using PelteTra;
using Xunit;

namespace BackEnd.Tests
{
    public class OrdersTests
    {
        /// <summary>
        /// Every order test uses PF-00001. The refusal test shows that any other portfolio name is
        /// rejected by the server.
        /// </summary>
        static TestConnector WithPortfolio(out TradingServer server, out PortfolioListener listener)
        {
            var connector = World.Connected(out server);
            listener = new PortfolioListener();
            connector.RequestPortfolio("PF-00001", listener);
            return connector;
        }

        [Fact]
        public void EachKindOfOrderIsPlacedAndReachesThePortfolioListener()
        {
            TradingServer server;
            PortfolioListener listener;
            var connector = WithPortfolio(out server, out listener);
            var reports = new List<string>();
            var buy = MyOrder.OrderAction.ST_ORDER_ACTION_BUY;
            var day = MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY;
            // Only this order passes a callback. The others are recorded in connector.Reports as
            // "id|markId|succeeded", without the message.
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", buy, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, day, 1,
                (id, markId, succeded, message) => reports.Add(id + "|" + markId + "|" + succeded + "|" + message));
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", buy, 2, 0, MyOrder.OrderType.ST_ORDER_TYPE_MARKET, day, 2);
            connector.ExecuteStopOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_SELL, 1, 240, 241, MyOrder.OrderType.ST_ORDER_TYPE_STOP_LIMIT, day, 3);
            connector.ExecuteTakeStopOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_SELL, 1, 270, 240, 239, day, 4);
            connector.ExecuteIQOrder("PF-00001", "EQ", "SBER", buy, 1, 250, 0, MyOrder.OrderType.ST_ORDER_TYPE_INTEL_LIMIT, day, MyOrder.OrderCond.ST_ORDER_COND_RAISE, "EQ", "GAZP", 150, 5);
            connector.ExecuteExpireOrder("PF-00001", "EQ", "SBER", 1, 6);
            connector.ExecuteIcebergOrder("PF-00001", "EQ", "SBER", buy, day, 250, 10, 2, 7);
            connector.WaitFor(() => listener.Orders.Count == 7);

            Assert.Equal("1|1|True|Заявка принята", reports.Single());
            Assert.Equal(new[] { "2|2|True", "3|3|True", "4|4|True", "5|5|True", "6|6|True", "7|7|True" }, connector.Reports);
            // Keyed by the last argument of each Execute call, 1 to 7.
            var orders = listener.Orders.ToDictionary(o => o.mark_order_id);
            Assert.Equal(MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, orders[1].type);
            Assert.Equal(MyOrder.OrderState.ST_ORDER_STATE_OPEN, orders[1].state);
            Assert.Equal(MyOrder.OrderType.ST_ORDER_TYPE_MARKET, orders[2].type);
            Assert.Equal(2, orders[2].amount);
            // For a stop-limit order the first price is the limit and the second is the stop, 240
            // and 241 here.
            Assert.Equal(new[] { 240.0, 241.0 }, new[] { orders[3].price, orders[3].priceStop });
            Assert.Equal(MyOrder.OrderType.ST_ORDER_TYPE_SPOTLOSS_TAKEPROFIT, orders[4].type);
            // A take-stop order maps 270 to price and 240 to priceStop. The 239 goes only to the
            // server's price limit.
            Assert.Equal(new[] { 270.0, 240.0 }, new[] { orders[4].price, orders[4].priceStop });
            Assert.Equal(239, server.priceLimits[orders[4].orderno]);
            Assert.Equal(MyOrder.OrderCond.ST_ORDER_COND_RAISE, orders[5].cond);
            Assert.Equal("GAZP", orders[5].condSecurity);
            Assert.Equal(150, orders[5].condVal);
            Assert.Equal(MyOrder.OrderType.ST_ORDER_TYPE_EXPIRY_ORDER, orders[6].type);
            Assert.Equal(MyOrder.OrderType.ST_ORDER_TYPE_ICEBERG, orders[7].type);
            // Of the iceberg's 250, 10 and 2, the server records 2 as the amount step.
            Assert.Equal(2, server.amountSteps[orders[7].orderno]);
        }

        [Fact]
        public void AMarketOrderWithSlippageBecomesALimitAtTheLastQuote()
        {
            TradingServer server;
            PortfolioListener listener;
            var connector = WithPortfolio(out server, out listener);
            connector.Slippage = 0.5;
            connector.SlippageForMarket = true;
            connector.SubscribeQuotes("EQ", "SBER", new Listener());
            server.PublishQuote(World.Quote("SBER", 250, 251, 250.5));
            // Waits until the quote is stored, because the slippage price is taken from it.
            connector.WaitFor(() => connector.GetLastQuote("SBER").ask > 0);
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_BUY, 1, 0, MyOrder.OrderType.ST_ORDER_TYPE_MARKET, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 1);
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_SELL_SHORT, 1, 0, MyOrder.OrderType.ST_ORDER_TYPE_MARKET, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 2);
            connector.WaitFor(() => listener.Orders.Count == 2);

            Assert.Equal(new[] { "ST_ORDER_TYPE_LIMIT", "ST_ORDER_TYPE_LIMIT" }, listener.Orders.Select(o => o.type.ToString()));
            // The buy becomes ask 251 + 0.5 = 251.5 and the short sell becomes bid 250 − 0.5 =
            // 249.5. Both are sent as limit orders.
            Assert.Equal(new[] { 251.5, 249.5 }, listener.Orders.Select(o => o.price));

            // a new quote merges its last price into the active orders
            server.PublishQuote(World.Quote("SBER", 250, 251, 250.7));
            // Each of the two active orders gets one update from the new quote, so the count goes
            // from 2 to 4.
            connector.WaitFor(() => listener.Orders.Count == 4);
            Assert.Equal(new[] { 250.7, 250.7 }, listener.Orders.Skip(2).Select(o => o.lastPrice));
        }

        [Fact]
        public void RefusedOrdersAreReportedFalse()
        {
            TradingServer server;
            PortfolioListener listener;
            var connector = WithPortfolio(out server, out listener);
            var reports = new List<string>();
            PelviZa.OrderActionCallback report = (id, markId, succeded, message) => reports.Add(id + "|" + markId + "|" + succeded + "|" + message);
            var buy = MyOrder.OrderAction.ST_ORDER_ACTION_BUY;
            var day = MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY;
            // An order type that does not match the method is refused at once with id 0 and an
            // empty message. That is why the assertion below needs no wait.
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", buy, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_STOP, day, 1, report);
            connector.ExecuteStopOrder("PF-00001", "EQ", "SBER", buy, 1, 250, 251, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, day, 2, report);
            connector.ExecuteIQOrder("PF-00001", "EQ", "SBER", buy, 1, 250, 0, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, day, MyOrder.OrderCond.ST_ORDER_COND_NONE, null, null, 0, 3, report);
            Assert.Equal(new[] { "0|1|False|", "0|2|False|", "0|3|False|" }, reports);

            // These refusals come from the server, asynchronously, and name the missing portfolio
            // or security.
            connector.ExecuteOrder("PF-00009", "EQ", "SBER", buy, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, day, 4, report);
            connector.ExecuteOrder("PF-00001", "EQ", "XXXX", buy, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, day, 5, report);
            // The condition security is looked up on its own exchange, RTS_FUT, where GAZP is not
            // found.
            connector.ExecuteIQOrder("PF-00001", "EQ", "SBER", buy, 1, 250, 0, MyOrder.OrderType.ST_ORDER_TYPE_INTEL_LIMIT, day, MyOrder.OrderCond.ST_ORDER_COND_RAISE, "RTS_FUT", "GAZP", 150, 6, report);
            connector.WaitFor(() => reports.Count == 6);
            // Drain lets any late order update arrive before asserting that none came.
            connector.Drain();
            Assert.Equal("0|4|False|Портфель не найден: PF-00009", reports[3]);
            Assert.Equal("0|5|False|Инструмент не найден: XXXX", reports[4]);
            Assert.Equal("0|6|False|Инструмент не найден: GAZP", reports[5]);
            Assert.Empty(listener.Orders);
        }

        [Fact]
        public void CancelKeepsADescriptionAndMoveChangesThePrice()
        {
            TradingServer server;
            PortfolioListener listener;
            var connector = WithPortfolio(out server, out listener);
            var reports = new List<string>();
            // This callback leaves out markId.
            PelviZa.OrderActionCallback report = (id, markId, succeded, message) => reports.Add(id + "|" + succeded + "|" + message);
            connector.ExecuteOrder("PF-00001", "EQ", "SBER", MyOrder.OrderAction.ST_ORDER_ACTION_BUY, 1, 250, MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, MyOrder.OrderValidity.ST_ORDER_VALIDITY_DAY, 1);
            connector.WaitFor(() => listener.Orders.Count == 1);
            long orderno = listener.Orders[0].orderno;

            connector.MoveOrder("PF-00001", orderno, 249, 0, report);
            connector.CancelOrder("PF-00001", orderno, "EQ", "SBER", MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, report);
            // The second cancel finds no active order and fails with the orderno in its message.
            connector.CancelOrder("PF-00001", orderno, "EQ", "SBER", MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, report);
            // An unknown order moved without a callback shows up in connector.Reports with markId
            // 0.
            connector.MoveOrder("PF-00001", 999, 249, 0);
            string descr = null;
            connector.GetOrderCancelDescr(orderno, (id, text) => descr = id + "|" + text);
            // For an unknown orderno this callback is never invoked, so descr keeps the cancelled
            // order's text.
            connector.GetOrderCancelDescr(999, (id, text) => descr = "unexpected");
            connector.WaitFor(() => descr != null && connector.Reports.Count == 2);
            connector.Drain();

            Assert.Equal(new[] { orderno + "|True|Заявка перенесена", orderno + "|True|Заявка снята", orderno + "|False|Активная заявка не найдена: " + orderno }, reports);
            Assert.Equal("999|0|False", connector.Reports.Last());
            Assert.Equal(orderno + "|Заявка снята пользователем trader", descr);
            Assert.Equal(249, listener.Orders[1].price);
            Assert.Equal(MyOrder.OrderState.ST_ORDER_STATE_CANCEL, listener.Orders[2].state);
            // Three updates arrive: placed, moved to 249, cancelled.
            Assert.Equal(3, listener.Orders.Count);
        }
    }
}
