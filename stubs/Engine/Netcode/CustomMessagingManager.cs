// Stand-in for Netcode's CustomMessagingManager: named message handlers, and sending named messages.
using System;
using System.Collections.Generic;

namespace Unity.Netcode;

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager manager;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

    // Replaces a handler already registered under the name.
    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    /// <summary>
    /// The networkDelivery argument is ignored in this stub, unlike Netcode, which sends with the
    /// chosen delivery; every message simply goes to manager.SendNamed.
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
                                 NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        manager.SendNamed(messageName, clientId, messageStream.ToArray());

    public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream,
                                 NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        var payload = messageStream.ToArray();
        foreach (var clientId in clientIds) manager.SendNamed(messageName, clientId, payload);
    }

    // Main thread: hands a received message to its handler.
    internal void Deliver(string name, ulong sender, byte[] payload)
    {
        if (!handlers.TryGetValue(name, out var handler))
        {
            NetworkManager.Log($"No handler for named message {name} from {sender}; dropped.");
            return;
        }
        try { handler(sender, new FastBufferReader(payload)); }
        catch (Exception e) { NetworkManager.Log($"Handler of named message {name} from {sender} threw: {e}"); }
    }
}
