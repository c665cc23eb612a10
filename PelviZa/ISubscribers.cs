/*
 * Declares one-method listener interfaces, one per kind of market data: tick chunks, quotes, DOM
 * snapshots, alerts, messages, trade lists and bid/ask snapshots. Ticks arrive as pooled array
 * chunks, and the others arrive as plain objects or lists.
 */
using System.Collections.Generic;
using PelteTra;
using PelraTro.Model;
using PelraTro.ObjectPool;

namespace PelviZa
{
    public interface ITicksSubscriber
    {
        void OnNewTicks(ConcurrentArraySegment<Trade>.ArrayChunkWrapper ticks);
    }

    public interface IQuotesSubscriber
    {
        void QuoteUpdate(Quote quote);
    }

    public interface IDomSnapshoptSubscriber
    {
        void UpdateSnapshot(DomSnapshot snapshot);
    }

    public interface IAlertsSubscriber
    {
        void AlertUpdate(List<Alert> alerts);
    }

    public interface IMessagesSubscriber
    {
        void MessageReceived(List<SmartMessage> messages);
    }

    public interface ITradesSubscriber
    {
        void PriceUpdate(List<Trade> trades);
    }

    public interface IBidAskSubscriber
    {
        void updateBidask(BidaskSnapshot snapshot);
    }
}
