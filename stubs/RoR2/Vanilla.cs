// Stand-in for the game's own content, built in code: the buffs the plug-in names with the slow and
// cripple debuffs, the Huntress body it clones, a Lemurian enemy, the Engineer's harpoon, the
// Huntress blink effect and its flash materials, and the HGStandard shader, each at its
// Addressables key.
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility, ClayGoo, NullifyStack, Nullified, Slow50, Cripple;
        }

        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        internal static void Load()
        {
            if (buffDefs.Count > 0) return;
            Buffs.HiddenInvincibility = Buff("bdHiddenInvincibility", false);
            Buffs.ClayGoo = Buff("bdClayGoo", false);
            Buffs.NullifyStack = Buff("bdNullifyStack", false);
            Buffs.Nullified = Buff("bdNullified", true);
            Buffs.Slow50 = Buff("bdSlow50", true);
            Buffs.Cripple = Buff("bdCripple", true);
            DLC3Content.Buffs.Jailed = Buff("bdJailed", true);

            Shader hopoo = Shader.Register("Hopoo Games/Deferred/Standard", "_Color", "_MainTex", "_EmColor", "_EmTex", "_EmPower");
            Addressables.table["RoR2/Base/Shaders/HGStandard.shader"] = hopoo;
            Shader cloud = Shader.Register("Hopoo Games/FX/Cloud Remap", "_TintColor", "_MainTex", "_ExternalAlpha");
            Addressables.table["RoR2/Base/Huntress/matHuntressFlashBright.mat"] = new Material(cloud) { name = "matHuntressFlashBright" };
            Addressables.table["RoR2/Base/Huntress/matHuntressFlashExpanded.mat"] = new Material(cloud) { name = "matHuntressFlashExpanded" };

            GameObject blink = Prefab("HuntressBlinkEffect");
            blink.AddComponent<DestroyOnTimer>().duration = 1f;
            Addressables.table["RoR2/Base/Huntress/HuntressBlinkEffect.prefab"] = blink;

            Addressables.table["RoR2/Base/Engi/EngiHarpoon.prefab"] = Harpoon();
            Addressables.table["RoR2/Base/Huntress/HuntressBody.prefab"] = Huntress();
            bodyPrefabs.Add((GameObject)Addressables.table["RoR2/Base/Huntress/HuntressBody.prefab"]);
            bodyPrefabs.Add(Lemurian());
        }

        private static BuffDef Buff(string name, bool isDebuff)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.isDebuff = isDebuff;
            buffDefs.Add(buff);
            return buff;
        }

        private static GameObject Prefab(string name) => new GameObject(name, false) { m_IsPrefab = true };

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name, false);
            child.transform.AttachTo(parent.transform);
            child.transform.localPosition = localPosition;
            return child;
        }

        private static GameObject Harpoon()
        {
            GameObject ghost = Prefab("EngiHarpoonGhost");
            ghost.AddComponent<ProjectileGhostController>();
            GameObject harpoon = Prefab("EngiHarpoon");
            harpoon.AddComponent<NetworkIdentity>();
            var controller = harpoon.AddComponent<ProjectileController>();
            controller.ghostPrefab = ghost;
            controller.ghostPrefabAddress = new AssetReferenceT<GameObject>("RoR2/Base/Engi/EngiHarpoonGhost.prefab");
            controller.startSound = "Play_engi_R_harpoon_shoot";
            harpoon.AddComponent<ProjectileSimple>().desiredForwardSpeed = 60f;
            harpoon.AddComponent<ProjectileDamage>();
            harpoon.AddComponent<Rigidbody>();
            harpoon.AddComponent<SphereCollider>().radius = 0.5f;
            harpoon.AddComponent<ProjectileSingleTargetImpact>();
            harpoon.AddComponent<ProjectileSteerTowardTarget>();
            harpoon.AddComponent<ProjectileDirectionalTargetFinder>();
            return harpoon;
        }

        /// <summary>The components every character body has, with its Body and Weapon machines.</summary>
        private static GameObject Body(string name, TeamIndex team, float health, float armor, float damage, float speed)
        {
            GameObject body = Prefab(name);
            body.AddComponent<NetworkIdentity>();
            var stats = body.AddComponent<CharacterBody>();
            // This gives tokens such as HUNTRESSBODY_NAME, unlike the game's tokens, which put an
            // underscore before BODY (HUNTRESS_BODY_NAME).
            stats.baseNameToken = name.ToUpperInvariant() + "_NAME";
            stats.baseMaxHealth = health; stats.baseArmor = armor; stats.baseDamage = damage; stats.baseMoveSpeed = speed;
            body.AddComponent<HealthComponent>();
            var motor = body.AddComponent<CharacterMotor>();
            motor.Motor = body.AddComponent<KinematicCharacterMotor>();
            GameObject modelBase = Child(body, "ModelBase", Vector3.zero);
            GameObject model = Child(modelBase, "mdl" + name.Replace("Body", ""), Vector3.zero);
            model.AddComponent<CharacterModel>().body = stats;
            body.AddComponent<CharacterDirection>().targetTransform = modelBase.transform;
            var locator = body.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            body.AddComponent<InputBankTest>();
            body.AddComponent<TeamComponent>().teamIndex = team;
            var hurt = body.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = Machine(body, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));
            hurt.idleStateMachine = new[] { Machine(body, "Weapon", typeof(Idle), typeof(Idle)) };
            return body;
        }

        private static EntityStateMachine Machine(GameObject body, string name, System.Type main, System.Type initial)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = new SerializableEntityStateType(main);
            machine.initialStateType = new SerializableEntityStateType(initial);
            return machine;
        }

        private static GameObject Huntress()
        {
            GameObject body = Body("HuntressBody", TeamIndex.Player, 90f, 0f, 12f, 7f);
            body.AddComponent<HuntressTracker>();
            body.AddComponent<CameraTargetParams>().cameraPivotTransform = Child(body, "CameraPivot", new Vector3(0f, 1.6f, 0f)).transform;
            var skills = body.AddComponent<SkillLocator>();
            // Each slot gets only a skillName and no skill family, so it defines no skill, unlike
            // the game's Huntress, whose slots each hold a skill family.
            GenericSkill Slot(string skillName) { var slot = body.AddComponent<GenericSkill>(); slot.skillName = skillName; return slot; }
            skills.primary = Slot("FireSeekingArrow");
            skills.secondary = Slot("Glaive");
            skills.utility = Slot("Blink");
            skills.special = Slot("ArrowRain");
            return body;
        }

        /// <summary>An enemy: 500 health, no armour, one capsule hurtbox on entityPrecise.</summary>
        private static GameObject Lemurian()
        {
            GameObject body = Body("LemurianBody", TeamIndex.Monster, 500f, 0f, 11f, 8f);
            Transform model = body.GetComponent<ModelLocator>().modelTransform;
            GameObject box = Child(model.gameObject, "HurtBox", new Vector3(0f, 1.2f, 0f));
            box.layer = LayerIndex.entityPrecise.intVal;
            var capsule = box.AddComponent<CapsuleCollider>();
            capsule.radius = 0.8f; capsule.height = 2.4f; capsule.direction = 1;
            var hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            var group = model.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;
            group.bullseyeCount = 1;
            hurtBox.hurtBoxGroup = group;
            return body;
        }
    }

    public static class DLC3Content
    {
        public static class Buffs
        {
            public static BuffDef Jailed;
        }
    }
}
