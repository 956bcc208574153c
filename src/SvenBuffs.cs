/*
 * Creates the mod's buff definitions, named with a Sven prefix and given icons from the asset
 * bundle, and registers them as content. Every field is null until Init runs. Flight is hidden,
 * and EchoCooldown is a gray, non-stacking cooldown buff.
 */
using RoR2;
using UnityEngine;
using SvenMod.Modules;

namespace SvenMod
{
    internal static class SvenBuffs
    {
        internal static BuffDef Strength, Warcry, Shard, Bkb, Flight, EchoReady, EchoCooldown;

        internal static void Init()
        {
            Strength = New("Strength", "buffGodStrength", Color.white);
            Warcry = New("Warcry", "buffWarcry", Color.white);
            Shard = New("Shard", "buffWarcryImmortal", Color.white);
            Bkb = New("BKB", "buffBkb", Color.white);
            Flight = New("Flight", "iconHammer", Color.white);
            Flight.isHidden = true;
            EchoReady = New("EchoReady", "buffEcho", Color.white);
            // Both echo buffs set ignoreGrowthNectar.
            EchoReady.ignoreGrowthNectar = true;
            EchoCooldown = New("EchoCooldown", "buffEchoCooldown", new Color(0.32f, 0.32f, 0.32f, 1f));
            EchoCooldown.isCooldown = true;
            EchoCooldown.canStack = false;
            EchoCooldown.ignoreGrowthNectar = true;
        }

        private static BuffDef New(string name, string icon, Color color)
        {
            return Content.CreateAndAddBuff("Sven" + name, SvenAssets.Icon(icon), color, false, false);
        }

        /// <summary>
        /// Removes all timed stacks before adding one, so reapplying the buff resets its timer
        /// instead of stacking.
        /// </summary>
        internal static void Refresh(CharacterBody body, BuffDef buff, float time)
        {
            body.ClearTimedBuffs(buff);
            body.AddTimedBuff(buff, time);
        }
    }
}
