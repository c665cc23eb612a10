internal static partial class Module1
{
    internal static unsafe void OnLogonUpdateAvailable(global::PelteTra.NativeLogonListener* e, global::std.NativeAnsiString* updateVersion, ulong updateTime, global::std.NativeAnsiString* updateUri)
    {
    }

    internal static unsafe void OnLoggerLog(global::PelteTra.NativeLogger* e, global::std.NativeAnsiString* str)
    {
        // The 32-bit value at byte 20 of the native string is compared with 16 to decide where the
        // characters are. At 16 or more, the first field holds a pointer to separately stored
        // text. Below 16, the characters sit inline at the start of the object. For example, a
        // value of 15 reads the inline bytes, while 31 follows the pointer. Every handler in this
        // class repeats this test before building a managed string from the zero-terminated text.
        sbyte* text = 16u <= *(uint*)((byte*)str + 20) ? *(sbyte**)str : (sbyte*)str;
        // The listener keeps a GCHandle as a 32-bit integer at byte 4. Converting it back through
        // IntPtr recovers the managed Connection that owns the listener, which is then given the
        // log text through FireLogEvent. Because the value is read as an int, the handle must fit
        // in 32 bits, as the pointer reads elsewhere in this class also assume.
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FireLogEvent(new string(text));
    }

    /// <summary>
    /// Reports a trades feed failure to the Connection with the FEED_ALL_TRADES tag. The other
    /// feed-error handlers in this class follow the same steps and differ only in the listener type
    /// and the tag they pass to FeedErrorDetected.
    /// </summary>
    internal static unsafe void OnTradesFeedError(global::PelteTra.NativeTradesListener* e, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_ALL_TRADES);
    }

    /// <summary>
    /// Translates one native quote record into a managed Quote by reading fields at fixed byte
    /// offsets, then delivers it to the owning Connection through FirePricesCb. The offsets must
    /// match the native st_quote layout exactly, because a shifted field gives wrong numbers rather
    /// than an error.
    /// </summary>
    internal static unsafe void OnQuote(global::PelteTra.NativeQuotesListener* e, global::std.NativeAnsiString* exchange, global::std.NativeAnsiString* security, global::jelly.st_quote* quote)
    {
        // The quote is treated as raw bytes so each field can be read by offset. Most fields are
        // 8-byte doubles, while coupon_period, status, lot_size and trading_status are 4-byte
        // ints.
        byte* q = (byte*)quote;
        global::PelteTra.Quote quoteData = default(global::PelteTra.Quote);
        quoteData.ask = *(double*)(q + 72);
        quoteData.ask_volume = *(double*)(q + 104);
        quoteData.bgonp = *(double*)(q + 208);
        quoteData.bgop = *(double*)(q + 200);
        quoteData.bid = *(double*)(q + 64);
        quoteData.bid_volume = *(double*)(q + 96);
        quoteData.close = *(double*)(q + 24);
        quoteData.coupon = *(double*)(q + 128);
        // Timestamps are 64-bit integers in native memory and become DateTime through
        // Connection.BCDTimeToDateTime. The same conversion is used for datetime at 56 and
        // offer_date at 168, and in the portfolio, order, trade and position handlers.
        quoteData.coupon_date = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(q + 152));
        quoteData.coupon_period = *(int*)(q + 144);
        quoteData.coupon_value = *(double*)(q + 136);
        quoteData.datetime = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(q + 56));
        // The exchange and security names come from separate native strings, not from the quote
        // record, so they go through the inline-or-pointer test instead of a fixed offset.
        sbyte* exchangeText = 16u <= *(uint*)((byte*)exchange + 20) ? *(sbyte**)exchange : (sbyte*)exchange;
        quoteData.exchange_name = new string(exchangeText);
        quoteData.go_buy = *(double*)(q + 184);
        quoteData.go_sell = *(double*)(q + 192);
        quoteData.high = *(double*)(q + 8);
        quoteData.last = *(double*)(q + 32);
        quoteData.last_volume = *(double*)(q + 40);
        quoteData.lot_size = *(int*)(q + 240);
        quoteData.low = *(double*)(q + 16);
        quoteData.offer_date = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(q + 168));
        quoteData.offer_price = *(double*)(q + 176);
        // The record begins with open, high, low and close at offsets 0, 8, 16 and 24.
        quoteData.open = *(double*)q;
        quoteData.open_int = *(double*)(q + 120);
        quoteData.price_max = *(double*)(q + 232);
        quoteData.price_min = *(double*)(q + 224);
        sbyte* securityText = 16u <= *(uint*)((byte*)security + 20) ? *(sbyte**)security : (sbyte*)security;
        quoteData.security_name = new string(securityText);
        quoteData.buy_volume = *(double*)(q + 80);
        quoteData.sell_volume = *(double*)(q + 88);
        quoteData.status = *(int*)(q + 216);
        quoteData.step_price = *(double*)(q + 248);
        quoteData.trading_status = *(int*)(q + 256);
        quoteData.value = *(double*)(q + 112);
        quoteData.volume = *(double*)(q + 48);
        quoteData.@yield = *(double*)(q + 160);
        // The handle is resolved only after the whole Quote is filled, so the Connection receives
        // a finished value.
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FirePricesCb(quoteData);
    }

    /// <summary>
    /// Same path as the trades feed error, tagged FEED_PRICES.
    /// </summary>
    internal static unsafe void OnQuotesFeedError(global::PelteTra.NativeQuotesListener* e, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_PRICES);
    }

    /// <summary>
    /// Bid/ask feed failures take the same path, tagged FEED_BIDASK.
    /// </summary>
    internal static unsafe void OnBidAskFeedError(global::PelteTra.NativeBidAskListener* e, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_BIDASK);
    }

    /// <summary>
    /// Delivers a message notification for a channel. The st_message_id record holds a 64-bit value
    /// at offset 0 and a 32-bit value at offset 8.
    /// </summary>
    internal static unsafe void OnMessages(global::PelteTra.NativeMessagesListener* e, global::std.NativeAnsiString* channel, global::jelly.st_message_id* messages)
    {
        sbyte* text = 16u <= *(uint*)((byte*)channel + 20) ? *(sbyte**)channel : (sbyte*)channel;
        // Argument order differs from memory order: NotifyMessages receives the int from offset 8
        // before the long from offset 0.
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).NotifyMessages(new string(text), *(int*)((byte*)messages + 8), *(long*)messages);
    }

    /// <summary>
    /// Message feed failures take the same path, tagged FEED_MESSAGES.
    /// </summary>
    internal static unsafe void OnMessagesFeedError(global::PelteTra.NativeMessagesListener* e, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_MESSAGES);
    }

    /// <summary>
    /// Converts the logon reply's three native vectors into managed lists and passes them together
    /// to Connection.NotifyLogon. Each vector is read as a begin pointer at offset 0 and an end
    /// pointer at offset 4. Its element count is the byte distance divided by the element size. An
    /// empty vector has begin equal to end and yields an empty list, so NotifyLogon gets three
    /// lists even when nothing arrived.
    /// </summary>
    internal static unsafe void OnLogon(global::PelteTra.NativeLogonListener* e, global::std.UserAccountVector* acc, global::std.StringVector* news, global::std.StringVector* exchanges)
    {
        global::System.Collections.Generic.List<global::PelteTra.UserAccount> accounts = new global::System.Collections.Generic.List<global::PelteTra.UserAccount>();
        global::System.Collections.Generic.List<global::PelteTra.Exchange> exchangeList = new global::System.Collections.Generic.List<global::PelteTra.Exchange>();
        global::System.Collections.Generic.List<int> newsList = new global::System.Collections.Generic.List<int>();
        // A single Exchange local is reused for every entry, and only its code field is assigned
        // in the loop.
        global::PelteTra.Exchange exchange = default(global::PelteTra.Exchange);

        byte* accountsBegin = *(byte**)acc;
        // Accounts are fixed 205-byte records. If end minus begin is 615 bytes, the count is 615 /
        // 205 = 3. The subtraction uses 32-bit ints, matching the 32-bit pointers read throughout
        // this class.
        uint accountCount = (uint)((*(int*)((byte*)acc + 4) - *(int*)acc) / 205);
        for (uint i = 0u; i < accountCount; i++)
        {
            // Each account record holds zero-terminated text fields at fixed offsets: no at 0,
            // name at 35, portfolio at 70, exchange at 105 and edpId at 170.
            byte* account = accountsBegin + i * 205u;
            global::PelteTra.UserAccount userAccount = new global::PelteTra.UserAccount();
            userAccount.exchange = new string((sbyte*)(account + 105));
            userAccount.name = new string((sbyte*)(account + 35));
            userAccount.portfolio = new string((sbyte*)(account + 70));
            userAccount.no = new string((sbyte*)account);
            userAccount.edpId = new string((sbyte*)(account + 170));
            accounts.Add(userAccount);
        }

        byte* exchangesBegin = *(byte**)exchanges;
        // Exchange codes are native strings laid out with a 28-byte stride. If end minus begin is
        // 84, there are 3 codes.
        uint exchangeCount = (uint)((*(int*)((byte*)exchanges + 4) - *(int*)exchanges) / 28);
        for (uint i = 0u; i < exchangeCount; i++)
        {
            byte* code = exchangesBegin + i * 28u;
            // Each element is decoded with the same inline-or-pointer test used for single
            // strings, reading the capacity at byte 20 of that element.
            sbyte* text = 16u <= *(uint*)(code + 20) ? *(sbyte**)code : (sbyte*)code;
            exchange.code = new string(text);
            exchangeList.Add(exchange);
        }

        byte* newsBegin = *(byte**)news;
        // News entries use the same 28-byte string stride as the exchange codes.
        uint newsCount = (uint)((*(int*)((byte*)news + 4) - *(int*)news) / 28);
        for (uint i = 0u; i < newsCount; i++)
        {
            byte* item = newsBegin + i * 28u;
            sbyte* text = 16u <= *(uint*)(item + 20) ? *(sbyte**)item : (sbyte*)item;
            // Each news entry is parsed with atoi, so only a leading number counts: 42 gives 42,
            // 42abc also gives 42, and text with no leading digits gives 0.
            newsList.Add(atoi(text));
        }

        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).NotifyLogon(accounts, exchangeList, newsList);
    }

    /// <summary>
    /// Logon feed failures take the same path, tagged FEED_LOGON.
    /// </summary>
    internal static unsafe void OnLogonFeedError(global::PelteTra.NativeLogonListener* e, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_LOGON);
    }

    /// <summary>
    /// Reference securities failures are reported with FEED_DO_NOT_MATTER, the same tag that
    /// OnPortfolioFeedError uses.
    /// </summary>
    internal static unsafe void OnReferenceSecuritiesFeedError(global::PelteTra.NativeReferenceSecuritiesListener* e, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_DO_NOT_MATTER);
    }

    /// <summary>
    /// Builds a managed Portfolio from the native st_portfolio record and hands it to the
    /// PortfolioGroup behind the listener. Portfolio data is routed through the handle at byte 8 of
    /// the listener, which resolves to a PortfolioGroup. OnPortfolioFeedError instead reads byte 4
    /// of the same listener type and gets a Connection.
    /// </summary>
    internal static unsafe void OnPortfolio(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_portfolio* portfolio)
    {
        // Fields are 8-byte doubles from offset 0 to 184, followed by a 64-bit timestamp at 192
        // and an int type code at 200.
        byte* p = (byte*)portfolio;
        global::PelteTra.Portfolio portfolioData = default(global::PelteTra.Portfolio);
        sbyte* text = 16u <= *(uint*)((byte*)portfolioName + 20) ? *(sbyte**)portfolioName : (sbyte*)portfolioName;
        portfolioData.name = new string(text);
        portfolioData.availableFunds = *(double*)(p + 96);
        portfolioData.adding = *(double*)(p + 160);
        portfolioData.availableFundsPlanned = *(double*)(p + 104);
        portfolioData.cash = *(double*)(p + 8);
        portfolioData.cashPlanned = *(double*)(p + 64);
        portfolioData.comissTotal = *(double*)(p + 16);
        portfolioData.initial = *(double*)(p + 32);
        portfolioData.leverage = *(double*)p;
        portfolioData.limitMargin = *(double*)(p + 112);
        portfolioData.limitMarginPlanned = *(double*)(p + 120);
        portfolioData.longPos = *(double*)(p + 80);
        portfolioData.orders = *(double*)(p + 48);
        portfolioData.portfolioVal = *(double*)(p + 88);
        portfolioData.positions = *(double*)(p + 40);
        portfolioData.profit = *(double*)(p + 144);
        portfolioData.ration = *(double*)(p + 152);
        portfolioData.realizedGainDay = *(double*)(p + 56);
        portfolioData.saldoCash = *(double*)(p + 24);
        portfolioData.shortPos = *(double*)(p + 72);
        portfolioData.pureMoney = *(double*)(p + 136);
        portfolioData.variationMargin = *(double*)(p + 168);
        portfolioData.zaim = *(double*)(p + 128);
        portfolioData.minimalMargin = *(double*)(p + 176);
        portfolioData.totalAssets = *(double*)(p + 184);
        portfolioData.settledate = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(p + 192));
        // Casting an int to an enum never throws in C#, so a native value with no matching member
        // is carried through as an unnamed enum value.
        portfolioData.type = (global::PelteTra.Portfolio.PortfolioType)(*(int*)(p + 200));
        // The name is passed both as the first argument and inside the Portfolio value itself.
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 8));
        ((global::PelteTra.PortfolioGroup)_handle.Target).NotifyMyPortfolio(portfolioData.name, portfolioData);
    }

    /// <summary>
    /// Converts one native order record into a MyOrder and delivers it to the PortfolioGroup as a
    /// one-element list, matching the list parameter of NotifyMyOrders.
    /// </summary>
    internal static unsafe void OnMyOrder(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_my_order* orders)
    {
        // Text fields are inline zero-terminated arrays inside the record: exchange at 0, security
        // at 64, condSecurity at 204 and sorderno at 352. Numeric fields and enum codes sit
        // between them at fixed offsets.
        byte* o = (byte*)orders;
        global::PelteTra.MyOrder order = default(global::PelteTra.MyOrder);
        global::System.Collections.Generic.List<global::PelteTra.MyOrder> orderList = new global::System.Collections.Generic.List<global::PelteTra.MyOrder>();
        order.action = (global::PelteTra.MyOrder.OrderAction)(*(int*)(o + 136));
        order.amount = *(double*)(o + 168);
        order.cond = (global::PelteTra.MyOrder.OrderCond)(*(int*)(o + 200));
        order.condMetric = (global::PelteTra.MyOrder.OrderCondMetric)(*(int*)(o + 268));
        order.condSecurity = new string((sbyte*)(o + 204));
        order.condVal = *(double*)(o + 272);
        order.dateTime = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(o + 280));
        order.exchange = new string((sbyte*)o);
        order.executed = *(double*)(o + 176);
        order.goBuy = *(double*)(o + 184);
        order.goSell = *(double*)(o + 192);
        order.id = *(long*)(o + 128);
        order.orderno = *(long*)(o + 288);
        sbyte* text = 16u <= *(uint*)((byte*)portfolioName + 20) ? *(sbyte**)portfolioName : (sbyte*)portfolioName;
        order.portfolio = new string(text);
        order.price = *(double*)(o + 152);
        // A NaN stop price is stored as 0, so priceStop never holds NaN. For example, NaN becomes
        // 0, while 105.5 is kept as is.
        order.priceStop = double.IsNaN(*(double*)(o + 160)) ? 0d : *(double*)(o + 160);
        order.security = new string((sbyte*)(o + 64));
        order.state = (global::PelteTra.MyOrder.OrderState)(*(int*)(o + 144));
        order.statusMask = *(int*)(o + 300);
        order.type = (global::PelteTra.MyOrder.OrderType)(*(int*)(o + 140));
        order.validity = (global::PelteTra.MyOrder.OrderValidity)(*(int*)(o + 296));
        order.lastPrice = *(double*)(o + 304);
        order.step_price = *(double*)(o + 312);
        order.mark_order_id = *(long*)(o + 344);
        order.behavior = (global::PelteTra.MyOrder.OrderExecBehavior)(*(int*)(o + 340));
        order.sorderno = new string((sbyte*)(o + 352));
        orderList.Add(order);
        // As in OnPortfolio, the handle at byte 8 resolves to the PortfolioGroup.
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 8));
        ((global::PelteTra.PortfolioGroup)_handle.Target).NotifyMyOrders(order.portfolio, orderList);
    }

    internal static unsafe void OnMyTrailingOrder(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_my_trailing_order* orders)
    {
    }

    internal static unsafe void OnMySpreadOrder(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_my_spread_order* orders)
    {
    }

    internal static unsafe void OnMyExpiryOrder(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_my_expiry_order* orders)
    {
    }

    /// <summary>
    /// Converts one native trade record into a MyTrade and passes it to the PortfolioGroup as a
    /// one-element list. Here action stays a raw int rather than an enum. The settledate at 256 is
    /// decoded with the same timestamp conversion as datetime at 152.
    /// </summary>
    internal static unsafe void OnMyTrade(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_my_trade* trades)
    {
        byte* t = (byte*)trades;
        global::PelteTra.MyTrade trade = default(global::PelteTra.MyTrade);
        global::System.Collections.Generic.List<global::PelteTra.MyTrade> tradeList = new global::System.Collections.Generic.List<global::PelteTra.MyTrade>();
        trade.action = *(int*)(t + 128);
        trade.amount = *(double*)(t + 144);
        trade.datetime = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(t + 152));
        trade.exchange = new string((sbyte*)t);
        trade.orderno = *(long*)(t + 160);
        trade.tradeno = *(long*)(t + 168);
        sbyte* text = 16u <= *(uint*)((byte*)portfolioName + 20) ? *(sbyte**)portfolioName : (sbyte*)portfolioName;
        trade.portfolio = new string(text);
        trade.price = *(double*)(t + 136);
        trade.security = new string((sbyte*)(t + 64));
        // sorderno and stradeno are inline zero-terminated texts at 176 and 216, beside the
        // numeric orderno and tradeno at 160 and 168.
        trade.sorderno = new string((sbyte*)(t + 176));
        trade.stradeno = new string((sbyte*)(t + 216));
        trade.settledate = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(t + 256));
        tradeList.Add(trade);
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 8));
        ((global::PelteTra.PortfolioGroup)_handle.Target).NotifyMyTrades(trade.portfolio, tradeList);
    }

    /// <summary>
    /// Converts one native open-position record into an OpenPos, wrapped in a one-element list for
    /// NotifyOpenPos. The portfolio name comes from the separate native string, not from the
    /// record.
    /// </summary>
    internal static unsafe void OnOpenPos(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_open_pos* openPos)
    {
        byte* p = (byte*)openPos;
        global::PelteTra.OpenPos position = default(global::PelteTra.OpenPos);
        position.amount = *(double*)(p + 136);
        position.amountPlanned = *(double*)(p + 144);
        position.averagePrice = *(double*)(p + 152);
        position.couponValue = *(double*)(p + 168);
        position.exchange = new string((sbyte*)p);
        position.goBuy = *(double*)(p + 184);
        position.goSell = *(double*)(p + 192);
        position.price = *(double*)(p + 160);
        position.profit = *(double*)(p + 176);
        position.security = new string((sbyte*)(p + 64));
        // type is the int at offset 128, cast to OpenType without a range check.
        position.type = (global::PelteTra.OpenPos.OpenType)(*(int*)(p + 128));
        sbyte* text = 16u <= *(uint*)((byte*)portfolioName + 20) ? *(sbyte**)portfolioName : (sbyte*)portfolioName;
        position.portfolio = new string(text);
        position.stepPrice = *(double*)(p + 200);
        position.settledate = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(p + 208));
        global::System.Collections.Generic.List<global::PelteTra.OpenPos> positionList = new global::System.Collections.Generic.List<global::PelteTra.OpenPos>();
        positionList.Add(position);
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 8));
        ((global::PelteTra.PortfolioGroup)_handle.Target).NotifyOpenPos(position.portfolio, positionList);
    }

    /// <summary>
    /// Converts one native closed-position record into a ClosePos for NotifyMyClosePos. The
    /// portfolio name is not stored in the ClosePos; it is decoded separately and passed only as
    /// the first argument.
    /// </summary>
    internal static unsafe void OnClosePos(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::jelly.st_close_pos* closePos)
    {
        byte* p = (byte*)closePos;
        global::PelteTra.ClosePos position = default(global::PelteTra.ClosePos);
        position.amount = *(double*)(p + 128);
        // buyOrder and sellOrder are 64-bit values at 160 and 168, after the postime timestamp at
        // 152.
        position.buyOrder = *(long*)(p + 160);
        position.exchange = new string((sbyte*)p);
        position.postime = global::PelteTra.Connection.BCDTimeToDateTime((ulong)*(long*)(p + 152));
        position.priceBuy = *(double*)(p + 136);
        position.priceSell = *(double*)(p + 144);
        position.security = new string((sbyte*)(p + 64));
        position.sellOrder = *(long*)(p + 168);
        global::System.Collections.Generic.List<global::PelteTra.ClosePos> positionList = new global::System.Collections.Generic.List<global::PelteTra.ClosePos>();
        positionList.Add(position);
        sbyte* text = 16u <= *(uint*)((byte*)portfolioName + 20) ? *(sbyte**)portfolioName : (sbyte*)portfolioName;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 8));
        ((global::PelteTra.PortfolioGroup)_handle.Target).NotifyMyClosePos(new string(text), positionList);
    }

    /// <summary>
    /// Although it receives a portfolio listener, this handler reads the Connection handle at byte
    /// 4 rather than the PortfolioGroup at byte 8. It reports the reason with FEED_DO_NOT_MATTER.
    /// </summary>
    internal static unsafe void OnPortfolioFeedError(global::PelteTra.NativePortfolioListener* e, global::std.NativeAnsiString* portfolioName, global::std.NativeAnsiString* reason, int code)
    {
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        global::System.Runtime.InteropServices.GCHandle _handle = (global::System.Runtime.InteropServices.GCHandle)new global::System.IntPtr(*(int*)((byte*)e + 4));
        ((global::PelteTra.Connection)_handle.Target).FeedErrorDetected(new string(text), code, global::PelteTra.Connection.eFeedType.FEED_DO_NOT_MATTER);
    }

    /// <summary>
    /// Completes a pending order action. The context is an opaque pointer that
    /// OrderActionResultFromPointer turns back into the OrderActionResult callback for that
    /// request. Success is reported with the native order number, the mark id, true and the result
    /// text.
    /// </summary>
    internal static unsafe void OnOrderActionResult(global::PelteTra.NativeOrderActionResultListener* e, int status, global::std.NativeAnsiString* portfolio, global::std.NativeAnsiString* exchange, global::std.NativeAnsiString* security, long orderno, global::std.NativeAnsiString* result, global::std.NativeAnsiString* resType, uint mark_order_id, void* context)
    {
        // With a null context there is no callback to resolve, so nothing is reported.
        if (context != null)
        {
            global::PelteTra.Connection.OrderActionResult callback = global::PelteTra.Connection.OrderActionResultFromPointer(context);
            sbyte* text = 16u <= *(uint*)((byte*)result + 20) ? *(sbyte**)result : (sbyte*)result;
            callback.Invoke(orderno, mark_order_id, true, new string(text));
        }
    }

    /// <summary>
    /// Reports a failed order action through the same callback type as OnOrderActionResult, with
    /// order number 0 and false, so failure and success are told apart by the flag.
    /// </summary>
    internal static unsafe void OnOrderActionError(global::PelteTra.NativeOrderActionResultListener* e, uint mark_order_id, void* context, global::std.NativeAnsiString* reason, int code)
    {
        if (context != null)
        {
            // The reason text is prefixed with a fixed Russian message saying there is no
            // connection to the trading server, whatever the reason code is.
            string message = "Отсутствует подключение к торговому серверу: ";
            sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
            message = string.Concat(message, new string(text));
            global::PelteTra.Connection.OrderActionResultFromPointer(context).Invoke(0L, mark_order_id, false, message);
        }
    }

    /// <summary>
    /// Fails a history-bars request by storing the error code, error text and an empty result on
    /// the request object before completing it, so whoever resumes finds the fields filled.
    /// Completion is either the async callback or a signal to a thread waiting on WaitEvent, chosen
    /// by isAsync.
    /// </summary>
    internal static unsafe void OnHistoryBarsError(global::PelteTra.NativeHistoryBarsListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
        global::PelteTra.Connection.HistoryBarsRequest request = global::PelteTra.Connection.HistoryBarsRequestFromPointer(context);
        request.ErrorCode = code;
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        request.ErrorString = new string(text);
        // The empty result is a zero-length chunk from the shared ConcurrentArraySegmentManager
        // pool rather than null.
        request.DataBack = global::PelraTro.ObjectPool.ConcurrentArraySegmentManager<global::PelteTra.Bar>.Instance.GetArrayChunk(0);
        // Async requests receive DataBack through their callback; synchronous ones are woken and
        // read the fields set above.
        if (request.isAsync)
        {
            request.Callback.Invoke(request.DataBack);
        }
        else
        {
            // Setting WaitEvent releases the waiting caller only after the error fields and
            // DataBack are in place.
            request.WaitEvent.Set();
        }
    }

    /// <summary>
    /// Same completion pattern as OnHistoryBarsError, with an empty MyRealPos list as the result.
    /// Here DataBack is assigned before the error fields, which is harmless because completion
    /// still happens last.
    /// </summary>
    internal static unsafe void OnRealPosError(global::PelteTra.NativeRealPosListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
        global::PelteTra.Connection.RealPosRequest request = global::PelteTra.Connection.RealPosRequestFromPointer(context);
        request.DataBack = new global::System.Collections.Generic.List<global::PelteTra.MyRealPos>(0);
        request.ErrorCode = code;
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        request.ErrorString = new string(text);
        if (request.isAsync)
        {
            request.Callback.Invoke(request.DataBack);
        }
        else
        {
            request.WaitEvent.Set();
        }
    }

    /// <summary>
    /// Delivers a portfolio action outcome. The four native strings are decoded and passed to the
    /// callback in the order portfolio, exchange, security, result.
    /// </summary>
    internal static unsafe void OnPortfolioActionResult(global::PelteTra.NativePortfolioResultListener* e, int status, global::std.NativeAnsiString* portfolio, global::std.NativeAnsiString* exchange, global::std.NativeAnsiString* security, global::std.NativeAnsiString* result, void* context)
    {
        if (context != null)
        {
            global::PelteTra.Connection.PortfolioActionResult callback = global::PelteTra.Connection.PortfolioActionResultFromPointer(context);
            sbyte* resultText = 16u <= *(uint*)((byte*)result + 20) ? *(sbyte**)result : (sbyte*)result;
            sbyte* securityText = 16u <= *(uint*)((byte*)security + 20) ? *(sbyte**)security : (sbyte*)security;
            sbyte* exchangeText = 16u <= *(uint*)((byte*)exchange + 20) ? *(sbyte**)exchange : (sbyte*)exchange;
            sbyte* portfolioText = 16u <= *(uint*)((byte*)portfolio + 20) ? *(sbyte**)portfolio : (sbyte*)portfolio;
            callback.Invoke(new string(portfolioText), new string(exchangeText), new string(securityText), new string(resultText));
        }
    }

    /// <summary>
    /// On error, the callback receives empty strings for portfolio, exchange and security and the
    /// reason text in the result position, so it keeps the success path's signature.
    /// </summary>
    internal static unsafe void OnPortfolioActionError(global::PelteTra.NativePortfolioResultListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
        if (context != null)
        {
            global::PelteTra.Connection.PortfolioActionResult callback = global::PelteTra.Connection.PortfolioActionResultFromPointer(context);
            sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
            callback.Invoke(string.Empty, string.Empty, string.Empty, new string(text));
        }
    }

    /// <summary>
    /// Same completion pattern for alert requests, ending with an empty Alert list.
    /// </summary>
    internal static unsafe void OnAlertsError(global::PelteTra.NativeGetAlertsListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
        global::PelteTra.Connection.AlertsRequest request = global::PelteTra.Connection.AlertsRequestFromPointer(context);
        request.ErrorCode = code;
        sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
        request.ErrorString = new string(text);
        request.DataBack = new global::System.Collections.Generic.List<global::PelteTra.Alert>(0);
        if (request.isAsync)
        {
            request.Callback.Invoke(request.DataBack);
        }
        else
        {
            request.WaitEvent.Set();
        }
    }

    /// <summary>
    /// The cancel description record holds a 64-bit value at offset 0 and zero-terminated text at
    /// offset 16. Both are passed to the callback recovered from context, and only when context is
    /// not null.
    /// </summary>
    internal static unsafe void OnCancelOrderDescr(global::PelteTra.NativeGetCancelOrderDescrListener* e, global::jelly.st_order_cancel_descr* descr, void* context)
    {
        if (context != null)
        {
            global::PelteTra.Connection.OrderCancelDescrFromPointer(context).Invoke(*(long*)descr, new string((sbyte*)((byte*)descr + 16)));
        }
    }

    internal static unsafe void OnCancelOrderDescrError(global::PelteTra.NativeGetCancelOrderDescrListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
    }

    /// <summary>
    /// Same completion pattern for message requests, but guarded by a null context check and with
    /// an empty string as the callback's first argument.
    /// </summary>
    internal static unsafe void OnMessagesRequestError(global::PelteTra.NativeGetMessagesListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
        if (context != null)
        {
            global::PelteTra.Connection.MessagesRequest request = global::PelteTra.Connection.MessagesRequestFromPointer(context);
            request.DataBack = new global::System.Collections.Generic.List<global::PelteTra.SmartMessage>(0);
            request.ErrorCode = code;
            sbyte* text = 16u <= *(uint*)((byte*)reason + 20) ? *(sbyte**)reason : (sbyte*)reason;
            request.ErrorString = new string(text);
            if (request.isAsync)
            {
                request.Callback.Invoke("", request.DataBack);
            }
            else
            {
                request.WaitEvent.Set();
            }
        }
    }

    internal static unsafe void OnMyOrdersError(global::PelteTra.NativeGetMyOrdersListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
    }

    internal static unsafe void OnMyTradesError(global::PelteTra.NativeGetMyTradesListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
    }

    internal static unsafe void OnMyClosePosError(global::PelteTra.NativeGetMyClosePosListener* e, void* context, global::std.NativeAnsiString* reason, int code)
    {
    }
}
