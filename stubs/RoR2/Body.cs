// Stand-in for the game's character bodies (RoR2): stats with the stat hook applied, buffs and timed
// buffs through the On.RoR2 hooks, health, barrier and damage, teams, hurtboxes, stun and freeze,
// movement on a ground plane at y = 0, facing and input.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using KinematicCharacterController;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 12 };
    }

    public class CharacterBody : NetworkBehaviour
    {
        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public float baseMaxHealth = 100f, levelMaxHealth, baseRegen, levelRegen, baseMaxShield, baseArmor;
        public float baseDamage = 12f, levelDamage, baseAttackSpeed = 1f, baseCrit = 1f;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseJumpPower = 15f, levelJumpPower;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public Transform aimOriginTransform;
        public uint skinIndex;
        public float level = 1f;

        private struct TimedBuff { public BuffIndex buffIndex; public float timer; }
        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private bool sprinting;
        internal float aimTimer;

        public float maxHealth { get; private set; }
        public float armor { get; private set; }
        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }

        public HealthComponent healthComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public TeamComponent teamComponent { get; private set; }

        public bool isSprinting
        {
            get => sprinting;
            set { if (sprinting == value) return; sprinting = value; RecalculateStats(); }
        }

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            modelLocator = GetComponent<ModelLocator>();
            skillLocator = GetComponent<SkillLocator>();
            inputBank = GetComponent<InputBankTest>();
            teamComponent = GetComponent<TeamComponent>();
        }

        private void Start() => RecalculateStats();

        private HurtBox mainHurtBox
        {
            get
            {
                Transform model = modelLocator ? modelLocator.modelTransform : null;
                HurtBoxGroup group = model ? model.GetComponent<HurtBoxGroup>() : null;
                return group ? group.mainHurtBox : null;
            }
        }
        public Vector3 corePosition => mainHurtBox is HurtBox box && box ? box.transform.position : transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : corePosition;

        /// <summary>Stats from the base values and the stat hook; health follows a change of maximum.</summary>
        public void RecalculateStats()
        {
            // Only the stat hook's armour and move-speed additions change the stats here. The
            // game's recalculation also applies items and buffs, and grows attack speed and crit
            // with level. This stub leaves all of that out.
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * (level - 1f);
            armor = baseArmor + args.armorAdd;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * (level - 1f)) * (1f + args.moveSpeedMultAdd) * (sprinting ? sprintingSpeedMultiplier : 1f);
            damage = baseDamage + levelDamage * (level - 1f);
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            if (healthComponent && (healthComponent.alive || oldMax == 0f)) healthComponent.health = Mathf.Min(maxHealth, healthComponent.health + maxHealth - oldMax);
        }

        public bool RollCrit() => Util.CheckRoll(crit);
        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);

        public int GetBuffCount(BuffIndex buffType) => buffs.TryGetValue(buffType, out int count) ? count : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);

        public void AddBuff(BuffDef buffDef) { if (buffDef) AddBuff(buffDef.buffIndex); }
        public void AddBuff(BuffIndex buffType)
        {
            // In the game AddBuff is a server-only call: on a client it logs a warning and does
            // nothing. This stub adds the stack wherever it is called, and AddTimedBuff below does
            // the same.
            On.RoR2.CharacterBody.orig_AddBuff_BuffIndex call = (self, index) => self.SetBuffCount(index, self.GetBuffCount(index) + 1);
            foreach (var hook in On.RoR2.CharacterBody.addBuff.ToArray()) { var next = call; call = (self, index) => hook(next, self, index); }
            if (buffType != BuffIndex.None) call(this, buffType);
        }
        public void RemoveBuff(BuffDef buffDef) { if (buffDef) RemoveBuff(buffDef.buffIndex); }
        public void RemoveBuff(BuffIndex buffType) => SetBuffCount(buffType, Mathf.Max(0, GetBuffCount(buffType) - 1));
        private void SetBuffCount(BuffIndex buffType, int count)
        {
            buffs[buffType] = count;
            RecalculateStats();
        }

        /// <summary>A buff that cannot stack refreshes a running timer instead of adding another.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float call = (self, def, time) => self.AddTimedBuffCore(def, time);
            foreach (var hook in On.RoR2.CharacterBody.addTimedBuff.ToArray()) { var next = call; call = (self, def, time) => hook(next, self, def, time); }
            if (buffDef) call(this, buffDef, duration);
        }
        private void AddTimedBuffCore(BuffDef buffDef, float duration)
        {
            int existing = timedBuffs.FindIndex(t => t.buffIndex == buffDef.buffIndex);
            if (!buffDef.canStack && existing >= 0)
            {
                timedBuffs[existing] = new TimedBuff { buffIndex = buffDef.buffIndex, timer = Mathf.Max(timedBuffs[existing].timer, duration) };
                return;
            }
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration });
            AddBuff(buffDef.buffIndex);
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (!buffDef) return;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
                if (timedBuffs[i].buffIndex == buffDef.buffIndex)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buffDef.buffIndex);
                }
        }

        /// <summary>Removes every stack of a buff with its timers; used by cleansing.</summary>
        internal void ClearBuff(BuffIndex buffType)
        {
            timedBuffs.RemoveAll(t => t.buffIndex == buffType);
            SetBuffCount(buffType, 0);
        }

        internal IEnumerable<BuffIndex> activeBuffs => buffs.Where(b => b.Value > 0).Select(b => b.Key).ToArray();

        private void FixedUpdate()
        {
            aimTimer -= Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff timed = timedBuffs[i];
                timed.timer -= Time.fixedDeltaTime;
                if (timed.timer > 0f) { timedBuffs[i] = timed; continue; }
                timedBuffs.RemoveAt(i);
                RemoveBuff(timed.buffIndex);
            }
        }
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne;
    }

    [Flags] public enum DamageType : uint { Generic = 0 }
    [Flags] public enum DamageTypeExtended : uint { Generic = 0 }
    [Flags] public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource;
        }
    }

    public class DamageInfo
    {
        public GameObject attacker, inflictor;
        public Vector3 position;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public DamageTypeCombo damageType;
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
        }
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly float damageDealt;
    }

    public class GlobalEventManager
    {
        public static GlobalEventManager instance { get; } = new GlobalEventManager();
        public static event Action<DamageReport> onServerDamageDealt;
        /// <summary>Not a game member: every hit passed on for item procs, as (damage, victim, on-hit-all).</summary>
        public readonly List<(DamageInfo damageInfo, GameObject victim, bool all)> procs = new List<(DamageInfo, GameObject, bool)>();
        /// <summary>
        /// Only records the hit. The game's version runs the on-hit item effects here.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => procs.Add((damageInfo, victim, false));
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => procs.Add((damageInfo, hitObject, true));
        internal static void DamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, barrier;
        public CharacterBody body { get; private set; }
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : health;

        private void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// On the server: refused under HiddenInvincibility; a crit doubles, armour reduces by
        /// 100 / (100 + armour), barrier takes it first, then health.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive) return;
            if (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { damageInfo.rejected = true; return; }
            float amount = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = body ? body.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            // Barrier absorbs first and health takes the rest. In the game a shield layer absorbs
            // damage between barrier and health. This stub has no shield, so baseMaxShield never
            // comes into play.
            float fromBarrier = Mathf.Min(barrier, amount);
            barrier -= fromBarrier;
            health = Mathf.Max(0f, health - (amount - fromBarrier));
            GlobalEventManager.DamageDealt(new DamageReport(damageInfo, this, amount));
        }

        public void AddBarrier(float value)
        {
            if (alive) barrier = Mathf.Min(barrier + value, fullHealth);
        }

        /// <summary>
        /// Both flags are dropped here and only the force is passed on. The game's version acts on
        /// both.
        /// </summary>
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) =>
            TakeDamageForce(new PhysForceInfo { force = force });
        public void TakeDamageForce(PhysForceInfo forceInfo)
        {
            On.RoR2.HealthComponent.orig_TakeDamageForce_PhysForceInfo call = (self, info) => self.body?.characterMotor?.ApplyForceImpulse(info);
            foreach (var hook in On.RoR2.HealthComponent.takeDamageForce.ToArray()) { var next = call; call = (self, info) => hook(next, self, info); }
            call(this, forceInfo);
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true, canBeFrozen = true;

        private void Interrupt(EntityStates.EntityState state, EntityStates.InterruptPriority priority)
        {
            if (!targetStateMachine || !targetStateMachine.SetInterruptState(state, priority)) return;
            foreach (EntityStateMachine machine in idleStateMachine)
                if (machine) machine.SetNextState(new EntityStates.Idle());
        }

        public void SetStun(float duration)
        {
            On.RoR2.SetStateOnHurt.orig_SetStun call = (self, time) => self.Interrupt(new EntityStates.StunState { stunDuration = time }, EntityStates.InterruptPriority.Stun);
            foreach (var hook in On.RoR2.SetStateOnHurt.stun.ToArray()) { var next = call; call = (self, time) => hook(next, self, time); }
            if (canBeStunned) call(this, duration);
        }

        public void SetFrozen(float duration)
        {
            On.RoR2.SetStateOnHurt.orig_SetFrozen call = (self, time) => self.Interrupt(new EntityStates.FrozenState { freezeDuration = time }, EntityStates.InterruptPriority.Frozen);
            foreach (var hook in On.RoR2.SetStateOnHurt.frozen.ToArray()) { var next = call; call = (self, time) => hook(next, self, time); }
            if (canBeFrozen) call(this, duration);
        }

        public void SetMidasTouchFrozen(float duration)
        {
            On.RoR2.SetStateOnHurt.orig_SetMidasTouchFrozen call = (self, time) => self.Interrupt(new EntityStates.FrozenState { freezeDuration = time }, EntityStates.InterruptPriority.Frozen);
            foreach (var hook in On.RoR2.SetStateOnHurt.midas.ToArray()) { var next = call; call = (self, time) => hook(next, self, time); }
            if (canBeFrozen) call(this, duration);
        }

        /// <summary>Ends a stun or freeze: the target machine goes back to its main state.</summary>
        internal void Cleanse()
        {
            if (targetStateMachine && targetStateMachine.state is EntityStates.StunState or EntityStates.FrozenState)
                targetStateMachine.SetNextStateToMain();
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly Dictionary<TeamIndex, List<TeamComponent>> members = new Dictionary<TeamIndex, List<TeamComponent>>();
        public TeamIndex teamIndex = TeamIndex.None;
        public CharacterBody body { get; private set; }

        private void Awake() => body = GetComponent<CharacterBody>();
        private void OnEnable() => List(teamIndex).Add(this);
        private void OnDisable() => List(teamIndex).Remove(this);
        private static List<TeamComponent> List(TeamIndex team) =>
            members.TryGetValue(team, out var list) ? list : members[team] = new List<TeamComponent>();
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => List(teamIndex).AsReadOnly();
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public DamageModifier damageModifier;
        public bool isBullseye, isSniperTarget;
        public short indexInGroup;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public interface ITeleportHandler
    {
        void OnTeleport(Vector3 oldPosition, Vector3 newPosition);
    }

    public static class TeleportHelper
    {
        /// <summary>Moves the object's feet to newPosition and tells its teleport handlers.</summary>
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            Vector3 old = gameObject.transform.position;
            gameObject.transform.position = newPosition;
            foreach (ITeleportHandler handler in gameObject.GetComponents<ITeleportHandler>()) handler.OnTeleport(old, newPosition);
        }
    }

    public static class Util
    {
        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) =>
            forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            NetworkIdentity identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return identity ? identity.hasAuthority : NetworkServer.active;
        }

        /// <summary>Removes what is asked for: debuffs, buffs, cooldown buffs, and a stun or freeze.</summary>
        public static void CleanseBody(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs,
            bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
            // removeDots and removeNearbyProjectiles are ignored in this stub. In the game,
            // CleanseBody also ends damage-over-time effects and deletes nearby enemy projectiles
            // when asked.
            foreach (BuffIndex index in characterBody.activeBuffs)
            {
                BuffDef buff = BuffCatalog.GetBuffDef(index);
                if (!buff) continue;
                bool remove = buff.isCooldown ? removeCooldownBuffs : buff.isDebuff ? removeDebuffs : removeBuffs;
                if (remove) characterBody.ClearBuff(index);
            }
            if (removeStun && characterBody.GetComponent<SetStateOnHurt>() is SetStateOnHurt hurt && hurt) hurt.Cleanse();
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
        public Vector3 velocity, moveDirection;
        public float mass = 100f, acceleration = 80f, airControl = 0.25f;
        public bool useGravity = true;
        public int jumpCount;
        public bool isGrounded { get; private set; } = true;
        private CharacterBody body;

        private void Awake() => body = GetComponent<CharacterBody>();

        public void ApplyForceImpulse(in PhysForceInfo forceInfo) => velocity += forceInfo.force / (forceInfo.massIsOne ? 1f : mass);

        /// <summary>Walks toward moveDirection at the body's speed, falls under gravity and lands on y = 0.</summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            bool forcedAir = Motor && Time.fixedTime < Motor.ungroundUntil;
            if (isGrounded && (forcedAir || velocity.y > 0f || transform.position.y > 0f)) isGrounded = false;
            Vector3 target = moveDirection * (body ? body.moveSpeed : 0f);
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            if (isGrounded || moveDirection != Vector3.zero)
                flat = Vector3.MoveTowards(flat, target, acceleration * (isGrounded ? 1f : airControl) * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded && useGravity) velocity += Physics.gravity * dt;
            Vector3 position = transform.position + velocity * dt;
            if (position.y <= 0f && velocity.y <= 0f)
            {
                position.y = 0f;
                if (!forcedAir) isGrounded = true;
                velocity.y = 0f;
            }
            transform.position = position;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Animator modelAnimator;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        private float yaw;
        private CharacterBody body;

        private void Awake() => body = GetComponent<CharacterBody>();

        public Vector3 forward
        {
            get => Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            set
            {
                if (new Vector3(value.x, 0f, value.z).sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
            }
        }

        /// <summary>Faces the aim while the body is in aim mode, else turns toward the move vector.</summary>
        private void FixedUpdate()
        {
            Vector3 want = body && body.aimTimer > 0f && body.inputBank ? body.inputBank.aimDirection : moveVector;
            want.y = 0f;
            if (want.sqrMagnitude < 1e-6f) return;
            float target = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
            float step = Mathf.Clamp(Mathf.DeltaAngle(yaw, target), -turnSpeed * Time.fixedDeltaTime, turnSpeed * Time.fixedDeltaTime);
            forward = Quaternion.Euler(0f, yaw + step, 0f) * Vector3.forward;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState { public bool down; }
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState sprint;
        public Vector3 aimOrigin => GetComponent<CharacterBody>() is CharacterBody body && body ? body.aimOrigin : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public Transform cameraPivotTransform;
    }

    /// <summary>The Huntress's target tracker, on the body that the plug-in clones and removes it from.</summary>
    public class HuntressTracker : MonoBehaviour
    {
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal float ungroundUntil;
        /// <summary>Keeps the character off the ground for the given time.</summary>
        public void ForceUnground(float time = 0.1f) => ungroundUntil = Time.fixedTime + time;
    }
}
