// Stand-in for the game's generated hook assemblies (On.*, IL.*): the orig_/hook_ delegates and
// events for the six methods the plug-in hooks. The game stand-in calls those methods through the
// chain, so a hook that does not call orig really stops the effect; the hook added last runs first.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class SetStateOnHurt
    {
        public delegate void orig_SetStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetStun(orig_SetStun orig, global::RoR2.SetStateOnHurt self, float duration);
        public delegate void orig_SetFrozen(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetFrozen(orig_SetFrozen orig, global::RoR2.SetStateOnHurt self, float duration);
        public delegate void orig_SetMidasTouchFrozen(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetMidasTouchFrozen(orig_SetMidasTouchFrozen orig, global::RoR2.SetStateOnHurt self, float duration);
        /// <summary>
        /// Hooks are only kept in these lists here; in the game, adding to an On event installs a
        /// MonoMod detour on the method itself.
        /// </summary>
        internal static readonly List<hook_SetStun> stun = new List<hook_SetStun>();
        internal static readonly List<hook_SetFrozen> frozen = new List<hook_SetFrozen>();
        internal static readonly List<hook_SetMidasTouchFrozen> midas = new List<hook_SetMidasTouchFrozen>();
        public static event hook_SetStun SetStun { add => stun.Add(value); remove => stun.Remove(value); }
        public static event hook_SetFrozen SetFrozen { add => frozen.Add(value); remove => frozen.Remove(value); }
        public static event hook_SetMidasTouchFrozen SetMidasTouchFrozen { add => midas.Add(value); remove => midas.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_AddBuff_BuffIndex(global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType);
        public delegate void hook_AddBuff_BuffIndex(orig_AddBuff_BuffIndex orig, global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType);
        public delegate void orig_AddTimedBuff_BuffDef_float(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration);
        public delegate void hook_AddTimedBuff_BuffDef_float(orig_AddTimedBuff_BuffDef_float orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration);
        internal static readonly List<hook_AddBuff_BuffIndex> addBuff = new List<hook_AddBuff_BuffIndex>();
        internal static readonly List<hook_AddTimedBuff_BuffDef_float> addTimedBuff = new List<hook_AddTimedBuff_BuffDef_float>();
        public static event hook_AddBuff_BuffIndex AddBuff_BuffIndex { add => addBuff.Add(value); remove => addBuff.Remove(value); }
        public static event hook_AddTimedBuff_BuffDef_float AddTimedBuff_BuffDef_float { add => addTimedBuff.Add(value); remove => addTimedBuff.Remove(value); }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageForce_PhysForceInfo(global::RoR2.HealthComponent self, global::RoR2.PhysForceInfo forceInfo);
        public delegate void hook_TakeDamageForce_PhysForceInfo(orig_TakeDamageForce_PhysForceInfo orig, global::RoR2.HealthComponent self, global::RoR2.PhysForceInfo forceInfo);
        internal static readonly List<hook_TakeDamageForce_PhysForceInfo> takeDamageForce = new List<hook_TakeDamageForce_PhysForceInfo>();
        public static event hook_TakeDamageForce_PhysForceInfo TakeDamageForce_PhysForceInfo { add => takeDamageForce.Add(value); remove => takeDamageForce.Remove(value); }
    }
}

namespace IL.RoR2.UI
{
    /// <summary>Placeholder: the plug-in only imports this namespace.</summary>
    public static class Placeholder { }
}

namespace RoR2.Networking
{
    /// <summary>Placeholder: the plug-in only imports this namespace.</summary>
    public static class Placeholder { }
}

namespace RoR2.Audio
{
    /// <summary>Placeholder: the plug-in only imports this namespace.</summary>
    public static class Placeholder { }
}
