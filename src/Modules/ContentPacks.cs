/*
 * Supplies the plug-in's content to the game as a content pack provider. Initialize subscribes to
 * ContentManager's provider collection. When the game asks, LoadStaticContentAsync runs the
 * content initializers, which fill the shared static lists, and then copies each list into
 * contentPack. GenerateContentPackAsync later copies that pack to the game's output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace SvenMod.Modules
{
    /// <summary>
    /// The plug-in's own content pack. Its static loading builds the buffs, the hammer, the survivor
    /// and the blink effect, then hands everything the lists collected to the pack.
    /// </summary>
    internal class ContentPacks : IContentPackProvider
    {
        internal ContentPack contentPack = new ContentPack();
        public string identifier => SvenPlugin.MODUID;

        /// <summary>
        /// These lists are filled by Content and by the initializers; only what they hold when
        /// LoadStaticContentAsync copies them reaches the pack.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();
        public static List<SkillDef> skillDefs = new List<SkillDef>();
        public static List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static List<Type> entityStates = new List<Type>();
        public static List<GameObject> projectilePrefabs = new List<GameObject>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        public void Initialize()
        {
            // Nothing is provided until this runs, and it has to run before the game collects
            // providers.
            ContentManager.collectContentPackProviders += AddContentPackProvider;
        }

        private void AddContentPackProvider(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // The initializers run first because they fill the lists the following lines copy.
            SvenBuffs.Init();
            SvenProjectiles.Init(AddressablesUtil.Load<GameObject>("RoR2/Base/Engi/EngiHarpoon.prefab"));
            SvenSurvivor.Init();
            SvenBlinkEffects.Initialize(AddressablesUtil.Load<GameObject>("RoR2/Base/Huntress/HuntressBlinkEffect.prefab"),
                AddressablesUtil.Load<Material>("RoR2/Base/Huntress/matHuntressFlashBright.mat"),
                AddressablesUtil.Load<Material>("RoR2/Base/Huntress/matHuntressFlashExpanded.mat"));

            // Each list is copied as an array, so later changes to a list do not change the pack.
            contentPack.identifier = identifier;
            contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
            contentPack.buffDefs.Add(buffDefs.ToArray());
            contentPack.skillDefs.Add(skillDefs.ToArray());
            contentPack.skillFamilies.Add(skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(entityStates.ToArray());
            contentPack.projectilePrefabs.Add(projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(survivorDefs.ToArray());
            // Progress is reported as complete at once, and each method finishes in a single step
            // because all of its work is synchronous.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Copies the pack built during static loading into the game's output.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
