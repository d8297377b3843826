// Stand-in for the network library (Unity.Netcode): named messages between peers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

// Every delivery is reliable and in order here: it all rides one TCP connection per peer.
public enum NetworkDelivery { ReliableSequenced }

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    readonly NetworkManager _nm;
    readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

    internal CustomMessagingManager(NetworkManager nm) => _nm = nm;

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

    // Not inlined, so a test can watch what is sent (tests/JoinTests.cs patches it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
        NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
        _nm.SendNamed(this, messageName, clientId, messageStream.ToArray());

    // A name nobody registered is dropped, as the real library does.
    internal void Handle(string name, ulong sender, byte[] payload)
    {
        if (!_handlers.TryGetValue(name, out var handler)) return;
        try { handler(sender, new FastBufferReader(payload, Allocator.Temp)); }
        catch (Exception e) { Debug.LogError($"Named message {name} from {sender}: {e}"); }
    }
}
