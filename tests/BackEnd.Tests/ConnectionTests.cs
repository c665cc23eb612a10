/*
 * Connection lifecycle tests cover a successful logon that loads symbols, exchanges and accounts,
 * failure by bad password and by unresolvable host, a clean disconnect, argument checks, and
 * session logging filtered by level. Most tests use TestConnector, whose WaitFor pumps queued
 * events. The first test uses a bare MatrixConnector and only sleeps while polling, yet its
 * ConnectionState report still arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using jelly;
using PelteTra;
using PelviZa;
using Xunit;

namespace BackEnd.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectLoadsReferenceDataAndAccounts()
        {
            ConnectionData data;
            World.Server(out data);
            var connector = new MatrixConnector(100, 10);
            var states = new List<bool>();
            connector.ConnectionState += states.Add;
            connector.InitializeConnection("tests");
            connector.Connect(data);
            // Polls up to 200 times at 10 ms, about two seconds, until the first ConnectionState
            // report arrives.
            for (int i = 0; i < 200 && states.Count == 0; i++)
                Thread.Sleep(10);

            Assert.Equal(new[] { true }, states);
            Assert.Equal(3, connector.GetSymbolsCount());
            // Ordinal ordering puts GAZP before SBER ('G' < 'S'), and SBER before Si because
            // uppercase 'B' sorts below lowercase 'i'.
            Assert.Equal(new[] { "GAZP", "SBER", "Si" }, connector.GetSymbols().Select(s => s.code).OrderBy(c => c, StringComparer.Ordinal));
            Assert.True(connector.GetSymbol("SBER").IsStock());
            // Lot size 10 comes from the server's SBER lot_size. GetMatrixSymbol(102) must return
            // the very instance found by code, matching GAZP's matrixid.
            Assert.Equal(10, connector.GetSymbol("SBER").GetRealLotSize());
            Assert.True(connector.GetSymbol("GAZP").IsBond());
            Assert.Same(connector.GetSymbol("GAZP"), connector.GetMatrixSymbol(102));
            Assert.True(connector.Matrix);
            Assert.Equal("Stocks", connector.GetExchanges().Single().description);
            Assert.True(connector.IsAllowed("EQ"));
            // The user is allowed only EQ and FOB, so the futures exchange RTS_FUT is refused.
            Assert.False(connector.IsAllowed("RTS_FUT"));
            Assert.Equal(new[] { "PF-00001", "PF-00002" }, connector.GetAccounts().Select(a => a.portfolio));
            Assert.Equal("2", connector.GetAccount("PF-00002").no);
            Assert.Null(connector.GetAccount("PF-99999"));
            // Both accounts name PF-00001 as edpId, but the slave list for PF-00001 holds only
            // PF-00002, not the master itself.
            Assert.Equal(new[] { "PF-00002" }, connector.GetEDPSlaves("PF-00001").Select(a => a.portfolio));
            Assert.True(Math.Abs((connector.ServerTime - DateTime.Now).TotalMinutes) < 1);
            Assert.Equal("3.1", connector.GetInfo(true).tsVersion);
        }

        [Fact]
        public void WrongPasswordFailsOnceWithTheServersReason()
        {
            ConnectionData data;
            World.Server(out data);
            data.Password = "wrong";
            var connector = new TestConnector();
            // With a bad password, ConnectionState reports a single false, and the one error
            // carries code -1002 with the UNAUTHORIZED text. CanConnect stays false afterwards.
            connector.Connect(data);
            connector.WaitFor(() => connector.States.Count > 0);

            Assert.Equal(new[] { false }, connector.States);
            string text = ConnectionStatus.getErrorText(ConnectionStatus.ErrorCode.UNAUTHORIZED);
            Assert.Equal("Ошибка соединения: -1002 " + text, connector.Errors.Single());
            Assert.Equal(text, connector.GetErrorText());
            Assert.False(connector.CanConnect());
        }

        [Fact]
        public void NoServerThereIsLookupFailed()
        {
            var connector = new TestConnector();
            connector.Connect(new ConnectionData { Server = "nowhere", Port = 1, Login = "trader", Password = "secret" });
            connector.WaitFor(() => connector.States.Count > 0);

            Assert.Equal(ConnectionStatus.ErrorCode.LOOKUP_FAILED, connector.Inner.Status.errorCode);
            Assert.Single(connector.Errors);
            // Unlike the authorization failure, a lookup failure leaves CanConnect true.
            Assert.True(connector.CanConnect());
        }

        [Fact]
        public void DisconnectIsNoErrorAndNoReconnect()
        {
            TradingServer server;
            var connector = World.Connected(out server);
            connector.Disconnect();

            // A requested Disconnect reports false without any OnConnectionError entry and leaves
            // an error text that is blank once trimmed. The inner connection then rejects
            // subscriptions with JellyException.
            Assert.Equal(new[] { true, false }, connector.States);
            Assert.Empty(connector.Errors);
            Assert.Equal("", connector.GetErrorText().Trim());
            Assert.False(connector.CanConnect());
            Assert.Throws<JellyException>(() => connector.Inner.subscribeQuotes("EQ", "SBER"));
        }

        [Fact]
        public void ConnectNeedsServerLoginAndPassword()
        {
            var connector = new TestConnector();
            // Validation happens inside Connect itself: a whitespace server, an empty login or a
            // null password each throw ArgumentException at once.
            Assert.Throws<ArgumentException>(() => connector.Connect(new ConnectionData { Server = " ", Login = "a", Password = "b" }));
            Assert.Throws<ArgumentException>(() => connector.Connect(new ConnectionData { Server = "a", Login = "", Password = "b" }));
            Assert.Throws<ArgumentException>(() => connector.Connect(new ConnectionData { Server = "a", Login = "b", Password = null }));
        }

        [Fact]
        public void SessionLogReachesTheLogEventAtTheGivenLevel()
        {
            ConnectionData data;
            World.Server(out data);
            var lines = new List<string>();
            // Both connectors log in to the same server, but only the LOG_INFO one emits the logon
            // line, so exactly one entry reaches the shared list. Its prefix is the name passed to
            // InitializeConnectionInner.
            foreach (var level in new[] { Connection.eLogLevel.LOG_INFO, Connection.eLogLevel.LOG_FATAL })
            {
                var connector = new TestConnector(Connection.eFlags.FLAGS_CLEAR, level);
                connector.Inner.jellyLogEvent += lines.Add;
                connector.Connect(data);
                connector.WaitFor(() => connector.Connected);
            }

            Assert.Equal(new[] { "tests: logon trader to localhost:" + data.Port }, lines);
        }
    }
}
