// Stand-in for Unity.Netcode. This process is the host and stands in for every client, so it is
// both server and owner, and an Rpc is a plain direct call.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => true;
        public bool IsOwner => true;
        /// <summary>The client the object is handed to; this host still runs it.</summary>
        public ulong OwnerClientId { get; internal set; }
        public virtual void OnDestroy() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
