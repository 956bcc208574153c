/*
 * Draws buff effects around a character model using line-renderer ribbons, sprite layers, an
 * optional shield model and rim shells copied from the skinned meshes. Initialize builds
 * everything once, under five group objects parented to this one. Tick (in game) or Preview (for a
 * fixed time) sets which buffs are shown, and ApplyVisibility switches the groups on and off.
 * Sample then places every effect from bone positions, falling back to local offsets when a bone
 * is missing. In play, LateUpdate advances a clock and samples each frame, and OnDestroy releases
 * the meshes, materials and objects created here.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace SvenMod
{
    public sealed class SvenBuffVisuals : MonoBehaviour
    {
        /// <summary>
        /// Bone transforms looked up by name in Initialize; any of them may be null, and Sample
        /// then falls back to fixed local offsets or to other points.
        /// </summary>
        Transform head, left, right, elbowLeft, elbowRight, sword, flightTorso, flightPelvis;
        GameObject strengthRoot, armorRoot, avatarRoot, weaponRoot, flightRoot;
        LineRenderer[] armEnergy, weaponEnergy, armorEdges, avatarArcs, flightLines;
        SvenFlightVisual flightVisual;
        SvenVfxLayer[] embers, eyeGlows, avatarGlints;
        /// <summary>
        /// Every layer made through Sprite is recorded so OnDestroy can dispose its mesh.
        /// </summary>
        readonly List<SvenVfxLayer> sprites = new List<SvenVfxLayer>();
        /// <summary>
        /// Only materials created here (the shield replacements and the rim material) are added, so
        /// OnDestroy disposes nothing shared with the source model.
        /// </summary>
        readonly List<Material> ownedMaterials = new List<Material>();
        Renderer[] shell;
        Transform shield;
        /// <summary>
        /// preview stops LateUpdate from advancing the clock and lets the flight group show without
        /// an active flight state; immortal is fixed by the first Initialize call.
        /// </summary>
        bool initialized, strength, bkb, warcry, shard, flying, immortal, preview;
        CharacterBody owner;
        /// <summary>
        /// Seconds accumulated by LateUpdate and passed to Sample; OnDisable zeroes it so effects
        /// restart from their initial phase.
        /// </summary>
        float clock;
        /// <summary>
        /// A single block is reused for the shield renderers and the rim shells, so each use calls
        /// Clear before setting values.
        /// </summary>
        MaterialPropertyBlock properties;

        Transform Find(params string[] names)
        {
            // Also searches inactive children, and returns the first transform in hierarchy order
            // whose name matches any given name, not the first name in argument order; returns
            // null when nothing matches.
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => names.Contains(t.name));
        }

        GameObject Group(string name)
        {
            // Copies this object's layer so the group is culled and rendered like the model.
            var g = new GameObject(name) { layer = gameObject.layer };
            g.transform.SetParent(transform, false);
            return g;
        }

        SvenVfxLayer Sprite(Transform parent, string name, string texture, Color tint)
        {
            var layer = SvenVfx.Layer(parent, name, texture, tint, SvenVfx.Quad(true), true);
            sprites.Add(layer);
            return layer;
        }

        LineRenderer[] Lines(Transform parent, string name, string texture, int count, float width, Color tint)
        {
            var result = new LineRenderer[count];
            for (var i = 0; i < count; ++i)
            {
                result[i] = SvenVfx.Line(parent, name + " " + i, texture, tint, width, 17);
                // World space is needed because Sample writes world positions into every line.
                result[i].useWorldSpace = true;
            }
            return result;
        }

        void Initialize(bool isImmortal)
        {
            // Setup runs once; later calls, even with a different isImmortal, change nothing.
            if (initialized) return;
            properties = new MaterialPropertyBlock();
            initialized = true;
            // The immortal variant selects a different blade bone, adds an extra blade line and
            // the shield model, and keeps the weapon glow on without strength.
            immortal = isImmortal;
            head = Find("head");
            left = Find("wrist_L");
            right = Find("wrist_R");
            elbowLeft = Find("elbow_L", "lowerarm_L");
            elbowRight = Find("elbow_R", "lowerarm_R");
            // Falls back to spine3 when there is no spine2.
            flightTorso = Find("spine2") ?? Find("spine3");
            flightPelvis = Find("root");
            // The local tip offset used in Sample is chosen to match whichever bone is picked
            // here.
            sword = Find(immortal ? "sven_ti7_blade_tip" : "sword_1");
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);

            strengthRoot = Group("God's Strength source ambient"); weaponRoot = Group("Sven source weapon energy");
            armorRoot = Group("Warcry armor protection"); avatarRoot = Group("Black King Bar avatar");
            flightRoot = Group("Storm Hammer flight current");
            armEnergy = Lines(strengthRoot.transform, "Strength arm current", "ribbon_electric2", 4, 0.052f, SvenEffects.Red);
            weaponEnergy = Lines(weaponRoot.transform, "Blade plasma", "ribbon_electric2", immortal ? 3 : 2, 0.055f, SvenEffects.Red);
            eyeGlows = new[] { Sprite(strengthRoot.transform, "Left eye glow", "particle_glow_05", SvenEffects.Red),
                Sprite(strengthRoot.transform, "Right eye glow", "particle_glow_05", SvenEffects.Red) };
            // Twelve embers; every third one (indices 0, 3, 6, 9) uses the flame texture and the
            // rest use sparks, matching the size split in Sample.
            embers = new SvenVfxLayer[12];
            for (var i = 0; i < embers.Length; ++i)
                embers[i] = Sprite(strengthRoot.transform, "Strength rising ember " + i,
                    i % 3 == 0 ? "flame_omni_seq0_18" : "spark_glow_01", SvenEffects.Red);
            armorEdges = Lines(armorRoot.transform, "Warcry shield contour", "beam_hotwhite", 3, 0.038f, SvenEffects.Ivory);
            avatarArcs = Lines(avatarRoot.transform, "Avatar ascending energy", "beam_hotwhite", 3, 0.034f, SvenEffects.Ivory);
            avatarGlints = new SvenVfxLayer[8];
            for (var i = 0; i < avatarGlints.Length; ++i)
                avatarGlints[i] = Sprite(avatarRoot.transform, "Avatar gold mote " + i, "particle_glow_05", SvenEffects.Ivory);
            flightLines = Lines(flightRoot.transform, "Flight lightning", "ribbon_electric2", 3, 0.050f, SvenEffects.Ivory);
            flightVisual = new SvenFlightVisual(flightRoot.transform);

            if (immortal)
            {
                var prefab = SvenAssets.Load<GameObject>("SvenImmortalShieldModel");
                // If the prefab is missing, shield stays null and Sample skips it.
                if (prefab)
                {
                    shield = Instantiate(prefab, armorRoot.transform, false).transform;
                    shield.name = "Source TI5 armor shield";
                    foreach (var renderer in shield.GetComponentsInChildren<Renderer>())
                    {
                        var originals = renderer.sharedMaterials;
                        var replacements = new Material[originals.Length];
                        for (var i = 0; i < originals.Length; ++i)
                        {
                            // Each slot gets a new copy of the glow material, keeping the original
                            // texture when there is one, so the prefab's shared materials are left
                            // untouched.
                            var material = new Material(SvenEffects.Material("particle_glow_05"));
                            if (originals[i] && originals[i].mainTexture) material.mainTexture = originals[i].mainTexture;
                            replacements[i] = material;
                            ownedMaterials.Add(material);
                        }
                        renderer.sharedMaterials = replacements;
                        renderer.shadowCastingMode = ShadowCastingMode.Off;
                        // Clear drops values left from the previous renderer before the shield
                        // tint is set.
                        properties.Clear();
                        properties.SetColor("_TintColor", new Color(1f, 0.85f, 0.4f, 0.35f));
                        renderer.SetPropertyBlock(properties);
                    }
                }
            }
            // Tries the bundled asset first, then a shader lookup by name; if neither exists, no
            // shells are built and shell stays empty.
            var rimShader = SvenAssets.Load<Shader>("SvenRim") ?? Shader.Find("Sven/SourceRim");
            var shells = new List<Renderer>();
            if (rimShader)
            {
                var rim = new Material(rimShader) { name = "Sven avatar edge shell" };
                ownedMaterials.Add(rim);
                foreach (var source in renderers)
                {
                    if (!source.sharedMesh) continue;
                    var shellObject = new GameObject("Avatar rim / " + source.name) { layer = gameObject.layer };
                    shellObject.transform.SetParent(source.transform, false);
                    var shellRenderer = shellObject.AddComponent<SkinnedMeshRenderer>();
                    shellRenderer.sharedMesh = source.sharedMesh;
                    // Sharing the source bones and root bone makes the shell deform with the
                    // skinned mesh, and the copied bounds make it cull like the source.
                    shellRenderer.bones = source.bones;
                    shellRenderer.rootBone = source.rootBone;
                    shellRenderer.localBounds = source.localBounds;
                    // One rim material per submesh, so every submesh gets the edge effect.
                    shellRenderer.sharedMaterials = Enumerable.Repeat(rim, source.sharedMesh.subMeshCount).ToArray();
                    shellRenderer.shadowCastingMode = ShadowCastingMode.Off; shellRenderer.receiveShadows = false;
                    shellRenderer.enabled = false; shells.Add(shellRenderer);
                }
            }
            shell = shells.ToArray();
            // The buff flags are still false here, so every group is hidden except the weapon
            // group of the immortal variant.
            ApplyVisibility();
        }

        public void Tick(CharacterBody body, bool strengthActive, bool bkbActive, bool warcryActive, bool shardActive, bool flightActive)
        {
            owner = body;
            // Immortal is taken from the skin index on the first call only, because Initialize
            // returns early afterwards.
            Initialize(body && body.skinIndex == (byte)SvenSkin.Collector);
            // A body without a health component counts as alive; a null body counts as dead, which
            // clears every flag.
            var alive = body && (!body.healthComponent || body.healthComponent.alive);
            strength = alive && strengthActive; bkb = alive && bkbActive; warcry = alive && warcryActive;
            shard = alive && shardActive; flying = alive && flightActive; ApplyVisibility(alive);
        }

        void ApplyVisibility(bool alive = true)
        {
            if (!initialized) return;
            strengthRoot.SetActive(alive && strength);
            // For the immortal variant the weapon group stays on without strength, and Sample then
            // tints it blue.
            weaponRoot.SetActive(alive && (strength || immortal));
            armorRoot.SetActive(alive && (warcry || shard));
            avatarRoot.SetActive(alive && bkb);
            var stateMachine = owner ? EntityStateMachine.FindByCustomName(owner.gameObject, "Body") : null;
            var state = stateMachine?.state as SvenFlight;
            // Flight effects need the flying flag plus either preview mode or a SvenFlight state
            // on the Body machine with travelActive true.
            flightRoot.SetActive(alive && flying && (preview || state?.travelActive == true));
            foreach (var renderer in shell) if (renderer) renderer.enabled = alive && bkb;
        }

        public void Preview(bool strengthActive, bool bkbActive, bool warcryActive, bool shardActive, bool flightActive, bool isImmortal, float seconds)
        {
            // Flags are set after Initialize so first-time setup cannot hide them again; one frame
            // is then drawn at the given time.
            preview = true; Initialize(isImmortal); strength = strengthActive; bkb = bkbActive; warcry = warcryActive; shard = shardActive; flying = flightActive;
            ApplyVisibility(true); Sample(seconds);
        }

        void LateUpdate()
        {
            // In preview the caller drives Sample directly, so the clock stands still.
            if (preview || !initialized) return;
            clock += Time.deltaTime; Sample(clock);
        }

        Vector3 Point(Transform bone, Vector3 fallback)
        {
            // Fallback offsets are local, so they follow the object's position, rotation and
            // scale.
            return bone ? bone.position : transform.TransformPoint(fallback);
        }

        public void Sample(float time)
        {
            if (!initialized) return;
            var up = transform.up;
            // Only the x component of the lossy scale is used to scale every offset below.
            var scale = transform.lossyScale.x; var headPoint = Point(head, new Vector3(0f, 2.2f, 0f));
            var chest = headPoint - up * 0.55f * scale;
            var leftHand = Point(left, new Vector3(-0.7f, 1.1f, 0f));
            var rightHand = Point(right, new Vector3(0.7f, 1.1f, 0f));
            // Each variant's blade bone has its own local offset to reach the tip; without a blade
            // bone, the tip is placed 1.7 units above the left hand.
            var bladeTip = sword ? sword.TransformPoint(immortal ? new Vector3(-0.447167f, 0.167242f, -3.4E-05f) : new Vector3(1.662024f, -0.218142f, -0.243191f)) : leftHand + up * 1.7f;

            if (strength || immortal)
            {
                var plasmaTint = strength ? SvenEffects.Red : SvenEffects.Blue;
                for (var i = 0; i < weaponEnergy.Length; ++i)
                {
                    // Phases are spread evenly around the blade: half a turn apart with two lines,
                    // a third of a turn with three.
                    var line = weaponEnergy[i]; var phase = time * 7f + i * Mathf.PI * 2f / weaponEnergy.Length;
                    // side is perpendicular to both the blade axis and forward, so together they
                    // span the plane in which each line circles the blade.
                    var axis = (bladeTip - leftHand); var side = Vector3.Cross(axis.normalized, transform.forward).normalized;
                    for (var p = 0; p < line.positionCount; ++p)
                    {
                        var t = p / (float)(line.positionCount - 1); var spiral = phase + t * 10f;
                        // The sin(t·π) factor is zero at t=0 and t=1, so each line is pinned to
                        // the hand and to the tip and bulges most at the midpoint.
                        line.SetPosition(p, Vector3.Lerp(leftHand, bladeTip, t) +
                            (side * Mathf.Sin(spiral) + transform.forward * Mathf.Cos(spiral)) * (immortal ? 0.09f : 0.055f) * scale * Mathf.Sin(t * Mathf.PI));
                    }
                    // The flicker factor runs from 0.6 to 1.0, so alpha ranges 0.39–0.65 with
                    // strength and 0.21–0.35 for the passive glow.
                    plasmaTint.a = (strength ? 0.65f : 0.35f) * (0.8f + 0.2f * Mathf.Sin(time * 17f + i));
                    line.endColor = line.startColor = plasmaTint; line.widthMultiplier = (strength ? 0.075f : 0.040f) * scale;
                }
            }

            if (strength)
            {
                for (var i = 0; i < armEnergy.Length; ++i)
                {
                    // Even indices run from the left elbow to the left hand and odd ones on the
                    // right, so each arm gets two of the four bolts; a missing elbow starts the
                    // bolt at the chest.
                    var start = i % 2 == 0 ? (elbowLeft ? elbowLeft.position : chest) : (elbowRight ? elbowRight.position : chest);
                    var end = i % 2 == 0 ? leftHand : rightHand;
                    SvenVfx.Bolt(armEnergy[i], start, end, time, i, 0.06f * scale);
                    // Indices 0 and 1 are the brighter red bolts; 2 and 3 are fainter orange ones.
                    var tint = i < 2 ? SvenEffects.Red : new Color(1f, 0.45f, 0.16f); tint.a = i < 2 ? 0.45f : 0.22f;
                    armEnergy[i].endColor = armEnergy[i].startColor = tint;
                }
                for (var i = 0; i < embers.Length; ++i)
                {
                    // ascent loops from 0 to 1, and the i·0.173 offset staggers the embers so they
                    // do not all rise together.
                    var ascent = Mathf.Repeat(time * 0.9f + i * 0.173f, 1f); var angle = i * 2.399963f + time * 0.4f;
                    // Every third ember starts along the blade, 30% to 78% of the way from hand to
                    // tip depending on i % 5; the others start at the left or the right hand.
                    var source = i % 3 == 0 ? Vector3.Lerp(leftHand, bladeTip, 0.3f + (i % 5) * 0.12f) : i % 3 == 1 ? leftHand : rightHand;
                    embers[i].go.transform.position = source +
                        (transform.right * Mathf.Cos(angle) + transform.forward * Mathf.Sin(angle)) * 0.13f * scale + up * ascent * 0.65f * scale;
                    // Embers shrink to 40% of their size at the top of the climb; this scale
                    // ignores the character scale.
                    embers[i].go.transform.localScale = Vector3.one * (i % 3 == 0 ? 0.13f : 0.035f) * (1f - ascent * 0.6f);
                    // Green falls from 0.33 to 0.13 as the ember rises, so it reddens; alpha
                    // sin(ascent·π)·0.4 is zero at both ends, so each loop fades in and out. At
                    // ascent 0.5, green is 0.23 and alpha 0.4.
                    var source_tint = new Color(1f, 0.13f + 0.2f * (1f - ascent), 0.025f, Mathf.Sin(ascent * Mathf.PI) * 0.40f);
                    embers[i].Tint(source_tint, 0f);
                }
                for (var i = 0; i < 2; ++i)
                {
                    eyeGlows[i].go.transform.position = headPoint + transform.forward * 0.14f * scale +
                        transform.right * (i == 0 ? -0.075f : 0.075f) * scale;
                    eyeGlows[i].go.transform.localScale = Vector3.one * 0.085f;
                    eyeGlows[i].Tint(new Color(1f, 0.30f, 0.06f, 0.45f), 0f);
                }
            }

            if (warcry || shard)
            {
                // Warcry shows a bright outline (0.65) and the shard alone a faint one (0.23); the
                // outline is centred in front of the chest.
                var baseTint = warcry ? 0.65f : 0.23f; var center = chest + transform.forward * 0.36f * scale;
                for (var edge = 0; edge < armorEdges.Length; ++edge)
                {
                    var line = armorEdges[edge];
                    for (var p = 0; p < line.positionCount; ++p)
                    {
                        var angle = p / (float)(line.positionCount - 1) * Mathf.PI * 2f;
                        // Each point lies on an ellipse traced over a full turn. Below the centre,
                        // x is narrowed by a factor from 1 at y=0 down to 0.65 at y=−0.6, which
                        // tapers the lower edge. Each later edge is slightly wider and further
                        // forward.
                        var x = Mathf.Sin(angle) * (0.46f + edge * 0.035f); var y = Mathf.Cos(angle) * 0.6f; if (y < 0f) x *= 0.65f + 0.35f * (1f + y / 0.6f);
                        line.SetPosition(p, center + transform.right * x * scale + up * y * scale + transform.forward * edge * 0.025f * scale);
                    }
                    // Edge 0 gets full strength and the others 30%, all pulsing between 0.7 and
                    // 1.0.
                    var tint = SvenEffects.Ivory; tint.a = baseTint * (edge == 0 ? 1f : 0.30f) * (0.85f + 0.15f * Mathf.Sin(time * 3f));
                    line.endColor = line.startColor = tint;
                }
                if (shield)
                {
                    shield.position = center + transform.forward * 0.06f * scale;
                    // The shield is turned 90 degrees about the body's x axis and kept at a fixed
                    // 0.72 scale that ignores the character scale.
                    shield.rotation = transform.rotation * Quaternion.Euler(90f, 0f, 0f);
                    shield.localScale = Vector3.one * 0.72f;
                }
            }

            if (bkb)
            {
                // Without an owner, the object's own position is used as the feet.
                var feet = owner ? owner.footPosition : transform.position;
                for (var i = 0; i < avatarArcs.Length; ++i)
                {
                    var line = avatarArcs[i];
                    for (var p = 0; p < line.positionCount; ++p)
                    {
                        // Each arc climbs from 0.15 to 2.4 units above the feet while turning 3
                        // radians, and the i·2.0944 term offsets the three arcs by about a third
                        // of a turn; the radius swells from 0.43 at the ends to 0.56 in the
                        // middle.
                        var t = p / (float)(line.positionCount - 1); var a = time * 1.7f + i * 2.0944f + t * 3f;
                        line.SetPosition(p, feet + up * (0.15f + t * 2.25f) * scale +
                            (transform.right * Mathf.Cos(a) + transform.forward * Mathf.Sin(a)) * (0.43f + 0.13f * Mathf.Sin(t * Mathf.PI)) * scale);
                    }
                    line.endColor = line.startColor = new Color(1f, 0.73f, 0.18f, 0.25f);
                }
                for (var i = 0; i < avatarGlints.Length; ++i)
                {
                    // Glints loop from 0.2 to 2.2 units up at radius 0.6, fading in and out
                    // through sin(t·π).
                    var t = Mathf.Repeat(time * 0.65f + i * 0.137f, 1f); var a = i * 2.4f + t;
                    avatarGlints[i].go.transform.position = feet + up * (0.2f + t * 2f) * scale +
                        (transform.right * Mathf.Cos(a) + transform.forward * Mathf.Sin(a)) * 0.6f * scale;
                    avatarGlints[i].go.transform.localScale = Vector3.one * 0.07f;
                    avatarGlints[i].Tint(new Color(1f, 0.83f, 0.3f, Mathf.Sin(t * Mathf.PI) * 0.55f), 0f);
                }
                // Rim values are rewritten on every sampled frame, with opacity pulsing between
                // 0.43 and 0.53.
                properties.Clear(); properties.SetColor("_TintColor", new Color(1f, 0.70f, 0.13f, 1f));
                properties.SetFloat("_Opacity", 0.48f + 0.05f * Mathf.Sin(time * 3f));
                properties.SetFloat("_RimPower", 3.2f);
                foreach (var renderer in shell) renderer.SetPropertyBlock(properties);
            }

            if (flying)
            {
                // Repeats the state check from ApplyVisibility, so the flight group also tracks
                // travelActive between Ticks.
                var stateMachine = owner ? EntityStateMachine.FindByCustomName(owner.gameObject, "Body") : null;
                var state = stateMachine?.state as SvenFlight; var active = preview || state?.travelActive == true;
                flightRoot.SetActive(active);
                if (active)
                {
                    // Direction comes from the flight state, is replaced by motor velocity when
                    // speed exceeds 5 (squared magnitude over 25), and falls back to forward when
                    // it is near zero.
                    var direction = state?.travelDirection ?? transform.forward;
                    if (owner && owner.characterMotor && owner.characterMotor.velocity.sqrMagnitude > 25f)
                        direction = owner.characterMotor.velocity.normalized;
                    if (direction.sqrMagnitude < 0.0001f) direction = transform.forward;
                    // The centre prefers the torso bone, then a point 55% of the way from pelvis
                    // to head, then the chest estimate.
                    var center = flightTorso ? flightTorso.position :
                        flightPelvis ? Vector3.Lerp(flightPelvis.position, headPoint, 0.55f) : chest;
                    flightVisual.Sample(center, direction, scale, time);
                    // Crossing with up degenerates for near-vertical travel, so right is used once
                    // |y| exceeds 0.92.
                    var side = Vector3.Cross(direction, Mathf.Abs(direction.y) > 0.92f ? Vector3.right : Vector3.up).normalized;
                    for (var i = 0; i < flightLines.Length; ++i)
                    {
                        // Each bolt runs between a point trailing 1.3, 1.65 or 2.0 units behind
                        // the centre, shifted sideways by −0.3, 0 or +0.3, and the left hand, the
                        // right hand or the centre.
                        var start = center - direction * (1.3f + i * 0.35f) * scale + side * (i - 1) * 0.3f * scale;
                        var target = i == 0 ? leftHand : i == 1 ? rightHand : center;
                        SvenVfx.Bolt(flightLines[i], target, start, time, i, 0.10f * scale);
                        flightLines[i].widthMultiplier = 0.045f * scale;
                    }
                }
            }
        }

        /// <summary>
        /// Groups other than flight stay hidden until the next Tick or Preview; Sample can turn the
        /// flight group back on by itself.
        /// </summary>
        void OnDisable() { ApplyVisibility(false); clock = 0f; }
        void OnDestroy()
        {
            // Shells are parented under the source renderers rather than the groups, so they are
            // disposed separately from the five group objects.
            foreach (var layer in sprites) SvenVfx.Dispose(layer.mesh);
            foreach (var material in ownedMaterials) SvenVfx.Dispose(material);
            flightVisual?.Dispose();
            if (shell != null) foreach (var renderer in shell) if (renderer) SvenVfx.Dispose(renderer.gameObject);
            SvenVfx.Dispose(strengthRoot); SvenVfx.Dispose(weaponRoot); SvenVfx.Dispose(armorRoot);
            SvenVfx.Dispose(avatarRoot); SvenVfx.Dispose(flightRoot);
        }
    }
}
