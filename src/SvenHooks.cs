/*
 * Installs game hooks for the survivor's buffs. While a body has the Bkb buff, stuns, freezes,
 * Midas freezes and physical forces are dropped before the game applies them, along with any buff
 * that Control classes as crowd control. Stats adds armor and move speed for Warcry or Shard. Hurt
 * stamps the fixed time of the latest damage onto a hurt SvenController. Init and Shutdown attach
 * and detach the same handler set, and the installed flag makes repeated calls do nothing.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace SvenMod;

internal static class SvenHooks
{
    /// <summary>
    /// True while the handlers are attached; it keeps Init and Shutdown from subscribing or
    /// unsubscribing twice.
    /// </summary>
    private static bool installed;

    internal static void Init()
    {
        if (installed)
            return;
        installed = true;
        RecalculateStatsAPI.GetStatCoefficients += Stats;
        GlobalEventManager.onServerDamageDealt += Hurt;
        On.RoR2.SetStateOnHurt.SetStun += Stun;
        On.RoR2.SetStateOnHurt.SetFrozen += Freeze;
        On.RoR2.SetStateOnHurt.SetMidasTouchFrozen += MidasFreeze;
        On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float += TimedBuff;
        On.RoR2.CharacterBody.AddBuff_BuffIndex += Buff;
        On.RoR2.HealthComponent.TakeDamageForce_PhysForceInfo += Force;
    }

    internal static void Shutdown()
    {
        if (!installed)
            return;
        installed = false;
        RecalculateStatsAPI.GetStatCoefficients -= Stats;
        GlobalEventManager.onServerDamageDealt -= Hurt;
        On.RoR2.SetStateOnHurt.SetStun -= Stun;
        On.RoR2.SetStateOnHurt.SetFrozen -= Freeze;
        On.RoR2.SetStateOnHurt.SetMidasTouchFrozen -= MidasFreeze;
        On.RoR2.CharacterBody.AddTimedBuff_BuffDef_float -= TimedBuff;
        On.RoR2.CharacterBody.AddBuff_BuffIndex -= Buff;
        On.RoR2.HealthComponent.TakeDamageForce_PhysForceInfo -= Force;
    }

    /// <summary>
    /// Returns false when the body is missing or the Bkb buff def is not set up.
    /// </summary>
    private static bool Immune(CharacterBody body)
        => body && SvenBuffs.Bkb && body.HasBuff(SvenBuffs.Bkb);

    private static void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        // Warcry takes precedence. A body with both buffs gets +100 armor and +0.5 move speed
        // multiplier, and Shard's +0.3 is not added on top.
        if (SvenBuffs.Warcry && body.HasBuff(SvenBuffs.Warcry))
        {
            args.armorAdd += 100;
            args.moveSpeedMultAdd += 0.5f;
        }
        else if (SvenBuffs.Shard && body.HasBuff(SvenBuffs.Shard))
            args.moveSpeedMultAdd += 0.3f;
    }

    private static void Hurt(DamageReport report)
    {
        // Only damage above zero counts, so a zero-damage hit leaves lastHurt unchanged.
        if (report.victimBody?.GetComponent<SvenController>() is { } sven && report.damageDealt > 0)
            sven.lastHurt = Time.fixedTime;
    }

    private static void Stun(On.RoR2.SetStateOnHurt.orig_SetStun orig, SetStateOnHurt self, float duration)
    {
        // Each of the three SetStateOnHurt hooks calls the original only for a body that is not
        // immune, so an immune body skips the state change entirely.
        if (!Immune(self.GetComponent<CharacterBody>()))
            orig(self, duration);
    }

    private static void Freeze(On.RoR2.SetStateOnHurt.orig_SetFrozen orig, SetStateOnHurt self, float duration)
    {
        if (!Immune(self.GetComponent<CharacterBody>()))
            orig(self, duration);
    }

    private static void MidasFreeze(On.RoR2.SetStateOnHurt.orig_SetMidasTouchFrozen orig, SetStateOnHurt self, float duration)
    {
        if (!Immune(self.GetComponent<CharacterBody>()))
            orig(self, duration);
    }

    private static bool Control(BuffDef buff)
    {
        if (!buff)
            return false;
        // These four buffs count as control whether or not they are flagged as debuffs.
        if (buff == RoR2Content.Buffs.ClayGoo || buff == RoR2Content.Buffs.NullifyStack || buff == RoR2Content.Buffs.Nullified || buff == DLC3Content.Buffs.Jailed)
            return true;
        if (!buff.isDebuff)
            return false;
        // Other buffs count only if they are debuffs whose lowercased name contains slow, cripple,
        // root, frost or freeze, so casing in the name does not matter.
        string name = buff.name.ToLowerInvariant();
        return name.Contains("slow") || name.Contains("cripple") || name.Contains("root") || name.Contains("frost") || name.Contains("freeze");
    }

    private static void Buff(On.RoR2.CharacterBody.orig_AddBuff_BuffIndex orig, CharacterBody body, BuffIndex index)
    {
        // The index is turned into a BuffDef through the catalog. The buff is dropped only when
        // the body is immune and the buff is control, the same rule TimedBuff applies.
        if (!Immune(body) || !Control(BuffCatalog.GetBuffDef(index)))
            orig(body, index);
    }

    private static void TimedBuff(On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float orig, CharacterBody body, BuffDef buff, float duration)
    {
        if (!(Immune(body) && Control(buff)))
            orig(body, buff, duration);
    }

    private static void Force(On.RoR2.HealthComponent.orig_TakeDamageForce_PhysForceInfo orig, HealthComponent self, PhysForceInfo force)
    {
        // Immune bodies ignore every physical force push, not only pushes from control effects.
        if (!Immune(self.body))
            orig(self, force);
    }
}
