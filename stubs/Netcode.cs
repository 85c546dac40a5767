// Stand-in for Netcode for GameObjects (Unity.Netcode). The process is the host: server and local
// client (id 0) at once, so an RPC method runs its body directly, as before the netcode patcher
// rewrites it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum RpcDelivery { Reliable, Unreliable }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { public RpcDelivery Delivery = RpcDelivery.Reliable; }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }
        public readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public bool IsServer => true;

        void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab) => NetworkPrefabs.Add(prefab);
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong nextId;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool DestroyWithScene { get; set; }
        public bool IsOwner => OwnerClientId == 0;

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = ++nextId;
            IsSpawned = true;
            DestroyWithScene = destroyWithScene;
        }

        /// <summary>
        /// Ownership changes at once on any call; in Netcode only the server may change it, and
        /// only for a spawned object.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => true;
        public bool IsOwner => NetworkObject == null || NetworkObject.IsOwner;
    }

    public struct NetworkObjectReference
    {
        readonly NetworkObject networkObject;

        /// <summary>
        /// Only null is refused here; Netcode also throws when the object is not spawned, so a
        /// reference to an unspawned object that works in this stub fails in the game.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) =>
            this.networkObject = networkObject ?? throw new ArgumentNullException(nameof(networkObject));

        public NetworkObjectReference(GameObject gameObject) : this(gameObject.GetComponent<NetworkObject>()) { }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = this.networkObject ? this.networkObject : null;
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
    }

    public struct NetworkBehaviourReference
    {
        readonly NetworkBehaviour networkBehaviour;

        public NetworkBehaviourReference(NetworkBehaviour networkBehaviour) =>
            this.networkBehaviour = networkBehaviour ?? throw new ArgumentNullException(nameof(networkBehaviour));

        public bool TryGet<T>(out T networkBehaviour) where T : NetworkBehaviour
        {
            networkBehaviour = this.networkBehaviour ? this.networkBehaviour as T : null;
            return networkBehaviour != null;
        }

        public static implicit operator NetworkBehaviourReference(NetworkBehaviour networkBehaviour) => new NetworkBehaviourReference(networkBehaviour);
    }
}
