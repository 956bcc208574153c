/*
 * Server-side melee, explosion and ally-buff logic, plus a per-body controller that tracks landing
 * speed, relic buffs and animation playback. Spin, Sweep and Explode share one filter. They gather
 * colliders in a sphere, keep enemies not yet in a hit set, find a contact point and drop targets
 * whose line to that point crosses world geometry. Each survivor goes through Hit, which applies
 * the damage and fires global on-hit events only when the damage is not rejected. SvenController
 * runs every physics tick to expire casts, record speed on landing and keep the echo-ready buff
 * matched to relic and cooldown state.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace SvenMod
{
    internal static class SvenCombat
    {
        /// <summary>
        /// The caller owns the hits set, so calls that share one set hit each health component at
        /// most once. from and to bound the sector that SectorContact tests, and the broadphase
        /// uses the heavy radius. Damage is owner.damage × coefficient, so damage 12 and
        /// coefficient 2.5 deal 30 per contact.
        /// </summary>
        internal static void Spin(CharacterBody owner, float coefficient, Quaternion frame,
            float from, float to, HashSet<HealthComponent> hits, bool crit)
        {
            // Damage is applied only on the server, and a dead owner deals none.
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return;
            Vector3 core = owner.corePosition;
            foreach (var collider in Physics.OverlapSphere(core, SvenBalance.SweepBroadphase(true),
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtbox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtbox ? hurtbox.healthComponent : null;
                // The cheap enemy and duplicate checks run first. SectorContact then yields the
                // contact point, and the linecast from the core to that point drops targets behind
                // world geometry.
                if (!Enemy(owner, health) || hits.Contains(health) ||
                    !SvenSpinGeometry.SectorContact(collider, core, frame, from, to, out Vector3 point) ||
                    Physics.Linecast(core, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // The target is recorded before Hit, so its other colliders are skipped even if
                // the damage is rejected.
                hits.Add(health);
                Hit(owner, health, point, owner.damage * coefficient, crit, DamageSource.Special);
            }
        }

        /// <summary>
        /// Each call builds a fresh hit set, so one sweep hits each target once. Crit is rolled
        /// once, so every target shares the same crit result. Heavy sweeps count as Special and
        /// light ones as Primary.
        /// </summary>
        internal static void Sweep(CharacterBody owner, Vector3 forward, bool heavy,
            float coefficient, float swing)
        {
            if (!NetworkServer.active || !owner || !owner.healthComponent.alive) return;
            Vector3 core = owner.corePosition;
            Quaternion frame = SvenSweepGeometry.Rotation(forward, owner.transform.forward);
            // The cut axis depends on the Collector skin and, for light swings only, the Strength
            // buff. SvenCleaveVisual.Initialize computes it the same way, so the drawn cleave
            // lines up with the hit test.
            Vector3 cutAxis = SvenSwingProfiles.Axis(heavy, owner.skinIndex == (byte)SvenSkin.Collector,
                !heavy && owner.HasBuff(SvenBuffs.Strength), swing);
            HashSet<HealthComponent> hits = new();
            bool crit = owner.RollCrit();
            foreach (var collider in Physics.OverlapSphere(core, SvenBalance.SweepBroadphase(heavy),
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtbox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtbox ? hurtbox.healthComponent : null;
                if (!Enemy(owner, health) || hits.Contains(health) ||
                    !SvenSweepGeometry.Contact(collider, core, frame, heavy, cutAxis, out Vector3 point) ||
                    Physics.Linecast(core, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                hits.Add(health);
                Hit(owner, health, point, owner.damage * coefficient, crit,
                    heavy ? DamageSource.Special : DamageSource.Primary);
            }
        }

        /// <summary>
        /// Rejects missing or dead health, a missing body, the owner itself, bodies without a team
        /// component and bodies on the owner's team.
        /// </summary>
        internal static bool Enemy(CharacterBody owner, HealthComponent health) =>
            health && health.alive && health.body && health.body != owner &&
            health.body.teamComponent && health.body.teamComponent.teamIndex != owner.teamComponent.teamIndex;

        /// <summary>
        /// The owner is both attacker and inflictor, and the proc coefficient is fixed at 1.
        /// </summary>
        internal static void Hit(CharacterBody owner, HealthComponent health, Vector3 point,
            float damage, bool crit, DamageSource source)
        {
            var info = new DamageInfo
            {
                attacker = owner.gameObject, inflictor = owner.gameObject, position = point,
                damage = damage, crit = crit, procCoefficient = 1f,
                damageType = new(DamageType.Generic, DamageTypeExtended.Generic, source)
            };
            health.TakeDamage(info);
            // Rejected damage skips the on-hit and on-all events, so blocked hits trigger no
            // on-hit effects.
            if (!info.rejected)
            {
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
        }

        /// <summary>
        /// Damage is passed in whole rather than scaled here, and every target that is hit is also
        /// stunned for SvenBalance.Stun when it can be.
        /// </summary>
        internal static void Explode(CharacterBody owner, Vector3 position, float damage, bool crit)
        {
            if (!NetworkServer.active || !owner) return;
            HashSet<HealthComponent> hits = new();
            foreach (var collider in Physics.OverlapSphere(position, SvenBalance.HammerRadius, LayerIndex.entityPrecise.mask,
                QueryTriggerInteraction.Collide))
            {
                var hurtbox = collider.GetComponent<HurtBox>();
                HealthComponent health = hurtbox ? hurtbox.healthComponent : null;
                // HashSet.Add returns false for a target already hit, so it dedupes and records in
                // one step.
                if (!Enemy(owner, health) || !hits.Add(health)) continue;
                var point = collider.ClosestPoint(position);
                // Line of sight runs from the blast centre to the nearest point of the collider.
                if (Physics.Linecast(position, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                Hit(owner, health, point, damage, crit, DamageSource.Secondary);
                var hurt = health.GetComponent<SetStateOnHurt>();
                if (hurt && hurt.canBeStunned) hurt.SetStun(SvenBalance.Stun);
            }
            // The impact effect is broadcast whether or not anything was hit.
            SvenEffects.Broadcast(SvenEffect.HammerImpact, owner, position, Vector3.up, 1f);
        }

        /// <summary>
        /// 400 is the squared distance, so allies within 20 units of the owner's core get the buff
        /// for 8 seconds. The shard variant also grants a barrier of half max health, so 300 max
        /// health gives 150.
        /// </summary>
        internal static void Warcry(CharacterBody owner, bool shard)
        {
            if (!NetworkServer.active) return;
            foreach (var member in TeamComponent.GetTeamMembers(owner.teamComponent.teamIndex))
            {
                var ally = member.body;
                if (ally && ally.healthComponent.alive &&
                    (ally.corePosition - owner.corePosition).sqrMagnitude <= 400f)
                {
                    SvenBuffs.Refresh(ally, shard ? SvenBuffs.Shard : SvenBuffs.Warcry, 8f);
                    if (shard) ally.healthComponent.AddBarrier(ally.maxHealth * .5f);
                }
            }
        }
    }

    public sealed class SvenController : MonoBehaviour, ITeleportHandler
    {
        public GenericSkill relic;
        internal CharacterBody body;
        internal bool flying, strengthCasting;
        internal SvenSpinAttack activeSpin;
        uint nextCast;
        /// <summary>
        /// Pre-increments and skips 0 on wraparound, so a returned id is never zero.
        /// </summary>
        internal uint NextCast() => ++nextCast == 0 ? ++nextCast : nextCast;
        internal int nextAttack;
        internal float echoReadyAt;
        bool wasGrounded;
        float previousSpeed;
        internal readonly SpeedRecord speedMemory = new();
        internal readonly SvenCastLedger<SvenMomentumShot> casts = new();
        internal float lastHurt = -100f;

        /// <summary>
        /// Clearing speed memory and marking the body grounded keeps the first tick after a
        /// teleport from being read as a landing.
        /// </summary>
        public void OnTeleport(Vector3 oldPosition, Vector3 newPosition)
        {
            speedMemory.Clear();
            previousSpeed = 0f;
            wasGrounded = true;
        }
        /// <summary>
        /// Re-reads the Body state machine on every access. Stun, freeze or SvenFlight lock the
        /// body, as do the flying and strength-casting flags.
        /// </summary>
        internal bool Locked
        {
            get
            {
                if (flying || strengthCasting) return true;
                var machine = EntityStateMachine.FindByCustomName(gameObject, "Body");
                return machine && (machine.state is EntityStates.StunState or EntityStates.FrozenState or SvenFlight);
            }
        }
        internal bool HasRelic(RoR2.Skills.SkillDef d) => relic && relic.skillDef == d;
        void Awake() => body = GetComponent<CharacterBody>();
        /// <summary>
        /// Echo status updates before the motor check, so it still runs on bodies without a motor.
        /// A landing is an airborne-to-grounded transition while not flying. It saves
        /// previousSpeed, which is updated only afterwards, so the value saved is the last airborne
        /// tick's speed. Death clears the memory and the flying flag.
        /// </summary>
        void FixedUpdate()
        {
            UpdateEchoStatus();
            var motor = body.characterMotor;
            if (!motor) return;
            if (NetworkServer.active) casts.Expire(Time.fixedTime);
            bool grounded = motor.isGrounded;
            if (grounded && !wasGrounded && !flying) speedMemory.Save(previousSpeed, Time.fixedTime);
            wasGrounded = grounded;
            previousSpeed = motor.velocity.magnitude;
            if (!body.healthComponent || !body.healthComponent.alive)
            {
                speedMemory.Clear();
                flying = false;
            }
        }
        /// <summary>
        /// Clearing the timed buff before adding it restarts the cooldown at the full
        /// SvenBalance.EchoCooldown instead of stacking timers.
        /// </summary>
        internal void BeginEchoCooldown()
        {
            if (!NetworkServer.active || !body) return;
            if (body.HasBuff(SvenBuffs.EchoReady)) body.RemoveBuff(SvenBuffs.EchoReady);
            body.ClearTimedBuffs(SvenBuffs.EchoCooldown);
            body.AddTimedBuff(SvenBuffs.EchoCooldown, SvenBalance.EchoCooldown);
        }
        /// <summary>
        /// Ready needs the Echo relic, a living body, no cooldown buff and fixedTime at or past
        /// echoReadyAt. The buff is added or removed only when that differs from what the body has.
        /// Without the relic, any running cooldown is also cleared.
        /// </summary>
        void UpdateEchoStatus()
        {
            if (!NetworkServer.active || !body) return;
            bool active = HasRelic(SvenSkills.Echo) && body.healthComponent && body.healthComponent.alive;
            bool ready = active && !body.HasBuff(SvenBuffs.EchoCooldown) &&
                Time.fixedTime >= echoReadyAt;
            bool has = body.HasBuff(SvenBuffs.EchoReady);
            if (ready && !has) body.AddBuff(SvenBuffs.EchoReady);
            else if (!ready && has) body.RemoveBuff(SvenBuffs.EchoReady);
            if (!active) body.ClearTimedBuffs(SvenBuffs.EchoCooldown);
        }
        /// <summary>
        /// Does nothing off the server or without the Bkb relic. Otherwise it cleanses the body,
        /// then refreshes the Bkb buff for duration seconds, 6 by default.
        /// </summary>
        internal void ActivateBkb(float duration = 6f)
        {
            if (!NetworkServer.active || !HasRelic(SvenSkills.Bkb)) return;
            Util.CleanseBody(body, true, false, false, true, true, false);
            SvenBuffs.Refresh(body, SvenBuffs.Bkb, duration);
        }
        /// <summary>
        /// Every SvenAnimator under the model plays the state. Attack states and MomentumCleave
        /// also schedule a sword trail. An Attack of duration 1 starts the trail at 0.18 s and
        /// keeps it for 0.42 s, while MomentumCleave uses the cleave visual's delay and lifetime.
        /// Any other state stops trail capture.
        /// </summary>
        internal void Play(string state, float duration)
        {
            foreach (var visual in Visuals(body))
            {
                visual.Action(state, duration);
                if (state.StartsWith("Attack", System.StringComparison.Ordinal) ||
                    state == "MomentumCleave")
                {
                    var trail = visual.GetComponent<SvenSwordTrail>() ??
                        visual.gameObject.AddComponent<SvenSwordTrail>();
                    trail.Schedule(state == "MomentumCleave" ? SvenCleaveVisual.SweepDelay : duration * .18f,
                        state == "MomentumCleave" ? SvenCleaveVisual.Lifetime : duration * .42f,
                        body.HasBuff(SvenBuffs.Strength), body.skinIndex == (byte)SvenSkin.Collector);
                }
                else visual.GetComponent<SvenSwordTrail>()?.StopCapture();
            }
        }
        /// <summary>
        /// Returns an empty array when the owner or its model transform is missing, so callers can
        /// loop without null checks.
        /// </summary>
        internal static SvenAnimator[] Visuals(CharacterBody owner)
        {
            var locator = owner ? owner.modelLocator : null;
            return locator && locator.modelTransform
                ? locator.modelTransform.GetComponentsInChildren<SvenAnimator>()
                : System.Array.Empty<SvenAnimator>();
        }
    }
}
