// Stand-in for the Unity engine's networking (UnityEngine.Networking) and UnityEvent. This process is
// the host: its own server and client. Spawned objects get net ids that both sides find them by;
// NetworkWriter and NetworkReader write and read real little-endian bytes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        [SerializeField] private uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private NetworkInstanceId m_NetId;
        public NetworkInstanceId netId => m_NetId;
        /// <summary>The host runs every object it spawns, so it has authority over all of them.</summary>
        public bool hasAuthority => NetworkServer.active || NetworkClient.active;
        internal void Assign(uint id) => m_NetId = new NetworkInstanceId(id);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is NetworkIdentity id && id ? id.netId : default;
        public bool hasAuthority => GetComponent<NetworkIdentity>() is NetworkIdentity id && id && id.hasAuthority;
    }

    public static class NetworkServer
    {
        private static readonly Dictionary<NetworkInstanceId, GameObject> spawned = new Dictionary<NetworkInstanceId, GameObject>();
        private static uint nextId;
        /// <summary>True on the server. The host is a server by default; a test may turn it off to act as a client.</summary>
        public static bool active { get; set; } = true;

        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            // An object with no NetworkIdentity is skipped silently, and spawning goes ahead even
            // while NetworkServer.active is false. Unity's networking logs an error and spawns
            // nothing in both cases.
            if (!identity) return;
            identity.Assign(++nextId);
            spawned[identity.netId] = obj;
        }
        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            spawned.TryGetValue(netId, out GameObject obj) && obj ? obj : null;
        public static void Destroy(GameObject obj)
        {
            if (obj && obj.GetComponent<NetworkIdentity>() is NetworkIdentity identity && identity) spawned.Remove(identity.netId);
            Object.Destroy(obj);
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; } = true;
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(byte value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        /// <summary>
        /// The id is written as four fixed bytes here. Unity's writer packs it into one to five
        /// bytes, so this byte layout differs from the engine's.
        /// </summary>
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public byte ReadByte() => reader.ReadByte();
        public bool ReadBoolean() => reader.ReadBoolean();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public float ReadSingle() => reader.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}
