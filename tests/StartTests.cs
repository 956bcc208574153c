/*
 * Checks the plug-in's start and end: its log line and config file, removal of its stun hook on
 * quit, what happens without its asset bundle, the registered survivor's stats and skill listing,
 * and the language tokens. Some checks read the process-wide log and the game already started by
 * Game.Run. Others start the example program in a separate process through Game.Example so a quit
 * or a missing file leaves this process untouched.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Xunit;

namespace SvenMod.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Clears the scene and sets the language back to English before each fact, so a language
        /// switch in one test does not leak into the next.
        /// </summary>
        public StartTests() => Game.Reset();

        [Fact]
        public void PluginStartsWritesItsConfigAndUnhooksOnQuit()
        {
            // The log lines carry a prefix, so only their endings are matched.
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Sven 0.2.1 initialized; independent content pack loading."));
            string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "Sven.cfg"));
            Assert.Contains("[Audio]", config);
            Assert.Contains("## Sven weapon and skill sound volume.", config);
            Assert.Contains("Volume = 0.75", config);

            // After quit the plug-in's stun hook is gone, so Black King Bar no longer stops a stun.
            string output = Game.Example("", "spawn sven SvenBody 0 0 0\ntick 1\nloadout sven relic 2\nskill sven special\ntick 1\n" +
                "stun sven 2\ntick 0.1\nshow sven\nquit\nstun sven 2\ntick 0.1\nshow sven\n");
            // Piece 1 runs from the first show through the quit and its "plug-ins unloaded" line;
            // piece 2 is the show after the quit.
            string[] shown = output.Split("> show sven");
            // Before the quit the Black King Bar buff is on and the stun did not take.
            Assert.Contains("SvenBKB", shown[1]);
            Assert.Contains("Body GenericCharacterMain", shown[1]);
            Assert.Contains("plug-ins unloaded", shown[1]);
            // After the quit the same stun puts sven in StunState.
            Assert.Contains("Body StunState", shown[2]);
        }

        [Fact]
        public void MissingBundleRegistersNothing()
        {
            // Only the top-level files of the test output folder are copied, not its subfolders,
            // and the run in the copy reports the bundle as missing.
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            string output = Game.Example("", "spawn sven SvenBody 0 0 0\n", folder);
            // The folder is removed before the assertions, so a failed assertion does not leave it
            // behind.
            Directory.Delete(folder, true);
            Assert.Contains("Sven asset bundle missing. Reinstall the complete package.", output);
            Assert.DoesNotContain("survivor registered", output);
            // With nothing registered the spawn command fails with this error.
            Assert.Contains("error: no body SvenBody", output);
        }

        [Fact]
        public void SurvivorIsRegisteredWithItsStatsAndSkills()
        {
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("survivor registered: body=SvenBody, display=SvenDisplay, skills=1"));
            string output = Game.Run("spawn sven SvenBody 0 0 0", "tick 1", "show sven");
            // The stats line is matched whole, so a change to any base value fails here.
            Assert.Contains("health 160/160 barrier 0 armor 15 move speed 7 damage 12", output);
            Assert.Contains("primary: Great Cleave*", output);
            Assert.Contains("secondary: Storm Hammer*, Storm Hammer: Aghanim's Scepter", output);
            Assert.Contains("utility: Warcry*, Warcry: Aghanim's Shard", output);
            Assert.Contains("special: God's Strength*, Momentum Cleave", output);
            // The starred entry in each listing is the current pick; the relic loadout indexes
            // follow this order.
            Assert.Contains("SvenRelic: Echo Sabre*, Blink Dagger, Black King Bar", output);
            Assert.Contains("visual Default active", output);
            Assert.Contains("visual Arcana hidden", output);
        }

        [Fact]
        public void TokensFollowTheLanguage()
        {
            Assert.Contains("SVEN_PRIMARY_NAME = Great Cleave", Game.Run("token SVEN_PRIMARY_NAME"));
            // The language switch stays in effect for later Run calls in the same test.
            Assert.Contains("SVEN_PRIMARY_NAME = 巨力挥舞", Game.Run("lang zh-CN", "token SVEN_PRIMARY_NAME"));
            // A token with no Chinese text falls back to English.
            Assert.Contains("SVEN_NAME = 斯温", Game.Run("token SVEN_NAME"));
        }
    }
}
