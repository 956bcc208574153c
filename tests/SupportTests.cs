/*
 * Checks the support skills and the rules guarding them: Warcry and its shard, Blink Dagger, Black
 * King Bar, the skill lock during flight, strength, stun and freeze, and the filter that decides
 * which buffs the Black King Bar refuses. Most tests run one long command script and cut its
 * output at each "> show " so every shown state can be checked by its position. The filter is
 * instead called directly through reflection with hand-made buff definitions. Timings in the
 * assertions are sums of the preceding tick commands.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace SvenMod.Tests
{
    public class SupportTests
    {
        /// <summary>
        /// Resets the scene and random seed before each fact.
        /// </summary>
        public SupportTests() => Game.Reset();

        /// <summary>The output of each `show`, in order; [0] is what came before the first.</summary>
        private static string[] Shows(params string[] lines) => Game.Run(lines).Split("> show ");

        [Fact]
        public void WarcryAndShardBuffSvenAndAlliesInRangeFor8Seconds()
        {
            // Shows run in order: 1 sven, 2 ally at 15, 3 far at 25, 4 the lemurian, 5 god with
            // the shard, 6 god after 50 damage, then 7 sven, 8 ally and 9 god after 8 more
            // seconds.
            string[] shown = Shows("spawn sven SvenBody 0 0 0", "spawn ally SvenBody 15 0 0", "spawn far SvenBody 25 0 0",
                "spawn lemurian LemurianBody 0 0 5", "spawn god SvenBody 100 0 0", "tick 1", "loadout god utility 1",
                "skill sven utility", "skill god utility", "tick 0.1",
                "show sven", "show ally", "show far", "show lemurian", "show god", "hurt god 50", "show god",
                "tick 8", "show sven", "show ally", "show god");
            foreach (int i in new[] { 1, 2 })
            {
                // Warcry adds 100 armor and lifts move speed from 7 to 10.5, half as much again.
                Assert.Contains("health 160/160 barrier 0 armor 115 move speed 10.5", shown[i]);
                Assert.Contains("buffs: SvenWarcry", shown[i]);
            }
            // Far, 25 away, is out of range.
            Assert.Contains("armor 15 move speed 7", shown[3]);
            Assert.DoesNotContain("SvenWarcry", shown[3]);
            // The lemurian is an enemy and gets no Warcry.
            Assert.DoesNotContain("SvenWarcry", shown[4]);
            // With the shard, god gets a barrier of 80, half its 160 health, and 9.1 move speed,
            // 1.3 times 7, but no extra armor.
            Assert.Contains("health 160/160 barrier 80 armor 15 move speed 9.1", shown[5]);
            Assert.Contains("buffs: SvenShard", shown[5]);
            // 50 less 15 armour is 43.48, all of it taken from the barrier.
            Assert.Contains("health 160/160 barrier 36.52", shown[6]);
            // Shows 7 to 9 come 8.1 s after the casts, and no bonus is left on any of them.
            foreach (int i in new[] { 7, 8, 9 })
            {
                Assert.Contains("armor 15 move speed 7", shown[i]);
                Assert.DoesNotContain("SvenWarcry", shown[i]);
                Assert.DoesNotContain("SvenShard", shown[i]);
            }
        }

        [Fact]
        public void BlinkDaggerMovesOnlyASprintingUnhurtSven30AlongTheAim()
        {
            // Sven sprints unhurt; walker does not sprint; hurt sprints but takes 10 damage 2.9 s
            // before the press.
            string[] shown = Shows("spawn sven SvenBody 0 0 0", "spawn walker SvenBody 50 0 0", "spawn hurt SvenBody -50 0 0",
                "tick 1", "loadout sven relic 1", "loadout walker relic 1", "loadout hurt relic 1",
                "aim sven 0 0 1", "aim walker 0 0 1", "aim hurt 0 0 1", "sprint sven on", "sprint hurt on", "hurt hurt 10", "tick 2.9",
                "skill sven utility", "skill walker utility", "skill hurt utility", "tick 0.1", "show sven", "show walker", "show hurt");
            // Only sven moves, 30 along its aim.
            Assert.Contains("position (0, 0, 30)", shown[1]);
            Assert.Contains("position (50, 0, 0)", shown[2]);
            Assert.Contains("position (-50, 0, 0)", shown[3]);
            // All three read armor 115, so the utility press still casts Warcry when the blink is
            // refused.
            foreach (int i in new[] { 1, 2, 3 }) Assert.Contains("armor 115", shown[i]);
        }

        [Fact]
        public void BlackKingBarCleansesAndBlocksControlUntilItEnds()
        {
            // The same control attempts run twice: stun, freeze, three slowing debuffs, a Warcry
            // buff and a push, each followed by a show.
            string[] control = { "stun sven 2", "tick 0.04", "show sven", "freeze sven 2", "tick 0.04", "show sven",
                "buff sven bdSlow50 5", "buff sven bdCripple 5", "buff sven bdClayGoo 5", "buff sven SvenWarcry 2", "push sven 0 0 50", "show sven" };
            // Shows: 1 and 2 sven at 0.52 and 0.56 s after the casts, 3 plain, 4 mc, 5 to 7 the
            // first control round, 8 and 9 mc at 1.94 and 2.14 s, 10 sven at 6.48 s, and 11 to 13
            // the second round from 6.62 s.
            string[] shown = Shows(new[] { "spawn sven SvenBody 0 0 0", "spawn plain SvenBody 10 0 0", "spawn mc SvenBody -10 0 0", "tick 1",
                "loadout sven relic 2", "loadout mc relic 2", "loadout mc special 1", "buff sven bdSlow50 5",
                "skill sven special", "skill plain special", "skill mc special", "tick 0.52", "show sven", "tick 0.04", "show sven",
                "show plain", "show mc", "tick 0.3" }.Concat(control)
                .Concat(new[] { "tick 1", "show mc", "tick 0.2", "show mc", "tick 4.34", "show sven", "tick 0.1" }).Concat(control).ToArray());
            // At 0.52 s the slow applied before the cast is still on.
            Assert.Contains("buffs: bdSlow50\n", shown[1]);
            // At 0.56 s strength and the Black King Bar are on and the slow has been cleansed.
            Assert.Contains("buffs: SvenStrength, SvenBKB\n", shown[2]);
            // Plain has no Black King Bar relic, so its God's Strength gives none.
            Assert.DoesNotContain("SvenBKB", shown[3]);
            // With the relic, Momentum Cleave grants the Black King Bar too.
            Assert.Contains("SvenBKB", shown[4]);
            Assert.Contains("Body GenericCharacterMain", shown[5]);
            Assert.Contains("Body GenericCharacterMain", shown[6]);
            // The push leaves sven still.
            Assert.Contains("velocity (0, 0, 0)", shown[7]);
            // The three slowing debuffs were refused, while Warcry was let through.
            Assert.Contains("buffs: SvenStrength, SvenWarcry, SvenBKB\n", shown[7]);
            // Momentum Cleave's Bkb lasts 2 s, God's Strength's 6 s.
            Assert.Contains("SvenBKB", shown[8]);
            // Mc's buff is on at 1.94 s and gone at 2.14 s.
            Assert.DoesNotContain("SvenBKB", shown[9]);
            // Sven's buff is still on at 6.48 s.
            Assert.Contains("SvenBKB", shown[10]);
            // By 6.62 s it has ended and the stun takes.
            Assert.Contains("Body StunState", shown[11]);
            Assert.Contains("Body FrozenState", shown[12]);
            Assert.Contains("velocity (0, 0, 50)", shown[13]);
            // Every debuff, the Warcry buff and the push now take hold.
            Assert.Contains("buffs: bdClayGoo, bdSlow50, bdCripple, SvenStrength, SvenWarcry\n", shown[13]);
        }

        [Fact]
        public void NoOtherSkillStartsDuringFlightStrengthStunOrFreeze()
        {
            // Sven casts the scepter flight, then tries the other skills while flying, while under
            // God's Strength, while stunned and while frozen, with a show in each of these four
            // phases.
            string output = Game.Run("spawn sven SvenBody 0 0 0", "tick 1", "loadout sven secondary 1", "skill sven secondary", "tick 0.3",
                "skill sven utility", "skill sven primary", "skill sven special", "show sven", "tick 2", "skill sven primary", "tick 0.5",
                "skill sven special", "tick 0.3", "skill sven utility", "skill sven primary", "show sven", "tick 0.6", "skill sven utility",
                "tick 1", "stun sven 1", "tick 0.1", "skill sven primary", "show sven", "tick 1",
                "freeze sven 1", "tick 0.1", "skill sven primary", "show sven", "tick 1", "skill sven primary");
            // Each press prints whether it started; the expected list is the whole sequence of
            // answers, in order.
            Assert.Equal(new[] { "secondary: started", "utility: not ready", "primary: not ready", "special: not ready",
                "primary: started", "special: started", "utility: not ready", "primary: not ready", "utility: started",
                "primary: not ready", "primary: not ready", "primary: started" },
                Regex.Matches(output, @"sven (\w+: (started|not ready))").Select(m => m.Groups[1].Value));
            // Each match is the machines line of one show.
            string[] machines = Regex.Matches(output, "machines: .*").Select(m => m.Value).ToArray();
            Assert.Equal(new[] { "Body SvenFlight", "Body SvenStrength", "Body StunState", "Body FrozenState" },
                machines.Select(m => m.Split(", ")[0][10..]));
            // In every phase the weapon and stance machines stay idle, so no blocked press slipped
            // through on another machine.
            Assert.All(machines, m => Assert.EndsWith("Weapon Idle, Stance Idle", m));
        }

        [Fact]
        public void ControlFilterBlocksListedBuffsAndDebuffsByName()
        {
            // Control is non-public and static, so it is reached by reflection; it takes a BuffDef
            // and returns whether the buff is refused.
            var control = typeof(SvenHooks).GetMethod("Control", BindingFlags.NonPublic | BindingFlags.Static);
            bool Blocks(BuffDef buff) => (bool)control.Invoke(null, new object[] { buff });
            // Builds a bare BuffDef with just a name and the debuff flag, so only those two things
            // can decide the result.
            BuffDef Def(string name, bool debuff)
            {
                var buff = ScriptableObject.CreateInstance<BuffDef>();
                buff.name = name;
                buff.isDebuff = debuff;
                return buff;
            }
            // A null buff is not refused.
            Assert.False(Blocks(null));
            // Listed buffs are blocked whether flagged as debuffs or not (ClayGoo and NullifyStack are not).
            Assert.All(new[] { RoR2Content.Buffs.ClayGoo, RoR2Content.Buffs.NullifyStack, RoR2Content.Buffs.Nullified,
                DLC3Content.Buffs.Jailed }, b => Assert.True(Blocks(b)));
            // Made-up buffs with these names are refused.
            Assert.All(new[] { "bdSlow50", "bdCripple", "bdEntangleRoot", "FrostBite", "bdDeepFREEZE" }, n => Assert.True(Blocks(Def(n, true))));
            // A debuff not on the list passes.
            Assert.False(Blocks(Def("bdBleeding", true)));
            // Shares its start with bdSlow50 but is not refused.
            Assert.False(Blocks(Def("bdSlowResist", false)));
            // The invincibility used by the flight passes.
            Assert.False(Blocks(RoR2Content.Buffs.HiddenInvincibility));
        }

        [Fact]
        public void WarcryBonusWinsOverShards()
        {
            // Show 1 has both buffs; show 2 comes 1.1 s later, after the 1 s Warcry has ended and
            // while the 8 s shard remains.
            string[] shown = Shows("spawn sven SvenBody 0 0 0", "tick 0.1", "buff sven SvenShard 8", "buff sven SvenWarcry 1", "show sven",
                "tick 1.1", "show sven");
            // With both on, the Warcry values apply, not the shard's 9.1 speed.
            Assert.Contains("armor 115 move speed 10.5", shown[1]);
            // Once Warcry ends, the shard's speed returns and the armor drops back to 15.
            Assert.Contains("armor 15 move speed 9.1", shown[2]);
        }

        [Fact]
        public void WarcryReachesAlliesUpTo20Away()
        {
            // Edge at (12, 0, 16) is exactly 20 away; out at (-12, 0, 16.1) is about 20.08 away.
            string[] shown = Shows("spawn sven SvenBody 0 0 0", "spawn edge SvenBody 12 0 16", "spawn out SvenBody -12 0 16.1",
                "tick 1", "skill sven utility", "tick 0.1", "show edge", "show out");
            Assert.Contains("SvenWarcry", shown[1]);
            Assert.DoesNotContain("SvenWarcry", shown[2]);
        }

        [Fact]
        public void BlinkStopsBeforeAWallAndStepsBackUntilItFits()
        {
            // The wall's face is at z 9.5: the 0.65 sphere meets it at 8.85, less 0.15. The curb
            // (0.3 high, from z 28.9) passes under the sphere but not the capsule: 0.25 steps back to 28.25.
            string[] shown = Shows("spawn a SvenBody 0 0 0", "spawn b SvenBody 50 0 0", "tick 1", "loadout a relic 1",
                "loadout b relic 1", "sprint a on", "sprint b on", "wall 0 2 10 10 4 1", "wall 50 0.15 29.9 10 0.3 2",
                "skill a utility", "skill b utility", "tick 0.1", "show a", "show b");
            // Both casters sprint unhurt, so the blink starts, but it ends short of 30.
            Assert.Contains("position (0, 0, 8.7)", shown[1]);
            Assert.Contains("position (50, 0, 28.25)", shown[2]);
        }
    }
}
