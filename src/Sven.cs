/*
 * Builds and registers the Sven survivor and defines the God's Strength cast state and a
 * texture-swap helper. SvenSurvivor.Init clones the Huntress body and replaces its model with a
 * new root that holds two visuals, "Default" and "Arcana". It then adds hurtboxes, a child
 * locator, skins and stats, and registers the body and a separate character-select display.
 * BuildBody stores defaultVisual before calling SetupModel, which reads it. SvenStrength roots the
 * caster, fires its buff and effects once at a cast point, then returns to main.
 * SvenSurfaceVariants records each renderer's material values and rewrites them through a property
 * block, driven by two flags.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using SvenMod.Modules;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;


namespace SvenMod
{
    public class SvenStrength : EntityStates.BaseSkillState
    {
        /// <summary>
        /// activated makes the cast-point block run once, although FixedUpdate runs every tick.
        /// controller is cached for OnExit.
        /// </summary>
        private SvenController controller; private bool activated;
        public override void OnEnter()
        {
            base.OnEnter();
            controller = GetComponent<SvenController>();
            // This flag stays set for the whole state; OnExit clears it.
            controller.strengthCasting = true;
            // If the body has a state machine named "Weapon", it is sent back to its main state so
            // a weapon state does not run during the cast.
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weapon) weapon.SetNextStateToMain();
            characterBody.isSprinting = false;
            StartAimMode(SvenBalance.StrengthCastDuration);
            controller.Play("GodStrength", SvenBalance.StrengthCastDuration);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority moves the body. Horizontal motion is zeroed each tick while
            // vertical velocity is kept, so the caster can still fall.
            if (isAuthority && characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                characterMotor.velocity = new Vector3(0, characterMotor.velocity.y, 0);
            }
            // Fires on the first tick at or past StrengthCastPoint; activated stops it from firing
            // again.
            if (!activated && fixedAge >= SvenBalance.StrengthCastPoint)
            {
                activated = true;
                // The buff and ActivateBkb run only on the server. The effect and sound below run
                // on every instance that runs this state.
                if (NetworkServer.active)
                {
                    controller.ActivateBkb(6f);
                    SvenBuffs.Refresh(characterBody, SvenBuffs.Strength, SvenBalance.StrengthDuration);
                }
                SvenEffects.Local(SvenEffect.StrengthCast, characterBody, characterBody.corePosition, Vector3.up, 1f);
                SvenAudio.Play("sven_gods_strength", characterBody.corePosition, 0.9f);
            }
            // Only the authority ends the state; other instances follow the state machine's
            // networked transition.
            if (isAuthority && fixedAge >= SvenBalance.StrengthCastDuration)
                outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            // The flag is cleared only when a controller was found, so OnExit does not throw
            // without one.
            if (controller) controller.strengthCasting = false;
            base.OnExit();
        }
        /// <summary>
        /// With PrioritySkill as the minimum, lower-priority interrupts cannot cut the cast short.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// For each renderer, records the normal texture, two alternate textures and the original
    /// colour and emission values. Apply then writes one of three looks through a
    /// MaterialPropertyBlock, leaving the shared materials untouched.
    /// </summary>
    internal sealed class SvenSurfaceVariants
    {
        private struct Slot
        {
            internal Renderer renderer;
            internal Texture normal;
            internal Texture strength;
            internal Texture gold;
            internal Color color;
            internal Color emission;
            internal Texture emissionMap;
            internal float emissionPower;
        }
        /// <summary>
        /// One entry per accepted renderer, filled once by the constructor.
        /// </summary>
        private readonly Slot[] slots;
        /// <summary>
        /// Reused for every renderer. Apply first reads each renderer's current block into it, so
        /// properties that Apply does not set are kept.
        /// </summary>
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        internal SvenSurfaceVariants(Renderer[] renderers)
        {
            List<Slot> list = new List<Slot>();
            foreach (Renderer renderer in renderers)
            {
                Material[] mats = renderer.sharedMaterials;
                // A renderer with zero or several materials is logged and skipped, so Apply never
                // changes its look.
                if (mats.Length != 1)
                {
                    Log.Error($"Sven variant renderer requires one material: {renderer.name}");
                    continue;
                }
                for (int i = 0; i < mats.Length; i++)
                {
                    Material material = mats[i];
                    if (!material || !material.mainTexture)
                        continue;
                    // Alternate textures are found by prefix plus the main texture's name; a main
                    // texture named "Body" looks up "SvenStrength_Body" and "SvenBkb_Body".
                    Texture2D strength = SvenAssets.Load<Texture2D>("SvenStrength_" + material.mainTexture.name);
                    Texture2D gold = SvenAssets.Load<Texture2D>("SvenBkb_" + material.mainTexture.name);
                    // A missing variant is logged and falls back to the main texture in the slot,
                    // so Apply still changes the emission values for that look.
                    if (!strength || !gold)
                        Log.Error("Sven surface variants missing for " + material.mainTexture.name);
                    // Material values are captured with defaults for properties the shader lacks:
                    // white colour, black emission, no emission map and zero power.
                    list.Add(new Slot
                    {
                        renderer = renderer,
                        normal = material.mainTexture,
                        strength = strength ? strength : material.mainTexture,
                        gold = gold ? gold : material.mainTexture,
                        color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white,
                        emission = material.HasProperty("_EmColor") ? material.GetColor("_EmColor") : Color.black,
                        emissionMap = material.HasProperty("_EmTex") ? material.GetTexture("_EmTex") : null,
                        emissionPower = material.HasProperty("_EmPower") ? material.GetFloat("_EmPower") : 0f
                    });
                }
            }
            slots = list.ToArray();
        }

        /// <summary>
        /// bkb wins over strength. Apply(true, true) gives the gold texture, emission (1, 0.75,
        /// 0.25) and power 0.06. Apply(false, false) restores the captured values.
        /// </summary>
        internal void Apply(bool strength, bool bkb)
        {
            foreach (Slot slot in slots)
            {
                // Renderers destroyed since construction compare false under Unity's null check
                // and are skipped.
                if (!slot.renderer)
                    continue;
                slot.renderer.GetPropertyBlock(properties);
                properties.SetTexture("_MainTex", bkb ? slot.gold : strength ? slot.strength : slot.normal);
                properties.SetColor("_Color", slot.color);
                properties.SetColor("_EmColor", bkb ? new Color(1f, 0.75f, 0.25f) : strength ? new Color(1f, 0.2f, 0.1f) : slot.emission);
                // With no captured emission map, the normal look uses a black texture, so the map
                // adds no glow.
                properties.SetTexture("_EmTex", bkb ? slot.gold : strength ? slot.strength : slot.emissionMap ? slot.emissionMap : Texture2D.blackTexture);
                properties.SetFloat("_EmPower", bkb ? 0.06f : strength ? 0.12f : slot.emissionPower);
                slot.renderer.SetPropertyBlock(properties);
            }
        }
    }

    /// <summary>
    /// The body's skin indices: the Collector skin is the Arcana model.
    /// </summary>
    internal enum SvenSkin : byte { Default, Collector }

    /// <summary>
    /// The static fields hold the prefabs and components from the last Init call, for later code to
    /// read.
    /// </summary>
    internal static class SvenSurvivor
    {
        public const string PREFIX = "SVEN_";
        public static GameObject bodyPrefab, displayPrefab;
        public static CharacterBody body;
        public static CharacterModel model;
        public static GameObject defaultVisual;

        /// <summary>
        /// Returns early, leaving bodyPrefab null, if SvenModel or the Huntress body cannot be
        /// loaded. Throws if the immortal model is missing. SvenSkills.Init must run before
        /// CreateSurvivor and the log below, which reads the primary skill family it fills.
        /// </summary>
        public static void Init(GameObject huntressBody = null)
        {
            GameObject svenModelPrefab = SvenAssets.Load<GameObject>("SvenModel");
            if (!svenModelPrefab)
            {
                Log.Error("SvenModel prefab missing from the asset bundle, aborting survivor."); return;
            }
            if (!SvenAssets.Load<GameObject>("SvenImmortalModel")) throw new InvalidOperationException("Sven Immortal model missing");
            bodyPrefab = BuildBody(huntressBody);
            if (!bodyPrefab) return;
            displayPrefab = BuildDisplay();

            SvenSkills.Init(bodyPrefab);

            Content.CreateSurvivor(bodyPrefab, displayPrefab, Color.white, PREFIX, null, 102f);

            Log.Info($"survivor registered: body={bodyPrefab.name}, display={displayPrefab.name}, " +
                     $"skills={bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily.variants.Length}");
        }

        /// <summary>
        /// Clones the given body, or the Huntress prefab loaded from Addressables, under the name
        /// "SvenBody", and returns null if neither exists.
        /// </summary>
        private static GameObject BuildBody(GameObject original)
        {
            if (!original) original = AddressablesUtil.Load<GameObject>("RoR2/Base/Huntress/HuntressBody.prefab");
            if (!original) { Log.Error("HuntressBody not found in Addressables, cannot build Sven body."); return null; }
            GameObject prefab = PrefabAPI.InstantiateClone(original, "SvenBody");

            ModelLocator modelLocator = prefab.GetComponent<ModelLocator>();
            Transform modelBase = modelLocator.modelBaseTransform;

            // The clone would keep Huntress's tracker component, so it is removed.
            HuntressTracker tracker = prefab.GetComponent<HuntressTracker>();
            if (tracker) UnityEngine.Object.DestroyImmediate(tracker);

            // The cloned state machines are replaced with "Body", whose main state is
            // GenericCharacterMain and whose initial state is SpawnTeleporterState, plus "Weapon"
            // and "Stance". SvenStrength and SvenFlight look up "Weapon" by this name.
            Prefabs.ClearEntityStateMachines(prefab);
            Prefabs.AddMainEntityStateMachine(prefab, "Body", typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.SpawnTeleporterState));
            Prefabs.AddEntityStateMachine(prefab, "Weapon");
            Prefabs.AddEntityStateMachine(prefab, "Stance");

            // DestroyImmediate removes the Huntress model at once, before the new model root is
            // built under the same base.
            if (modelLocator.modelTransform)
                UnityEngine.Object.DestroyImmediate(modelLocator.modelTransform.gameObject);

            // Scale is set only on this root; AttachVisual gives each visual unit scale, so
            // ModelScale applies once.
            GameObject modelRoot = new GameObject("SvenModel");
            modelRoot.transform.SetParent(modelBase, false);
            modelRoot.transform.localPosition = Vector3.zero;
            modelRoot.transform.localRotation = Quaternion.identity;
            modelRoot.transform.localScale = Vector3.one * SvenBalance.ModelScale;
            // This static field must be set here, because SetupModel below reads it to find the
            // sword bone and to add SvenAnimator.
            defaultVisual = AttachVisual(
                modelRoot.transform, SvenAssets.Load<GameObject>("SvenModel"), "Default");
            GameObject immortalVisual = AttachVisual(
                modelRoot.transform,
                SvenAssets.Load<GameObject>("SvenImmortalModel"), "Arcana");
            // The Arcana visual gets its SvenAnimator here and starts inactive; the skins'
            // GameObjectActivations switch between the two visuals.
            immortalVisual.AddComponent<SvenAnimator>();
            immortalVisual.SetActive(false);

            modelLocator.modelTransform = modelRoot.transform;
            model = SetupModel(modelRoot, prefab);
            if (defaultVisual)
            {
                // The Default visual's Animator becomes the model's animator. If it has none, the
                // locator's animator is left as it was.
                Animator realAnimator = defaultVisual.GetComponent<Animator>();
                if (realAnimator)
                {
                    modelLocator.forcedAnimatorAtStart = realAnimator;
                    modelLocator.SetAnimator(realAnimator);
                }
            }

            CharacterDirection characterDirection =
                prefab.GetComponent<CharacterDirection>();
            if (characterDirection)
            {
                characterDirection.targetTransform = modelBase;
                characterDirection.modelAnimator =
                    defaultVisual ? defaultVisual.GetComponent<Animator>() : null;
            }

            body = prefab.GetComponent<CharacterBody>();
            SetupBody(prefab, body);
            prefab.AddComponent<SvenController>();

            // The aim origin sits 1.45 local units up the scaled root, so its height in the world
            // scales with ModelScale.
            Transform aimOrigin = new GameObject("AimOrigin").transform;
            aimOrigin.SetParent(modelRoot.transform, false);
            aimOrigin.localPosition = new Vector3(0f, 1.45f, 0f);
            body.aimOriginTransform = aimOrigin;

            // Reuses the CameraPivot child carried over from the clone, when both it and
            // CameraTargetParams exist.
            Transform pivot = prefab.transform.Find("CameraPivot");
            CameraTargetParams camera = prefab.GetComponent<CameraTargetParams>();
            if (camera && pivot) camera.cameraPivotTransform = pivot;

            Content.AddCharacterBodyPrefab(prefab);
            return prefab;
        }

        /// <summary>
        /// Returns null for a missing prefab. Otherwise the instance is renamed and reset to the
        /// parent's origin with no rotation and unit scale.
        /// </summary>
        private static GameObject AttachVisual(Transform parent, GameObject prefab, string name)
        {
            if (!prefab) return null;
            GameObject visual = UnityEngine.Object.Instantiate(prefab);
            visual.name = name;
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            return visual;
        }

        /// <summary>
        /// Searches the root and every descendant, inactive ones included, ignoring case, and
        /// returns the first match or null.
        /// </summary>
        private static Transform FindBone(Transform root, string boneName)
        {
            Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform candidate in transforms)
                if (string.Equals(candidate.name, boneName, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            return null;
        }

        /// <summary>
        /// The local AddChild helper makes an empty child, under root unless a parent is given, and
        /// registers it in the ChildLocator list by name.
        /// </summary>
        private static CharacterModel SetupModel(GameObject root, GameObject bodyPrefab)
        {
            ChildLocator locator = root.AddComponent<ChildLocator>();
            List<ChildLocator.NameTransformPair> pairs = new List<ChildLocator.NameTransformPair>();
            Transform AddChild(string name, Vector3 localPos, Transform parent = null)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(parent ? parent : root.transform, false);
                go.transform.localPosition = localPos;
                pairs.Add(new ChildLocator.NameTransformPair { name = name, transform = go.transform });
                return go.transform;
            }
            Transform mainHurtbox = AddChild("MainHurtbox", new Vector3(0, .95f, 0));
            Transform headHurtbox = AddChild("HeadHurtbox", new Vector3(0, 1.62f, 0));
            AddChild("Head", new Vector3(0, 1.6f, 0)); AddChild("Chest", new Vector3(0, 1.25f, 0));
            AddChild("FootL", new Vector3(.16f, .08f, 0)); AddChild("FootR", new Vector3(-.16f, .08f, 0));
            // Muzzle follows the sword_1 bone of the Default visual when that bone exists;
            // otherwise it is a fixed point in front of the chest.
            Transform sword1 = defaultVisual ? FindBone(defaultVisual.transform, "sword_1") : null;
            if (sword1)
                AddChild("Muzzle", Vector3.zero, sword1);
            else
                AddChild("Muzzle", new Vector3(.25f, 1.3f, .45f));

            locator.transformPairs = pairs.ToArray();

            // The true flag includes the inactive Arcana visual, so renderer infos cover both
            // visuals and both skins can share them.
            CharacterModel characterModel = root.AddComponent<CharacterModel>();
            characterModel.body = bodyPrefab.GetComponent<CharacterBody>();
            characterModel.autoPopulateLightInfos = true;
            List<CharacterModel.RendererInfo> rendererInfos =
                new List<CharacterModel.RendererInfo>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Each non-null material is passed through ConvertDefaultShaderToHopoo and written
                // back; defaultMaterial then takes the renderer's first material.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i])
                        materials[i] = Materials.ConvertDefaultShaderToHopoo(materials[i]);
                renderer.sharedMaterials = materials;
                rendererInfos.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false
                });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            characterModel.mainSkinnedMeshRenderer =
                root.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (defaultVisual && !defaultVisual.GetComponent<SvenAnimator>())
                defaultVisual.AddComponent<SvenAnimator>();

            // One main hurtbox and smaller head hurtbox for headshots.
            HurtBoxGroup hurtBoxGroup = root.AddComponent<HurtBoxGroup>();

            // The capsule runs along Y (direction 1) with height 1.5, centred on MainHurtbox at
            // 0.95, so it covers about 0.2 to 1.7 local units before scaling.
            CapsuleCollider mainCollider = mainHurtbox.gameObject.AddComponent<CapsuleCollider>();
            mainCollider.center = Vector3.zero; mainCollider.radius = .32f; mainCollider.height = 1.5f; mainCollider.direction = 1;
            HurtBox mainBox = mainHurtbox.gameObject.AddComponent<HurtBox>();

            // Radius 0.2 around HeadHurtbox at 1.62 covers about 1.42 to 1.82, overlapping the top
            // of the main capsule.
            SphereCollider headCollider = headHurtbox.gameObject.AddComponent<SphereCollider>();
            headCollider.radius = .2f;
            HurtBox headBox = headHurtbox.gameObject.AddComponent<HurtBox>();

            HealthComponent health = bodyPrefab.GetComponent<HealthComponent>();
            foreach (HurtBox box in new[] { mainBox, headBox })
            {
                // Both boxes go on entityPrecise, the same mask SvenFlight sweeps against when it
                // looks for enemies.
                box.gameObject.layer = LayerIndex.entityPrecise.intVal;
                box.healthComponent = health;
                box.hurtBoxGroup = hurtBoxGroup;
                box.damageModifier = HurtBox.DamageModifier.Normal;
            }
            // Index 0 is the single bullseye, matching bullseyeCount 1. The head at index 1 is
            // flagged as a sniper target.
            mainBox.isBullseye = true; mainBox.indexInGroup = 0;
            headBox.isSniperTarget = true; headBox.indexInGroup = 1;
            hurtBoxGroup.hurtBoxes = new[] { mainBox, headBox };
            hurtBoxGroup.mainHurtBox = mainBox;
            hurtBoxGroup.bullseyeCount = 1;

            SetupSkins(root, characterModel);

            return characterModel;
        }

        /// <summary>
        /// Serves both the body model root and the display root, and needs direct children named
        /// "Default" and "Arcana". Muzzle uses ?. because the display root has no ChildLocator.
        /// </summary>
        private static void SetupSkins(GameObject root, CharacterModel characterModel)
        {
            ModelSkinController skinController = root.AddComponent<ModelSkinController>();
            SvenModelVariant variant = root.AddComponent<SvenModelVariant>();
            variant.normal = root.transform.Find("Default").gameObject;
            variant.arcana = root.transform.Find("Arcana").gameObject;
            variant.muzzle = root.GetComponent<ChildLocator>()?.FindChild("Muzzle");

            // Skin 0 shows Default and skin 1 shows Arcana, matching the SvenSkin order. Both
            // share the same renderer infos and differ only in which visual is active.
            skinController.skins = new[]
            {
                R2API.Skins.CreateNewSkinDef(new SkinDefParamsInfo
                {
                    Name=root.name+"DefaultSkin", NameToken=PREFIX+"SKIN_DEFAULT_NAME",
                    Icon=SvenAssets.Icon("iconSvenPortrait"), RootObject=root,
                    RendererInfos=characterModel.baseRendererInfos,
                    GameObjectActivations=new[] {
                        new SkinDefParams.GameObjectActivation{gameObject=variant.normal,shouldActivate=true},
                        new SkinDefParams.GameObjectActivation{gameObject=variant.arcana,shouldActivate=false}}
                }),
                R2API.Skins.CreateNewSkinDef(new SkinDefParamsInfo
                {
                    Name=root.name+"ArcanaSkin", NameToken=PREFIX+"SKIN_IMMORTAL_NAME",
                    Icon=SvenAssets.Icon("iconSvenImmortalPortrait"), RootObject=root,
                    RendererInfos=characterModel.baseRendererInfos,
                    GameObjectActivations=new[] {
                        new SkinDefParams.GameObjectActivation{gameObject=variant.normal,shouldActivate=false},
                        new SkinDefParams.GameObjectActivation{gameObject=variant.arcana,shouldActivate=true}}
                })
            };
        }

        /// <summary>
        /// Level stats add to the base per level; at level 3, max health is 160 + 2 × 48 = 256.
        /// </summary>
        private static void SetupBody(GameObject prefab, CharacterBody characterBody)
        {
            characterBody.baseNameToken = PREFIX + "NAME";
            characterBody.subtitleNameToken = PREFIX + "SUBTITLE";
            characterBody.portraitIcon = SvenAssets.Load<Texture2D>("iconSvenPortrait");
            characterBody.baseMaxHealth = 160f; characterBody.levelMaxHealth = 48f;
            characterBody.baseRegen = 1.2f; characterBody.levelRegen = .24f;
            characterBody.baseArmor = 15f; characterBody.baseMaxShield = 0f;
            characterBody.baseDamage = 12f; characterBody.levelDamage = 2.4f;
            characterBody.baseAttackSpeed = 1f; characterBody.baseCrit = 1f;
            characterBody.baseMoveSpeed = 7f; characterBody.levelMoveSpeed = 0f;
            characterBody.baseJumpPower = 15f; characterBody.levelJumpPower = 0f;
            characterBody.baseJumpCount = 1;
            // The motor's jump count is also set to 1, matching baseJumpCount.
            CharacterMotor motor = prefab.GetComponent<CharacterMotor>();
            if (motor) motor.jumpCount = 1;
        }

        /// <summary>
        /// An empty template is cloned with network registration off and then destroyed, leaving a
        /// bare prefab for the character-select display.
        /// </summary>
        private static GameObject BuildDisplay()
        {
            GameObject template = new GameObject("SvenDisplayTemplate");
            GameObject display = PrefabAPI.InstantiateClone(template, "SvenDisplay", false);
            UnityEngine.Object.DestroyImmediate(template);
            display.transform.localScale = Vector3.one * SvenBalance.ModelScale;
            GameObject normalDisplay = AttachVisual(
                display.transform,
                SvenAssets.Load<GameObject>("SvenModel"), "Default");
            GameObject immortalDisplay = AttachVisual(
                display.transform,
                SvenAssets.Load<GameObject>("SvenImmortalModel"), "Arcana");
            // Both visuals get a display marker and an animator; the Arcana visual then starts
            // hidden, as on the body.
            foreach (GameObject visual in new[] { normalDisplay, immortalDisplay })
            {
                visual.AddComponent<SvenDisplayMarker>();
                visual.AddComponent<SvenAnimator>();
            }
            immortalDisplay.SetActive(false);

            // The display's CharacterModel gets converted renderer infos and skins like the body,
            // but no body reference.
            CharacterModel characterModel = display.AddComponent<CharacterModel>();
            List<CharacterModel.RendererInfo> rendererInfos = new List<CharacterModel.RendererInfo>();
            foreach (Renderer renderer in display.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i])
                        materials[i] = Materials.ConvertDefaultShaderToHopoo(materials[i]);
                renderer.sharedMaterials = materials;
                rendererInfos.Add(new CharacterModel.RendererInfo { renderer = renderer,
                    defaultMaterial = renderer.sharedMaterial, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays=false, hideOnDeath=false });
            }
            characterModel.baseRendererInfos = rendererInfos.ToArray();
            characterModel.mainSkinnedMeshRenderer = display.GetComponentInChildren<SkinnedMeshRenderer>(true);
            SetupSkins(display, characterModel);
            return display;
        }
    }
}
