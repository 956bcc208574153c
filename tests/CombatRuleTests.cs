/*
 * Exercises the combat rules as direct calls with worked numbers. Covered are the cast ledger that
 * holds, delivers, cancels and expires parts of a networked cast, the one-read landing speed
 * record, and the balance formulas. So are the sweep and spin hit volumes and hammer collision.
 * Only the spin contact and hammer tests build bodies or walls, through Game.Run, and Game.Reset
 * runs in the constructor before each test.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace SvenMod.Tests
{
    /// <summary>The rules the combat skills rest on, called directly.</summary>
    public class CombatRuleTests
    {
        public CombatRuleTests() => Game.Reset();

        [Fact]
        public void CastLedgerHoldsEarlyPartsAndDeliversEachPartOnce()
        {
            // Submit takes a cast id, a kind, a part index, the time, a value and a delivery
            // callback; Begin takes the id, kind, part count, time and duration.
            var ledger = new SvenCastLedger<int>();
            var got = new List<int>();
            // Part 1 arrives before its Begin, so it is held.
            ledger.Submit(5, 0, 1, 0f, 1, got.Add);
            ledger.Submit(5, 0, 1, 0f, 2, got.Add); // the same part again is not held twice
            ledger.Submit(0, 0, 0, 0f, 3, got.Add); // id 0 is no cast
            Assert.Equal(1, ledger.PendingCount);
            // Begin delivers the held part at once.
            ledger.Begin(5, 0, 2, 1f, 1.1f, got.Add);
            Assert.Equal(new[] { 1 }, got);
            ledger.Submit(5, 0, 1, 1f, 4, got.Add); // delivered already
            ledger.Submit(5, 1, 0, 1f, 5, got.Add); // another kind
            ledger.Submit(5, 0, 2, 1f, 6, got.Add); // past the cast's count
            // Part 0 is new and below the count of 2, so it is delivered.
            ledger.Submit(5, 0, 0, 1f, 7, got.Add);
            Assert.Equal(new[] { 1, 7 }, got);
            for (uint id = 10; id < 30; id++) ledger.Submit(id, 0, 0, 1f, 0, got.Add);
            // Begin consumed the one held part, so of these 20 early parts only 12 are held: the
            // held set is capped at 12.
            Assert.Equal(12, ledger.PendingCount);
        }

        [Fact]
        public void CastLedgerCancelsAndExpires()
        {
            var ledger = new SvenCastLedger<int>();
            var got = new List<int>();
            ledger.Submit(7, 0, 0, 0f, 1, got.Add);
            // Cancel drops the held part, and id 7 stays marked as cancelled.
            ledger.Cancel(7, 0f);
            Assert.Equal(0, ledger.PendingCount);
            ledger.Begin(7, 0, 2, 0.5f, 1.1f, got.Add); // a Begin after its Cancel is ignored
            ledger.Submit(7, 0, 1, 0.5f, 2, got.Add);
            ledger.Begin(8, 0, 2, 0f, 1.1f, got.Add);
            ledger.Submit(8, 0, 0, 0f, 3, got.Add);
            ledger.Cancel(8, 0f);
            // A part arriving after the Cancel of a begun cast isn't delivered either.
            ledger.Submit(8, 0, 1, 0f, 4, got.Add);
            Assert.Equal(new[] { 3 }, got);
            // Held parts last 3 s; a cast's record lasts its duration and 3 s more.
            ledger.Submit(9, 0, 0, 10f, 5, got.Add);
            ledger.Submit(10, 0, 0, 10f, 6, got.Add);
            // Cast 9 begins 2.9 s after its part was held and gets it; cast 10 begins 3.1 s after,
            // when its part has expired.
            ledger.Begin(9, 0, 2, 12.9f, 1.1f, got.Add);
            ledger.Begin(10, 0, 2, 13.1f, 1.1f, got.Add);
            // Cast 9's record ran to 12.9 + 1.1 + 3 = 17.0, so this part at 17.1 isn't delivered.
            ledger.Submit(9, 0, 1, 17.1f, 7, got.Add);
            Assert.Equal(new[] { 3, 5 }, got);
            Assert.Equal(1, ledger.PendingCount);
            ledger.Begin(7, 0, 2, 17.1f, 1.1f, got.Add); // the cancel is forgotten after 3 s
            ledger.Submit(7, 0, 0, 17.1f, 8, got.Add);
            Assert.Equal(new[] { 3, 5, 8 }, got);
        }

        [Fact]
        public void SpeedRecordKeepsALandingForOneReadWithinTwoTenths()
        {
            // Consume returns a saved speed once, within 0.2 s of its save, and 0 after that.
            var record = new SpeedRecord();
            record.Save(30f, 1f);
            Assert.Equal(30f, record.Consume(1.2f));
            Assert.Equal(0f, record.Consume(1.2f));
            record.Save(30f, 1f);
            // 1.21 s is 0.21 s after the save, just too late.
            Assert.Equal(0f, record.Consume(1.21f));
            // A negative speed is read back as 0.
            record.Save(-5f, 2f);
            Assert.Equal(0f, record.Consume(2f));
        }

        [Fact]
        public void BalanceFormulas()
        {
            // A speed of 10 gives 26, while negative, NaN and infinite speeds all give 20.
            Assert.Equal(26f, SvenBalance.Momentum(10f));
            Assert.Equal(20f, SvenBalance.Momentum(-4f));
            Assert.Equal(20f, SvenBalance.Momentum(float.NaN));
            Assert.Equal(20f, SvenBalance.Momentum(float.PositiveInfinity));
            Assert.Equal(22f, SvenBalance.SpinDamage(40f));
            Assert.Equal(0.95f, SvenBalance.SpinHitTime(1), 5);
            // Indices 0 to 3 give 0, 1, -1, 0, so index 3 matches index 0; negative indices give
            // -1.
            Assert.Equal(new[] { 0f, 1f, -1f, 0f, -1f, -1f }, new[] { 0, 1, 2, 3, -1, -2 }.Select(SvenBalance.SwingDirection));
            Assert.Equal(10.198f, SvenBalance.SweepBroadphase(false), 3);
            Assert.Equal(20.224f, SvenBalance.SweepBroadphase(true), 3);
        }

        [Fact]
        public void SweepLensShapesTheChopTheSweepAndTheRearHook()
        {
            // The last argument blends the axis, 0 giving the chop and 1 the sweep; the first flag
            // selects the heavy profile.
            Vector3 chop = SvenSwingProfiles.Axis(false, false, false, 0f), sweep = SvenSwingProfiles.Axis(false, false, false, 1f);
            Vector3 heavy = SvenSwingProfiles.Axis(true, false, false, 0f);
            bool In(Vector3 local, bool isHeavy, Vector3 axis) => SvenSweepGeometry.Contains(local, isHeavy, axis);
            // The chop is a thin upright sector squashed to its half height; the sweep is flat and 120° wide.
            Assert.True(In(new Vector3(0f, 3f, 5f), false, chop));
            Assert.False(In(new Vector3(0f, 6f, 5f), false, chop));
            // (4, 0, 4) lies 45° to the side: outside the thin chop, but inside the sweep's 60°
            // half-width.
            Assert.False(In(new Vector3(4f, 0f, 4f), false, chop));
            Assert.True(In(new Vector3(4f, 0f, 4f), false, sweep));
            // (8, 0, 3) lies atan(8/3) ≈ 69° off, past 60°.
            Assert.False(In(new Vector3(8f, 0f, 3f), false, sweep));
            Assert.False(In(new Vector3(0f, 3f, 5f), false, sweep));
            // 10.5 units ahead is past the light sweep's reach, and a NaN point is never inside.
            Assert.False(In(new Vector3(0f, 0f, 10.5f), false, sweep));
            Assert.False(In(new Vector3(float.NaN, 0f, 1f), false, sweep));
            // Only the heavy sweep reaches behind, within its 3 unit hook.
            Assert.True(In(new Vector3(0f, 0f, -2f), true, heavy));
            Assert.False(In(new Vector3(0f, 0f, -2f), false, sweep));
            Assert.False(In(new Vector3(0f, 0f, -4f), true, heavy));
            // The heavy sweep reaches 19 units ahead.
            Assert.True(In(new Vector3(0f, 0f, 19f), true, heavy));
        }

        [Fact]
        public void SpinSectorsWrapAndFindColliderEdges()
        {
            // Angles are degrees measured from +z toward +x: (1, 0, 1) lies at 45°, inside 30–60
            // and outside 0–30.
            Assert.True(SvenSpinGeometry.InSector(new Vector3(1f, 0f, 1f), 30f, 60f));
            Assert.False(SvenSpinGeometry.InSector(new Vector3(1f, 0f, 1f), 0f, 30f));
            // (-0.1, 0, 1) lies near -5.7°, which the 350–370 sector holds by wrapping at 360.
            Assert.True(SvenSpinGeometry.InSector(new Vector3(-0.1f, 0f, 1f), 350f, 370f));
            // atan2(-3, 5) ≈ -31°, inside -45.3 to -25.3.
            Assert.True(SvenSpinGeometry.InSector(new Vector3(-3f, 0f, 5f), -45.3f, -25.3f));
            // A point straight up the axis has no horizontal angle and counts as inside even a
            // 100–110° sector.
            Assert.True(SvenSpinGeometry.InSector(new Vector3(0f, 1f, 0f), 100f, 110f));
            // Points 20.5 ahead or 3.5 up fall outside the sector.
            Assert.False(SvenSpinGeometry.InSector(new Vector3(0f, 0f, 20.5f), -10f, 10f));
            Assert.False(SvenSpinGeometry.InSector(new Vector3(0f, 3.5f, 5f), -10f, 10f));
            // A capsule whose centre lies outside the slice but whose edge lies inside is found.
            Game.Run("spawn a LemurianBody 2 0 10");
            // A 0.1 radius probe at the lemurian's middle picks up its capsule on the precise
            // entity layer, triggers included.
            Collider capsule = Physics.OverlapSphere(new Vector3(2f, 1.2f, 10f), 0.1f, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)[0];
            Vector3 origin = new Vector3(0f, 1f, 0f);
            // The capsule's centre lies atan(2/10) ≈ 11.3° off, outside 0–8°, yet its edge reaches
            // in, and the contact point lies within 8° up to a small tolerance.
            Assert.True(SvenSpinGeometry.SectorContact(capsule, origin, Quaternion.identity, 0f, 8f, out Vector3 point));
            Assert.True(Mathf.Atan2(point.x, point.z - origin.z) * Mathf.Rad2Deg <= 8.001f);
            // The capsule lies at positive angles, so the -20 to 0 sector finds no contact.
            Assert.False(SvenSpinGeometry.SectorContact(capsule, origin, Quaternion.identity, -20f, 0f, out _));
        }

        [Fact]
        public void HammerCollisionTakesTheWorldFirstThenTheNearestEnemyInSight()
        {
            // One wall blocks the x 0 lane ahead of the lemurian at z 14; x 50 has lemurians at 20
            // and 30; a thin wall stands between the x 100 lane and the lemurian at x 103; nothing
            // screens the one at x 203.
            Game.Run("wall 0 1 10 4 6 1", "spawn behind LemurianBody 0 0 14", "spawn nearer LemurianBody 50 0 20", "spawn farther LemurianBody 50 0 30",
                "spawn screened LemurianBody 103 0 0", "wall 101.5 1 0 0.2 6 4", "spawn open LemurianBody 203 0 0");
            // Each probe starts at height 1.2 at the given x and aims along +z, passing 80 and
            // 0.3, the world and precise entity masks, and a HurtBox lookup that marks colliders
            // as enemies.
            bool Hit(float x, out Vector3 at) => SvenHammerCollision.TryHit(new Vector3(x, 1.2f, 0f), Vector3.forward, 80f, 0.3f,
                LayerIndex.world.mask, LayerIndex.entityPrecise.mask, c => c.GetComponent<HurtBox>(), out at);
            Assert.True(Hit(0f, out Vector3 point));
            // The wall centred at z 10 with depth 1 faces z 9.5, and less the 0.3 radius the hit
            // lies at 9.2.
            Assert.Equal(9.2f, point.z, 2);
            Assert.True(Hit(50f, out point));
            // The nearer lemurian is hit, not the one at z 30.
            Assert.Equal(15.2f, point.z, 1);
            // The lemurian 3 units off the lane is screened by the wall, so nothing is hit.
            Assert.False(Hit(100f, out _));
            Assert.True(Hit(200f, out point));
            // With a clear line the same offset lemurian counts, and the point returned is the
            // probe's own start.
            Assert.Equal(new Vector3(200f, 1.2f, 0f), point);
        }
    }
}
