/*
 * Defines the momentum spin, the flight dash and the flight landing. SvenFlight flies the body
 * along the aim direction until it hits something, travels AghanimRange or times out. Finish then
 * hands the stop point and the speed at arrival to SvenFlightExit. SvenFlightExit saves that speed
 * in the controller's speedMemory and, on the server, explodes at the stop point. SvenMomentum
 * later consumes the saved speed as the starting value for its spin. The spin's cast id is taken
 * on the authority and serialized, so every instance works with the same cast.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SvenMod
{
    public class SvenMomentum : BaseSkillState
    {
        /// <summary>
        /// Starts from the speed consumed from speedMemory. At SpinEntry it is raised to the
        /// current velocity if that is larger.
        /// </summary>
        private float boundSpeed;
        private bool started;
        private int hits, turns;
        /// <summary>
        /// Assigned by NextCast only on the authority; other instances receive it through
        /// OnDeserialize.
        /// </summary>
        private uint cast;
        private SvenSpinAttack serverSpin;

        public override void OnEnter()
        {
            base.OnEnter();
            SvenController controller = GetComponent<SvenController>();
            boundSpeed = controller.speedMemory.Consume(Time.fixedTime);
            if (isAuthority)
                cast = controller.NextCast();
            if (NetworkServer.active)
            {
                // Any spin still running on the controller is cancelled, so it holds one active
                // spin at a time.
                controller.activeSpin?.Cancel();
                serverSpin = new SvenSpinAttack(characterBody, cast);
                controller.activeSpin = serverSpin;
                // Registers this cast with the controller for SpinDuration, with
                // SvenMomentumNetwork.Execute passed as the callback.
                controller.casts.Begin(cast, 0, 2, Time.fixedTime, SvenBalance.SpinDuration, SvenMomentumNetwork.Execute);
            }
            if (NetworkServer.active)
                controller.ActivateBkb(2f);
            controller.Play("MomentumCleave", SvenBalance.SpinDuration);
            base.StartAimMode(SvenBalance.SpinDuration, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!started && fixedAge >= SvenBalance.SpinEntry)
            {
                started = true;
                boundSpeed = Mathf.Max(boundSpeed, characterMotor ? characterMotor.velocity.magnitude : 0f);
            }
            // Turn n fires at SpinEntry + n × SpinTurnDuration. The while loop catches up when one
            // tick passes several turn times. Only the authority sends each turn, with its speed
            // and facing.
            while (turns < 2 && fixedAge >= SvenBalance.SpinEntry + turns * SvenBalance.SpinTurnDuration)
            {
                Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
                if (isAuthority)
                    SvenMomentumNetwork.Send(characterBody, cast, turns, boundSpeed, forward);
                turns++;
                SvenEffects.Local(SvenEffect.Momentum, characterBody, characterBody.corePosition, forward, 1f);
            }
            // Plays up to two impact sounds locally, at SpinHitTime(0) and SpinHitTime(1).
            while (hits < 2 && fixedAge >= SvenBalance.SpinHitTime(hits))
            {
                hits++;
                SvenAudio.Play("sven_gods_strength_heavy_sword_impact1", characterBody.corePosition, 1f);
            }
            if (NetworkServer.active)
                serverSpin?.Advance(fixedAge);
            if (isAuthority && fixedAge >= SvenBalance.SpinDuration)
                outer.SetNextStateToMain();
        }
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority() => EntityStates.InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(cast);
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            cast = r.ReadUInt32();
        }
        /// <summary>
        /// activeSpin is cleared only if it still holds this state's spin, so a newer spin's
        /// reference survives.
        /// </summary>
        public override void OnExit()
        {
            serverSpin?.Cancel();
            SvenController controller = GetComponent<SvenController>();
            if (controller && controller.activeSpin == serverSpin)
                controller.activeSpin = null;
            if (isAuthority || NetworkServer.active)
                SvenMomentumNetwork.Cancel(characterBody, cast);
            base.OnExit();
        }
    }

    public class SvenFlight : BaseSkillState
    {
        private SvenController controller;
        private Vector3 direction;
        private float traveled;
        private bool immune;
        private bool launched;
        /// <summary>
        /// Expose whether the dash has started and its direction, for other code to read.
        /// </summary>
        public bool travelActive => launched;
        public Vector3 travelDirection => direction;

        public override void OnEnter()
        {
            base.OnEnter();
            controller = GetComponent<SvenController>();
            controller.flying = true;
            // The authority takes the aim direction. Other instances keep the deserialized
            // direction unless its squared length is under 0.1.
            if (isAuthority || direction.sqrMagnitude < 0.1f)
                direction = GetAimRay().direction.normalized;
            // The invincibility and Flight buffs are added only on the server; immune records this
            // so OnExit removes only what was added.
            if (NetworkServer.active)
            {
                characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                characterBody.AddBuff(SvenBuffs.Flight);
                immune = true;
            }

            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            if (weapon != null)
                weapon.SetNextStateToMain();

            controller.Play("CastHammer", 0.2f);
            SvenAudio.Play("sven_storm_bolt", characterBody.corePosition, 0.85f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The first 0.2 s match the 0.2 s CastHammer animation, and the body is not moved
            // during it.
            if (fixedAge < 0.2f)
                return;
            if (!launched)
            {
                launched = true;
                controller.Play("Flight", 1.67f);
            }
            if (!isAuthority)
                return;

            // Each step is capped by the remaining range: with 1 unit left and 2 units per tick,
            // the step is 1, so traveled never passes AghanimRange.
            float step = Mathf.Min(SvenBalance.HammerSpeed * GetDeltaTime(), SvenBalance.AghanimRange - traveled);
            // Sweeps the step with radius 0.5 against world geometry and against hurtboxes
            // belonging to enemies, and stops at the hit point.
            if (SvenHammerCollision.TryHit(characterBody.corePosition, direction, step, 0.5f, LayerIndex.world.mask, LayerIndex.entityPrecise.mask, c => { HurtBox hurt = c.GetComponent<HurtBox>(); return hurt && SvenCombat.Enemy(characterBody, hurt.healthComponent); }, out Vector3 stop))
            {
                Finish(stop);
                return;
            }
            if (traveled >= SvenBalance.AghanimRange || fixedAge >= SvenBalance.FlightTimeout)
            {
                Finish(characterBody.corePosition);
                return;
            }
            characterMotor.Motor.ForceUnground(0.1f);
            // Velocity is set to step divided by delta time, so the motor covers exactly this
            // tick's step.
            characterMotor.velocity = direction * (step / GetDeltaTime());
            traveled += step;
            // Facing follows only the horizontal part of the direction; a dash straight up or down
            // leaves the facing unchanged.
            Vector3 flatDirection = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (flatDirection.sqrMagnitude > 0.0001f)
                characterDirection.forward = flatDirection.normalized;
        }

        /// <summary>
        /// The speed is read before the velocity is zeroed and then passed on as the arrival speed.
        /// </summary>
        private void Finish(Vector3 point)
        {
            float speed = characterMotor.velocity.magnitude;
            characterMotor.velocity = Vector3.zero;
            outer.SetNextState(new SvenFlightExit { impact = point, arrivalSpeed = speed });
        }

        public override void OnExit()
        {
            controller.flying = false;
            if (immune && NetworkServer.active)
            {
                characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
                characterBody.RemoveBuff(SvenBuffs.Flight);
            }
            if (isAuthority && characterMotor)
                characterMotor.velocity = Vector3.zero;
            base.OnExit();
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(direction);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
        }
        /// <summary>
        /// With Stun as the minimum priority, only stun or stronger interrupts can break off the
        /// dash.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
    }

    public class SvenFlightExit : BaseSkillState
    {
        public Vector3 impact;
        public float arrivalSpeed;
        public override void OnEnter()
        {
            base.OnEnter();
            SvenController controller = GetComponent<SvenController>();
            controller.flying = false;
            // NaN or infinite speeds are saved as 0, and negative ones are clamped to 0.
            controller.speedMemory.Save(float.IsNaN(arrivalSpeed) || float.IsInfinity(arrivalSpeed) ? 0f : Mathf.Max(0f, arrivalSpeed), Time.fixedTime);
            // The explosion happens only when the impact lies within 10 units of the body (100 is
            // 10 squared). Its damage is damageStat × AghanimHammer.
            if (NetworkServer.active && (impact - characterBody.corePosition).sqrMagnitude < 100f)
                SvenCombat.Explode(characterBody, impact, damageStat * SvenBalance.AghanimHammer, RollCrit());
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority returns to main on the first tick, so this state lasts one update.
            if (isAuthority)
                outer.SetNextStateToMain();
        }
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(impact);
            writer.Write(arrivalSpeed);
        }
        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            impact = reader.ReadVector3();
            arrivalSpeed = reader.ReadSingle();
        }
    }
}
