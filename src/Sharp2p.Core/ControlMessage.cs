/*
 * Declares the serializable control messages for the connect handshake and for queries. Each
 * carries only the sender's PeerGuid from P2PMessage, except ConnectError, which adds a reason
 * text.
 */
#region

using System;

#endregion

namespace Sharp2p.Core.ControlMessage
{
    [Serializable]
    public class Connect : P2PMessage
    {
    }

    [Serializable]
    public class ConnectOk : P2PMessage
    {
    }

    [Serializable]
    public class ConnectError : P2PMessage
    {
        public string ErrorDescription;
    }

    [Serializable]
    public class Query : P2PMessage
    {
        public Query(Guid peerGuid)
        {
            PeerGuid = peerGuid;
        }

        /// <summary>
        /// The response is stamped with the guid passed in, not with this Query's own PeerGuid.
        /// </summary>
        public QueryResponse CreateResponse(Guid peerGuid)
        {
            return new QueryResponse {PeerGuid = peerGuid};
        }
    }

    [Serializable]
    public class QueryResponse : P2PMessage
    {
    }
}
