/*
 * Builds the survivor's skill definitions and skill families during setup and registers them with
 * the mod's content lists. Init adds an extra GenericSkill slot for relics and hands it to
 * SvenController. It then creates every SkillDef through Create and groups each slot's choices
 * into a SkillFamily through Assign, where the first definition passed takes variant index 0 and
 * names the family. Every definition is a SvenSkillDef, so none of them can fire while the body's
 * SvenController reports Locked.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using SvenMod.Modules;
using UnityEngine;
using UnityEngine.Networking;

namespace SvenMod
{
    public sealed class SvenSkillDef : SkillDef
    {
        /// <summary>
        /// A body without a SvenController follows only the base rules. When Locked is set, the
        /// &amp;&amp; short-circuits before base.CanExecute, so stock and cooldown are not even
        /// checked.
        /// </summary>
        public override bool CanExecute(GenericSkill skill)
        {
            var sven = skill.GetComponent<SvenController>();
            return (!sven || !sven.Locked) && base.CanExecute(skill);
        }
    }

    internal static class SvenSkills
    {
        /// <summary>
        /// Other states compare a slot's current def against these fields, for example
        /// utility.skillDef == Shard in SvenWarcry. They stay null until Init has run.
        /// </summary>
        internal static SkillDef Echo;
        internal static SkillDef Blink;
        internal static SkillDef Bkb;
        internal static SkillDef Shard;
        internal static SkillDef Aghanim;

        internal static void Init(GameObject prefab)
        {
            var locator = prefab.GetComponent<SkillLocator>();
            // The relic slot is not any of the locator's four slots. Code reaches it only through
            // the controller's relic field.
            var relic = prefab.AddComponent<GenericSkill>();
            relic.skillName = "SvenRelic";
            relic.loadoutTitleToken = SvenSurvivor.PREFIX + "RELIC_TITLE";
            prefab.GetComponent<SvenController>().relic = relic;
            Echo = Create("ECHO", "iconEcho", typeof(Idle), "Stance", 0);
            Blink = Create("BLINK", "iconBlink", typeof(Idle), "Stance", 0);
            Bkb = Create("BKB", "iconBkb", typeof(Idle), "Stance", 0);
            // Relic choices spend no stock and show no cooldown or stock count. On activation they
            // only enter Idle on the Stance machine, so in practice they work as loadout
            // selections.
            foreach (var relicSkill in new[] { Echo, Blink, Bkb })
            {
                relicSkill.stockToConsume = 0;
                relicSkill.hideCooldown = true;
                relicSkill.hideStockCount = true;
            }

            Assign(relic, Echo, Blink, Bkb);
            // With mustKeyPress false, holding the key keeps swinging. InterruptPriority.Any lets
            // the swing start over any current state.
            var strike = Create("PRIMARY", "iconCleave", typeof(SvenSwing), "Weapon", 0);
            strike.mustKeyPress = false;
            strike.cancelSprintingOnActivation = true;
            strike.interruptPriority = InterruptPriority.Any;
            Assign(locator.primary, strike);
            // Aghanim is kept in a field so other code can tell whether the secondary slot holds
            // it. It is passed second, after HAMMER, so it is not the family's first variant.
            Aghanim = Create("AGHANIM", "iconAghanim", typeof(SvenFlight), "Body", 10);
            Assign(locator.secondary, Create("HAMMER", "iconHammer", typeof(SvenThrow), "Weapon", 8), Aghanim);
            Shard = Create("SHARD", "iconWarcryImmortal", typeof(SvenWarcry), "Stance", 14);
            Assign(locator.utility, Create("WARCRY", "iconWarcry", typeof(SvenWarcry), "Stance", 14), Shard);
            var strength = Create("STRENGTH", "iconGodStrength", typeof(SvenStrength), "Body", 30);
            strength.cancelSprintingOnActivation = true;
            // The 30-second cooldown starts only after the SvenStrength state ends, not when the
            // skill is activated.
            strength.beginSkillCooldownOnSkillEnd = true;
            Assign(locator.special, strength, Create("MOMENTUM", "iconCleaveImmortal", typeof(SvenMomentum), "Weapon", SvenBalance.MomentumCooldown));
            // SvenFlightExit is the activation state of no definition here, so Create never
            // registers it and it has to be added by hand.
            Content.AddEntityState(typeof(SvenFlightExit));
            // allSkills is gathered after AddComponent, so it includes the relic slot.
            locator.allSkills = prefab.GetComponents<GenericSkill>();
            locator.passiveSkill = new SkillLocator.PassiveSkill { enabled = false };
        }

        /// <summary>
        /// Derives every name from the token. For example, "HAMMER" gives skillName "SvenHAMMER"
        /// plus PREFIX + "HAMMER_NAME" and PREFIX + "HAMMER_DESC". Each definition holds one charge
        /// that recharges over the cooldown given, and each definition is registered.
        /// </summary>
        private static SkillDef Create(string token, string icon, System.Type state, string machine, float cooldown)
        {
            var definition = ScriptableObject.CreateInstance<SvenSkillDef>();
            definition.skillName = "Sven" + token;
            definition.name = definition.skillName;
            definition.skillNameToken = SvenSurvivor.PREFIX + token + "_NAME";
            definition.skillDescriptionToken = SvenSurvivor.PREFIX + token + "_DESC";
            definition.icon = SvenAssets.Icon(icon);
            if (token == "HAMMER" || token == "AGHANIM")
            {
                definition.keywordTokens = new[] { "KEYWORD_STUNNING" };
            }

            if (token == "MOMENTUM")
            {
                definition.keywordTokens = new[] { "KEYWORD_HEAVY" };
            }
            definition.activationState = new SerializableEntityStateType(state);
            definition.activationStateMachineName = machine;
            definition.interruptPriority = InterruptPriority.Skill;
            definition.baseMaxStock = 1;
            definition.baseRechargeInterval = cooldown;
            definition.rechargeStock = 1;
            definition.requiredStock = 1;
            definition.stockToConsume = 1;
            definition.fullRestockOnAssign = true;
            definition.mustKeyPress = true;
            definition.cancelSprintingOnActivation = false;
            definition.canceledFromSprinting = false;
            definition.beginSkillCooldownOnSkillEnd = false;
            // Defs on the Stance machine are marked non-combat. Here that covers Echo, Blink, Bkb,
            // Warcry and Shard.
            definition.isCombatSkill = machine != "Stance";
            Content.AddSkillDef(definition);
            // Several definitions share a state type (Idle three times, SvenWarcry twice). The
            // check keeps each type from being registered twice.
            if (!ContentPacks.entityStates.Contains(state))
            {
                Content.AddEntityState(state);
            }

            return definition;
        }

        /// <summary>
        /// Builds one variant per definition, in argument order, and names the family after the
        /// first one, for example "SvenHAMMERFamily". At least one definition is required, because
        /// definitions[0] throws on an empty array.
        /// </summary>
        private static void Assign(GenericSkill slot, params SkillDef[] definitions)
        {
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = definitions[0].skillName + "Family";
            family.variants = new SkillFamily.Variant[definitions.Length];
            for (var i = 0; i < definitions.Length; i++)
            {
                family.variants[i] = new SkillFamily.Variant
                {
                    skillDef = definitions[i],
                    viewableNode = new RoR2.ViewablesCatalog.Node(definitions[i].skillNameToken, false, null)
                };
            }

            // Writes the slot's backing field directly, so the family is attached to the prefab's
            // slot before any loadout is applied.
            slot._skillFamily = family;
            Content.AddSkillFamily(family);
        }
    }
}
