/*
 * Checks the mod's audio and networking end to end. Scripts run through Game.Run or Game.Example
 * drive the game, and SvenAudio's private clip table and voice list are read by reflection. PCM
 * sent to the device is captured to the file named by the WINMM_CAPTURE variable, and outgoing
 * messages are read from NetworkingAPI.sent. The constructor calls Game.Reset before each test.
 * Tests that change the audio driver, the sound volume, convars or window focus put them back in
 * finally blocks, so a failed assertion doesn't leave them changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace SvenMod.Tests
{
    public class AudioNetworkTests
    {
        public AudioNetworkTests() => Game.Reset();

        /// <summary>
        /// Lets the reflection below reach private and static fields as well as public ones.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>The voices SvenAudio holds: clip, clip volume, left and right gain.</summary>
        private static List<(string clip, float volume, float left, float right)> Voices()
        {
            // A voice's clip name is found by comparing its sample array with the clip table's
            // arrays using ==, which compares array references, so each voice must share its table
            // array; First throws if none matches.
            var clips = (Dictionary<string, float[]>)typeof(SvenAudio).GetField("clips", Any).GetValue(null);
            var result = new List<(string, float, float, float)>();
            foreach (object held in (IList)typeof(SvenAudio).GetField("voices", Any).GetValue(null))
            {
                var voice = (SvenPcmOutput.Voice)held.GetType().GetField("voice", Any).GetValue(held);
                result.Add((clips.First(c => c.Value == voice.samples).Key, (float)held.GetType().GetField("gain", Any).GetValue(held), voice.left, voice.right));
            }
            return result;
        }

        [Fact]
        public void SkillsStartTheirVoicesAtTheirGainsAndThePcmReachesTheDevice()
        {
            // A fresh temporary folder means the capture file doesn't exist until the PCM output
            // writes it.
            string capture = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pcm"), script = "spawn sven SvenBody 0 0 0\ntick 0.5\nskill sven primary\ntick 1\n";
            Assert.Contains("Windows PCM output ready", Game.Example("", script, null, ("WINMM_CAPTURE", capture)));
            // Whole 10 ms buffers of 441 16-bit stereo frames.
            long length = new FileInfo(capture).Length;
            // 44100 Hz for 10 ms is 441 frames, and 441 x 2 channels x 2 bytes is 1764 bytes, so a
            // whole number of buffers is a multiple of 1764.
            Assert.True(length > 0 && length % 1764 == 0);
            File.Delete(capture);
            // Under --batchmode the same script prints no "Dota audio" line and writes no capture
            // file.
            Assert.DoesNotContain("Dota audio", Game.Example("--batchmode", script, null, ("WINMM_CAPTURE", capture)));
            Assert.False(File.Exists(capture));

            // The lemurian stands 6 units ahead of Sven, who aims along +z, giving the storm
            // hammer and cleaves a target.
            Game.Run("spawn sven SvenBody 0 0 0", "spawn lemurian LemurianBody 0 0 6", "tick 0.5", "aim sven 0 0 1", "loadout sven relic 2");
            var driver = SvenPlugin.instance.GetComponent<SvenAudioDriver>();
            driver.enabled = false; // keeps finished voices in the list
            try
            {
                string Step(params string[] commands)
                {
                    // Step returns only the voices its own commands start: new voices are
                    // appended, so skipping the earlier count leaves just these.
                    int before = Voices().Count;
                    Game.Run(commands);
                    var started = Voices().Skip(before).ToList();
                    // Sven's core is 8.19 units ahead of and below the camera: 0.75 x 0.883 x 8/8.19 x 0.707 of each clip's volume.
                    foreach (var voice in started.Where(v => v.clip != "sven_storm_bolt_impact"))
                    {
                        // 0.883 is the distance fade 1 - 8.19/70 and 0.707 the equal-power gain of
                        // a centred source; 0.75 x 0.883 x 0.9768 x 0.707 ≈ 0.4573, checked to
                        // three places.
                        Assert.Equal(voice.volume * 0.4573f, voice.left, 3);
                        // A centred source gets the same gain on both sides.
                        Assert.Equal(voice.left, voice.right, 5);
                    }
                    // Start order is kept, so each expected string lists its clips in the order
                    // they start, each with its clip volume.
                    return string.Join(" ", started.Select(v => $"{v.clip}@{v.volume}"));
                }
                Assert.Equal("sven_attack01@0.7", Step("skill sven primary", "tick 0.5"));
                Assert.Equal("sven_storm_bolt@0.8 sven_storm_bolt_impact@0.8", Step("skill sven secondary", "tick 1"));
                // The warcry voice line is one of four picked at random, hence a pattern; after
                // skin 1 the signet sound plays, and after utility variant 1 the shield sound.
                Assert.Matches("^sven_warcry_signet@0.85 sven_warcry_voice_0[1-4]@0.9$", Step("skin sven 1", "skill sven utility", "tick 0.1"));
                Assert.Matches("^sven_warcry_shield@0.85 sven_warcry_voice_0[1-4]@0.9$", Step("loadout sven utility 1", "skill sven utility", "tick 0.1"));
                Assert.Equal("sven_gods_strength@0.9 sven_bkb@0.8", Step("skill sven special", "tick 1"));
            }
            finally { driver.enabled = true; }
        }

        [Fact]
        public void GainsFollowTheVolumesFocusDistanceAndSide()
        {
            Game.Run("spawn sven SvenBody 0 0 0", "tick 0.5");
            Transform camera = CameraRigController.readOnlyInstancesList[0].sceneCam.transform;
            (float, float) Gains(Vector3 offset)
            {
                // Each probe starts a real sven_bkb voice at 0.8 volume, offset from the camera,
                // and reads back its gains rounded to four places.
                SvenPcmOutput.Voice voice = SvenAudio.Play("sven_bkb", camera.position + offset, 0.8f);
                return ((float)Math.Round(voice.left, 4), (float)Math.Round(voice.right, 4));
            }
            float volume = SvenPlugin.SoundVolume.Value;
            try
            {
                // 0.8 x the 0.75 setting, faded by 1 - d/70 and by 8/d past 8 units, panned by equal power.
                Assert.Equal((0.3758f, 0.3758f), Gains(camera.forward * 8f));
                Assert.Equal((0f, 0.5314f), Gains(camera.right * 8f));
                Assert.Equal((0.2314f, 0f), Gains(camera.right * -16f));
                Assert.Equal((0f, 0f), Gains(camera.forward * 70f));
                Game.Run("convar volume_master 50", "convar volume_sfx 40", "tick 0.3");
                // The master and sfx convars multiply in as fractions: 0.5314 x 0.5 x 0.4 =
                // 0.1063.
                Assert.Equal((0f, 0.1063f), Gains(camera.right * 8f));
                Engine.focused = false;
                Game.Run("tick 0.3");
                // While the window is unfocused and audio_focused_only is on, new voices are
                // silent; turning the convar off brings the gain back.
                Assert.Equal((0f, 0f), Gains(camera.right * 8f));
                Game.Run("convar audio_focused_only 0", "tick 0.3");
                Assert.Equal((0f, 0.1063f), Gains(camera.right * 8f));
                SvenPlugin.SoundVolume.Value = 0f;
                // The plugin's own volume applies at the next Play with no tick in between, and at
                // 0 silences the voice.
                Assert.Equal((0f, 0f), Gains(camera.right * 8f));
            }
            finally
            {
                Engine.focused = true;
                SvenPlugin.SoundVolume.Value = volume;
                Game.Run("convar volume_master 100", "convar volume_sfx 100", "convar audio_focused_only 1", "tick 0.3");
            }
        }

        [Fact]
        public void WarcryVoiceNeverRepeatsTwiceInARow()
        {
            Game.Run("tick 0.1");
            int before = Voices().Count;
            // Each PlayWarcry call starts a voice line among its voices; only the
            // sven_warcry_voice_ clips are kept, in start order.
            for (int warcry = 0; warcry < 40; warcry++) SvenAudio.PlayWarcry(false, false, Vector3.zero, null);
            string[] order = Voices().Skip(before).Select(v => v.clip).Where(c => c.StartsWith("sven_warcry_voice_")).ToArray();
            Assert.Equal(40, order.Length);
            // Forty draws must use all four lines, and no line may follow itself.
            Assert.Equal(4, order.Distinct().Count());
            Assert.DoesNotContain(order.Zip(order.Skip(1)), pair => pair.First == pair.Second);
        }

        /// <summary>
        /// Builds a WAV in memory: a RIFF header with a zero size field, a 16-byte fmt chunk, an
        /// optional LIST chunk, then a data chunk of 16-bit samples. The ASCII encoding writes each
        /// tag character as one byte. Byte rate and block align are always computed for 2-byte
        /// samples, so setting bits changes only the bits field.
        /// </summary>
        private static byte[] Wave(string riff = "RIFF", ushort format = 1, ushort channels = 1, uint rate = 44100, ushort bits = 16, int odd = 0, params short[] samples)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream, Encoding.ASCII);
            writer.Write((riff + "\0\0\0\0WAVEfmt ").ToCharArray());
            writer.Write(16); writer.Write(format); writer.Write(channels); writer.Write(rate); writer.Write(rate * channels * 2); writer.Write((ushort)(channels * 2)); writer.Write(bits);
            // A chunk of odd length is followed by one pad byte.
            if (odd > 0) { writer.Write("LIST".ToCharArray()); writer.Write(odd); writer.Write(new byte[odd + 1]); }
            writer.Write("data".ToCharArray()); writer.Write(samples.Length * 2);
            foreach (short sample in samples) writer.Write(sample);
            return stream.ToArray();
        }

        [Fact]
        public void ReadWaveTakesOnlyPcm16At44100AndMixesStereoDown()
        {
            // Returns the message of the InvalidDataException ReadWave must throw; Assert.Throws
            // fails if nothing or another exception type is thrown.
            string Error(byte[] wave) => Assert.Throws<InvalidDataException>(() => SvenPcmOutput.ReadWave(new MemoryStream(wave))).Message;
            Assert.Equal("Not RIFF", Error(Wave(riff: "RIFX", samples: 1)));
            Assert.Equal("Expected PCM WAV", Error(Wave(format: 3, samples: 1)));
            Assert.Equal("Expected mono/stereo PCM16 44100 Hz", Error(Wave(rate: 48000, samples: 1)));
            Assert.Equal("Expected mono/stereo PCM16 44100 Hz", Error(Wave(bits: 8, samples: 1)));
            // Samples are scaled by 1/32768, so 16384 gives 0.5 and -8192 gives -0.25, read past a
            // 3-byte LIST chunk and its pad byte.
            Assert.Equal(new[] { 0.5f, -0.25f }, SvenPcmOutput.ReadWave(new MemoryStream(Wave(odd: 3, samples: new short[] { 16384, -8192 }))));
            // Stereo frames are averaged: (24576 + 8192) / 2 / 32768 = 0.5, and 100 with -100
            // gives 0.
            Assert.Equal(new[] { 0.5f, 0f }, SvenPcmOutput.ReadWave(new MemoryStream(Wave(channels: 2, samples: new short[] { 24576, 8192, 100, -100 }))));
        }

        /// <summary>
        /// libc setenv changes the native process environment, which
        /// Environment.SetEnvironmentVariable doesn't do on Unix.
        /// </summary>
        [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")] private static extern int unsetenv(string name);

        [Fact]
        public void MixedPcmReachesTheDeviceAtEachVoicesGainsClippedAndAtMostForty()
        {
            string capture = Path.GetTempFileName();
            // The variable is set only around the constructor, so it doesn't stay set for the rest
            // of the process.
            setenv("WINMM_CAPTURE", capture, 1);
            var output = new SvenPcmOutput();
            unsetenv("WINMM_CAPTURE");
            // One second of a constant sample, longer than all the sleeps together.
            float[] Level(float value) => Enumerable.Repeat(value, 44100).ToArray();
            try
            {
                // Level 0.5 at gains 0.5 and 0.25 gives 0.25 and 0.125, which scaled by 32767 and
                // truncated are the frame (8191, 4095) checked below.
                output.Play(Level(0.5f), 0.5f, 0.25f);
                // The sleeps let the output mix buffers between the groups of Play calls.
                Thread.Sleep(100);
                // The forty-first voice cuts off the oldest, the first one.
                for (int voice = 0; voice < 41; voice++) output.Play(Level(0.02f), 1f, 1f);
                Thread.Sleep(100);
                // Two more cut off two: 38 x 0.02 - 2 x 0.9 = -1.04 clips to -1.
                output.Play(Level(-0.9f), 1f, 1f);
                output.Play(Level(-0.9f), 1f, 1f);
                Thread.Sleep(100);
            }
            finally { output.Dispose(); }
            byte[] pcm = File.ReadAllBytes(capture);
            File.Delete(capture);
            // Each captured stereo frame is 4 bytes: a 16-bit left sample, then a 16-bit right
            // one.
            var frames = Enumerable.Range(0, pcm.Length / 4).Select(f => (BitConverter.ToInt16(pcm, f * 4), BitConverter.ToInt16(pcm, f * 4 + 2))).ToList();
            Assert.Contains(((short)8191, (short)4095), frames);
            // Each voice starts a buffer; the last one mixed before the negative voices holds the forty.
            Assert.Equal(((short)26213, (short)26213), frames[frames.FindIndex(frame => frame.Item1 < 0) - 1]);
            // Full scale is 32767 in both directions, so the clipped -1 becomes -32767, not
            // -32768.
            Assert.Equal(((short)-32767, (short)-32767), frames[^1]);
        }

        [Fact]
        public void BroadcastsReachClientsOnceAndMomentumTurnsReachTheServer()
        {
            // Each "> messages" echo splits the transcript, so shown[1] holds the first messages
            // output and the storm hammer throw, shown[2] the messages that throw sent followed by
            // the cleave, and shown[3] what the cleave sent.
            string[] shown = Game.Run("messages", "spawn sven SvenBody 0 0 0", "spawn lemurian LemurianBody 0 0 8", "tick 1", "aim sven 0 0 1",
                "loadout sven relic 1", "skill sven secondary", "tick 0.4", "objects HammerImpact", "messages",
                "loadout sven special 1", "skill sven special", "tick 1.5", "messages").Split("> messages");
            // The hammer's impact goes out to the clients as message type 0, effect 3, and the host plays it once.
            Assert.Single(shown[1].Split("Sven HammerImpact at")[1..]);
            Assert.Single(shown[2].Split("SvenEffectMessage to Clients: 0000000003")[1..]);
            // The host runs both turns of the cleave itself, sending nothing.
            Assert.Equal(2, shown[2].Split("lemurian took").Length - 1);
            Assert.Equal("", shown[3].Trim());
        }

        [Fact]
        public void ClientMomentumTurnsAndCancelsGoToTheServerAsMessages()
        {
            // As a client, the owner sends its first turn (and a cancel) to the server; the server runs what it receives.
            int Hits(string sven, bool cancel)
            {
                // Each call uses its own names and a z offset of 40 per name character, so the two
                // calls' bodies stand apart, each lemurian 3 units ahead of its Sven.
                string lemurian = sven + "target";
                string spawned = Game.Run($"spawn {sven} SvenBody 0 0 {sven.Length * 40}", $"spawn {lemurian} LemurianBody 0 0 {sven.Length * 40 + 3}", "tick 1",
                    $"loadout {sven} special 1", $"skill {sven} special", "tick 0.04");
                // The first netId in the spawn output belongs to the Sven, spawned first.
                uint id = uint.Parse(spawned.Split("netId ")[1].Split('\n')[0]);
                var body = NetworkServer.FindLocalObject(new NetworkInstanceId(id)).GetComponent<CharacterBody>();
                int before = NetworkingAPI.sent.Count;
                // Clearing NetworkServer.active for one tick makes the owner act as a client, so
                // its turn goes out as a message; finally restores it even if the tick throws.
                NetworkServer.active = false;
                try
                {
                    Game.Run("tick 0.2"); // the first turn, at 0.15 s
                    // The cast id follows the type index and the body's net id.
                    if (cancel) SvenMomentumNetwork.Cancel(body, BitConverter.ToUInt32(NetworkingAPI.sent[^1].bytes, 8));
                }
                finally { NetworkServer.active = true; }
                var sent = NetworkingAPI.sent.Skip(before).ToList();
                // Every message from that tick must be a SvenMomentumMessage addressed to the
                // server.
                Assert.All(sent, message => Assert.Equal((NetworkDestination.Server, typeof(SvenMomentumMessage)), (message.destination, message.type)));
                // The last byte says whether the message cancels the cast.
                Assert.Equal(cancel ? new byte[] { 0, 1 } : new byte[] { 0 }, sent.Select(message => message.bytes[^1]));
                // Feeding the bytes back through Receive runs the server side of each message.
                foreach (var message in sent) NetworkingAPI.Receive(message.bytes);
                // Hits are counted from the "took" lines the target gets over the next 1.5 s.
                return Game.Run("tick 1.5").Split($"{lemurian} took").Length - 1;
            }
            Assert.Equal(2, Hits("a", false)); // the received first turn and the host's own second
            // A cancel sent after the first turn leaves the target with no hits at all.
            Assert.Equal(0, Hits("bb", true));
        }

        /// <summary>
        /// Runs a write action on a fresh NetworkWriter and returns the bytes written.
        /// </summary>
        private static byte[] Bytes(Action<NetworkWriter> write)
        {
            var writer = new NetworkWriter();
            write(writer);
            return writer.ToArray();
        }

        /// <summary>The bytes read into a new T and written out again.</summary>
        private static byte[] Again<T>(byte[] bytes, Action<T, NetworkReader> read, Action<T, NetworkWriter> write) where T : new()
        {
            // Equal input and output bytes mean every field survives a read followed by a write.
            var item = new T();
            read(item, new NetworkReader(bytes));
            return Bytes(writer => write(item, writer));
        }

        [Fact]
        public void MessagesAndStatesCarryTheirFieldsThroughTheirBytes()
        {
            Vector3 at = new Vector3(1.5f, -2f, 30f), up = Vector3.up;
            // Each message or state is built, written, read into a new instance and written again,
            // and the two byte arrays must match.
            byte[] effect = Bytes(new SvenEffectMessage(SvenEffect.Blink, new NetworkInstanceId(7), at, up, 1.3f).Serialize);
            Assert.Equal(effect, Again<SvenEffectMessage>(effect, (m, r) => m.Deserialize(r), (m, w) => m.Serialize(w)));
            foreach (bool cancel in new[] { false, true })
            {
                // Both values of the cancel flag must survive.
                byte[] momentum = Bytes(new SvenMomentumMessage(new NetworkInstanceId(9), 12345u, 1, 17.5f, at, cancel).Serialize);
                Assert.Equal(momentum, Again<SvenMomentumMessage>(momentum, (m, r) => m.Deserialize(r), (m, w) => m.Serialize(w)));
            }
            byte[] flight = Bytes(w => w.Write(at));
            Assert.Equal(flight, Again<SvenFlight>(flight, (s, r) => s.OnDeserialize(r), (s, w) => s.OnSerialize(w)));
            byte[] exit = Bytes(w => { w.Write(at); w.Write(23.5f); });
            Assert.Equal(exit, Again<SvenFlightExit>(exit, (s, r) => s.OnDeserialize(r), (s, w) => s.OnSerialize(w)));
            // 4000000000 lies above int.MaxValue, so this checks the value is carried as unsigned.
            byte[] spin = Bytes(w => w.Write(4000000000u));
            Assert.Equal(spin, Again<SvenMomentum>(spin, (s, r) => s.OnDeserialize(r), (s, w) => s.OnSerialize(w)));
            // A swing state is a byte index, a flag that is true here, and a float duration.
            byte[] Swing(byte index, float duration) => Bytes(w => { w.Write(index); w.Write(true); w.Write(duration); });
            Assert.Equal(Swing(2, 0.45f), Again<SvenSwing>(Swing(2, 0.45f), (s, r) => s.OnDeserialize(r), (s, w) => s.OnSerialize(w)));
            // A corrupt duration falls back to 0.9 s; an index past the combo wraps.
            foreach (float corrupt in new[] { float.NaN, float.PositiveInfinity, 0f, -1f })
                Assert.Equal(Swing(1, 0.9f), Again<SvenSwing>(Swing(4, corrupt), (s, r) => s.OnDeserialize(r), (s, w) => s.OnSerialize(w)));
        }

        [Fact]
        public void LookingGlassTablesHoldTheProcCoefficientsAndTheExtraTextInTheLanguage()
        {
            // Runs with --lookingglass; the transcript splits into the English table in shown[1]
            // and the zh-CN table in shown[2].
            string[] shown = Game.Example("--lookingglass", "lookingglass\nlang zh-CN\nlookingglass\n").Split("> lookingglass");
            foreach (string entry in new[] { "Great Cleave: proc coefficient 1 / Once per target per swing.", "Storm Hammer: proc coefficient 1",
                "Aghanim's Scepter: proc coefficient 1", "Momentum Cleave: proc coefficient 1 / Two circular strikes.", "Warcry: proc coefficient 0",
                "Aghanim's Shard: proc coefficient 0", "God's Strength: proc coefficient -1", "Echo Sabre: proc coefficient -1",
                "Blink Dagger: proc coefficient -1", "Black King Bar: proc coefficient -1" })
                Assert.Contains(entry, shown[1]);
            // Under zh-CN the skill names and extra text are localized, while the proc coefficient
            // wording stays English.
            Assert.Contains("巨力挥舞: proc coefficient 1 / 每次挥砍对同一目标触发一次", shown[2]);
            Assert.Contains("顺势重斩: proc coefficient 1 / 旋斩两圈", shown[2]);
            // Without the flag, no proc coefficient text appears.
            Assert.DoesNotContain("proc coefficient", Game.Example("", "lookingglass\n"));
        }
    }
}
