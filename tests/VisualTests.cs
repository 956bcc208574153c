/*
 * Checks how Sven looks rather than how it plays. One half runs command scripts and reads the
 * animator state, skin, buff visuals and effect objects from the show and objects output,
 * including a run of the example program in batch mode where effects are expected to be absent.
 * The other half makes the visual components directly and calls Preview, Sample, Initialize or
 * static helpers with fixed times, so every pose can be checked at an exact moment without ticking
 * the game. Near and Tint are the shared probes: a position within a thousandth of a unit, and the
 * tint read from a renderer's property block.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SvenMod.Tests
{
    public class VisualTests
    {
        public VisualTests() => Game.Reset();

        /// <summary>
        /// Positions come from float math, so they are compared by distance, within 0.001, not for
        /// exact equality.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

        /// <summary>
        /// The tint is read from the renderer's property block, where the visuals keep it, not from
        /// the material.
        /// </summary>
        private static Color Tint(Component layer)
        {
            var block = new MaterialPropertyBlock();
            layer.GetComponent<Renderer>().GetPropertyBlock(block);
            return block.GetColor("_TintColor");
        }

        [Fact]
        public void ModelPlaysItsStatesAndFollowsSkinAndBuffs()
        {
            // Shows: 1 and 2 the display model at 0.1 and 2.6 s, 3 the spawned body, 4 and 5
            // running, 6 jumping, 7 falling, 8 attacking, 9 skin 1 with the Black King Bar, 10
            // skin 0 again, 11 and 12 at death and 1 s later.
            string[] shown = Game.Run("display SvenBody", "tick 0.1", "show display", "tick 2.5", "show display",
                "spawn sven SvenBody 0 0 0", "tick 1", "show sven",
                "velocity sven 0 0 11.6", "move sven 0 0 1", "tick 0.02", "show sven", "tick 1", "show sven",
                "move sven 0 0 0", "velocity sven 0 10 0", "tick 0.1", "show sven", "tick 1", "show sven", "tick 1",
                "aim sven 0 0 1", "skill sven primary", "tick 0.6", "show sven",
                "skin sven 1", "buff sven SvenBKB 1", "tick 0.5", "show sven", "tick 1", "skin sven 0", "tick 0.1", "show sven",
                "hurt sven 1000", "tick 0.1", "show sven", "tick 1", "show sven").Split("> show ");
            Assert.Contains("visual Default active: Default state DisplayIntro", shown[1]);
            Assert.Contains("Default state DisplayIdle speed 1", shown[2]);
            Assert.Contains("visual Default active: Default state Idle", shown[3]);
            // Run plays at the speed over 7, and follows it: 10 / 7 at the start, 1 once slowed to a walk at 7.
            Assert.Contains("velocity (0, 0, 10)", shown[4]);
            // 10 / 7 rounds to 1.43.
            Assert.Contains("Default state Run speed 1.43", shown[4]);
            // The trailing space keeps "speed 1" from matching "speed 1.43".
            Assert.Contains("Default state Run speed 1 ", shown[5]);
            Assert.Contains("Default state Jump", shown[6]);
            Assert.Contains("Default state Fall", shown[7]);
            // The echo swing replays the next attack in half the swing: the clip is stretched to speed 2.
            Assert.Contains("Default state Attack2 speed 2 ", shown[8]);
            Assert.Contains("skin 1, animator Arcana state Idle, main renderer Arcana/mesh_body", shown[9]);
            Assert.Contains("visual Default hidden", shown[9]);
            Assert.Contains("visual Arcana active: Arcana state Idle speed 1 scale (1.2, 1.2, 1.2)", shown[9]);
            // Under skin 1 the Black King Bar swaps the body texture and sets a gold emission.
            Assert.Contains("renderer mesh_body on, texture SvenBkb_sven_immortal_body, emission (1, 0.75, 0.25)", shown[9]);
            Assert.Contains("skin 0, animator Default state Idle, main renderer Default/mesh_body", shown[10]);
            Assert.Contains("visual Default active: Default state Idle speed 1 scale (1, 1, 1)", shown[10]);
            // Back on skin 0 the default texture returns and the emission is black again.
            Assert.Contains("renderer mesh_body on, texture sven_body, emission (0, 0, 0)", shown[10]);
            // Death plays once: it is still the state entered at death a second later.
            string death = Regex.Match(shown[11], @"Default state Death speed 1 scale \(1, 1, 1\) entered [\d.]+").Value;
            Assert.NotEmpty(death);
            // The very same entry time a second later shows that Death was not entered again.
            Assert.Contains(death, shown[12]);
        }

        [Fact]
        public void BuffAndEffectVisualsComeAndGo()
        {
            // Splitting on the echoed prompt makes each part start with the command it answers,
            // which is what Part looks up.
            string[] parts = Game.Run("spawn sven SvenBody 0 0 0", "tick 1", "aim sven 0 0 1",
                "buff sven SvenStrength 1", "skin sven 1", "buff sven SvenShard 1", "tick 0.1", "show sven", "tick 1", "show sven", "skin sven 0",
                "skill sven primary", "tick 0.36", "objects Slash", "show sven", "tick 1.5", "objects Slash",
                "skill sven secondary", "tick 0.3", "objects Hammer", "tick 2", "objects Hammer", "objects tail", "tick 0.5", "objects tail",
                "loadout sven relic 1", "sprint sven on", "move sven 0 0 1", "tick 0.5", "skill sven utility", "tick 0.02",
                "objects Blink", "show sven", "tick 1.1", "objects Blink", "show sven").Split("\n> ");
            // Returns the nth part whose text starts with the command, counting from 0.
            string Part(string command, int nth = 0) => parts.Where(p => p.StartsWith(command)).ElementAt(nth);
            // Strength and the shard are on under skin 1.
            Assert.Contains("God's Strength source ambient: Strength arm current x4", Part("show sven"));
            Assert.Contains("Warcry armor protection: Warcry shield contour x3: 17 points, Source TI5 armor shield", Part("show sven"));
            // 1 s later both 1 s buffs have ended and their visuals are gone.
            Assert.DoesNotContain("source ambient", Part("show sven", 1));
            Assert.DoesNotContain("armor protection", Part("show sven", 1));
            // Each crest layer of the slash must list a vertex count and a nonzero range.
            foreach (string crest in new[] { "plasma volume", "hot curved blade", "electric edge", "swept residual" })
                Assert.Matches($"Cleave {crest}: 729 vertices over [1-9]", Part("objects Slash"));
            Assert.Matches(@"Cleave inward source trails x4: 576 vertices over [1-9][.\d]*\.\.[1-9]", Part("objects Slash"));
            Assert.Matches(@"Sven source sword ribbon: [1-9]\d+ vertices", Part("show sven", 2));
            // 1.5 s after the swing the objects list is empty apart from the echoed command, so
            // the slash has removed itself.
            Assert.Equal("objects Slash", Part("objects Slash", 1).Trim());
            // The ghost is partway along z 0.3 s into the flight.
            Assert.Matches(@"SvenHammerGhost\(Clone\) at \(0, 1.89, [1-9]", Part("objects Hammer"));
            Assert.Contains("SvenHammerModel(Clone): mesh_hammer, turned 54", Part("objects Hammer"));
            Assert.Contains("Storm Bolt source tail x3: trail", Part("objects Hammer"));
            Assert.Contains("Hammer golden flight envelope: 425 vertices", Part("objects Hammer"));
            // The hammer bursts where it ends its flight; its trails outlive its ghost briefly.
            Assert.Matches(@"Sven HammerImpact at \(0, 1.89, 80\)\s+Hammer spherical pressure front: 1625 vertices", Part("objects Hammer", 1));
            Assert.DoesNotContain("Ghost", Part("objects Hammer", 1));
            // Tail 2 is still listed after the flight has ended.
            Assert.Contains("Storm Bolt source tail 2 at", Part("objects tail"));
            // Half a second later every tail has gone too.
            Assert.Equal("objects tail", Part("objects tail", 1).Trim());
            // Two blink effects are listed, one after the other.
            Assert.Matches(@"HuntressBlinkEffect\(Clone\) at \(0, 1.24, (\d+.\d+)\)\s+HuntressBlinkEffect\(Clone\) at \(0, 1.24, \d+.\d+\)", Part("objects Blink"));
            // The flash overlays are on the body right after the blink.
            Assert.Contains("overlays: matHuntressFlashBright, matHuntressFlashExpanded", Part("show sven", 3));
            // 1.1 s later the blink effects and overlays are gone.
            Assert.Equal("objects Blink", Part("objects Blink", 1).Trim());
            Assert.DoesNotContain("overlays", Part("show sven", 4));

            // Runs the example in batch mode in its own process with the same skills, to check
            // what exists without any rendering.
            string batch = Game.Example("--batchmode", "spawn sven SvenBody 0 0 0\ntick 1\naim sven 0 0 1\nskill sven primary\ntick 0.36\n" +
                "skill sven secondary\ntick 0.3\nloadout sven relic 1\nsprint sven on\nmove sven 0 0 1\ntick 0.5\nskill sven utility\ntick 0.02\nobjects\nshow sven\n");
            // The hammer is there, but none of the purely visual effect objects were made.
            Assert.Contains("SvenStormHammer(Clone)", batch);
            foreach (string effect in new[] { "Sven Slash", "Ghost", "BlinkEffect", "Sven Warcry" })
                Assert.DoesNotContain(effect, batch);
            // A z position in the 30s shows the blink still moved sven.
            Assert.Matches(@"position \(0, 0, 3\d(\.\d+)?\)", batch);
        }

        [Fact]
        public void TransientEffectPreviewPosesTheMomentAsked()
        {
            // The effect is made directly on a new object, with no game running.
            var effect = new GameObject("preview").AddComponent<SvenTransientEffect>();
            int Shown(string name) => effect.GetComponentsInChildren<Transform>().Count(t => t.name.StartsWith(name));
            effect.Preview((int)SvenEffect.Blink, false, 3f, 0.1f);
            Light flash = effect.GetComponent<Light>();
            // Blink scales horizontally, clamped to 2; at 0.1 s the flare and all twelve sparks show.
            Near(new Vector3(2f, 1f, 2f), effect.transform.localScale);
            Assert.Equal(1, Shown("Blink void flare"));
            Assert.Equal(12, Shown("Source spark"));
            // The flash light is at 0.675 at 0.1 s.
            Assert.Equal(0.675f, flash.intensity, 3);
            // At 0.5 s every flare, spark and the light are out.
            effect.Preview((int)SvenEffect.Blink, false, 3f, 0.5f);
            Assert.Equal(0, Shown("Blink void flare") + Shown("Source spark"));
            Assert.Equal(0f, flash.intensity);
            // Posing 0.1 s again brings back the flare and all twelve sparks, so a preview can go
            // back in time as well as forward.
            effect.Preview((int)SvenEffect.Blink, false, 3f, 0.1f);
            Assert.Equal(13, Shown("Blink void flare") + Shown("Source spark"));
        }

        [Fact]
        public void BuffVisualsPreviewShowsTheGroupsAsked()
        {
            // A copy of the model asset gets the visuals component, so each group is looked up by
            // name under it.
            GameObject model = Object.Instantiate(SvenAssets.Load<GameObject>("SvenImmortalModel"));
            var visuals = model.AddComponent<SvenBuffVisuals>();
            bool Active(string name) => model.transform.Find(name).gameObject.activeSelf;
            Renderer rim() => model.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name.StartsWith("Avatar rim"));
            // This call turns on weapon energy, Warcry, the Black King Bar, the flight current and
            // the avatar rim, and leaves the strength ambient off.
            visuals.Preview(false, true, false, true, true, true, 0.5f);
            Assert.False(Active("God's Strength source ambient"));
            Assert.True(Active("Sven source weapon energy"));
            Assert.True(Active("Warcry armor protection"));
            Assert.NotNull(model.transform.Find("Warcry armor protection/Source TI5 armor shield"));
            Assert.True(Active("Black King Bar avatar"));
            Assert.True(Active("Storm Hammer flight current"));
            Assert.True(rim().enabled);
            // The first gold mote at 0.5 s: a quarter of its loop past the feet, on its 0.6 circle.
            float t = 0.325f;
            Near(new Vector3(0.6f * Mathf.Cos(t), 0.2f + 2f * t, 0.6f * Mathf.Sin(t)), model.transform.Find("Black King Bar avatar/Avatar gold mote 0").position);
            // The second call turns strength on and turns off Warcry, the Black King Bar, the
            // flight current and the rim.
            visuals.Preview(true, false, false, false, false, true, 0.5f);
            Assert.True(Active("God's Strength source ambient"));
            Assert.False(Active("Warcry armor protection") || Active("Black King Bar avatar") || Active("Storm Hammer flight current"));
            Assert.False(rim().enabled);
        }

        [Fact]
        public void HammerVisualSampleSpinsAndFlickersByTime()
        {
            // Sample poses the hammer ghost at a given time with no game running.
            var hammer = new GameObject("ghost").AddComponent<SvenHammerVisual>();
            hammer.Sample(0.5f);
            Transform model = hammer.transform.Find("SvenHammerModel(Clone)");
            // 540 degrees a second: three quarters of a turn about the flight axis.
            Near(Vector3.right, model.localRotation * Vector3.up);
            // The model is scaled evenly to 2.793.
            Near(Vector3.one * 2.793f, model.localScale);
            // Three trails are made for the tail.
            Assert.Equal(3, hammer.GetComponentsInChildren<TrailRenderer>().Length);
            // Step 40 of 12.5 ms shows source flashes 0 and 1 only, step 41 flashes 1 and 2.
            hammer.Sample(0.506f);
            Assert.Equal(new[] { true, true, false, false },
                Enumerable.Range(0, 4).Select(i => hammer.transform.Find("Source electrical flash " + i).gameObject.activeSelf));
            // 0.52 / 0.0125 gives step 41.6, that is step 41, so flash 0 is off.
            hammer.Sample(0.52f);
            Assert.False(hammer.transform.Find("Source electrical flash 0").gameObject.activeSelf);
        }

        [Fact]
        public void RangeVisualDrawsSectorsAndFades()
        {
            // Made with radius 10, a 90 degree front sector, a rear radius of 4, red, a height of
            // 0.1 and a lifetime of 2.
            var range = new GameObject("range").AddComponent<SvenRangeVisual>();
            range.Initialize(10f, 90f, 4f, new Color(1f, 0f, 0f), 0.1f, 2f);
            LineRenderer[] edges = range.GetComponentsInChildren<LineRenderer>();
            // Front arc and its two sides, then the rear half circle and its two sides.
            Assert.Equal(6, edges.Length);
            // The front arc starts at 45 degrees to the left, half of the 90 degree sector, on the
            // radius of 10 and at height 0.1.
            Near(new Vector3(-7.0711f, 0.1f, 7.0711f), edges[0].GetPosition(0));
            // The rear half circle starts on its radius of 4, at height 0.1.
            Near(new Vector3(4f, 0.1f, 0f), edges[3].GetPosition(0));
            Transform fill = range.transform.Find("Hit range interior");
            // At the start the edges show at 0.85 alpha.
            Assert.Equal(0.85f, edges[0].startColor.a, 3);
            range.Sample(0.5f);
            // Still full at 0.5 s.
            Assert.Equal(0.85f, edges[0].startColor.a, 3);
            range.Sample(1.25f);
            // At 1.25 s, midway between 0.5 and 2, the alpha is 0.425, half of 0.85.
            Assert.Equal(0.425f, edges[5].endColor.a, 3);
            Assert.Equal(0.08f, Tint(fill).a, 3);
            // At the 2 s lifetime every edge is off and the fill is hidden.
            range.Sample(2f);
            Assert.All(edges, e => Assert.False(e.enabled));
            Assert.False(fill.gameObject.activeSelf);
        }

        [Fact]
        public void SourceAtlasRunsTwentyFourFramesFromTheTopRow()
        {
            // Times before 0 give frame 0.
            Assert.Equal(0, SvenTransientEffect.SourceAtlasFrame(-1f));
            // 15 frames in half a second is 30 frames a second.
            Assert.Equal(15, SvenTransientEffect.SourceAtlasFrame(0.5f));
            // 0.8 s would be frame 24, so the index stops at the last frame, 23.
            Assert.Equal(23, SvenTransientEffect.SourceAtlasFrame(0.8f));
            // Each cell is a sixth wide and a quarter high, six across and four down; frame 0 sits
            // at the left of the top row, at v 0.75.
            Assert.Equal(new Vector4(1f / 6f, 0.25f, 0f, 0.75f), SvenTransientEffect.SourceAtlasUV(0f));
            // 7.5 / 30 s is frame 7: column 7 % 6 = 1 gives u 1/6, and row 1 from the top gives v
            // 0.5.
            Assert.Equal(new Vector4(1f / 6f, 0.25f, 1f / 6f, 0.5f), SvenTransientEffect.SourceAtlasUV(7.5f / 30f));
            // 5 s is past the end and stays on frame 23: column 5 at u 5/6 on the bottom row at v
            // 0.
            Assert.Equal(new Vector4(1f / 6f, 0.25f, 5f / 6f, 0f), SvenTransientEffect.SourceAtlasUV(5f));
        }

        [Fact]
        public void CleaveCrestEasesOutToFullRadius()
        {
            // Times before 0 give no travel.
            Assert.Equal(0f, SvenCleaveVisual.Travel(-0.1f));
            Assert.Equal(0f, SvenCleaveVisual.Travel(0f));
            // The crest covers most of its radius early, then slows.
            Assert.Equal(0.7234f, SvenCleaveVisual.Travel(0.1f), 3);
            Assert.Equal(0.9942f, SvenCleaveVisual.Travel(0.25f), 3);
            // From 0.26 s on the crest is at full radius.
            Assert.Equal(1f, SvenCleaveVisual.Travel(0.26f));
        }

        [Fact]
        public void SpatialMeshLaysOutStripsRowsAndColumns()
        {
            // Made with 2 strips, 8 segments and 3 vertices across.
            var mesh = new SvenSpatialMesh(new GameObject("parent").transform, "strips", "beam_hotwhite", 2, 8, 3);
            // Two strips of 9 rows of 3 vertices; each strip 8 by 2 quads of two triangles.
            Assert.Equal(54, mesh.mesh.vertexCount);
            int[] triangles = mesh.mesh.triangles;
            Assert.Equal(192, triangles.Length);
            // Each quad is two triangles, starting at vertices 0, 3, 1 and 1, 3, 4.
            Assert.Equal(new[] { 0, 3, 1, 1, 3, 4 }, triangles.Take(6));
            // The second strip's triangles begin at index 96, half of 192, on vertex 27, just
            // after the first strip's 27 vertices.
            Assert.Equal(new[] { 27, 30, 28 }, triangles.Skip(96).Take(3));
            // The last triangle closes the final quad of the second strip.
            Assert.Equal(new[] { 50, 52, 53 }, triangles.Skip(189));
            // Vertex 34 is strip 1, row 2, column 1 (27 + 2 × 3 + 1): u runs along the rows as 2 /
            // 8 and v across as 1 / 2.
            Assert.Equal(new Vector2(0.25f, 0.5f), mesh.mesh.uv[34]);
            // Set writes strip 1, row 2, column 1, which is vertex 34.
            mesh.Set(1, 2, 1, new Vector3(1f, 2f, 3f), new Color(1f, 0f, 0f));
            // The mesh keeps its old vertices until Upload is called.
            Assert.Equal(Vector3.zero, mesh.mesh.vertices[34]);
            mesh.Upload();
            Assert.Equal(new Vector3(1f, 2f, 3f), mesh.mesh.vertices[34]);
            Assert.Equal(new Color(1f, 0f, 0f), mesh.mesh.colors[34]);
        }

        [Fact]
        public void VfxLayerShowsOnlyInItsWindow()
        {
            // Layer is given a parent, a name, a texture, a tint with 0.8 alpha and a quad.
            SvenVfxLayer layer = SvenVfx.Layer(new GameObject("parent").transform, "layer", "particle_glow_05", new Color(1f, 1f, 1f, 0.8f), SvenVfx.Quad(true));
            // The layer shows from 0.1 to 0.3 s, grows from size 1 to 3 and drifts up 1 unit a
            // second.
            layer.delay = 0.1f; layer.life = 0.2f; layer.from = 1f; layer.to = 3f; layer.velocity = Vector3.up;
            layer.Sample(0.05f);
            // Before its 0.1 s delay the layer is hidden.
            Assert.False(layer.go.activeSelf);
            layer.Sample(0.1f);
            Assert.True(layer.go.activeSelf);
            // At the start of its window it is active but fully transparent.
            Assert.Equal(0f, Tint(layer.renderer).a);
            // Half way: three quarters of the growth, alpha faded to (1/2)^1.35, moved by its velocity.
            layer.Sample(0.2f);
            // 2.5 is 1 plus three quarters of the growth of 2.
            Near(Vector3.one * 2.5f, layer.go.transform.localScale);
            // 0.1 s into its window at 1 unit a second it has moved 0.1.
            Near(Vector3.up * 0.1f, layer.go.transform.localPosition);
            Assert.Equal(0.8f * Mathf.Pow(0.5f, 1.35f), Tint(layer.renderer).a, 3);
            layer.Sample(0.31f);
            // At 0.31 s its 0.2 s life, ending at 0.3 s, is over and the layer is hidden again.
            Assert.False(layer.go.activeSelf);
        }

        [Fact]
        public void SwingAxisFollowsSkinStrengthAndSide()
        {
            Assert.Equal(new Vector3(0f, -1f, 0f), SvenSwingProfiles.Axis(true, true, true, 1f));
            // A side value of 0.005 gives the same axis as 0, so tiny values count as zero.
            Assert.Equal(SvenSwingProfiles.Axis(false, false, false, 0f), SvenSwingProfiles.Axis(false, false, false, 0.005f));
            // With all flags off, the sign and size of the last argument tilt the axis; each flag
            // combination below gives its own exact axis.
            Assert.Equal(new Vector3(.969818f, .243831f, 0f), SvenSwingProfiles.Axis(false, false, false, -0.5f));
            Assert.Equal(new Vector3(-.995112f, .098749f, 0f), SvenSwingProfiles.Axis(false, false, true, 1f));
            Assert.Equal(new Vector3(.958998f, .283413f, 0f), SvenSwingProfiles.Axis(false, true, false, -1f));
            Assert.Equal(new Vector3(-.993306f, .115509f, 0f), SvenSwingProfiles.Axis(false, true, true, 0.5f));
        }
    }
}
