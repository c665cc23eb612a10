/*
 * Unit tests that pin down the helper logic of the PelteTra types by building plain objects and
 * calling their methods directly, with no connection or server. The Security tests cover how a
 * security is classified from a matrix type id or from its exchange and type pair, and what that
 * class means for point, lot and amount conversions, discounts and bond pricing. The remaining
 * tests cover connection status texts and reconnect rules, BCD time and price steps, and the keys,
 * comparers and sorting of orders, trades, alerts and accounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelteTra;
using Xunit;

namespace BackEnd.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// Fills fixed numbers (lot 10, face value 1000, punkt 5, step 0.5) so that every expected
        /// value below can be traced back to them, then calls SetType after the fields are set so
        /// the classification checks see the derived type; pass '\0' as typeId to have the exchange
        /// and type decide.
        /// </summary>
        static Security Typed(string exchange, string type, char typeId = '\0')
        {
            var security = new Security { exchange_name = exchange, security_type = type, secTypeId = typeId, lot_size = 10, face_value = 1000, punkt = 5, step = 0.5 };
            security.SetType();
            return security;
        }

        [Fact]
        public void SetTypeByMatrixTypeIdThenByExchangeAndType()
        {
            // Type id '2' yields a stock even on the unknown exchange "XX" with an empty type.
            Assert.True(Typed("XX", "", '2').IsStock());
            var bond = Typed("XX", "", 'C');
            Assert.True(bond.IsBond());
            // Bonds and futures report a real punkt of 10, not the raw punkt of 5.
            Assert.Equal(10, bond.GetRealPunkt());
            var future = Typed("XX", "", 'F');
            Assert.True(future.IsFutures() && future.ISForward());
            Assert.Equal(10, future.GetRealPunkt());
            // For futures the real lot size is 1, although lot_size is 10.
            Assert.Equal(1, future.GetRealLotSize());
            Assert.True(Typed("XX", "", 'O').IsOption());
            // With id 'Z' the pair EQ/EQBR still comes out as a stock, the same result the pair
            // gives on its own.
            Assert.True(Typed("EQ", "EQBR", 'Z').IsStock());

            // From here on there is no type id, so only the exchange and the type decide.
            Assert.True(Typed("EQ", "EQOB").IsBond());
            Assert.True(Typed("SPBEX", "EQBR").IsStock());
            Assert.True(Typed("CETS", "GODR").IsStock());
            // On CETS, GODR counts as a stock and CURR does not.
            Assert.False(Typed("CETS", "CURR").IsStock());
            Assert.True(Typed("RTS_FUT", "OPTM").IsOption());
            Assert.True(Typed("CME", "FFICSX").IsFutures());
            Assert.True(Typed("CURRENEX", "X").IsStock());
            // LSE/X matches no rule: it is not a stock, bond or forward, and its real punkt falls
            // back to 1.
            var other = Typed("LSE", "X");
            Assert.False(other.IsStock() || other.IsBond() || other.ISForward());
            Assert.Equal(1, other.GetRealPunkt());
            // A type id wins over the pair: '1' with EQOB is not a bond, although EQOB alone is.
            var stock = Typed("EQ", "EQOB", '1');
            Assert.False(stock.IsBond());
        }

        [Fact]
        public void BondTypeCodes()
        {
            // The static IsBond looks only at security_type; each of these eight codes is a bond.
            foreach (var type in new[] { "EQEU", "EQUS", "EQNB", "EQNO", "EQOB", "EQOS", "EQOV", "EQDB" })
                Assert.True(Security.IsBond(new Security { security_type = type }), type);
            // Near misses, empty and null are all rejected, and null must not throw.
            foreach (var type in new[] { "EQBR", "EQNX", "EQD", "XQOB", "", null })
                Assert.False(Security.IsBond(new Security { security_type = type }), type);
        }

        [Fact]
        public void AmountsFollowTheLotOfStocksOnly()
        {
            var stock = Typed("EQ", "EQBR");
            // For a stock, 3 lots × lot 10 = 30 papers and 30 papers = 3 lots; for a future both
            // conversions return their input unchanged.
            Assert.Equal(30, stock.GetAmountFromLots(3));
            Assert.Equal(3, stock.GetAmountFromPapers(30));
            var future = Typed("RTS_FUT", "FUT");
            Assert.Equal(3, future.GetAmountFromLots(3));
            Assert.Equal(30, future.GetAmountFromPapers(30));
        }

        [Fact]
        public void DiscountsOfLongAndShortPositions()
        {
            var security = new Security { strike = 0.5 };
            double longDiscount, shortDiscount;
            // With strike 0.5 and argument 2 the long discount is 0.75 and the short one 1.25.
            security.CalcDiscount(2, out longDiscount, out shortDiscount);
            Assert.Equal(0.75, longDiscount, 10);
            Assert.Equal(1.25, shortDiscount, 10);
            // In the two-argument overload, 1 selects the long discount and 2 the short one.
            Assert.Equal(longDiscount, security.CalcDiscount(2, 1), 10);
            Assert.Equal(shortDiscount, security.CalcDiscount(2, 2), 10);
            // With argument 4 both discounts come out as 0.5.
            security.CalcDiscount(4, out longDiscount, out shortDiscount);
            Assert.Equal(0.5, longDiscount, 10);
            Assert.Equal(0.5, shortDiscount, 10);

            var cets = Typed("CETS", "EQBR");
            // A CETS security gives 0.25 for both sides with argument 4, and 1 for (0.5, 2); a
            // security with strike 2 also gives 1 for (2, 2).
            cets.CalcDiscount(4, out longDiscount, out shortDiscount);
            Assert.Equal(new[] { 0.25, 0.25 }, new[] { longDiscount, shortDiscount });
            Assert.Equal(1, cets.CalcDiscount(0.5, 2));
            Assert.Equal(1, new Security { strike = 2 }.CalcDiscount(2, 2));
        }

        [Fact]
        public void BondPriceDiscountsCouponsAndRedemption()
        {
            var bond = Typed("EQ", "EQOB");
            bond.maturity = DateTime.Today.AddDays(365);
            var quote = new Quote { coupon = 100, coupon_period = 365, coupon_date = DateTime.Today.AddDays(365) };
            // The bond matures and pays its next coupon in 365 days with coupon period 365; with
            // third argument 10 it prices at 100, at 95 once coupon_value is 50, and at 85.909091
            // once an offer at price 90 falls on the same day.
            Assert.Equal(100, Security.calcBondPrice(bond, quote, 10), 6);
            quote.coupon_value = 50;
            Assert.Equal(95, Security.calcBondPrice(bond, quote, 10), 6);
            quote.offer_date = DateTime.Today.AddDays(365);
            quote.offer_price = 90;
            Assert.Equal(85.909091, Security.calcBondPrice(bond, quote, 10), 5);
            // A non-bond, or a coupon date already in the past, yields NaN rather than throwing.
            Assert.True(double.IsNaN(Security.calcBondPrice(Typed("EQ", "EQBR"), quote, 10)));
            quote.coupon_date = DateTime.Today.AddDays(-1);
            Assert.True(double.IsNaN(Security.calcBondPrice(bond, quote, 10)));
        }
    }

    public class ApiTypesTests
    {
        [Fact]
        public void ErrorTextsAndReconnectRules()
        {
            // Each error code maps to a fixed Russian user message, and OK maps to an empty
            // string.
            Assert.Equal("Неверное имя пользователя или пароль", ConnectionStatus.getErrorText(ConnectionStatus.ErrorCode.UNAUTHORIZED));
            Assert.Equal("Сервер не найден", ConnectionStatus.getErrorText(ConnectionStatus.ErrorCode.LOOKUP_FAILED));
            Assert.Equal("", ConnectionStatus.getErrorText(ConnectionStatus.ErrorCode.OK));
            // canConnect sets the reconnect policy per code: one try, several tries, or
            // connect-or-die.
            Assert.Equal(ConnectionStatus.CanConnect.SINGLE_TRY, ConnectionStatus.canConnect(ConnectionStatus.ErrorCode.USERINACTIVE));
            Assert.Equal(ConnectionStatus.CanConnect.SEVERAL_TRY, ConnectionStatus.canConnect(ConnectionStatus.ErrorCode.FORBIDDEN));
            Assert.Equal(ConnectionStatus.CanConnect.CONNECT_OR_DIE, ConnectionStatus.canConnect(ConnectionStatus.ErrorCode.WINSOCKERR));
        }

        [Fact]
        public void BcdTimeRoundTripAndSteps()
        {
            var time = new DateTime(2026, 12, 10, 14, 51, 37);
            // BCD stores each decimal digit of yyyyMMddHHmmss in one nibble and ends with a zero
            // byte, so the time 14:51:37 on 10 Dec 2026 reads as 0x2026121014513700 in hex.
            ulong bcd = Connection.DateTimeToBCDTime(time);
            Assert.Equal(0x2026121014513700UL, bcd);
            Assert.Equal(time, Connection.BCDTimeToDateTime(bcd));
            // Zero decodes to default(DateTime), and an invalid month (13) decodes to
            // DateTime.MinValue.
            Assert.Equal(new DateTime(), Connection.BCDTimeToDateTime(0));
            Assert.Equal(DateTime.MinValue, Connection.BCDTimeToDateTime(0x2026131014513700UL));

            // NaN gives a step of 1.0; on EQ the arguments (2, 2) give 0.01, while FOB and LSE
            // return the first argument unchanged.
            Assert.Equal(1.0, Connection.GetStep(double.NaN, 2, "EQ"));
            Assert.Equal(0.01, Connection.GetStep(2, 2, "EQ"));
            Assert.Equal(2, Connection.GetStep(2, 2, "FOB"));
            Assert.Equal(5, Connection.GetStep(5, 2, "LSE"));
        }

        [Fact]
        public void OrderStatesKeysAndSimilarity()
        {
            Assert.True(MyOrder.IsActive(MyOrder.OrderState.ST_ORDER_STATE_PARTIAL));
            Assert.True(MyOrder.IsActive(new MyOrder { state = MyOrder.OrderState.ST_ORDER_STATE_PENDING }));
            Assert.True(MyOrder.IsNotActive(MyOrder.OrderState.ST_ORDER_STATE_FILLED));
            // Key priority: a nonzero orderno, then sorderno, then "iq" followed by id.
            Assert.Equal("5", MyOrder.GetKey(new MyOrder { orderno = 5, sorderno = "s", id = 1 }));
            Assert.Equal("s", MyOrder.GetKey(new MyOrder { sorderno = "s", id = 1 }));
            Assert.Equal("iq1", MyOrder.GetKey(new MyOrder { id = 1 }));
            var order = new MyOrder { type = MyOrder.OrderType.ST_ORDER_TYPE_LIMIT, amount = 1, price = 2, security = "SBER", orderno = 1 };
            // MyOrder is copied on assignment here, so same can differ from order; IsSimilar
            // ignores orderno but not price.
            var same = order;
            same.orderno = 2;
            Assert.True(MyOrder.IsSimilar(order, same));
            same.price = 3;
            Assert.False(MyOrder.IsSimilar(order, same));
            var older = new MyOrder { dateTime = new DateTime(2026, 1, 1) };
            var newer = new MyOrder { dateTime = new DateTime(2026, 1, 2) };
            // CompareTo sorts the newer order first.
            Assert.True(newer.CompareTo(older) < 0);
        }

        [Fact]
        public void TradeAndPositionKeysAndComparers()
        {
            // Trade keys use tradeno, then stradeno, then "<undefined>".
            Assert.Equal("7", MyTrade.GetKey(new MyTrade { tradeno = 7, stradeno = "s" }));
            Assert.Equal("s", MyTrade.GetKey(new MyTrade { stradeno = "s" }));
            Assert.Equal("<undefined>", MyTrade.GetKey(new MyTrade()));
            var first = new MyTrade { tradeno = 2, datetime = new DateTime(2026, 1, 1) };
            var second = new MyTrade { tradeno = 1, datetime = new DateTime(2026, 1, 2) };
            // time_comparer orders trades by datetime and num_comparer by tradeno, while CompareTo
            // puts the newer trade first.
            Assert.True(MyTrade.time_comparer.Compare(first, second) < 0);
            Assert.True(MyTrade.num_comparer.Compare(first, second) > 0);
            Assert.True(second.CompareTo(first) < 0);
            // A close-position key joins the buy and sell order numbers with "|".
            Assert.Equal("3|4", ClosePos.GetKey(new ClosePos { buyOrder = 3, sellOrder = 4 }));
        }

        [Fact]
        public void AlertConditionsStatusesAndOrder()
        {
            var alert = new Alert { field = Alert.AlertField.ST_ALERT_FIELD_BID, cond = Alert.AlertCondition.ST_ALERT_COND_FALL, cond_value = 240 };
            // The condition text is the field name, a Russian verb phrase for fall or raise, and
            // the value.
            Assert.Equal("Bid упадет до 240", alert.getCondString());
            alert.field = Alert.AlertField.ST_ALERT_FIELD_VOLUME;
            alert.cond = Alert.AlertCondition.ST_ALERT_COND_RAISE;
            Assert.Equal("Volume вырастет до 240", alert.getCondString());
            foreach (var status in new[] { Alert.AlertStatus.ST_ALERT_PENDING_STATUS, Alert.AlertStatus.ST_ALERT_FIRE_STATUS, Alert.AlertStatus.ST_ALERT_FILL_STATUS })
                Assert.True(new Alert { status = status }.IsGood());
            Assert.False(new Alert { status = Alert.AlertStatus.ST_ALERT_CANCEL_STATUS }.IsGood());

            var alerts = new List<Alert>
            {
                new Alert { alertno = 1, status = Alert.AlertStatus.ST_ALERT_FIRE_STATUS, created = new DateTime(2026, 1, 3) },
                new Alert { alertno = 2, status = Alert.AlertStatus.ST_ALERT_PENDING_STATUS, created = new DateTime(2026, 1, 1) },
                new Alert { alertno = 3, status = Alert.AlertStatus.ST_ALERT_PENDING_STATUS, created = new DateTime(2026, 1, 2) },
            };
            // Sort puts pending alerts before fired ones and, among pending, the newer created
            // first: 3 (Jan 2), 2 (Jan 1), then 1.
            alerts.Sort();
            Assert.Equal(new long[] { 3, 2, 1 }, alerts.Select(a => a.alertno));
        }

        [Fact]
        public void AccountKeysAndOrder()
        {
            var accounts = new List<UserAccount> { new UserAccount { portfolio = "BCS-00002" }, new UserAccount { portfolio = "BCS-00001" } };
            // The key is the portfolio with the "BCS-" prefix removed, and Comparer then orders
            // accounts ascending, so "BCS-00001" comes first.
            Assert.Equal("00002", accounts[0].key);
            Assert.Equal("00001", UserAccount.GetKey("BCS-00001"));
            accounts.Sort(UserAccount.Comparer);
            Assert.Equal("BCS-00001", accounts[0].portfolio);
        }
    }
}
