/*
 * Adapts two streaming subscriber interfaces to older listener interfaces. Each adapter wraps one
 * listener, converts each incoming batch or snapshot into the older list-based form, hands it to
 * the listener, and then calls RemoveReference on the input. Equality and hashing depend only on
 * the wrapped listener, so two adapters around the same listener compare equal and hash alike.
 */
using System;
using System.Collections.Generic;
using PelteTra;
using PelraTro;
using PelraTro.ObjectPool;
using PelraTro.Model;

namespace PelviZa
{
    public class TradesSubscriberAdapter : ITicksSubscriber, IEquatable<TradesSubscriberAdapter>
    {
        /// <summary>
        /// Set once in the constructor, which rejects null.
        /// </summary>
        readonly ITradesSubscriber oldListener;

        public TradesSubscriberAdapter(ITradesSubscriber oldListener)
        {
            if (oldListener == null) throw new ArgumentNullException("oldListener");
            this.oldListener = oldListener;
        }

        public void OnNewTicks(ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks)
        {
            // The trades are copied into a new list before RemoveReference drops this adapter's
            // hold on the chunk, so the list the listener receives does not depend on the chunk
            // after the release.
            oldListener.PriceUpdate(CreateObsoleteData(ticks));
            ticks.RemoveReference();
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as TradesSubscriberAdapter);
        }

        public bool Equals(TradesSubscriberAdapter other)
        {
            // If parameter is null, return false.
            if (ReferenceEquals(other, null))
                return false;

            // Object.Equals returns true for two nulls and otherwise defers to the listener's own
            // Equals, which is reference identity unless the listener overrides it.
            return Object.Equals(oldListener, other.oldListener);
        }

        public override int GetHashCode()
        {
            if (oldListener == null) return 0;
            return oldListener.GetHashCode();
        }

        public static bool operator ==(TradesSubscriberAdapter x, TradesSubscriberAdapter y)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(x, y))
                return true;

            // If one is null, but not both, return false.
            if (((object)x == null) || ((object)y == null))
                return false;

            // Same rule as Equals, so the operators and the Equals methods agree.
            return Object.Equals(x.oldListener, y.oldListener);
        }

        public static bool operator !=(TradesSubscriberAdapter x, TradesSubscriberAdapter y)
        {
            return !(x == y);
        }

        private List<Trade> CreateObsoleteData(ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks)
        {
            // The capacity is preset to the chunk length so that AddRange, which enumerates the
            // chunk, does not have to grow the list.
            List<Trade> list = new List<Trade>(ticks.Length);
            list.AddRange(ticks);
            return list;
        }
        
    }

    public class DomSubscriberAdapter : IDomSnapshoptSubscriber, IEquatable<DomSubscriberAdapter>
    {
        readonly IBidAskSubscriber oldListener;

        public DomSubscriberAdapter(IBidAskSubscriber oldListener)
        {
            if (oldListener == null) throw new ArgumentNullException("oldListener");
            this.oldListener = oldListener;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DomSubscriberAdapter);
        }

        public bool Equals(DomSubscriberAdapter other)
        {
            // If parameter is null, return false.
            if (ReferenceEquals(other, null))
                return false;

            return Object.Equals(oldListener, other.oldListener);
        }

        public override int GetHashCode()
        {
            if (oldListener == null) return 0;
            return oldListener.GetHashCode();
        }
        public void UpdateSnapshot(DomSnapshot snapshot)
        {
            // As with trades, the conversion finishes before RemoveReference is called.
            oldListener.updateBidask(CreateObsoleteSnapshot(snapshot));
            snapshot.RemoveReference();
        }

        public static bool operator ==(DomSubscriberAdapter x, DomSubscriberAdapter y)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(x, y))
                return true;

            // If one is null, but not both, return false.
            if (((object)x == null) || ((object)y == null))
                return false;

            return Object.Equals(x.oldListener, y.oldListener);
        }

        public static bool operator !=(DomSubscriberAdapter x, DomSubscriberAdapter y)
        {
            return !(x == y);
        }

        private BidaskSnapshot CreateObsoleteSnapshot(DomSnapshot snapshot)
        {
            // The list capacity is bids plus asks, which is exactly how many entries the two loops
            // add.
            BidaskSnapshot obsoleteSnapshot = new BidaskSnapshot() { exchange = snapshot.Exchange, security = snapshot.Security, snapshot = new List<BidAsk>(snapshot.SortedBids.Length + snapshot.SortedAsks.Length) };
            // Each side is walked from its last index to its first. With 3 bids and 2 asks the
            // list holds bids 2, 1, 0 and then asks 1, 0, with each entry tagged Bid or Ask.
            for (int i = snapshot.SortedBids.Length - 1; i >= 0; i--)
            {
                DomLevel dom = snapshot.SortedBids[i];
                obsoleteSnapshot.snapshot.Add(new BidAsk() { price = dom.Price, volume = dom.Volume, type = OrderType.Bid });
            }
            for (int i = snapshot.SortedAsks.Length - 1; i >= 0; i--)
            {
                DomLevel dom = snapshot.SortedAsks[i];
                obsoleteSnapshot.snapshot.Add(new BidAsk() { price = dom.Price, volume = dom.Volume, type = OrderType.Ask });
            }
            return obsoleteSnapshot;
        }
    }
}
