// Stand-in for Netcode's NetworkBehaviour: a component that reads its NetworkObject's id and owner
// and the NetworkManager's role.
using UnityEngine;

namespace Unity.Netcode;

public abstract class NetworkBehaviour : MonoBehaviour
{
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject is var o && o != null ? o.NetworkObjectId : 0;
    public ulong OwnerClientId => NetworkObject is var o && o != null ? o.OwnerClientId : 0;

    public bool IsOwner
    {
        get
        {
            var manager = NetworkManager;
            var networkObject = NetworkObject;
            return manager != null && networkObject != null && networkObject.OwnerClientId == manager.LocalClientId;
        }
    }

    public bool IsServer => NetworkManager is var m && m != null && m.IsServer;
}
