/*
 * Tracks which listeners follow each portfolio, forwards incoming portfolio data to them and keeps
 * it in a PortfolioCache so a new listener can be replayed the current state. The first subscriber
 * for a name starts the session subscription and the last unsubscriber stops it. Notify methods
 * update the cache before calling listeners, so what listeners get is the cached, merged form.
 * MergePricesCb feeds quotes through the cache to re-price matching open positions and active
 * orders and pushes those updates to the listeners. Listener exceptions are swallowed so one
 * failing listener does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using jelly;

namespace PelteTra
{
    internal class PortfolioGroup
    {
        /// <summary>
        /// Returned by portfolioMode; the base class reports MODE_STANDARD and PortfolioRepoGroup
        /// overrides it to report MODE_REPO.
        /// </summary>
        public enum ePortfolioMode
        {
            MODE_STANDARD = 0,
            MODE_REPO     = 1
        }

        private Connection mConnection;
        private unsafe JellyQueuedInstance* mJellyInstance;

        /// <summary>
        /// Created with cancel-order caching turned off when the connection flags contain
        /// DISABLE_CANCEL_ORDER_CACHING.
        /// </summary>
        private PortfolioCache mPortfolioCache;

        /// <summary>
        /// Portfolio name to its listeners; a name is present only while it has at least one
        /// listener, because unsubscribe removes the empty list.
        /// </summary>
        private Dictionary<string, List<IPortfolioListener>> mPortfolioSubscribers;
        /// <summary>
        /// Guards mPortfolioSubscribers only; the cache has its own locks, and
        /// CleanPortfolioSubscribers takes this one before the cache's.
        /// </summary>
        private ReaderWriterLock mPortfolioMonitor;

        //ctor
        public unsafe PortfolioGroup(Connection connection, JellyQueuedInstance* jellyInstance, Connection.eFlags flags)
        {
            mConnection = connection;
            mJellyInstance = jellyInstance;

            //get flag cache cancel orders
            bool noCancelOrdersCaching = (flags & Connection.eFlags.DISABLE_CANCEL_ORDER_CACHING) != 0;

            mPortfolioCache = new PortfolioCache(noCancelOrdersCaching);

            mPortfolioSubscribers = new Dictionary<string, List<IPortfolioListener>>();
            mPortfolioMonitor = new ReaderWriterLock();
        }

        //subscribe
        public void subscribePortfolio(string portfolioName, IPortfolioListener listener)
        {
            List<IPortfolioListener> listeners = null;
            bool first = false;

            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                if (mPortfolioSubscribers.TryGetValue(portfolioName, out listeners) == false)
                {
                    listeners = new List<IPortfolioListener>();
                    mPortfolioSubscribers.Add(portfolioName, listeners);
                }

                // A listener already subscribed returns at once, still releasing the lock in
                // finally, and is not replayed the cache a second time.
                if (listeners.Contains(listener))
                    return;

                listeners.Add(listener);
                // True only for the first listener on this name. Example: no entry yet, a new
                // empty list is created, the listener is added, Count is 1, and the session
                // subscription below is started.
                first = listeners.Count == 1;
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }

            //what the cache holds
            try
            {
                // The cache is replayed outside the lock, so a slow or reentrant listener cannot
                // block other subscribers; each Get returns its own copy.
                foreach (Portfolio portf in mPortfolioCache.GetMyPortfolios(portfolioName))
                    listener.SetMyPortfolio(portf);

                List<MyOrder> myorders = mPortfolioCache.GetMyOrders(portfolioName);
                if (myorders.Count > 0)
                    listener.SetMyOrders(myorders);

                List<MyTrade> mytrades = mPortfolioCache.GetMyTrades(portfolioName);
                if (mytrades.Count > 0)
                    listener.SetMyTrades(mytrades);

                List<OpenPos> openpos = mPortfolioCache.GetMyOpenPos(portfolioName);
                if (openpos.Count > 0)
                    listener.SetOpenPos(openpos);

                List<ClosePos> closepos = mPortfolioCache.GetMyClosePos(portfolioName);
                if (closepos.Count > 0)
                    listener.SetClosePos(closepos);
            }
            catch (Exception)
            {
            }

            //first listener
            if (first)
                mConnection.Session.SubscribePortfolio(portfolioName, this, true);
        }

        //unsubscribe
        public void unsubscribePortfolio(string portfolioName, IPortfolioListener listener)
        {
            List<IPortfolioListener> listeners = null;

            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);

                // Returns early unless the name exists, the listener was actually in its list and
                // the list is now empty; the return still runs finally, so the lock is released.
                if (mPortfolioSubscribers.TryGetValue(portfolioName, out listeners) == false || listeners.Remove(listener) == false || listeners.Count > 0)
                    return;

                mPortfolioSubscribers.Remove(portfolioName);
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }

            //last listener
            mConnection.Session.SubscribePortfolio(portfolioName, this, false);
        }

        //merge prices
        public void MergePricesCb(Quote quote, Connection.eFlags flags)
        {
            // When merging is disabled by flag, the quote is not even cached, so later
            // open-position updates get no bid or ask from it.
            if ((flags & Connection.eFlags.DISABLE_MERGE_ORDERS_WITH_PRICES) != 0)
                return;

            mPortfolioCache.UpdateQuote(quote);

            List<string> portfolioNames = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);
                // Names are copied under the lock so the loop below can call the cache and
                // listeners without holding it.
                portfolioNames = new List<string>(mPortfolioSubscribers.Keys);
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            foreach (string portfolioName in portfolioNames)
            {
                //positions with bid and ask
                List<OpenPos> openpos = mPortfolioCache.GetMyOpenPos(portfolioName).FindAll(pos => pos.security == quote.security_name);
                if (openpos.Count > 0)
                {
                    mPortfolioCache.UpdateOpenPos(portfolioName, openpos);
                    FireOpenPosCb(portfolioName, openpos);
                }

                //active orders with last price
                List<MyOrder> myorders = mPortfolioCache.GetMyOrders(portfolioName).FindAll(order => order.security == quote.security_name && MyOrder.IsActive(order));
                if (myorders.Count > 0)
                {
                    for (int i = 0; i < myorders.Count; i++)
                    {
                        MyOrder order = myorders[i];
                        order.lastPrice = quote.last;
                        myorders[i] = order;
                    }
                    // Writing the changed orders back stores the new last price in both order
                    // caches under the same ids.
                    mPortfolioCache.UpdateOrders(portfolioName, myorders);
                    FireOrdersCb(portfolioName, myorders);
                }
            }
        }

        //notify
        public void NotifyMyClosePos(string portfolioName, List<ClosePos> closepos)
        {
            // Listeners are chosen before the cache update; UpdateClosePos then drops
            // already-cached items from closepos, so listeners get only new close positions,
            // possibly an empty list.
            List<IPortfolioListener> listeners = SelectPortfolioListeners(portfolioName);

            //update cache
            mPortfolioCache.UpdateClosePos(portfolioName, closepos);

            foreach (IPortfolioListener i_listener in listeners)
            {
                try
                {
                    i_listener.SetClosePos(closepos);
                }
                catch (Exception)
                {
                }
            }
        }

        //notify
        public void NotifyMyOrders(string portfolioName, List<MyOrder> myorders)
        {
            //update cache
            mPortfolioCache.UpdateOrders(portfolioName, myorders);

            //subscribe quotes
            foreach (MyOrder myorder in myorders)
            {
                // Called once per order, so a security that appears in several orders is asked for
                // quotes several times.
                mConnection.subscribeQuotes(myorder.exchange, myorder.security);
            }

            FireOrdersCb(portfolioName, myorders);
        }

        //notify
        public void NotifyMyPortfolio(string portfolioName, Portfolio portf)
        {
            List<IPortfolioListener> listeners = SelectPortfolioListeners(portfolioName);

            //update cache
            mPortfolioCache.UpdatePortfolio(portfolioName, portf);

            foreach (IPortfolioListener i_listener in listeners)
            {
                try
                {
                    i_listener.SetMyPortfolio(portf);
                }
                catch (Exception)
                {
                }
            }
        }

        //notify
        public void NotifyMyTrades(string portfolioName, List<MyTrade> mytrade)
        {
            //notify all listeners
            List<IPortfolioListener> listeners = SelectPortfolioListeners(portfolioName);

            //update cache
            mPortfolioCache.UpdateTrades(portfolioName, mytrade);

            foreach (IPortfolioListener i_listener in listeners)
            {
                try
                {
                    i_listener.SetMyTrades(mytrade);
                }
                catch (Exception)
                {
                }
            }
        }

        //notify
        public void NotifyOpenPos(string portfolioName, List<OpenPos> openpos)
        {
            //update cache
            mPortfolioCache.UpdateOpenPos(portfolioName, openpos);

            //subscribe quotes
            foreach (OpenPos opos in openpos)
            {
                mConnection.subscribeQuotes(opos.exchange, opos.security);
            }

            FireOpenPosCb(portfolioName, openpos);
        }

        //select portfolio listeners
        public List<IPortfolioListener> SelectPortfolioListeners(string portfolioName)
        {
            // A copy taken under the reader lock, so callers can loop over it and call listeners
            // while others subscribe or unsubscribe.
            List<IPortfolioListener> listOfListeners = new List<IPortfolioListener>();

            List<IPortfolioListener> listeners = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(Timeout.Infinite);

                if (mPortfolioSubscribers.TryGetValue(portfolioName, out listeners))
                {
                    listOfListeners.AddRange(listeners);
                }
            }
            finally
            {
                mPortfolioMonitor.ReleaseReaderLock();
            }

            return listOfListeners;
        }

        //clean subscribers
        public void CleanPortfolioSubscribers()
        {
            try
            {
                mPortfolioMonitor.AcquireWriterLock(Timeout.Infinite);
                mPortfolioSubscribers.Clear();
                // Called while this group's lock is held, which puts the group lock before the
                // cache lock.
                mPortfolioCache.ClearCache();
            }
            finally
            {
                mPortfolioMonitor.ReleaseWriterLock();
            }
        }

        //for EVNORIAJelly
        //check for type
        public virtual ePortfolioMode portfolioMode()
        {
            return ePortfolioMode.MODE_STANDARD;
        }

        //fire
        protected void FireOrdersCb(string portfolioName, List<MyOrder> myorders)
        {
            //notify all listeners
            List<IPortfolioListener> listeners = SelectPortfolioListeners(portfolioName);

            foreach (IPortfolioListener i_listener in listeners)
            {
                try
                {
                    i_listener.SetMyOrders(myorders);
                }
                catch (Exception)
                {
                }
            }
        }

        protected void FireOpenPosCb(string portfolioName, List<OpenPos> openpos)
        {
            //notify all listeners
            List<IPortfolioListener> listeners = SelectPortfolioListeners(portfolioName);

            foreach (IPortfolioListener i_listener in listeners)
            {
                try
                {
                    i_listener.SetOpenPos(openpos);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
