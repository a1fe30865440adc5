// Stands in for Sharp2p's bootstrap server, which can't be had here: it keeps the list of
// the peers that registered, and answers each registration with the whole list.

#region

using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using Sharp2p.Core;

#endregion

namespace BootstrapServer
{
    public static class Program
    {
        public static void Main()
        {
            var list = new PeerList();
            var listener = new TcpListener(IPAddress.Loopback, 10000);
            listener.Start();
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var formatter = new BinaryFormatter {Binder = new MessageBinder()};
                    var entry = (PeerInfo) formatter.Deserialize(client.GetStream());
                    list.peers.RemoveAll(peer => peer.guid == entry.guid);
                    list.peers.Add(entry);
                    formatter.Serialize(client.GetStream(), list);
                }
            }
        }
    }
}
