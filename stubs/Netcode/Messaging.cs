// Stand-in for the networking library (Unity.Netcode): NetworkDelivery and the named messages of
// CustomMessagingManager. Every delivery kind goes over the same TCP connection, so all are
// reliable and ordered here.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>
    /// Named messages of one session (each StartHost/StartClient makes a new instance). Handlers
    /// run only on the main thread, from NetworkManager.Pump, each with a fresh reader. Names
    /// starting with "__netcode_" are the stand-in's own and never reach handlers.
    /// </summary>
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { _manager = manager; }

        /// <summary>Registers the handler for a name, replacing any earlier one.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) =>
            _handlers[name ?? throw new ArgumentNullException(nameof(name))] = callback;

        /// <summary>
        /// A client may only send to the server (ServerClientId); the host may send to any
        /// connected client, or to its own id 0, which queues the message for its own next Pump.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.SendNamed(this, messageName, clientId, Payload(messageStream));

        /// <summary>
        /// On the host: to every connected client, and queued for the host's own handler too
        /// (sender 0). On a client: to the server only (there is no relay to other clients).
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.SendNamedToAll(this, messageName, Payload(messageStream));

        private static byte[] Payload(FastBufferWriter writer) =>
            (writer ?? throw new ArgumentNullException(nameof(writer))).ToArray();

        /// <summary>Runs the handler for a message; a name without a handler is dropped.</summary>
        internal void Dispatch(string name, ulong senderClientId, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler) && handler != null)
                handler(senderClientId, new FastBufferReader(payload));
        }
    }
}
