// Stand-in for Unity's networking (UnityEngine.Networking): the server flag, network ids, spawned
// objects and the byte writer and reader messages travel in. StandIn.Link carries them between
// machines. Not Unity's code.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId => new NetworkInstanceId(gameObject.netId);
    }

    public static class NetworkServer
    {
        // Network id -> object, on every machine.
        internal static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
        static uint nextId = 1000;

        public static bool active { get; internal set; }

        /// <summary>
        /// Unity logs an error and spawns nothing while the server is not active; this stub skips
        /// that check and spawns whatever it is given.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            if (obj.netId == 0)
            {
                obj.netId = nextId++;
            }
            objects[obj.netId] = obj;
            StandIn.Link.Spawned(obj);
        }

        public static void Destroy(GameObject obj)
        {
            StandIn.Link.Destroyed(obj);
            Object.Destroy(obj);
        }
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(byte value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        public void Write(string value) => writer.Write(value);

        /// <summary>
        /// Written as seven-bit groups, low group first, with the top bit set on every byte but the
        /// last, so 300 gives 0xAC 0x02; Unity packs these integers in a different layout.
        /// </summary>
        public void WritePackedUInt32(uint value)
        {
            for (; value >= 0x80; value >>= 7)
            {
                writer.Write((byte)(value | 0x80));
            }
            writer.Write((byte)value);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            reader = new BinaryReader(new MemoryStream(buffer));
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public byte ReadByte() => reader.ReadByte();
        public int ReadInt32() => reader.ReadInt32();
        public float ReadSingle() => reader.ReadSingle();
        public bool ReadBoolean() => reader.ReadBoolean();
        public string ReadString() => reader.ReadString();

        public uint ReadPackedUInt32()
        {
            uint value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = reader.ReadByte();
                value |= (uint)(b & 0x7F) << shift;
                if (b < 0x80)
                {
                    return value;
                }
            }
        }
    }
}
