// Stand-in for the network library (Unity.Netcode): network objects, behaviours, references and the prefab list.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkObject : MonoBehaviour
{
    // Prefab identity shared by every peer; set on the prefab (by reflection) and copied into its instances.
    uint GlobalObjectIdHash;
    internal uint PrefabHash => GlobalObjectIdHash;

    // Spawn state is per instance: [NonSerialized] keeps Object.Instantiate from copying it off a prefab.
    [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
    [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
    [field: NonSerialized] public bool IsSpawned { get; internal set; }
    public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
    public bool AutoObjectParentSync = true;
    public bool DontDestroyWithOwner;

    static NetworkManager Host(string what)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) throw new InvalidOperationException($"Only the host can {what} network objects.");
        return nm;
    }

    public void Spawn(bool destroyWithScene = false)
    {
        var nm = Host("spawn");
        if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned.");
        nm.SpawnOnHost(this);
    }

    public void Despawn(bool destroy = true)
    {
        var nm = Host("despawn");
        if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
        nm.DespawnOnHost(this, destroy);
    }

    public void ChangeOwnership(ulong newOwnerClientId)
    {
        var nm = Host("change the owner of");
        if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
        nm.ChangeOwnerOnHost(this, newOwnerClientId);
    }

    // Destroyed while spawned: it leaves the table, and from the host every client drops its copy too.
    void OnDestroy()
    {
        if (!IsSpawned) return;
        IsSpawned = false;
        var nm = NetworkManager.Singleton;
        if (nm != null) nm.Destroyed(this);
    }

    internal void Raise(bool spawn)
    {
        foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
        {
            try { if (spawn) b.OnNetworkSpawn(); else b.OnNetworkDespawn(); }
            catch (Exception e) { Debug.LogError($"{b.GetType().Name}.{(spawn ? "OnNetworkSpawn" : "OnNetworkDespawn")} on {name}: {e}"); }
        }
    }
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    [NonSerialized] NetworkObject _no;

    // The nearest NetworkObject on this object or above it.
    public NetworkObject NetworkObject
    {
        get
        {
            for (var t = transform; _no == null && t != null; t = t.parent) _no = t.GetComponent<NetworkObject>();
            return _no;
        }
    }

    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
    public virtual void OnDestroy() { }
}

// Names a spawned object by its id, so it can travel in a message and be looked up on the far side.
public struct NetworkObjectReference
{
    public ulong NetworkObjectId { get; set; }

    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException($"{networkObject.name} is not spawned.", nameof(networkObject));
        NetworkObjectId = networkObject.NetworkObjectId;
    }

    public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
    {
        var nm = networkManager != null ? networkManager : NetworkManager.Singleton;
        if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null)
            return true;
        networkObject = null;
        return false;
    }

    public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
}

public class NetworkSpawnManager
{
    public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
}

public class NetworkConfig
{
    public NetworkPrefabs Prefabs = new();
}

public class NetworkPrefabs
{
    public List<NetworkPrefab> Prefabs = new();
}

public class NetworkPrefab
{
    public GameObject Prefab;
}
