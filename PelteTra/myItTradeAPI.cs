using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteTra
{
    public struct Portfolio {

		public enum PortfolioType {
			PORTFOLIO_TYPE_DEFAULT = 0, /*StockExchange default*/
			PORTFOLIO_TYPE_IIS = 1 /* IIS default*/
		}

		public string name { get; set; }

		public double leverage { get; set; }

		public double cash { get; set; }

		public double comissTotal { get; set; }

        public double saldoCash { get; set; }

		public double initial { get; set; } /*сумма вводов - сумма выводов*/

		public double positions { get; set; }

		public double orders { get; set; }

		public double realizedGainDay { get; set; }

		public double cashPlanned { get; set; }
		public double shortPos { get; set; }
		public double longPos { get; set; }
		public double portfolioVal { get; set; }
		public double availableFunds { get; set; } /* Free Equity*/
		public double availableFundsPlanned { get; set; }
		public double limitMargin { get; set; }
		public double limitMarginPlanned { get; set; }
		public double zaim { get; set; }
		public double pureMoney { get; set; }
		public double profit { get; set; }
		public double ration { get; set; }
		public double adding { get; set; } /* ФОК */
		public double variationMargin { get; set; }
		public double minimalMargin { get; set; }
		public double totalAssets { get; set; }
		public DateTime settledate { get; set; }
		public PortfolioType type { get; set; }
    }

	/// <summary>
	/// A struct, so lists and callbacks hold copies. A change must be written back into its
	/// container to take effect.
	/// </summary>
	public struct MyOrder : IComparable<MyOrder>
	{
		public enum OrderType {
			ST_ORDER_TYPE_ICEBERG = 7,					/* Айсберг заявка */
			ST_ORDER_TYPE_INTEL_MARKET = 6,				/* Интеллектуальная рыночная */
			ST_ORDER_TYPE_INTEL_LIMIT = 5,				/* Интеллектуальная лимитная */
			ST_ORDER_TYPE_STOP_LIMIT = 4,				/* Стоп-лимитная заявка */
			ST_ORDER_TYPE_STOP = 3,						/* Стоп-заявка */
			ST_ORDER_TYPE_LIMIT = 2,					/* лимитная заявка */
			ST_ORDER_TYPE_MARKET = 1,					/* рыночная заявка */
			ST_ORDER_TYPE_SPOTLOSS_TAKEPROFIT = 10,		/* Спот-заявка Стоп лосс-тейкпрофит */
			ST_ORDER_TYPE_REPO_CC = 9,					/* Конверсия делом */
			ST_ORDER_TYPE_EXPIRY_ORDER = 8				/* Заявка на исполнение */
		}

		public enum OrderAction {
			ST_ORDER_ACTION_CLOSE_ALL = 5,		/* закрыть все */
			ST_ORDER_ACTION_CLOSE_SHORT = 4,	/* закрыть позицию */
			ST_ORDER_ACTION_SELL_SHORT = 3,		/* продажа и открытие шорт-позиции */
			ST_ORDER_ACTION_SELL = 2,			/* продажа */
			ST_ORDER_ACTION_BUY = 1				/* покупка */
		}

		public enum OrderValidity {
			ST_ORDER_VALIDITY_DAY = 1,
			ST_ORDER_VALIDITY_GTC = 2
		}

		/// <summary>
		/// These values feed IsActive and IsNotActive below. A new state counts as not active
		/// unless it is added there.
		/// </summary>
		public enum OrderState {
			ST_ORDER_STATE_SYSTEM_CANCEL = 9,		/* система снимает заявку */
			ST_ORDER_STATE_SYSTEM_REJECT = 8,		/* брокер отверг заявку */
			ST_ORDER_STATE_CONTRAGENT_CANCEL = 7,	/* заявка отменена контрагентом (активна в системе брокера, но отменена контрагентом на бирже)*/
			ST_ORDER_STATE_PARTIAL = 6,				/* заявка исполнена частично */
			ST_ORDER_STATE_FILLED = 5,				/* заявка выполнена */
			ST_ORDER_STATE_CANCEL = 4,				/* заявка отменена пользователем */
			ST_ORDER_STATE_EXPIRED = 3,				/* заявка снята по истечении срока */
			ST_ORDER_STATE_OPEN = 2,				/* заявка выставлена на бирже */
			ST_ORDER_STATE_PENDING = 1				/* заявка зарегистрирована в системе */
		}

		public enum OrderCond {
			ST_ORDER_COND_RAISE = 2,			/* курсовая стоимость выше тиковой или равна ей*/
			ST_ORDER_COND_FALL = 1,				/* курсовая стоимость ниже тиковой или равна ей*/
			ST_ORDER_COND_NONE = 0				/* отсутствует */
		}

		public enum OrderCondMetric {
			ST_ORDER_COND_METRIC_PERCENT = 1,
			ST_ORDER_COND_METRIC_ABSOLUTE = 2
		}

		public enum OrderExecBehavior {
			OEB_NORMAL = 1,
			OEB_FILL_OR_KILL = 2
		}

		public string portfolio { get; set; }

		public string exchange { get; set; }

		public string security { get; set; }

		/**************************
		*	Заявку идентифицируют поля id и sorderno.
		*	Для заявок, отправленных через IT_PlaceOrderEx(...) (не нулевой, т.е. asyncid = 0), 
		*	связь между id и sorderno отсутствует вплоть до получения события EVENT_ORDER_NEW_ID, содержащего sorderno.
		*	До получения события EVENT_ORDER_NEW_ID поле orderno отображает связь между фактическими заявками и заявками в сценарии – 
		*	в начале сценария заявкам присваиваются порядковые номера, начиная с 1 по порядку отправки. После EVENT_ORDER_NEW_ID значение 
		*	orderno будет показывать номер заявки, выставленной на бирже. В случае если для сценария включен режим эмуляции, 
		*	то вместо значения orderno будет возвращаться 0 - номер биржевой заявки не определен, 
		*	уникальный номер заявки можно определить по sorderno.
		*	Поля id, orderno, sorderno при последующих вызовах полностью идентичны, 
		*	за исключением случая, когда при выставлении заявка получает статус ST_ORDER_STATE_PENDING.
		*	В случае, если изменения в заявке вносятся не через IT_ModifyOrders(...), 
		*	то в срабатывании события EVENT_ORDERS_MODIFY идентификация производится по sorderno и/или id.
		************************/
		public long id { get; set; }
	
		public OrderAction action { get; set; }

		public OrderType type { get; set; }

		public OrderState state { get; set; }

		public double price { get; set; }

		public double priceStop { get; set; }

		public double amount { get; set; }

		public double executed { get; set; }

		public double goBuy { get; set; }

		public double goSell { get; set; }

		public OrderCond cond { get; set; }

		public string condSecurity { get; set; }

		public OrderCondMetric condMetric { get; set; }

		public double condVal { get; set; }

		public DateTime dateTime { get; set; }

		 /*
		 * Начиная с версии 2.6.1.23 доступно новое поле - sorderno. 
		 * Изменились правила присвоения id и orderno для заявок:
		 * Для заявок, отправленных через IT_PlaceOrderEx(...) (не нулевой, т.е. asyncid = 0), 
		 * связь между id и sorderno отсутствует вплоть до получения события EVENT_ORDER_NEW_ID, 
		 * содержащего sorderno. До получения события EVENT_ORDER_NEW_ID поле orderno отображает 
		 * связь между фактическими заявками и заявками в сценарии – в начале сценария заявкам 
		 * присваиваются порядковые номера, начиная с 1 по порядку отправки. После 
		 * EVENT_ORDER_NEW_ID значение orderno будет показывать номер заявки, выставленной 
		 * на бирже. В случае если для сценария включен режим эмуляции, 
		 * то вместо значения orderno будет возвращаться 0 - номер биржевой заявки не определен, 
		 * уникальный номер заявки можно определить по sorderno. 
		 * 
		 * Поля id, orderno, sorderno при последующих вызовах полностью идентичны, 
		 * за исключением случая, когда при выставлении заявка получает статус ST_ORDER_STATE_PENDING. 
		 * 
		 * В случае, если изменения в заявке вносятся не через IT_ModifyOrders(...), 
		 * то в срабатывании события EVENT_ORDERS_MODIFY идентификация производится по sorderno и/или id.
		 */
		public long orderno { get; set; }

		public OrderValidity validity { get; set; }

		/**************************
		*	statusMask:
		*	USE_CREDIT			=	0x00000001 //использование кредита
		*	CLOSE_POSITION		=	0x00000002 //закрывающая сделка (сделка, которая закрывает позицию по инструменту)
		*	MARKUP_ORDER		=	0x00000100 //используется рыночная цена для заявки
		*	USE_STOP_LOSS_TAKE_PROFIT = 0x00010000 //Финсант заявка  - отслеживание цены
		**************************/
		public int statusMask { get; set; }

		public long mark_order_id { get; set; }

		/// <summary>
		/// Set from the quote's last price for active orders when prices are merged.
		/// </summary>
		public double lastPrice { get; set; }
		public double step_price { get; set; }
		/*
		* Накопленный купонный доход, отображается для облигаций, 
		* для остальных инструментов - 0.0 
		* При выставлении с сейчас отсуствующем инструментом - не заполняется! 
		*/
		public double couponValue { get; set; }

		public OrderExecBehavior behavior { get; set; }
		
		/*
		* Field sorderno for order, identifies unique order inside gate or by trader. 
		*/
		public string sorderno { get; set; }

		/*
		* Version of order in terms of modifications.
		* Initial order read out from exchange gate - always gets version 1.
		* Each modify sorders updates version by increment.
		*/
		public int version { get; set; }

		public int CompareTo(MyOrder other) {
			// Negated so a sort puts the newest order first.
			return - this.dateTime.CompareTo(other.dateTime);
		}

		public static bool IsActive(OrderState state) {
			
			// Only these three states count as active. Filled, cancelled, expired, rejected and
			// contragent-cancelled orders do not.
			if(state == OrderState.ST_ORDER_STATE_OPEN ||
				state == OrderState.ST_ORDER_STATE_PENDING ||
				state == OrderState.ST_ORDER_STATE_PARTIAL)
			{
				return true;
			}
		
			return false;
		
		}

		public static bool IsActive(MyOrder order) {
			return IsActive(order.state);
		}

		public static bool IsNotActive(OrderState state) {
			return !IsActive(state);
		}

		public static bool IsNotActive(MyOrder order) {
			return IsNotActive(order.state);
		}

		public static bool IsSimilar(MyOrder x, MyOrder y) {
			// Uses exact double equality on amount and prices. Exchange, portfolio, state and
			// identifiers are not compared.
			return x.type == y.type &&
			x.action == y.action &&
			x.amount == y.amount &&
			x.price == y.price &&
			x.priceStop == y.priceStop &&
			x.security == y.security;
		}

		/// <summary>
		/// Key preference is a positive orderno, then a non-empty sorderno, then "iq" plus id.
		/// Example: orderno 0, sorderno null and id 42 give "iq42". The key of one order changes
		/// once it gets a positive orderno or a sorderno.
		/// </summary>
		public static string GetKey(MyOrder order) {
			if(order.orderno > 0) {
				return order.orderno.ToString();
			}
			if(!String.IsNullOrEmpty(order.sorderno)) {
				return order.sorderno;
			}
			return "iq" + order.id.ToString();
		}

	}

	public struct MyTrade : IComparable<MyTrade>
	{
		public enum TradeAction {
			ST_TRADE_ACTION_BUY = 1,		/* покупка */
			ST_TRADE_ACTION_SELL = 2,		/* продажа */
			ST_TRADE_ACTION_SELL_SHORT = 3, /* продажа и открытие шорт-позиции */
			ST_TRADE_ACTION_CLOSE_SHORT = 4 /* закрытие шорт-позиции */
		}

		public string portfolio { get; set; }

		public string exchange { get; set; }

		public string security { get; set; }

		public int action { get; set; }

		public double price { get; set; }

		public double amount { get; set; }

		public DateTime datetime { get; set; }

		public long orderno { get; set; }

		public long tradeno { get; set; }

		//физический номер заявки, по которой прошла сделка
		public string sorderno { get; set; }

		//физический номер сделки
		public string stradeno { get; set; }

		public DateTime settledate { get; set; }

		/* comparers */
		static MyTrade() {
			// Runs before any MyTrade static is read, so both comparers are set on first use. The
			// fields are public and can be reassigned.
			MyTrade.time_comparer = new TimeComparer();
			MyTrade.num_comparer = new NumComparer();
		}

		public int CompareTo(MyTrade other) {
			// Newest first, the reverse of TimeComparer, which sorts oldest first.
			return - this.datetime.CompareTo(other.datetime);
		}

		public struct TimeComparer: IComparer<MyTrade> {
			public int Compare(MyTrade x, MyTrade y) {
				return DateTime.Compare(x.datetime,y.datetime);
			}
		}

		public struct NumComparer: IComparer<MyTrade> {
			public int Compare(MyTrade x, MyTrade y) {
				// Ascending by tradeno. Trades with tradeno 0 all compare equal.
				return x.tradeno.CompareTo(y.tradeno);
			}
		}

		public static IComparer<MyTrade> time_comparer;
		public static IComparer<MyTrade> num_comparer;

		public static string GetKey(MyTrade trade)
		{
			if (trade.tradeno > 0)
			{
				return trade.tradeno.ToString();
			}
			if (!String.IsNullOrEmpty(trade.stradeno))
			{
				return trade.stradeno;
			}
			// Every trade without a positive tradeno or a stradeno gets this same key.
			return "<undefined>";
		}
	}
	
	public struct MyRealPos {

		public string exchange { get; set; }

		public string security { get; set; }

		public double amount { get; set; }
	}

	public struct OpenPos {
		
		public enum OpenType {
			ST_OPEN_TYPE_LONG = 1,
			ST_OPEN_TYPE_SHORT = 2
		}

		public string portfolio { get; set; }

		public double amount { get; set; }

		public double amountPlanned { get; set; }
		
		public double averagePrice { get; set; }

		public double price { get; set; }
		
		public string exchange { get; set; }

		public string security { get; set; }
		
		/* Not supported in OpenPositions */
		public OpenType type { get; set; }
		
		public double couponValue { get; set; }
		
		public double profit { get; set; }
		
		/* Not supported in OpenPositions */
		public double goBuy { get; set; }
		
		/* Not supported in OpenPositions */
		public double goSell { get; set; }
		
		public double stepPrice { get; set; }
		
		public double Bid { get; set; }

		public double Ask { get; set; }

		public DateTime settledate { get; set; }
	}

	public struct ClosePos {
		
		public string exchange { get; set; }

		public string security { get; set; }

		public double amount { get; set; }
		
		public double priceBuy { get; set; }
		
		public double priceSell { get; set; }
		
		public DateTime postime { get; set; }

		public long buyOrder { get; set; }
		
		public long sellOrder { get; set; }

		public static string GetKey(ClosePos closepos) {
			// Example: buyOrder 12 and sellOrder 34 give "12|34".
			return closepos.buyOrder.ToString() + "|" + closepos.sellOrder.ToString();
		}
	}

	public struct Trade
	{
		public MyOrder.OrderAction buySell { get; set; }
		public string exchange_name { get; set; }
		public string security_name { get; set; }
		public DateTime datetime { get; set; }
		public double price { get; set; }
		public double volume { get; set; }
		public long tradeno { get; set; }
		public double open_int { get; set; }//открытый интерес
	}

	public struct ConnectionInfo
	{
		public ulong bytes_sent { get; set; }

		public ulong bytes_received { get; set; }

		public ulong bytes_expanded { get; set; }

		public DateTime server_time { get; set; }

		public int ping_ms { get; set; }

		/* Supported in version 2.1.1.0 and later*/
		public string tsVersion { get; set; }
	}

	public struct Alert : IComparable<Alert>
	{
		public enum AlertCondition {
			ST_ALERT_COND_FALL = 1,
			ST_ALERT_COND_RAISE = 2
		}

		public enum AlertField {
			ST_ALERT_FIELD_LAST = 1,
			ST_ALERT_FIELD_BID = 2,
			ST_ALERT_FIELD_ASK = 3,
			ST_ALERT_FIELD_VOLUME = 4
		}

		/// <summary>
		/// Bit values meant to be combined with OR. Without a Flags attribute, ToString on a
		/// combination such as 0x03 prints the number.
		/// </summary>
		public enum AlertFlags {
			ST_ALERT_ITTRADE = 0x01,
			ST_ALERT_EMAIL = 0x02,
			ST_ALERT_SMART = 0x04,
			ST_ALERT_SMS = 0x08,
			ST_ALERT_SOUND = 0x10
		}

		public enum AlertStatus {
			/// <summary>
			/// CompareTo orders by these values, so pending alerts sort before fired, filled, old
			/// and cancelled ones.
			/// </summary>
			ST_ALERT_PENDING_STATUS = 10,
			ST_ALERT_FIRE_STATUS = 20,
			ST_ALERT_PARTERROR_STATUS = 40,
			ST_ALERT_FILL_STATUS=60,
			ST_ALERT_ERROR_STATUS =70,
			ST_ALERT_OLD_STATUS =100,
			ST_ALERT_CANCEL_STATUS =110
		}

		public string exchange { get; set; }

		public string security { get; set; }

		public AlertStatus status { get; set; }

		public long alertno { get; set; }

		public string workspace { get; set; }

		public string sound { get; set; }

		public string email { get; set; }

		public string sms { get; set; }

		public double cond_value { get; set; }

		public DateTime fired { get; set; }

		public double fired_value { get; set; }

		public AlertFlags flags { get; set; }

		public DateTime created { get; set; }

		public int days { get; set; }

		public AlertField field { get; set; }

		public AlertCondition cond { get; set; }
		
		/// <summary>
		/// An unknown field or condition adds nothing. cond_value is formatted with the current
		/// culture. Example: BID, FALL and 101.5 give "Bid упадет до 101.5" where the culture uses
		/// a dot.
		/// </summary>
		public string getCondString() {
			string retVal = String.Empty;
			switch(this.field) {
				case AlertField.ST_ALERT_FIELD_LAST:
					retVal += "Last ";
					break;
				case AlertField.ST_ALERT_FIELD_BID:
					retVal += "Bid ";
					break;
				case AlertField.ST_ALERT_FIELD_ASK:
					retVal += "Ask ";
					break;
				case AlertField.ST_ALERT_FIELD_VOLUME:
					retVal += "Volume ";
					break;
			}
			switch(this.cond) {
				case AlertCondition.ST_ALERT_COND_RAISE:
					retVal += "вырастет до ";
					break;
				case AlertCondition.ST_ALERT_COND_FALL:
					retVal += "упадет до ";
					break;
			}
			retVal += this.cond_value.ToString();

			return retVal;

		}

		private DateTime timestemp;

		public bool IsGood() {

			// Only pending, fired and filled alerts count as good. Part-error, error, old and
			// cancelled ones do not.
			if( this.status != PelteTra.Alert.AlertStatus.ST_ALERT_PENDING_STATUS &&
				this.status != PelteTra.Alert.AlertStatus.ST_ALERT_FIRE_STATUS &&
				this.status != PelteTra.Alert.AlertStatus.ST_ALERT_FILL_STATUS)
					return false;

			return true;
		}

		public int CompareTo(Alert other) {
			// Status ascending first, then newest created first within one status.
			int rc = this.status.CompareTo(other.status);
			if(rc == 0) {
				return - DateTime.Compare(this.created, other.created);
			} else {
				return (rc);
			}
		}
	}

	public struct Exchange {
		public string name { get; set; }

		public string description { get; set; }

		public string code { get; set; }
	}

	public struct Quote
	{
		public string exchange_name { get; set; }
		public string security_name { get; set; }
		public DateTime datetime { get; set; }
		public double open { get; set; }
		public double high { get; set; }
		public double low { get; set; }
		public double close { get; set; }
		public double last { get; set; }
		public double last_volume { get; set; }
		public double volume { get; set; }
		public double bid { get; set; }
		public double ask { get; set; }
		public double buy_volume { get; set; }
		public double sell_volume { get; set; }
		public double bid_volume { get; set; }
		public double ask_volume { get; set; }
		public double value { get; set; }
		public double open_int { get; set; }
		public double coupon { get; set; }
		public double coupon_value { get; set; }
		public int coupon_period { get; set; }
		public DateTime coupon_date { get; set; }
		public double @yield { get; set; }
		public DateTime offer_date { get; set; }
		public double offer_price { get; set; }
		public double go_buy { get; set; }
		public double go_sell { get; set; }
		public double bgop { get; set; }
		public double bgonp { get; set; }
		public int status { get; set; }
		public double price_min { get; set; }
		public double price_max { get; set; }
		public int lot_size { get; set; }
		public double step_price { get; set; }
		public int trading_status { get; set; }
	}

	public struct Bar
	{
		/// <summary>
		/// Implicit values from 0: Tick is 0, Day is 9, Year is 13. Inserting a member shifts every
		/// value after it.
		/// </summary>
		public enum BarsInterval {
			Tick, Min1, Min5, Min10, Min15, Min30, H1, H2, H4, Day, Week, Month, Quarter, Year
		}

		public DateTime datetime { get; set; }
		public double open { get; set; }
		public double high { get; set; }
		public double low { get; set; }
		public double close { get; set; }
		public double volume { get; set; }
		public double open_int { get; set; }
	}

	public struct BidAsk
	{
		public double price { get; set; }
		public double volume { get; set; }
		public OrderType type { get; set; }
	}

	public struct BidaskSnapshot
	{
		public string exchange { get; set; }
		public string security { get; set; }
		public List<BidAsk> snapshot { get; set; }
	}
}
