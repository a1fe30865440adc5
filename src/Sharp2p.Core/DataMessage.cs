/*
 * Declares the serializable data messages that Peer.Receive routes to its abstract data handlers;
 * none adds fields to P2PMessage.
 */
#region

using System;

#endregion

namespace Sharp2p.Core.DataMessage
{
    [Serializable]
    public class DataRequest : P2PMessage
    {
    }

    [Serializable]
    public class DataPackage : P2PMessage
    {
    }

    [Serializable]
    public class DataPackageReceived : P2PMessage
    {
    }

    [Serializable]
    public class DataPackageError : P2PMessage
    {
    }
}
