/*
 * BepInEx entry point that binds the volume config, loads the asset bundle and then starts each
 * subsystem. A missing bundle stops setup before any content, hooks or audio are registered.
 * OnDestroy shuts down the hooks, the LookingGlass integration and the audio. The network
 * attribute requires every player to run the same mod version.
 */
using BepInEx;
using BepInEx.Configuration;
using IL.RoR2.UI;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using RoR2.Networking;
using SvenMod;
using SvenMod.Modules;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

#pragma warning disable 618
namespace SvenMod
{
    [BepInPlugin(SvenPlugin.MODUID, "Sven", SvenPlugin.MODVERSION)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class SvenPlugin : BaseUnityPlugin
    {
        public const string MODUID = "LORDAFEN.Sven", MODVERSION = "0.2.1";
        public static AssetBundle bundle;
        public static SvenPlugin instance;
        public static ConfigEntry<float> SoundVolume;
        void Awake()
        {
            // Set first, because SvenAudio.Init adds its driver component to this instance's game
            // object.
            instance = this;
            Log.Init(Logger);
            // Uses its own Sven.cfg. The volume defaults to 0.75, is limited to 0 to 1, and is
            // multiplied into every gain by SvenAudio.
            SoundVolume = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "Sven.cfg"), true, Info.Metadata)
                .Bind("Audio", "Volume", 0.75f, new ConfigDescription("Sven weapon and skill sound volume.", new AcceptableValueRange<float>(0f, 1f)));
            // The bundle is expected in an AssetBundles folder beside the plugin's DLL.
            bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "AssetBundles", "sven"));
            if (!bundle)
            {
                Log.Error("Sven asset bundle missing. Reinstall the complete package.");
                return;
            }
            SvenTokens.Init();
            SvenHooks.Init();
            SvenEffects.RegisterNetwork();
            SvenAudio.Init();
            SvenLookingGlass.Init();
            // Content packs come last, after tokens, hooks, network messages and audio are set up.
            new ContentPacks().Initialize();
            Log.Info($"Sven {MODVERSION} initialized; independent content pack loading.");
        }

        void OnDestroy()
        {
            SvenHooks.Shutdown();
            SvenLookingGlass.Shutdown();
            SvenAudio.Shutdown();
        }
    }
}
