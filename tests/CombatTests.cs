/*
 * Drives each combat skill through Game.Run text commands (spawn, aim, loadout, skill, tick) and
 * checks the printed damage lines and state dumps that come back. Hits reduces output to "victim
 * took amount" strings and Count tallies how often a phrase appears, so the assertions stay
 * independent of other printed text. Time only moves on "tick", so every expectation is tied to
 * the summed tick lengths since the skill was pressed. Each test starts from Game.Reset, which
 * clears objects from earlier tests and reseeds the random sequence, so crits and positions repeat
 * from run to run.
 */
using System.Linq;
using Xunit;

namespace SvenMod.Tests
{
    /// <summary>The combat skills, each run from the example start as a player would use it.</summary>
    public class CombatTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so this reset runs before each test and no
        /// spawned body or seed carries over.
        /// </summary>
        public CombatTests() => Game.Reset();

        /// <summary>The damage events in the output, as "victim took amount".</summary>
        private static string[] Hits(string output) => output.Split('\n').Where(l => l.StartsWith("damage: "))
            .Select(l => l.Substring(8, l.IndexOf(" from ") - 8)).ToArray();

        /// <summary>
        /// Splitting on the phrase gives one more piece than there are non-overlapping matches,
        /// e.g. "a StunState b StunState" splits into 3 pieces, counted as 2.
        /// </summary>
        private static int Count(string output, string part) => output.Split(part).Length - 1;

        /// <summary>
        /// Shared first command: the player's body at the origin, which the other commands refer to
        /// as "sven".
        /// </summary>
        private const string Sven = "spawn sven SvenBody 0 0 0";

        [Fact]
        public void GreatCleaveChopsThenSweepsEnemiesInSightWithOneCritRoll()
        {
            // All targets are set relative to an aim straight down +z: front at 5 ahead, side at
            // (4, 0, 4), back behind, far at 12, and an allied SvenBody at 3. Relic 1 replaces the
            // Echo Sabre default so each press makes a single swing.
            Game.Run(Sven, "spawn front LemurianBody 0 0 5", "spawn side LemurianBody 4 0 4", "spawn back LemurianBody 0 0 -4",
                "spawn far LemurianBody 0 0 12", "spawn ally SvenBody 0 0 3", "tick 1", "aim sven 0 0 1", "loadout sven relic 1");
            // The first swing lands on front alone; 60 is five times the base damage of 12 that
            // the survivor's stats show.
            Assert.Equal(new[] { "front took 60" }, Hits(Game.Run("skill sven primary", "tick 1")));
            // Seeded so that the sweep's first roll crits: one roll for the swing makes both targets crit.
            UnityEngine.Random.InitState(146);
            // The second press sweeps: front and side are hit while back, far and the ally are
            // not. Hits are sorted because the order of the two damage lines is not fixed.
            Assert.Equal(new[] { "front took 120 (crit)", "side took 120 (crit)" }, Hits(Game.Run("skill sven primary", "tick 1")).OrderBy(h => h));
            // With a wall added at z 2.5, short of front at z 5, the third swing lands nothing.
            Assert.Empty(Hits(Game.Run("wall 0 1 2.5 10 6 0.2", "skill sven primary", "tick 1")));
        }

        [Fact]
        public void EchoSabreStrikesTwiceThenCoolsDownForThreeSeconds()
        {
            // Relic 0 is the Echo Sabre, the default relic in the loadout listing.
            Game.Run(Sven, "spawn front LemurianBody 0 0 5", "tick 1", "aim sven 0 0 1", "loadout sven relic 0");
            // Measured from the first press: 1.1 s gives two 60 hits from one press and starts the
            // cooldown buff.
            string echo = Game.Run("skill sven primary", "tick 1.1", "show sven");
            Assert.Equal(new[] { "front took 60", "front took 60" }, Hits(echo));
            Assert.Contains("buffs: SvenEchoCooldown\n", echo);
            // A press while cooling makes only one hit; at 3.3 s after the first press the
            // cooldown buff is still on.
            string single = Game.Run("skill sven primary", "tick 1", "tick 1.2", "show sven");
            Assert.Equal(new[] { "front took 60" }, Hits(single));
            Assert.Contains("buffs: SvenEchoCooldown\n", single);
            // At 3.4 s after the first press the sabre is ready again.
            Assert.Contains("buffs: SvenEchoReady\n", Game.Run("tick 0.1", "show sven"));
        }

        [Fact]
        public void StormHammerExplodesAtTheFirstEnemyOrWallOrAfterEightyUnits()
        {
            // Three casters aim down +z: sven with first at z 20, near 6 to its side, out 9 to its
            // side, and hidden at (5, 0, 14) behind a wall at x 2.5; walled at x 100 facing a wall
            // at z 10 with behind at z 13; open at x -100 with nothing ahead.
            Game.Run(Sven, "spawn first LemurianBody 0 0 20", "spawn near LemurianBody 6 0 20", "spawn out LemurianBody 9 0 20",
                "spawn hidden LemurianBody 5 0 14", "wall 2.5 1 14.5 0.2 6 3", "spawn walled SvenBody 100 0 0", "wall 100 1 10 4 6 1",
                "spawn behind LemurianBody 100 0 13", "spawn open SvenBody -100 0 0", "tick 1", "aim sven 0 0 1", "aim walled 0 0 1",
                "aim open 0 0 1", "skill sven secondary", "skill walled secondary", "skill open secondary");
            // At 0.3 s the hammer and its ghost fly together at the same point.
            string flying = Game.Run("tick 0.3", "objects Hammer");
            Assert.Contains("SvenStormHammer(Clone) at (0, 1.89, 3.2)", flying);
            Assert.Contains("SvenHammerGhost(Clone) at (0, 1.89, 3.2)", flying);
            // By 0.7 s sven's hammer has burst on first: the blast reaches near, 6 to the side,
            // but not out at 9. Hidden is about 5.14 from the impact at z 15.21 yet takes nothing,
            // since the wall stands between them.
            string blast = Game.Run("tick 0.4", "objects Hammer", "show first", "show near");
            Assert.Equal(new[] { "first took 72", "near took 72" }, Hits(blast));
            // At x 0 only the blast is left: the hammer and its ghost are gone.
            Assert.DoesNotContain("(0, 1.89", blast.Replace("HammerImpact at (0, 1.89, 15.21)", ""));
            // The walled caster's hammer bursts at z 9.2, before its wall, and behind at z 13
            // takes no damage.
            Assert.Contains("HammerImpact at (100, 1.89, 9.2)", blast);
            // Both show outputs, first and near, read StunState.
            Assert.Equal(2, Count(blast, "Body StunState"));
            // At 2.3 s after the casts first is still stunned.
            Assert.Contains("Body StunState", Game.Run("tick 1.6", "show first"));
            // At 2.5 s first is back to its normal state, and open's hammer, which met nothing,
            // has burst at z 80 and no hammer object is left.
            string after = Game.Run("tick 0.2", "objects Hammer", "show first");
            Assert.Contains("  Sven HammerImpact at (-100, 1.89, 80)", after);
            Assert.DoesNotContain("SvenStormHammer", after);
            Assert.Contains("Body GenericCharacterMain", after);
        }

        [Fact]
        public void AghanimsFlightIsInvincibleAndLandsWithABlast()
        {
            // The scepter flight is tried three ways: sven at the origin with target at z 30 and
            // side at (6, 0, 26), walled at x 100 facing a wall at z 10, and open at x -100 with
            // nothing in its way.
            Game.Run(Sven, "spawn target LemurianBody 0 0 30", "spawn side LemurianBody 6 0 26", "spawn walled SvenBody 100 0 0",
                "wall 100 1 10 4 6 1", "spawn open SvenBody -100 0 0", "tick 1");
            // Secondary slot 1 is the Aghanim's Scepter form of Storm Hammer, second in the
            // secondary listing.
            foreach (string name in new[] { "sven", "walled", "open" })
                Game.Run($"aim {name} 0 0 1", $"loadout {name} secondary 1", $"skill {name} secondary");
            // At 0.2 s after the cast sven has not moved yet.
            Assert.Contains("position (0, 0, 0)", Game.Run("tick 0.2", "show sven"));
            // At 0.3 s sven is airborne at 40 along z; the hurt command between the two shows
            // probes the invincibility.
            string flight = Game.Run("tick 0.1", "show sven", "hurt sven 50", "show sven");
            Assert.Contains("position (0, 0, 3.2) velocity (0, 0, 40) airborne", flight);
            // Both shows carry the invincibility and flight buffs.
            Assert.Equal(2, Count(flight, "buffs: bdHiddenInvincibility, SvenFlight, SvenEchoReady\n"));
            Assert.Contains("hurt 50: rejected", flight);
            // Health stays full in both shows, so the 50 damage was refused.
            Assert.Equal(2, Count(flight, "health 160/160"));
            // At 1.5 s after the cast all three have landed.
            string landed = Game.Run("tick 1.2", "show sven", "show target", "show walled", "show open");
            // Landing at z 24.8 the blast hits target 5.2 ahead and side about 6.12 away (dx 6, dz
            // 1.2); 36 is three times the base damage of 12.
            Assert.Equal(new[] { "target took 36", "side took 36" }, Hits(landed));
            // Sven comes down at z 24.8, short of target at z 30, with the flight buffs gone.
            Assert.Contains("position (0, 0, 24.8) velocity (0, 0, 0) grounded", landed);
            Assert.Contains("buffs: SvenEchoReady\n", landed);
            Assert.Contains("Body StunState", landed);
            // Walled stops at z 8.8, in front of its wall at z 10.
            Assert.Contains("position (100, 0, 8.8)", landed);
            // Open, blocked by nothing, flies as far as z 40.
            Assert.Contains("position (-100, 0, 40)", landed);
        }

        [Fact]
        public void GodsStrengthRootsThenTriplesTheCleave()
        {
            // Sven is walking forward for 0.5 s before the cast, so a zero velocity afterwards
            // shows the root rather than standing still.
            Game.Run(Sven, "spawn front LemurianBody 0 0 5", "tick 1", "aim sven 0 0 1", "loadout sven relic 1", "move sven 0 0 1", "tick 0.5");
            // 0.54 s into the cast sven is stopped but has no buff yet.
            string cast = Game.Run("skill sven special", "tick 0.54", "show sven");
            Assert.Contains("velocity (0, 0, 0)", cast);
            Assert.Contains("buffs: \n", cast);
            // The buff is on from 0.56 s and sven is still held at 0.80 s.
            string strong = Game.Run("tick 0.02", "show sven", "tick 0.24", "show sven");
            Assert.Equal(2, Count(strong, "buffs: SvenStrength"));
            Assert.Equal(2, Count(strong, "velocity (0, 0, 0)"));
            // The special slot reads stock 0 and a full 30 s cooldown while the buff runs.
            Assert.Contains("God's Strength*, Momentum Cleave stock 0 cooldown 30\n", strong);
            // The swing, pressed 1.8 s after the cast, hits for 180, three times the plain 60. At
            // 2.80 s after the cast 28.04 s of cooldown remain, so 1.96 s of it have run.
            string swing = Game.Run("move sven 0 0 0", "tick 1", "skill sven primary", "tick 1", "show sven");
            Assert.Equal(new[] { "front took 180" }, Hits(swing));
            Assert.Contains("cooldown 28.04", swing);
            // The buff appeared between 0.54 and 0.56 s and is still on at 10.54 s.
            Assert.Contains("buffs: SvenStrength", Game.Run("tick 7.74", "show sven"));
            // At 10.56 s, 10 s after it appeared, the buff is gone.
            Assert.Contains("buffs: \n", Game.Run("tick 0.02", "show sven"));
        }

        [Fact]
        public void MomentumCleaveTurnsTwiceWithDamageFromTheArrivalSpeed()
        {
            // Three casters of the special: sven at the origin with a 5 ahead, b at (-15, 0, -10)
            // about 18.03 away and out at 25; flyer at x 200 with t at z 30 ahead and the scepter
            // flight loaded; faller at x -200 with f at z 5.
            Game.Run(Sven, "spawn a LemurianBody 0 0 5", "spawn b LemurianBody -15 0 -10", "spawn out LemurianBody 25 0 0",
                "spawn flyer SvenBody 200 0 0", "spawn t LemurianBody 200 0 30", "spawn faller SvenBody -200 0 0", "spawn f LemurianBody -200 0 5",
                "tick 1", "aim flyer 0 0 1", "loadout flyer secondary 1");
            // Special slot 1 is Momentum Cleave for all three.
            foreach (string name in new[] { "sven", "flyer", "faller" }) Game.Run($"loadout {name} special 1");
            // Cast from a standstill, the special turns twice.
            string[] still = Hits(Game.Run("skill sven special", "tick 1.2"));
            // a and b are each hit twice for 120, while out at 25 is not; the hits are sorted
            // because their order is not fixed.
            Assert.Equal(new[] { "a took 120", "a took 120", "b took 120", "b took 120" }, still.OrderBy(h => h));
            // Flyer casts the cleave 0.88 s into its flight: the landing blast hits t for 36, then
            // both turns hit it for 264, more than the 120 from standing.
            string[] flown = Hits(Game.Run("skill flyer secondary", "tick 0.88", "skill flyer special", "tick 1.2"));
            Assert.Equal(new[] { "t took 36", "t took 264", "t took 264" }, flown);
            // Faller is lifted to a height of 15 and left 1.8 s to fall; the show output reports
            // its landing speed.
            string fall = Game.Run("place faller -200 15 0", "tick 1.8", "show faller");
            // Parsed with the invariant culture so a decimal point reads the same on any machine.
            float landing = float.Parse(fall.Split("landing speed ")[1].Split('\n')[0], System.Globalization.CultureInfo.InvariantCulture);
            // The cleave after a fall should still turn twice.
            string[] fell = Hits(Game.Run("skill faller special", "tick 1.2"));
            Assert.Equal(2, fell.Length);
            // The victim is the one-letter name "f", so the 7 characters of "f took " come before
            // the number. Each hit must match 12 times SvenBalance.Momentum of the landing speed,
            // halved, to 1 decimal place.
            foreach (string hit in fell)
                Assert.Equal(12 * SvenBalance.Momentum(landing) * 0.5f, float.Parse(hit.Substring(7), System.Globalization.CultureInfo.InvariantCulture), 1);
        }
    }
}
