// Stand-in for the R2API modding library: prefab cloning, language tokens, the stat hook, skins and
// network messages. The host is its own server and client, so a message sent is serialised, read
// back into a new message of its registered type and received in this process.
using System;
using System.Collections.Generic;
using BepInEx;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    /// <summary>R2API as the loader sees it: the plug-in the others depend on.</summary>
    [BepInPlugin("com.bepis.r2api", "R2API", "5.0.0")]
    public sealed class R2APIPlugin : BaseUnityPlugin { }

    public static class PrefabAPI
    {
        /// <summary>A prefab copy of g: no script on it runs until it is instantiated.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject clone = (GameObject)UnityEngine.Object.Clone(g, null, false, true);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language) => Language.Set(language, key, value);
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float armorAdd;
            public float moveSpeedMultAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        /// <summary>Called from the body's stat recalculation: the sum of every handler's additions.</summary>
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public class SkinDefParamsInfo
    {
        public string Name, NameToken;
        public Sprite Icon;
        public GameObject RootObject;
        public CharacterModel.RendererInfo[] RendererInfos;
        public SkinDefParams.GameObjectActivation[] GameObjectActivations;
    }

    public static class Skins
    {
        public static SkinDef CreateNewSkinDef(SkinDefParamsInfo info)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = info.Name;
            skin.nameToken = info.NameToken;
            skin.icon = info.Icon;
            skin.rootObject = info.RootObject;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.rendererInfos = info.RendererInfos ?? new CharacterModel.RendererInfo[0];
            skin.skinDefParams.gameObjectActivations = info.GameObjectActivations ?? new SkinDefParams.GameObjectActivation[0];
            return skin;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility; VersionStrictness = versionStrictness;
        }
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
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
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        private static readonly List<Type> types = new List<Type>();
        /// <summary>Not an R2API member: every message sent, as it went out, for the host to read back.</summary>
        public static readonly List<(NetworkDestination destination, Type type, byte[] bytes)> sent = new List<(NetworkDestination, Type, byte[])>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (types.Contains(typeof(TMessage))) return false;
            types.Add(typeof(TMessage));
            return true;
        }

        /// <summary>Writes the message after its type's index, then receives the bytes here.</summary>
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            int index = types.IndexOf(message.GetType());
            if (index < 0) throw new InvalidOperationException("Message type is not registered: " + message.GetType());
            var writer = new NetworkWriter();
            writer.Write(index);
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            sent.Add((destination, message.GetType(), bytes));
            Receive(bytes);
        }

        /// <summary>What a peer does with the bytes: a new message of the registered type, read and received.</summary>
        public static void Receive(byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            var received = (INetMessage)Activator.CreateInstance(types[reader.ReadInt32()]);
            received.Deserialize(reader);
            received.OnReceived();
        }
    }
}
