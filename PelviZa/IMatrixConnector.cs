/*
 * Declares an empty connector interface, callback signatures for connection state, history bars,
 * order descriptions and order action results, and ConnectionData, which holds the server, port
 * and login credentials.
 */
using PelraTro.Collections;

namespace PelviZa
{
    public interface IMatrixConnector
    {
    }

    public delegate void ConnectionCallbackDelegate(bool isConnected);

    public delegate void HistoryBarsCallback(IBarList bars);

    public delegate void GetOrderDescrCallback(long orderId, string descr);

    public delegate void OrderActionCallback(long id, long markOrderId, bool succeded, string message);

    public class ConnectionData
    {
        public string Server { get; set; }

        public int Port { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }
    }
}
