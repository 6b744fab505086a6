/*
 * Layers three socket callback contracts: the base reports a received box with a flag for normal
 * reception, the second adds receiving and flushed notifications, and the third adds an Enabled
 * query.
 */
using System;
using System.Net.Sockets;

namespace lanlaNix.LocalServer.Replication
{
    public interface IBoxRecycler : IDisposable
    {
        void OnReceived(Socket socket, BoxData outBox, bool normal);
    }

    public interface IBoxRecycler2 : IBoxRecycler
    {
        void OnReceiving(Socket socket);
        void OnFlushed(Socket socket);
    }

    public interface IBoxRecycler3 : IBoxRecycler2
    {
        bool Enabled();
    }
}
