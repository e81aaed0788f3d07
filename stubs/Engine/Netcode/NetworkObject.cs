// Stand-in for Netcode's NetworkObject and NetworkSpawnManager: a networked object's id and owner,
// and the table of spawned objects by id.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkSpawnManager
{
    public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
}

public class NetworkObject : MonoBehaviour
{
    // Both set by the stand-in game (or by Spawn).
    public ulong NetworkObjectId { get; set; }
    public ulong OwnerClientId { get; set; }

    // Stand-in: registers the object under id in SpawnManager.SpawnedObjects, owned by owner.
    public void Spawn(ulong id, ulong owner)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null) throw new System.InvalidOperationException("There is no NetworkManager to spawn in.");
        NetworkObjectId = id;
        OwnerClientId = owner;
        manager.SpawnManager.SpawnedObjects[id] = this;
    }

    private void OnDestroy()
    {
        var manager = NetworkManager.Singleton;
        if (manager is not null && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out var spawned)
            && ReferenceEquals(spawned, this))
            manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
    }
}
