/*
 * Holds reference data for one exchange instrument and derives its type from that data. Callers
 * fill the public properties, then call SetType, which clears and recomputes the private type
 * flags, real punkt and real lot size. Lot conversion, discount and bond pricing all depend on
 * those flags. Until SetType runs, the conversions pass amounts through and the bond calculators
 * return NaN. A NumberFormatInfo built in the constructor backs decimals and Format.
 */
namespace PelteTra
{
	using System;
	using System.Globalization;

	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	///   Инструмент
	/// </summary>
	public class Security
	{
		////////////////////////////////////////////////////////////////////////////////
		#region Public Enumerations

		////////////////////////////////////////////////////////////////////////////////
		public enum SecurityStatus
		{
			ACTIVE,
			STOP
		}
		#endregion

		#region Public Members
		public string exchange_name	{ get; set; }
		public string currency_name { get; set; }
		public string security_type { get; set; }
		public string code { get; set; }
		public string tiker { get; set; }
		public string short_name { get; set; }
		public string latin_name { get; set; }
		public SecurityStatus status { get; set; }
		public bool marginal { get; set; }
		public long lot_size { get; set; }
		public long face_value { get; set; }
		public DateTime maturity { get; set; }
		public double strike { get; set; }
		public double punkt { get; set; }
		public double step { get; set; }
		public double leverageBuy { get; set; }
		public double leverageSell { get; set; }
		public char secTypeId { get; set; }
		public int matrixid { get; set; }
		public int parentid { get; set; }
		public int groupid { get; set; }
		public int fsInstTerm { get; set; }
		public double discount { get; set; }
		public double correlation { get; set; }
		public double group_correlation { get; set; }
		public int curr_base { get; set; }
		public int curr_settl { get; set; }
		public int id_source_settl { get; set; }
		#endregion

#region Private Members
	    /// <summary>
	    /// Created in the constructor. decimals reads and writes its NumberDecimalDigits, so the
	    /// object Format returns carries the same digit count.
	    /// </summary>
	    private NumberFormatInfo m_Format;
	    private bool m_IsBond;
	    private bool m_IsForward;
	    private bool m_IsFutures;
	    private bool m_IsOption;
	    private bool m_IsStock;
	    private bool m_IsCETS;
	    /// <summary>
	    /// Value of one price point: 1% of face value for bonds, punkt / step for forwards, punkt
	    /// for stocks, 1 for unknown instruments; e.g. punkt 10 with step 0.5 gives 20.
	    /// </summary>
	    private double m_RealPunkt;
	    private long m_RealLotSize;
	    #endregion

		#region Public Properties

		/// <summary>
		/// Количество знаков после запятой
		/// </summary>
		public int decimals
		{
			get
			{
				return m_Format.NumberDecimalDigits;
			}
			set
			{
				m_Format.NumberDecimalDigits = value;
			}
		}

		/// <summary>
		/// Форматтер
		/// </summary>
		public IFormatProvider Format
		{
			get
			{
				return m_Format;
			}
		}
		#endregion

		#region Public Methods
		
		#region  Methods for demos
		public bool IsBond()
		{
			return m_IsBond;
		}

		public bool ISForward()
		{
			return m_IsForward;
		}

		public bool IsFutures()
		{
			return m_IsFutures;
		}

		public bool IsOption()
		{
			return m_IsOption;
		}

		public bool IsStock()
		{
			return m_IsStock;
		}

		public long GetRealLotSize()
		{
			return m_RealLotSize;
		}

		public double GetRealPunkt()
		{
			return m_RealPunkt;
		}

		/// <summary>
		/// Converts papers to lots for stocks only; e.g. 250 papers with lot_size 10 give 25, and a
		/// lot_size of 0 gives infinity or NaN. Other types pass through.
		/// </summary>
		public double GetAmountFromPapers(double amount) {
			if (m_IsStock) {
				return amount / lot_size;
			} else {
				return amount;
			}
		}

		/// <summary>
		/// Inverse of GetAmountFromPapers: for stocks, 3 lots with lot_size 10 give 30 papers.
		/// </summary>
		public double GetAmountFromLots(double amount) {
			if (m_IsStock) {
				return lot_size * amount;
			} else {
				return amount;
			}
		}

		/*
		 * Расчет минимального и максимального возможных дисконтов
		 */
		public void CalcDiscount(double lev, out double dsc_l, out double dsc_s) {
			// Both discounts stay 1 unless the instrument is CETS or its strike lies in (0, 1].
			dsc_l = 1;
			dsc_s = 1;
			double price = strike;
			// Leverage below 2 counts as 2 in the power formula, while the CETS branch floors lev
			// at 1, so lev 4 gives 0.25 on both sides.
			double ls = Math.Max(2, lev);
			if (m_IsCETS) {
			  double shorts = 1 / Math.Max(1,lev);
			  dsc_l = shorts;
			  dsc_s = shorts;
			} else if ((price > 0) && (price <= 1)) {
				double k, d_l, d_s;
				// Worked case: strike 0.5, lev 2 gives k = 2, long 1 - 0.5^2 = 0.75, short 1.5^2 -
				// 1 = 1.25; with lev 8, k = 0.5 and both sides equal 1 - sqrt(0.5) ≈ 0.293.
				k = 4 / ls;
				d_l = 1 - Math.Pow(1 - price, k);
				dsc_l = d_l;
				if (ls >= 4) {
					d_s = d_l;
				} else {
					d_s = Math.Pow(price + 1, k) - 1;
				}
				dsc_s = d_s;
			}
		}

		/*
		 * Расчет минимального или максимального возможного дисконта (в зависимости от b_s)
		 * ( для длинного: b_s = 1, для короткого: b_s = 2 )
		 */
		public double CalcDiscount(double lev, int b_s) {
			// Single-side version of the method above: b_s 2 returns the short discount, any other
			// value the long one, and CETS ignores b_s.
			double price;
			double d = 1, shorts = 1;
			double shorts_t;
			double k, d_t;
			price = strike;
			double ls = Math.Max(2, lev);
			if (m_IsCETS) { 
			  return 1 / Math.Max(1,lev);
			} else if ((price > 0) && (price <= 1)) {
				k = 4 / ls;
				d = 1 - Math.Pow(1 - price, k);
				if (ls >= 4) {
					d_t = d;
				} else {
					d_t = Math.Pow(price + 1, k) - 1;
				}
				shorts = d_t;
			}
			if (b_s == 2) {
				shorts_t = shorts;
			} else {
				shorts_t = d;
			}
			return shorts_t;
		}
		#endregion

		/// <summary>
		/// A secTypeId of '\0', the char default, selects the exchange-name classification.
		/// </summary>
		public void SetType() {
		  if (secTypeId != 0) {
		    SetTypeMatrix();
		  } else {
		    SetTypeOld();
		  }
		}
		
		/// <summary>
		/// exchange_name must be non-null unless IsBond matches, and security_type must be non-null
		/// on CETS, RTS_FUT and CME, since Equals is called on them.
		/// </summary>
		private void SetTypeOld() {
		  ClearTypeFields();
      if (IsBond(this)) {
        m_IsBond = true;
        m_RealPunkt = face_value * 0.01;
        m_RealLotSize = lot_size;
      } else {
        if (exchange_name.Equals("EQ") || exchange_name.Equals("SPBEX") ) { // обычные акции (или ETF)
          m_IsStock = true;
          m_RealPunkt = punkt;
          m_RealLotSize = lot_size;          
        } else if  (exchange_name.Equals("CETS") && (security_type.Equals("EQBR") || security_type.Equals("GODR") || security_type.Equals("EQEM"))) { // акции, доступные через CETS классика (вероятно, иностранные)
          m_IsStock = true;
          m_IsCETS = true;
          m_RealPunkt = punkt;
          m_RealLotSize = lot_size;
        } else if (exchange_name.Equals("RTS_FUT") || exchange_name.Equals("CME")) { 
          m_IsForward = true;
          m_IsFutures = (security_type.Equals("FUT") || security_type.Equals("FFICSX"));
          m_IsOption = (security_type.Equals("OPT") || security_type.Equals("OPTM"));
          m_RealPunkt = punkt / step;
          m_RealLotSize = 1;
        } else if  (exchange_name.Equals("CURRENEX")) {
          m_IsStock = true;
          m_RealPunkt = punkt;
          m_RealLotSize = lot_size;
        } else {
          m_RealPunkt = 1; 
          m_RealLotSize = 1;
        }
		  }
		}
		
		/// <summary>
		/// Digits 1-2 are stocks, 3-8 plus C and E bonds, F futures, O options; any other code
		/// falls back to SetTypeOld.
		/// </summary>
		private void SetTypeMatrix() {
		  ClearTypeFields();
      switch (secTypeId) {
        case '1':
        case '2':
          m_IsStock = true;
          m_RealPunkt = punkt;
          m_RealLotSize = lot_size;
          break;
        case '3':
        case '4':
        case '5':
        case '6':
        case '7':
        case '8':
        case 'C':
        case 'E':
          m_IsBond = true;
          m_RealPunkt = face_value * 0.01;
          m_RealLotSize = lot_size;
          break;
        case 'F': //  FORWARD
          m_IsForward = true;
          m_IsFutures = true;
          m_RealPunkt = punkt / step;
          m_RealLotSize = 1;
          break;
        case 'O':    // OPTION
          m_IsForward = true;
          m_IsOption = true;
          m_RealPunkt = punkt / step;
          m_RealLotSize = 1;
          break;
        default:
          SetTypeOld();
          break;
      }		  
		}
	
	  /// <summary>
	  /// Runs first on every path so flags from an earlier SetType call do not survive
	  /// reclassification.
	  /// </summary>
	  private void ClearTypeFields() {
	    m_IsBond = false;
      m_IsForward = false;
      m_IsFutures = false;
      m_IsOption = false;
      m_IsStock = false;
      m_IsCETS = false;	    
	  }
		
		#region Static Members	
		
		/// <summary>
		/// Облигации
		/// </summary>
		public static bool IsBond(Security sec) {
      // True only for EQEU, EQUS, EQNB, EQNO, EQOB, EQOS, EQOV and EQDB; null, empty, other
      // lengths and other EQ codes give false.
      string type = sec.security_type;
      if (!string.IsNullOrEmpty(type)) {
        if (type.Length == 4) {
          char t1, t2, t3;
          t1 = type[0];
          t2 = type[1];
          t3 = type[2];
          
          /*
           * EQEU
		       * EQUS
		       * EQNB
		       * EQOB
		       * EQOS
		       * EQOV
		       * EQDB
           */
          if ((t1 == 'E') && (t2 == 'Q')) {
            if ((t3 == 'E')) { // EQEU
              return type[3] == 'U';
            } else if ((t3 == 'U')) {  // EQUS
              return type[3] == 'S';
            } else if ((t3 == 'N')) {   // EQNB || EQNO
              return ((type[3] == 'B') || (type[3] == 'O'));
            } else if ((t3 == 'O')) {  // EQOB | EQOS | EQOV
              return ((type[3] == 'B') || (type[3] == 'S') || (type[3] == 'V'));
            } else if ((t3 == 'D') && (type[3] == 'B')) {   // EQDB
              return true;
            }
          } else {
            return false;
          }
        } else {
          return false;
        }
      }
        return false;
		}

		public static double calcBondYieldKoefDiff(Security sec, Quote q) {
			// Needs SetType to have run, and also gives NaN when the next coupon date is already
			// past.
			if (!sec.m_IsBond) {
				return double.NaN;
			}
			DateTime today = DateTime.Today;
			if (q.coupon_date < today) {
				return double.NaN;
			}
			double coupon = q.coupon;
			double offerPrice = q.offer_price;
			double redemption;
			// A positive offer_price redeems at that percent of face, e.g. face 1000 and offer 101
			// give 1010.
			if (offerPrice > 0) {
				redemption = sec.face_value * offerPrice / 100;
			} else {
				redemption = sec.face_value;
			}
			double rate = q.yield / 100 + 1;
			DateTime couponDate = q.coupon_date;
			DateTime now = DateTime.Today;
			double daysToEnd;
			if (q.offer_date > now) {
				daysToEnd = q.offer_date.Subtract(now).TotalDays;
			} else {
				daysToEnd = sec.maturity.Subtract(now).TotalDays;
			}
			double days = couponDate.Subtract(now).TotalDays;
			double years = daysToEnd / 365;
			// Each cash flow is weighted by its time t in years and discounted by rate^(t+1),
			// starting with redemption at the offer date or maturity.
			double result = years * redemption / Math.Pow(rate, years + 1);
			double limit = q.coupon_period / 4 + daysToEnd;
			// Coupons fall every coupon_period days while within a quarter period past the
			// horizon; e.g. period 182, horizon 400 and first coupon in 10 days count coupons at
			// 10, 192 and 374.
			while (days <= limit) {
				double couponYears = days / 365;
				result = couponYears * coupon / Math.Pow(rate, couponYears + 1) + result;
				days = q.coupon_period + days;
			}
			return result;
		}

		/// <summary>
		/// Discounts redemption and coupons at the given percent yield by rate^t, with the same
		/// horizon and coupon schedule as calcBondYieldKoefDiff.
		/// </summary>
		public static double calcBondPrice(Security sec, Quote q, double @yield) {
			if (!sec.m_IsBond) {
				return double.NaN;
			}
			DateTime today = DateTime.Today;
			if (q.coupon_date < today) {
				return double.NaN;
			}
			double coupon = q.coupon;
			double offerPrice = q.offer_price;
			double redemption;
			if (offerPrice > 0) {
				redemption = sec.face_value * offerPrice / 100;
			} else {
				redemption = sec.face_value;
			}
			double rate = @yield / 100 + 1;
			DateTime couponDate = q.coupon_date;
			DateTime now = DateTime.Today;
			double daysToEnd;
			if (q.offer_date > now) {
				daysToEnd = q.offer_date.Subtract(now).TotalDays;
			} else {
				daysToEnd = sec.maturity.Subtract(now).TotalDays;
			}
			double days = couponDate.Subtract(now).TotalDays;
			double result = redemption / Math.Pow(rate, daysToEnd / 365);
			double limit = q.coupon_period / 4 + daysToEnd;
			while (days <= limit) {
				result = coupon / Math.Pow(rate, days / 365) + result;
				days = q.coupon_period + days;
			}
			// E.g. present value 1020, coupon_value 20 and face 1000 give a price of 100 percent.
			return (result - q.coupon_value) / sec.face_value * 100;
		}
		#endregion

		#endregion

		#region Constuctor
		public Security()
		{
			m_Format = new NumberFormatInfo();

			m_Format.NumberGroupSeparator = " ";
			m_Format.NumberDecimalDigits = 0;
		}
		#endregion
	}
}
