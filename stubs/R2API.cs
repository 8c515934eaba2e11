// Stand-in for R2API (R2API, R2API.Utils, R2API.Networking, R2API.Networking.Interfaces): networked
// prefabs, console registration and messages serialized with NetworkWriter, delivered through
// StandIn.Link and, on the host, locally too. Not R2API's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        public static GameObject CreateEmptyPrefab(string name)
        {
            return StandIn.Content.Prefab(name);
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        EveryoneNeedSameModVersion
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, so nothing checks that joined players have the
        /// mod. R2API reads this attribute to require the mod on every machine.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
        }
    }

    public static class CommandHelper
    {
        // Registers the calling assembly's [ConCommand] methods with the console.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddToConsoleWhenReady()
        {
            RoR2.Console.instance.Register(Assembly.GetCallingAssembly());
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        internal static readonly Dictionary<int, Type> types = new Dictionary<int, Type>();

        public static bool RegisterMessageType<T>() where T : INetMessage, new()
        {
            types[Code(typeof(T))] = typeof(T);
            return true;
        }

        // The same on every machine, unlike string.GetHashCode.
        internal static int Code(Type type)
        {
            int hash = unchecked((int)2166136261);
            foreach (char c in type.FullName)
            {
                hash = unchecked((hash ^ c) * 16777619);
            }
            return hash;
        }

        internal static void Deliver(NetworkReader reader)
        {
            var message = (INetMessage)Activator.CreateInstance(types[reader.ReadInt32()]);
            message.Deserialize(reader);
            message.OnReceived();
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        // The host is a client too, so its own copy is delivered here.
        public static void Send(this INetMessage message, Networking.NetworkDestination destination)
        {
            var writer = new NetworkWriter();
            writer.Write((byte)StandIn.Link.Kind.Message);
            writer.Write(Networking.NetworkingAPI.Code(message.GetType()));
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();

            if (!NetworkServer.active)
            {
                // A joined player's message goes to the host only and runs there, whatever the
                // destination. An R2API host would also pass a message marked for Clients on to
                // the other players.
                StandIn.Link.Send(bytes);
                return;
            }
            if ((destination & Networking.NetworkDestination.Clients) != 0)
            {
                StandIn.Link.Send(bytes);
            }
            StandIn.Link.Handle(bytes);
        }
    }
}
