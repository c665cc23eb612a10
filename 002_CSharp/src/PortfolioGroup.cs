using System;
using System.Collections.Generic;
using System.Threading;
using jelly;

namespace PelteTra
{
    internal class PortfolioGroup
    {
        public enum ePortfolioMode
        {
            MODE_STANDARD = 0,
            MODE_REPO     = 1
        }

        private Connection mConnection;
        private unsafe JellyQueuedInstance* mJellyInstance;

        private PortfolioCache mPortfolioCache;

        private Dictionary<string, List<IPortfolioListener>> mPortfolioSubscribers;
        private ReaderWriterLock mPortfolioMonitor;

        //ctor
        public unsafe PortfolioGroup(Connection connection, JellyQueuedInstance* jellyInstance, Connection.eFlags flags)
        {
            mConnection = connection;
            mJellyInstance = jellyInstance;

            //get flag cache cancel orders
            uint cacheCancelOrders = ((uint)flags >> 1) & 0x1;

            mPortfolioCache = new PortfolioCache(cacheCancelOrders != 0);

            mPortfolioSubscribers = new Dictionary<string, List<IPortfolioListener>>();
            mPortfolioMonitor = new ReaderWriterLock();
        }

        //notify
        public void NotifyMyClosePos(string portfolioName, List<ClosePos> closepos)
        {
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
            List<IPortfolioListener> listOfListeners = new List<IPortfolioListener>();

            List<IPortfolioListener> listeners = null;

            try
            {
                mPortfolioMonitor.AcquireReaderLock(-1);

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
                mPortfolioMonitor.AcquireWriterLock(-1);
                mPortfolioSubscribers.Clear();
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
