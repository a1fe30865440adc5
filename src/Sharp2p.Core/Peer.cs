/*
 * Runs a TCP peer node that listens on two ports and dials out. Each socket is wrapped, with SSL
 * when enabled, in a Connection whose background thread deserializes P2PMessage objects and hands
 * them to Peer.Receive. Receive runs the handshake: an incoming Connect is answered with
 * ConnectOk, or with ConnectError once the limit is reached. It forwards query and data messages
 * to abstract handlers that a subclass supplies. The connections list is touched by listener,
 * reader and caller threads, so every access takes a lock on it. MessageBinder limits what
 * incoming bytes may turn into.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Sharp2p.Core.ControlMessage;
using Sharp2p.Core.DataMessage;

#endregion

namespace Sharp2p.Core
{
    /// <summary>
    /// Signature of the Connect, ConnectOk and ConnectError events, which get the raw message
    /// rather than its concrete type.
    /// </summary>
    public delegate void ConnectionHandler(Connection connection, P2PMessage message);

    [Serializable]
    public class P2PMessage
    {
        /// <summary>
        /// Receive stamps its replies with the sending peer's own guid.
        /// </summary>
        public Guid PeerGuid;
    }

    /// <summary>
    /// The address a peer registers with the bootstrap server; ConnectToPeer(PeerInfo) dials only
    /// port1.
    /// </summary>
    [Serializable]
    public class PeerInfo
    {
        public Guid guid;
        public string host;
        public int port1;
        public int port2;
    }

    [Serializable]
    public class PeerList
    {
        /// <summary>
        /// Starts empty and is replaced wholesale by ConnectToBootstrapServer.
        /// </summary>
        public List<PeerInfo> peers = new List<PeerInfo>();
    }

    /// <summary>
    /// Limits deserialization to Guid and List&lt;PeerInfo&gt;, matched by full name with
    /// assemblyName ignored, plus any type of the Peer assembly. Any other name throws
    /// SerializationException, which ends Connection.Read.
    /// </summary>
    public class MessageBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (var type in new[] {typeof(Guid), typeof(List<PeerInfo>)})
            {
                if (type.FullName == typeName)
                {
                    return type;
                }
            }
            // GetType yields null for a name outside this assembly, and the throw expression turns
            // that null into a rejection.
            return typeof(Peer).Assembly.GetType(typeName) ??
                   throw new SerializationException("a message can't hold " + typeName);
        }
    }

    public abstract class Peer
    {
        /// <summary>
        /// A fresh guid per instance, sent in handshake replies and in the bootstrap registration.
        /// </summary>
        public Guid guid = Guid.NewGuid();
        public PeerList peers = new PeerList();
        public event ConnectionHandler Connect;
        public event ConnectionHandler ConnectOk;
        public event ConnectionHandler ConnectError;
        private string host;
        private int port1;
        private int port2;
        private bool useSsl;
        private X509Certificate certificate;
        /// <summary>
        /// Checked only when accepting an incoming Connect; links added on ConnectOk skip the
        /// check.
        /// </summary>
        private int maxConnections;
        /// <summary>
        /// Holds only links that finished the handshake, in either direction.
        /// </summary>
        private List<Connection> connections = new List<Connection>();

        public Peer(string host, int port1, int port2, bool useSsl, X509Certificate certificate, int maxConnections)
        {
            this.host = host;
            this.port1 = port1;
            this.port2 = port2;
            this.useSsl = useSsl;
            this.certificate = certificate;
            this.maxConnections = maxConnections;
        }

        /// <summary>
        /// Opens one listener per port, each served by its own background thread that accepts
        /// forever. Accepted clients are opened in the server role. An I/O or SSL authentication
        /// failure closes just that client and accepting continues.
        /// </summary>
        public void StartListeners()
        {
            foreach (var port in new[] {port1, port2})
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                // listener is declared inside the loop, so each thread closes over its own
                // listener, not the last one.
                new Thread(() =>
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        try
                        {
                            // Open returns once the handshake is done; the new Connection reads on
                            // its own thread while this one goes back to accepting.
                            Open(client, null);
                        }
                        catch (Exception e) when (e is IOException || e is AuthenticationException)
                        {
                            client.Close();
                        }
                    }
                }) {IsBackground = true}.Start();
            }
        }

        /// <summary>
        /// Opens in the client role, with host as the SSL target name, and sends Connect. The link
        /// only joins connections when ConnectOk comes back through Receive. Socket errors reach
        /// the caller.
        /// </summary>
        public void ConnectToPeer(string host, int port)
        {
            Open(new TcpClient(host, port), host).SendMessage(new ControlMessage.Connect {PeerGuid = guid});
        }

        public void ConnectToPeer(PeerInfo peer)
        {
            ConnectToPeer(peer.host, peer.port1);
        }

        /// <summary>
        /// Writes this peer's PeerInfo and reads back the server's PeerList over plain TCP,
        /// whatever useSsl says.
        /// </summary>
        public void ConnectToBootstrapServer(string host, int port)
        {
            using (var client = new TcpClient(host, port))
            {
                var formatter = new BinaryFormatter {Binder = new MessageBinder()};
                formatter.Serialize(client.GetStream(),
                    new PeerInfo {guid = guid, host = this.host, port1 = port1, port2 = port2});
                peers = (PeerList) formatter.Deserialize(client.GetStream());
            }
        }

        /// <summary>
        /// Writes to each linked connection while holding the lock, so a slow write also stalls
        /// handshakes and removals on other threads.
        /// </summary>
        public void SendQuery(Query query)
        {
            lock (connections)
            {
                foreach (var connection in connections)
                {
                    connection.SendMessage(query);
                }
            }
        }

        /// <summary>
        /// Certificate callback for the SslStream in Open; it accepts only when no policy errors
        /// are reported. Subclasses may override it.
        /// </summary>
        public virtual bool CustomServerValidation(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public abstract void OnQuery(Connection connection, P2PMessage message);
        public abstract void OnQueryResponse(Connection connection, P2PMessage message);
        public abstract void OnDataRequest(Connection connection, DataRequest message);
        public abstract void OnDataPackageReceived(Connection connection, DataPackage message);
        public abstract void OnDataPackageAckReceived(Connection connection, DataPackageReceived message);
        public abstract void OnDataPackageError(Connection connection, DataPackageError message);

        /// <summary>
        /// A null targetHost selects the server role. Authentication runs on the calling thread
        /// before the Connection exists, so a failed handshake throws without starting a read
        /// thread.
        /// </summary>
        private Connection Open(TcpClient client, string targetHost)
        {
            Stream stream = client.GetStream();
            if (useSsl)
            {
                // With leaveInnerStreamOpen set to false, disposing the SslStream also closes the
                // socket stream.
                var ssl = new SslStream(stream, false, CustomServerValidation);
                if (targetHost == null)
                {
                    ssl.AuthenticateAsServer(certificate);
                }
                else
                {
                    ssl.AuthenticateAsClient(targetHost);
                }
                stream = ssl;
            }
            return new Connection(this, client, stream);
        }

        /// <summary>
        /// Runs on each connection's read thread, so events and handlers fire off the caller's
        /// thread. Unknown message types fall through with no effect.
        /// </summary>
        internal void Receive(Connection connection, P2PMessage message)
        {
            switch (message)
            {
                case ControlMessage.Connect _:
                    Connect?.Invoke(connection, message);
                    // The count check and the Add share one lock, so two simultaneous Connects
                    // can't both pass the limit. For example, with maxConnections 10 and 10 links
                    // held, the 11th gets ConnectError "it already holds 10 connections".
                    lock (connections)
                    {
                        if (connections.Count >= maxConnections)
                        {
                            connection.SendMessage(new ControlMessage.ConnectError
                            {
                                PeerGuid = guid,
                                ErrorDescription = "it already holds " + maxConnections + " connections"
                            });
                            // Returning skips ConnectOk and leaves the socket open; the requester
                            // closes it on ConnectError.
                            return;
                        }
                        connections.Add(connection);
                    }
                    // Sent after the lock is released, so the write doesn't block other threads
                    // that need the list.
                    connection.SendMessage(new ControlMessage.ConnectOk {PeerGuid = guid});
                    break;
                case ControlMessage.ConnectOk _:
                    lock (connections)
                    {
                        connections.Add(connection);
                    }
                    ConnectOk?.Invoke(connection, message);
                    break;
                case ControlMessage.ConnectError _:
                    ConnectError?.Invoke(connection, message);
                    // Closing the socket makes the pending Deserialize in Connection.Read fail,
                    // which removes and closes this side.
                    connection.Close();
                    break;
                case Query _:
                    OnQuery(connection, message);
                    break;
                case QueryResponse _:
                    OnQueryResponse(connection, message);
                    break;
                case DataRequest m:
                    OnDataRequest(connection, m);
                    break;
                case DataPackage m:
                    OnDataPackageReceived(connection, m);
                    break;
                case DataPackageReceived m:
                    OnDataPackageAckReceived(connection, m);
                    break;
                case DataPackageError m:
                    OnDataPackageError(connection, m);
                    break;
            }
        }

        /// <summary>
        /// Called when a read loop ends; List.Remove leaves the list unchanged for a connection
        /// that never finished the handshake.
        /// </summary>
        internal void Remove(Connection connection)
        {
            lock (connections)
            {
                connections.Remove(connection);
            }
        }
    }

    /// <summary>
    /// Wraps one socket and its stream, which is SSL or plain, and owns the thread reading from it.
    /// </summary>
    public class Connection
    {
        private Peer peer;
        private TcpClient client;
        private Stream stream;

        public Connection(Peer peer, TcpClient client, Stream stream)
        {
            this.peer = peer;
            this.client = client;
            this.stream = stream;
            // The read thread starts inside the constructor, so Receive can run before Open has
            // returned this object.
            new Thread(Read) {IsBackground = true}.Start();
        }

        public void SendMessage(P2PMessage message)
        {
            // The lock on the stream keeps concurrent senders from interleaving serialized bytes;
            // the read thread doesn't take it.
            lock (stream)
            {
                // No binder on the writing side; only reading restricts types.
                new BinaryFormatter().Serialize(stream, message);
            }
        }

        public void Close()
        {
            client.Close();
        }

        public override string ToString()
        {
            return client.Client.RemoteEndPoint.ToString();
        }

        /// <summary>
        /// Loops until deserialization throws, whether from a closed socket, end of stream, a type
        /// the binder rejects or a failed cast. Any exception ends the loop, then the link is
        /// unregistered and its socket closed.
        /// </summary>
        private void Read()
        {
            try
            {
                while (true)
                {
                    peer.Receive(this, (P2PMessage) new BinaryFormatter {Binder = new MessageBinder()}.Deserialize(stream));
                }
            }
            catch (Exception)
            {
            }
            peer.Remove(this);
            Close();
        }
    }
}
