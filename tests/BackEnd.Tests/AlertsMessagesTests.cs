/*
 * Two end-to-end tests run a connected TestConnector against an in-process TradingServer. The
 * first adds price alerts, pushes quotes, and checks which alerts fire, how they are listed and
 * when subscribers receive them. The second posts channel messages and checks live delivery,
 * history queries and unsubscription. Each step issues calls and then pumps queued events through
 * WaitFor or Drain before asserting, so results appear only after that pumping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using jelly;
using PelteTra;
using Xunit;

namespace BackEnd.Tests
{
    public class AlertsMessagesTests
    {
        [Fact]
        public void AQuoteThatCrossesAnAlertFiresIt()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var listener = new Listener();
            connector.SubscribeAlerts(listener);
            connector.SubscribeQuotes("EQ", "SBER", listener);
            // The portfolio result message is the new alert number, so the two PF-00001 alerts
            // report 1 and 2. The unknown PF-00009 comes back with an empty portfolio part and the
            // server's not-found text.
            connector.AddAlert("PF-00001", "EQ", "SBER", 0, Alert.AlertField.ST_ALERT_FIELD_LAST, Alert.AlertCondition.ST_ALERT_COND_RAISE, 260, 1, Alert.AlertFlags.ST_ALERT_ITTRADE, "", "", "", "");
            connector.AddAlert("PF-00001", "EQ", "SBER", 0, Alert.AlertField.ST_ALERT_FIELD_BID, Alert.AlertCondition.ST_ALERT_COND_FALL, 240, 1, Alert.AlertFlags.ST_ALERT_ITTRADE, "", "", "", "");
            connector.AddAlert("PF-00009", "EQ", "SBER", 0, Alert.AlertField.ST_ALERT_FIELD_LAST, Alert.AlertCondition.ST_ALERT_COND_RAISE, 1, 1, Alert.AlertFlags.ST_ALERT_ITTRADE, "", "", "", "");
            connector.WaitFor(() => connector.PortfolioResults.Count == 3);
            Assert.Equal(new[] { "PF-00001|1", "PF-00001|2", "|Портфель не найден: PF-00009" }, connector.PortfolioResults);
            Assert.True(connector.IsSubscribedAlerts(listener));

            // The first quote crosses nothing: last 255 is below alert 1's 260, and bid 250 stays
            // above alert 2's 240. The second quote drops bid to 239, at or below 240, so only
            // alert 2 fires and records 239 as fired_value; last 245 still misses 260.
            server.PublishQuote(World.Quote("SBER", 250, 251, 255));
            server.PublishQuote(World.Quote("SBER", 239, 240, 245));
            connector.WaitFor(() => listener.Alerts.Count > 0);
            var fired = listener.Alerts.Single();
            Assert.Equal(2, fired.alertno);
            Assert.Equal(Alert.AlertStatus.ST_ALERT_FIRE_STATUS, fired.status);
            Assert.Equal(239, fired.fired_value);

            var all = new List<Alert>();
            connector.RemoveAlert("PF-00001", 1);
            // Listing with 0 returns both alerts in order: alert 1, now cancelled by the removal,
            // and alert 2, still fired. The removal also reports alert number 1 as a portfolio
            // result.
            connector.GetAlerts(0, all.AddRange);
            connector.WaitFor(() => all.Count > 0);
            Assert.Equal(new[] { "ST_ALERT_CANCEL_STATUS", "ST_ALERT_FIRE_STATUS" }, all.Select(a => a.status.ToString()));
            Assert.Equal("PF-00001|1", connector.PortfolioResults.Last());

            connector.UnsubscribeAlerts(listener);
            connector.AddAlert("PF-00001", "EQ", "SBER", 0, Alert.AlertField.ST_ALERT_FIELD_ASK, Alert.AlertCondition.ST_ALERT_COND_RAISE, 300, 1, Alert.AlertFlags.ST_ALERT_ITTRADE, "", "", "", "");
            // Ask 301 reaches the new alert's 300, yet the unsubscribed listener must stay at its
            // single earlier alert. Drain is used because nothing is expected to arrive that could
            // be waited for.
            server.PublishQuote(World.Quote("SBER", 300, 301, 300));
            connector.Drain();
            Assert.Single(listener.Alerts);
            Assert.False(connector.IsSubscribedAlerts(listener));
        }

        [Fact]
        public void MessagesReachTheirChannelOnly()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            var news = new Listener();
            var other = new Listener();
            connector.SubscribeMessages("news", news);
            connector.SubscribeMessages("other", other);
            server.PostMessage("news", new SmartMessage { title = "one", datetime = new DateTime(2026, 1, 1) });
            server.PostMessage("other", new SmartMessage { title = "two", datetime = new DateTime(2026, 1, 2) });
            server.PostMessage("news", new SmartMessage { title = "three", datetime = new DateTime(2026, 1, 3) });
            connector.WaitFor(() => news.Messages.Count == 2 && other.Messages.Count == 1);
            Assert.Equal(new[] { "one", "three" }, news.Messages.Select(m => m.title));

            var history = new List<SmartMessage>();
            var calls = 0;
            // Only the third message's time falls inside this window, so history holds just that
            // one. The empty-channel query and the null-callback query must add no calls, which
            // leaves calls at 1 after Drain.
            connector.GetMessages("news", new DateTime(2026, 1, 2), new DateTime(2026, 1, 4), (channel, messages) => { calls++; history.AddRange(messages); });
            connector.GetMessages("", DateTime.MinValue, DateTime.MaxValue, (channel, messages) => calls++);
            connector.GetMessages("news", DateTime.MinValue, DateTime.MaxValue, null);
            connector.WaitFor(() => calls > 0);
            connector.Drain();
            Assert.Equal(1, calls);
            Assert.Equal(new[] { "three" }, history.Select(m => m.title));

            connector.UnsubscribeMessages("news", news);
            connector.UnsubscribeAllMessages(other);
            // These messages carry default timestamps. After both styles of unsubscription neither
            // listener gains any, so the counts stay at 2 and 1.
            server.PostMessage("news", new SmartMessage { title = "four" });
            server.PostMessage("other", new SmartMessage { title = "five" });
            connector.Drain();
            Assert.Equal(2, news.Messages.Count);
            Assert.Single(other.Messages);
        }
    }
}
