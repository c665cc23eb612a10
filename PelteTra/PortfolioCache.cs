/*
 * Keeps per-portfolio copies of orders, trades, open and closed positions and portfolio snapshots,
 * plus one quote table shared by all portfolios, so they can be replayed to new listeners or
 * re-priced later. Each Update method takes the portfolio writer lock, creates the portfolio's
 * CacheEntry on first use and merges the incoming list into it. Each Get method takes the reader
 * lock and returns a new list copied from one entry. Quotes sit under a second lock, which
 * UpdateOpenPos takes while already holding the portfolio lock, so the order is portfolio lock
 * first, quote lock second. UpdateTrades and UpdateClosePos also shrink the caller's list to the
 * items not seen before.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelteTra
{
    internal partial class PortfolioCache
    {
        #region cache entry
        /// <summary>
        /// Holds all cached data for one portfolio name; the constructor creates every dictionary,
        /// so they start empty rather than null.
        /// </summary>
        internal class CacheEntry
        {
            #region read/write properties

            /// <summary>
            /// Orders that MyOrder.IsActive accepts, keyed by order id; UpdateOrders adds or
            /// removes each order here as its state changes.
            /// </summary>
            public Dictionary<long, MyOrder> ActiveOrderCache
            {
                get { return mActiveOrderCache; }
                set { mActiveOrderCache = value; }
            }

            /// <summary>
            /// Every order received, keyed by order id, except cancelled ones when cancel caching
            /// is disabled; GetMyOrders reads from this one.
            /// </summary>
            public Dictionary<long, MyOrder> OrderCache
            {
                get { return mOrderCache; }
                set { mOrderCache = value; }
            }

            /// <summary>
            /// Two levels: security name, then settle date, so one security can hold one position
            /// per settle date and a newer update for the same pair replaces the old one.
            /// </summary>
            public Dictionary<string, Dictionary<DateTime, OpenPos>> OpenPosCache
            {
                get { return mOpenPosCache; }
                set { mOpenPosCache = value; }
            }

            /// <summary>
            /// Keyed by ClosePos.GetKey; an existing key is never overwritten, so the first close
            /// position with a given key is the one kept.
            /// </summary>
            public Dictionary<string, ClosePos> ClosePosCache
            {
                get { return mClosePosCache; }
                set { mClosePosCache = value; }
            }

            /// <summary>
            /// Keyed by MyTrade.GetKey; as with close positions, the first trade with a key stays
            /// and later ones with the same key are dropped.
            /// </summary>
            public Dictionary<string, MyTrade> TradesCache
            {
                get { return mTradesCache; }
                set { mTradesCache = value; }
            }

            /// <summary>
            /// Portfolio snapshots keyed by settle date, one per date, with the newest update
            /// winning.
            /// </summary>
            public Dictionary<DateTime, Portfolio> MyPortfolios
            {
                get { return mMyPortfolios; }
                set { mMyPortfolios = value; }
            }

            #endregion

            #region fields
            Dictionary<long, MyOrder> mActiveOrderCache;
            Dictionary<long, MyOrder> mOrderCache;
            Dictionary<string, Dictionary<DateTime, OpenPos>> mOpenPosCache;
            Dictionary<string, ClosePos> mClosePosCache;
            Dictionary<string, MyTrade> mTradesCache;
            Dictionary<DateTime, Portfolio> mMyPortfolios;
            #endregion

            public CacheEntry() //ctor
            {
                mActiveOrderCache = new Dictionary<long, MyOrder>();
                mOrderCache = new Dictionary<long, MyOrder>();
                mOpenPosCache = new Dictionary<string, Dictionary<DateTime, OpenPos>>();
                mClosePosCache = new Dictionary<string, ClosePos>();
                mTradesCache = new Dictionary<string, MyTrade>();
                mMyPortfolios = new Dictionary<DateTime, Portfolio>();
            }
        }
        #endregion

        /// <summary>
        /// When true, cancelled orders are removed from OrderCache instead of stored, so neither
        /// GetMyOrders nor a replay returns them.
        /// </summary>
        bool mNoCancelOrdersCaching;
        /// <summary>
        /// Portfolio name to its CacheEntry; entries are created lazily by the Update methods and
        /// only removed by ClearCache.
        /// </summary>
        Dictionary<string, CacheEntry> mInternalCache;
        /// <summary>
        /// Last quote per security name, shared across all portfolios and guarded by mQuoteMonitor
        /// rather than mPortfolioMonitor.
        /// </summary>
        Dictionary<string, Quote> mQuoteCache;

        /// <summary>
        /// Guards mInternalCache and everything inside its entries; writers are the Update methods
        /// and ClearCache.
        /// </summary>
        ReaderWriterLock mPortfolioMonitor;
        /// <summary>
        /// Separate lock for mQuoteCache, so quote updates do not wait for portfolio writers; taken
        /// inside the portfolio lock by UpdateOpenPos.
        /// </summary>
        ReaderWriterLock mQuoteMonitor;

        //ctor
        public PortfolioCache(bool noCancelOrdersCaching)
        {
            //save flag cache cancel
            mNoCancelOrdersCaching = noCancelOrdersCaching;

            mInternalCache = new Dictionary<string, CacheEntry>();
            mQuoteCache = new Dictionary<string, Quote>();
            mPortfolioMonitor = new ReaderWriterLock();
            mQuoteMonitor = new ReaderWriterLock();
        }

        //my orders
        public void UpdateOrders(string portfolio, List<MyOrder> myorders)
        {
            CacheEntry cache = null;

            try
            {
                // Timeout.Infinite makes the call wait however long other readers or writers hold
                // the lock.
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                // A portfolio seen for the first time gets an empty entry here, so later lines can
                // use cache without a null check.
                if (mInternalCache.TryGetValue(portfolio, out cache) == false)
                {
                    cache = new CacheEntry();
                    mInternalCache.Add(portfolio, cache);
                }

                foreach (MyOrder o in myorders)
                {
                    // Each order is filed into both caches independently: the active set follows
                    // IsActive, the full set follows the cancel flag, and later updates for the
                    // same id overwrite earlier ones.
                    if (MyOrder.IsActive(o))
                        cache.ActiveOrderCache[o.id] = o;
                    else
                        cache.ActiveOrderCache.Remove(o.id);

                    // Example with the flag set: order 7 arrives working and is stored in both
                    // caches; a later update with order 7 cancelled removes it from OrderCache,
                    // and from ActiveOrderCache too if IsActive rejects a cancelled order.
                    if (mNoCancelOrdersCaching && o.state == MyOrder.OrderState.ST_ORDER_STATE_CANCEL)
                        cache.OrderCache.Remove(o.id);
                    else
                        cache.OrderCache[o.id] = o;
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }

        //my trades
        public void UpdateTrades(string portfolio, List<MyTrade> mytrades) 
        {
            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                if (mInternalCache.TryGetValue(portfolio, out cache) == false)
                {
                    cache = new CacheEntry();
                    mInternalCache.Add(portfolio, cache);
                }

                int i = 0;
                // Duplicates are dropped from the caller's list in place, so afterwards mytrades
                // holds only trades that were new to the cache; NotifyMyTrades relies on this to
                // pass listeners only fresh trades.
                while (i < mytrades.Count)
                {
                    string key = MyTrade.GetKey(mytrades[i]);
                    if (cache.TradesCache.ContainsKey(key))
                    {
                        // After RemoveAt the next trade shifts into index i, so i is not advanced.
                        // Example: cache holds A, input [A, C]: A is removed leaving [C] at i = 0,
                        // C is added, i becomes 1 and the loop ends with [C].
                        mytrades.RemoveAt(i);
                        continue;
                    }

                    // Adding inside the loop also catches repeats within one call: input [C, C]
                    // keeps the first C and removes the second.
                    cache.TradesCache[key] = mytrades[i];
                    i++;
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }

        //open positions
        public void UpdateOpenPos(string portfolio, List<OpenPos> myopenpos)
        {
            CacheEntry cache = null;
            Dictionary<DateTime, OpenPos> v = null;

            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                if (mInternalCache.TryGetValue(portfolio, out cache) == false)
                {
                    cache = new CacheEntry();
                    mInternalCache.Add(portfolio, cache);
                }

                int j = 0;
                while (j < myopenpos.Count)
                {
                    OpenPos item = myopenpos[j];
                    // Fills bid and ask from the last cached quote for the security before the
                    // position is stored, so cached positions carry prices as of this update.
                    UpdateOpenPosItem(ref item);

                    // The inner settle-date dictionary is created the first time a security
                    // appears for this portfolio.
                    if (cache.OpenPosCache.TryGetValue(item.security, out v) == false)
                    {
                        //add dateTime
                        v = new Dictionary<DateTime, OpenPos>();
                        cache.OpenPosCache.Add(item.security, v);
                    }

                    v[item.settledate] = item;

                    // The filled copy is written back into the caller's list so listeners get the
                    // priced positions; with a value-type element the list entry would otherwise
                    // keep the old bid and ask.
                    myopenpos[j] = item;

                    j++;
                }

            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }

        //bid and ask of the last quote
        public void UpdateOpenPosItem(ref OpenPos item)
        {
            // Takes item by ref so the bid and ask set here reach the caller; when no quote exists
            // for the security, the item is left unchanged.
            Quote quote;

            try
            {
                // Only a reader lock is needed, because this reads the quote table and writes only
                // to the caller's item.
                mQuoteMonitor.AcquireReaderLock(Timeout.Infinite);

                if (mQuoteCache.TryGetValue(item.security, out quote))
                {
                    item.Bid = quote.bid;
                    item.Ask = quote.ask;
                }
            }
            finally
            {
                mQuoteMonitor.ReleaseReaderLock();
            }
        }

        //quotes
        public void UpdateQuote(Quote quote)
        {
            try
            {
                mQuoteMonitor.AcquireWriterLock(Timeout.Infinite);
                // Keyed by security name, so each new quote replaces the previous one for that
                // security.
                mQuoteCache[quote.security_name] = quote;
            }
            finally
            {
                mQuoteMonitor.ReleaseWriterLock();
            }
        }

        //close positions
        public void UpdateClosePos(string portfolio, List<ClosePos> myclosepos)
        {
            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                if (mInternalCache.TryGetValue(portfolio, out cache) == false)
                {
                    cache = new CacheEntry();
                    mInternalCache.Add(portfolio, cache);
                }

                int i = 0;
                // Same in-place filtering as UpdateTrades: already-cached keys are removed from
                // myclosepos without advancing i, so the caller ends up with only new close
                // positions.
                while (i < myclosepos.Count)
                {
                    string key = ClosePos.GetKey(myclosepos[i]);
                    if (cache.ClosePosCache.ContainsKey(key))
                    {
                        myclosepos.RemoveAt(i);
                        continue;
                    }

                    cache.ClosePosCache[key] = myclosepos[i];
                    i++;
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }

        //portfolio
        public void UpdatePortfolio(string portfolio, Portfolio portf)
        {
            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                // Both branches store the snapshot under its settle date; in the first, the new
                // entry is filled before it is published in mInternalCache.
                if (mInternalCache.TryGetValue(portfolio, out cache) == false)
                {
                    cache = new CacheEntry();
                    cache.MyPortfolios[portf.settledate] = portf;
                    mInternalCache.Add(portfolio, cache);
                }
                else
                {
                    cache.MyPortfolios[portf.settledate] = portf;
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }

        //return list of my portfolios
        public List<Portfolio> GetMyPortfolios(string portfolio)
        {
            // The result is always a new list, empty for an unknown portfolio, so callers can
            // change it without touching the cache's dictionaries.
            List<Portfolio> myportfolios = new List<Portfolio>();

            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);

                //get cache slot
                if (mInternalCache.TryGetValue(portfolio, out cache))
                {
                    myportfolios.AddRange(cache.MyPortfolios.Values);
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            return myportfolios;
        }

        //return list of my orders
        public List<MyOrder> GetMyOrders(string portfolio)
        {
            List<MyOrder> myorders = new List<MyOrder>();

            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);

                //get cache slot
                if (mInternalCache.TryGetValue(portfolio, out cache))
                {
                    // Returns every cached order, inactive ones included, not only the active set.
                    myorders.AddRange(cache.OrderCache.Values);
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            return myorders;
        }

        //return list of my trades
        public List<MyTrade> GetMyTrades(string portfolio)
        {
            List<MyTrade> mytrades = new List<MyTrade>();

            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);

                //get cache slot
                if (mInternalCache.TryGetValue(portfolio, out cache))
                {
                    mytrades.AddRange(cache.TradesCache.Values);
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            return mytrades;
        }

        //return list of my open pos
        public List<OpenPos> GetMyOpenPos(string portfolio)
        {
            List<OpenPos> myopenpos = new List<OpenPos>();

            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);

                //get cache slot
                if (mInternalCache.TryGetValue(portfolio, out cache))
                {
                    // Flattens the security then settle-date nesting into one list; nothing sorts
                    // the result.
                    foreach (Dictionary<DateTime, OpenPos> v in cache.OpenPosCache.Values)
                    {
                        myopenpos.AddRange(v.Values);
                    }
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            return myopenpos;
        }

        //return list of my close pos
        public List<ClosePos> GetMyClosePos(string portfolio)
        {
            List<ClosePos> myclosepos = new List<ClosePos>();

            CacheEntry cache = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);

                //get cache slot
                if (mInternalCache.TryGetValue(portfolio, out cache))
                {
                    myclosepos.AddRange(cache.ClosePosCache.Values);
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            return myclosepos;
        }

        /// <summary>
        /// Drops every portfolio entry but leaves mQuoteCache as it is, so quotes keep being used
        /// for pricing after a clear.
        /// </summary>
        public void ClearCache()
        {
            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);
                mInternalCache.Clear();
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }
    }
}
