/*
 * Holds the tuning constants for the skills, plus small helpers derived from them. The light
 * primary sweep and the heavy momentum sweep share shape helpers chosen by a heavy flag. Momentum
 * damage grows linearly with a speed that SpeedRecord keeps for a short window and hands out once.
 */
using System;

namespace SvenMod
{
    internal static class SvenBalance
    {
        internal const float ModelScale = 1.30f;
        internal const float MomentumCooldown = 7f;
        internal const float AghanimHammer = 3f;
        internal const float Primary = 5f;
        internal const float PrimaryInterval = 0.9f;
        internal const float EchoCooldown = 3f;
        internal const float Hammer = 6f;
        internal const float HammerRange = 80f;
        internal const float HammerSpeed = 40f;
        internal const float HammerRadius = 8f;
        internal const float Stun = 1.75f;
        internal const float StrengthDuration = 10f;
        internal const float AghanimRange = 40f;
        internal const float BlinkRange = 30f;
        internal const float HammerEnemyRadius = 4f;
        internal const float HammerWorldRadius = 0.30f;
        internal const float HammerLifetime = 2.5f;
        internal const float FlightTimeout = 1.5f;
        internal const float MomentumBase = 20f;
        internal const float MomentumPerSpeed = 0.6f;
        internal const float MomentumWindup = 0.2f;
        internal const float SpeedMemory = 0.2f;
        internal const float SpinEntry = 0.15f;
        internal const float SpinTurnDuration = 0.4f;
        internal const float SpinDuration = 1.1f;
        internal const float SpinStartDegrees = -25.3f;
        internal const float PrimaryRadius = 10f;
        internal const float PrimaryAngle = 120f;
        internal const float MomentumRadius = 20f;
        internal const float MomentumRearRadius = 3f;
        internal const float PrimaryHalfHeight = 5f;
        internal const float MomentumHalfHeight = 6f;
        internal const float PrimaryHalfThickness = 2f;
        internal const float MomentumHalfThickness = 3f;
        internal const float StrengthCastDuration = 0.8f;
        internal const float StrengthCastPoint = 0.55f;
        internal const float MomentumAnimationHit = 5f / 17f;

        /// <summary>
        /// Hit times step by the turn duration after the entry: index 0 is 0.55 seconds, index 1 is
        /// 0.95 seconds.
        /// </summary>
        internal static float SpinHitTime(int index) { return SpinEntry + (index + 1) * SpinTurnDuration; }
        internal static float SpinDamage(float speed) { return Momentum(speed) * 0.5f; }
        /// <summary>
        /// Attack indexes cycle 0, 1, -1 for 0, 1, 2, then repeat.
        /// </summary>
        internal static float SwingDirection(int attackIndex) { return attackIndex % 3 == 0 ? 0f : attackIndex % 3 == 1 ? 1f : -1f; }
        internal static float SweepRadius(bool heavy) { return heavy ? MomentumRadius : PrimaryRadius; }
        /// <summary>
        /// The heavy sweep is a fixed 180 degree half-disc; only the light sweep uses PrimaryAngle.
        /// </summary>
        internal static float SweepAngle(bool heavy) { return heavy ? 180f : PrimaryAngle; }
        internal static float SweepHalfHeight(bool heavy) { return heavy ? MomentumHalfHeight : PrimaryHalfHeight; }
        internal static float SweepHalfThickness(bool heavy) { return heavy ? MomentumHalfThickness : PrimaryHalfThickness; }
        /// <summary>
        /// The radius of a sphere enclosing the sweep's radius and half thickness: light gives √104
        /// ≈ 10.2, heavy gives √409 ≈ 20.2.
        /// </summary>
        internal static float SweepBroadphase(bool heavy) { return (float)Math.Sqrt(SweepRadius(heavy) * SweepRadius(heavy) + SweepHalfThickness(heavy) * SweepHalfThickness(heavy)); }
        /// <summary>
        /// NaN, infinite or negative speed counts as 0, so the result is never below 20. A speed of
        /// 10 gives 20 + 6 = 26.
        /// </summary>
        internal static float Momentum(float speed) { return MomentumBase + MomentumPerSpeed * (float.IsNaN(speed) || float.IsInfinity(speed) ? 0f : Math.Max(0f, speed)); }
    }

    /// <summary>
    /// A single speed value valid for SpeedMemory seconds. Save at time 3.0 can be consumed through
    /// 3.2, and reading it always clears it, so a second Consume returns 0. The initial expiry of
    /// -1 makes a fresh record read 0 for any non-negative time.
    /// </summary>
    internal sealed class SpeedRecord
    {
        private float speed, expires = -1f;
        internal void Save(float value, float now) { speed = Math.Max(0f, value); expires = now + SvenBalance.SpeedMemory; }
        internal float Consume(float now) { float value = now <= expires ? speed : 0f; Clear(); return value; }
        internal void Clear() { speed = 0f; expires = -1f; }
    }
}
