/*
 * Holds entity states for the primary swing, the hammer throw and the warcry. SvenSwing chooses
 * one of three swings from SvenController.nextAttack and may add an echo strike. It serializes its
 * index, echo flag and duration so that receiving copies replay the same swing instead of choosing
 * again. SvenThrow fires the hammer projectile from the authority partway through its cast.
 * SvenWarcry applies the warcry on the server and, with the Blink relic, finds a clear destination
 * and broadcasts the Blink effect there.
 */
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace SvenMod
{
    public class SvenSwing : BaseSkillState
    {
        private SvenController controller;
        private float duration;
        private float hitAt;
        private float echoAt;
        private bool hit;
        private bool echo;
        private bool echoPlayed;
        private bool echoHit;
        private bool receivedSwing;
        private int index;

        public override void OnEnter()
        {
            base.OnEnter();
            controller = GetComponent<SvenController>();
            // A copy that received OnDeserialize keeps the sent index, echo and duration rather
            // than reading the controller.
            if (!receivedSwing)
            {
                index = controller.nextAttack % 3;
                // Duration shrinks with attack speed, and speed is floored at 0.1. At attack speed
                // 2 the swing takes half of PrimaryInterval, and its hit lands at 0.345 of that,
                // or 0.276 for the middle swing.
                duration = SvenBalance.PrimaryInterval / Mathf.Max(0.1f, attackSpeedStat);
                echo = controller.HasRelic(SvenSkills.Echo) &&
                    Time.fixedTime + duration * (index == 1 ? 0.276f : 0.345f) >= controller.echoReadyAt;
            }
            // The combo advances whether or not the swing completes.
            controller.nextAttack = (index + 1) % 3;
            hitAt = duration * (index == 1 ? 0.276f : 0.345f);
            echoAt = duration * 0.62f;
            controller.Play("Attack" + (index + 1), duration);
            StartAimMode(duration + 0.2f, false);
            characterBody.isSprinting = false;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Entering flight or a Strength cast cuts the swing short before any further hits.
            if (controller.flying || controller.strengthCasting)
            {
                if (isAuthority)
                {
                    outer.SetNextStateToMain();
                }

                return;
            }

            if (!hit && fixedAge >= hitAt)
            {
                hit = true;
                if (echo)
                {
                    // The echo cooldown is counted from the first strike, not from the end of the
                    // state.
                    controller.echoReadyAt = Time.fixedTime + SvenBalance.EchoCooldown;
                    controller.BeginEchoCooldown();
                }

                Strike(false);
            }

            if (echo && !echoPlayed && fixedAge >= echoAt)
            {
                echoPlayed = true;
                // The echo plays the next swing's animation and moves nextAttack past it. For
                // example, index 0 plays Attack2 and leaves nextAttack at 2.
                controller.nextAttack = (index + 2) % 3;
                controller.Play("Attack" + ((index + 1) % 3 + 1), duration * 0.5f);
            }

            // The echo strike lands at 0.62 + 0.16 = 0.78 of the duration, and an echoed swing
            // lasts 1.12 times the duration.
            if (echo && !echoHit && fixedAge >= echoAt + duration * 0.16f)
            {
                echoHit = true;
                Strike(true);
            }

            if (isAuthority && fixedAge >= duration * (echo ? 1.12f : 1))
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// A repeated strike uses the next swing's direction. The Strength buff triples the damage
        /// coefficient. The sound always follows the original index.
        /// </summary>
        private void Strike(bool repeated)
        {
            var direction = GetAimRay().direction;
            var strength = characterBody.HasBuff(SvenBuffs.Strength);
            var swing = SvenBalance.SwingDirection((index + (repeated ? 1 : 0)) % 3);
            SvenCombat.Sweep(characterBody, direction, false, SvenBalance.Primary * (strength ? 3 : 1),
                swing);
            SvenEffects.Local(strength ? SvenEffect.StrengthSlash : SvenEffect.Slash, characterBody,
                characterBody.corePosition, direction, swing);
            SvenAudio.Play("sven_attack0" + (index + 1), characterBody.corePosition, 0.7f, transform);
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)index);
            writer.Write(echo);
            writer.Write(duration);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            // % 3 keeps a received index in range. A duration that is invalid or not positive
            // falls back to PrimaryInterval.
            index = reader.ReadByte() % 3;
            echo = reader.ReadBoolean();
            duration = reader.ReadSingle();
            if (float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0)
            {
                duration = SvenBalance.PrimaryInterval;
            }

            receivedSwing = true;
        }
    }

    public class SvenThrow : BaseSkillState
    {
        private float duration;
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Duration is 0.45 s divided by attack speed, and the projectile launches at 45% of
            // it. Only the authority fires, but every copy plays the sound.
            duration = 0.45f / Mathf.Max(0.1f, attackSpeedStat);
            GetComponent<SvenController>().Play("CastHammer", duration);
            StartAimMode(duration + 0.5f, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= duration * 0.45f)
            {
                fired = true;
                if (isAuthority)
                {
                    var aim = GetAimRay();
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = SvenProjectiles.hammer,
                        owner = gameObject,
                        position = aim.origin,
                        rotation = Util.QuaternionSafeLookRotation(aim.direction),
                        damage = damageStat * SvenBalance.Hammer,
                        crit = RollCrit(),
                        speedOverride = SvenBalance.HammerSpeed
                    });
                }

                SvenAudio.Play("sven_storm_bolt", characterBody.corePosition, 0.8f, null);
            }

            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

    public class SvenWarcry : BaseSkillState
    {
        private bool blink;

        public override void OnEnter()
        {
            base.OnEnter();
            var controller = GetComponent<SvenController>();
            var shard = skillLocator.utility.skillDef == SvenSkills.Shard;
            var weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // The warcry animation plays only when the Weapon machine is idle, so it does not
            // override a swing in progress.
            if (weapon && weapon.state is Idle)
            {
                controller.Play("Warcry", 0.55f);
            }

            // Blink needs the relic, sprinting, and at least 3 seconds since lastHurt.
            blink = controller.HasRelic(SvenSkills.Blink) && characterBody.isSprinting &&
                Time.fixedTime - controller.lastHurt >= 3;
            if (NetworkServer.active)
            {
                SvenCombat.Warcry(characterBody, shard);
            }

            SvenEffects.Local(SvenEffect.Warcry, characterBody, characterBody.corePosition, Vector3.up,
                shard ? 1.3f : 1);
            SvenAudio.PlayWarcry(shard, characterBody.skinIndex == (byte)SvenSkin.Collector, characterBody.corePosition,
                characterBody.transform);
            if (NetworkServer.active && blink)
            {
                var direction = GetAimRay().direction.normalized;
                var distance = SvenBalance.BlinkRange;
                // On a hit, the blink stops 0.15 short of the wall. A hit closer than that gives
                // distance 0.
                if (Physics.SphereCast(characterBody.corePosition, 0.65f, direction, out var trace, distance,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    distance = Mathf.Max(0, trace.distance - 0.15f);
                }

                var position = transform.position + direction * distance;
                // Steps back 0.25 at a time until a capsule of radius 0.5, spanning 0.6 to 1.5
                // above the spot, is free of world geometry. Once distance reaches 0 the loop ends
                // and the start position is used.
                while (distance > 0 && Physics.CheckCapsule(position + Vector3.up * 0.6f,
                    position + Vector3.up * 1.5f, 0.5f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                {
                    distance -= 0.25f;
                    position = transform.position + direction * Mathf.Max(0, distance);
                }

                controller.speedMemory.Clear();
                SvenEffects.Broadcast(SvenEffect.Blink, characterBody, position, transform.position, 1f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority ends the state 0.12 s after entering.
            if (isAuthority && fixedAge >= 0.12f)
            {
                outer.SetNextStateToMain();
            }
        }
    }
}
