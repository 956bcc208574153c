/*
 * Builds definitions for the plug-in's content and records each one in the static lists of
 * ContentPacks, which LoadStaticContentAsync copies into the content pack; anything added after
 * that copy does not reach the pack. The two Create methods make a new ScriptableObject instance,
 * fill its fields from the arguments, add it and return it. The Add methods only append.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SvenMod.Modules
{
    /// <summary>
    /// Creates content definitions and collects them in ContentPacks' lists for the content pack.
    /// </summary>
    internal static class Content
    {
        internal static BuffDef CreateAndAddBuff(string name, Sprite icon, Color color, bool canStack, bool isDebuff)
        {
            BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = icon;
            buff.buffColor = color;
            buff.canStack = canStack;
            buff.isDebuff = isDebuff;
            // Calling this twice with the same name creates two separate defs, and both are added.
            ContentPacks.buffDefs.Add(buff);
            return buff;
        }

        internal static SurvivorDef CreateSurvivor(GameObject bodyPrefab, GameObject displayPrefab, Color color, string prefix, UnlockableDef unlockable, float sortPosition)
        {
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.bodyPrefab = bodyPrefab;
            survivor.displayPrefab = displayPrefab;
            survivor.primaryColor = color;
            // Every "Body" in the prefab name is removed, so "HammerBody" gives "Hammer".
            survivor.cachedName = bodyPrefab.name.Replace("Body", "");
            // Each suffix is appended directly to the prefix, so a prefix of "X_" gives "X_NAME",
            // "X_DESCRIPTION" and so on.
            survivor.displayNameToken = prefix + "NAME";
            survivor.descriptionToken = prefix + "DESCRIPTION";
            survivor.outroFlavorToken = prefix + "OUTRO_FLAVOR";
            survivor.mainEndingEscapeFailureFlavorToken = prefix + "OUTRO_FAILURE";
            survivor.desiredSortPosition = sortPosition;
            survivor.unlockableDef = unlockable;
            ContentPacks.survivorDefs.Add(survivor);
            return survivor;
        }

        internal static void AddCharacterBodyPrefab(GameObject prefab) => ContentPacks.bodyPrefabs.Add(prefab);
        internal static void AddProjectilePrefab(GameObject prefab) => ContentPacks.projectilePrefabs.Add(prefab);
        internal static void AddEntityState(System.Type state) => ContentPacks.entityStates.Add(state);
        internal static void AddSkillDef(SkillDef skill) => ContentPacks.skillDefs.Add(skill);
        internal static void AddSkillFamily(SkillFamily family) => ContentPacks.skillFamilies.Add(family);
    }
}
