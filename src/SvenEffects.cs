/*
 * Spawns and networks the visual effects listed in SvenEffect. Broadcast plays an effect locally
 * and, on the server, sends a SvenEffectMessage whose OnReceived replays it on clients through the
 * same Local method. Local handles Blink's teleport and sword trails, then creates a GameObject
 * carrying a SvenTransientEffect. On Start, that component builds mesh layers, lightning lines and
 * a light through the SvenVfx helpers, or hands the work to a cleave, spin or hammer component.
 * Each LateUpdate then samples everything at the effect's age until it has lasted its duration.
 * Materials are built once per texture name and shared by trails, layers and lines, while
 * per-renderer tints go through property blocks.
 */
using System;
using System.Collections.Generic;
using RoR2;
using R2API.Networking;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace SvenMod
{
    /// <summary>
    /// The effects that SvenEffects plays; sent over the network as one byte.
    /// </summary>
    internal enum SvenEffect : byte { Slash, StrengthSlash, Momentum, HammerImpact, Warcry, StrengthCast, Bkb, Blink }

    internal static class SvenEffects
    {
        /// <summary>
        /// Ivory is the default tint for flashes and lightning bolts; Red replaces it for the
        /// StrengthCast flash.
        /// </summary>
        internal static readonly Color Ivory = new Color(1f, 0.87f, 0.48f);
        internal static readonly Color Red = new Color(1f, 0.12f, 0.025f);
        internal static readonly Color Blue = new Color(0.18f, 0.55f, 1f);

        /// <summary>
        /// Cache of shared materials keyed by texture name; an entry whose material has been
        /// destroyed fails the Unity truth check in Material and is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Registers both message types with R2API networking so SvenEffectMessage can be sent and
        /// received.
        /// </summary>
        internal static void RegisterNetwork()
        {
            NetworkingAPI.RegisterMessageType<SvenEffectMessage>();
            NetworkingAPI.RegisterMessageType<SvenMomentumMessage>();
        }

        /// <summary>
        /// The caller always sees the effect at once; only a server also sends it to clients. A
        /// missing body is sent as NetworkInstanceId.Invalid, so receivers resolve no owner and
        /// play the effect without one.
        /// </summary>
        internal static void Broadcast(SvenEffect kind, CharacterBody body, Vector3 origin,
            Vector3 direction, float scale)
        {
            Local(kind, body, origin, direction, scale);
            if (NetworkServer.active)
                new SvenEffectMessage(kind, body ? body.netId : NetworkInstanceId.Invalid,
                    origin, direction, scale).Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Returns the shared material for a texture, building it once. Shader lookup tries the
        /// bundle first, then two shaders by name, and throws if none is found. Names starting with
        /// "SvenSource" are cast atlases and must exist in the bundle; any other missing texture
        /// falls back to particle_glow_05. The keyword flags are then set from name prefixes. All
        /// renderers share the result, so per-effect colour must go through property blocks rather
        /// than this material.
        /// </summary>
        internal static Material Material(string texture)
        {
            if (materials.TryGetValue(texture, out Material found) && found)
                return found;
            bool sourceOnly = texture.StartsWith("SvenSource", StringComparison.Ordinal);
            Shader shader = SvenAssets.Load<Shader>("SvenAdditive") ??
                Shader.Find("Sven/SourceAdditive") ??
                Shader.Find("Legacy Shaders/Particles/Additive");
            // Throwing here stops the whole effect before any renderer is created with a null
            // shader.
            if (!shader) throw new InvalidOperationException("Sven additive shader missing from bundle");
            Texture2D result = SvenAssets.Load<Texture2D>(texture);
            if (!result && sourceOnly)
                throw new InvalidOperationException("Sven source cast atlas missing from bundle: " + texture);
            if (!result)
                result = SvenAssets.Load<Texture2D>("particle_glow_05");
            Material material = new Material(shader) { name = "Sven VFX / " + texture, mainTexture = result };
            material.SetColor("_TintColor", Color.white);
            // Atlas textures keep their own colours (0); every other texture is rendered as
            // monochrome (1) and coloured by the tint.
            material.SetFloat("_SourceMonochrome", sourceOnly ? 0f : 1f);
            material.SetFloat("_SoftSprite", texture.StartsWith("electrical_arc_white_", StringComparison.Ordinal) ? 1f : 0f);
            // The three name tests are or-ed together before the conditional chooses 1 or 0.
            material.SetFloat("_SourceBeam", texture.StartsWith("beam_") ||
                texture.StartsWith("ribbon_") || texture == "particle_beam_generic" ? 1f : 0f);
            materials[texture] = material;
            return material;
        }

        /// <summary>
        /// Adds a trail whose width falls linearly from full at the head to zero at the tail and
        /// whose alpha falls from 0.65 to 0. The colour is the same along its length, and the small
        /// vertex spacing keeps fast swings smooth.
        /// </summary>
        internal static TrailRenderer AddTrail(GameObject go, Color color, float width,
            float time, string texture)
        {
            TrailRenderer trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = Material(texture);
            trail.time = time;
            trail.widthMultiplier = width;
            trail.minVertexDistance = 0.035f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.numCornerVertices = 2;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            trail.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0.65f, 0f), new GradientAlphaKey(0f, 1f) }
            };
            return trail;
        }

        /// <summary>
        /// Plays one effect on this machine. Blink's state changes run first and also in batch
        /// mode: speed memory is cleared, and only the object with authority teleports. Everything
        /// after the batch-mode check is purely visual.
        /// </summary>
        internal static void Local(SvenEffect kind, CharacterBody body, Vector3 origin,
            Vector3 direction, float scale)
        {
            if (kind == SvenEffect.Blink && body)
            {
                body.GetComponent<SvenController>()?.speedMemory.Clear();
                if (Util.HasEffectiveAuthority(body.gameObject))
                    TeleportHelper.TeleportGameObject(body.gameObject, origin);
            }
            if (Application.isBatchMode) return;
            // When SvenBlinkEffects.Play reports that it handled the blink, the generic transient
            // effect below is skipped.
            if (kind == SvenEffect.Blink && SvenBlinkEffects.Play(body, direction, origin))
                return;
            // Slash-type kinds restart the sword trail on every visual of the body, adding the
            // trail component the first time.
            if (body && (kind == SvenEffect.Slash || kind == SvenEffect.StrengthSlash ||
                kind == SvenEffect.Momentum))
            {
                bool strength = kind == SvenEffect.StrengthSlash;
                bool immortal = body.skinIndex == (byte)SvenSkin.Collector;
                foreach (SvenAnimator visual in SvenController.Visuals(body))
                {
                    SvenSwordTrail trail = visual.GetComponent<SvenSwordTrail>() ??
                        visual.gameObject.AddComponent<SvenSwordTrail>();
                    trail.Begin(strength, immortal);
                }
            }
            GameObject go = new GameObject("Sven " + kind);
            go.transform.position = origin;
            bool cleave = kind == SvenEffect.Slash || kind == SvenEffect.StrengthSlash;
            // Cleaves are oriented from the hit direction with the body's forward, or world
            // forward when there is no body, as the fallback axis.
            go.transform.rotation = cleave ? SvenSweepGeometry.Rotation(direction,
                body ? body.transform.forward : Vector3.forward) : Quaternion.identity;
            // These fields are read only once, when SvenTransientEffect.Start calls Initialize, so
            // they must be set before this method returns.
            SvenTransientEffect effect = go.AddComponent<SvenTransientEffect>();
            effect.kind = kind;
            effect.immortal = body && body.skinIndex == (byte)SvenSkin.Collector;
            effect.scale = scale;
            // Momentum tracks the body and turns only around the vertical axis, because its
            // direction is flattened onto the ground plane first.
            if (kind == SvenEffect.Momentum && body)
            {
                effect.follow = body;
                effect.spinStrength = body.HasBuff(SvenBuffs.Strength);
                go.transform.rotation = SvenSweepGeometry.Rotation(
                    Vector3.ProjectOnPlane(direction, Vector3.up), body.transform.forward);
            }
            // Ground height relative to origin, plus a small lift: a foot at y 0 with origin y 1.2
            // gives -1.16. With no body, the field keeps its default of -1.
            if (body && kind != SvenEffect.HammerImpact) effect.groundOffset =
                body.footPosition.y - origin.y + 0.04f;
            if (kind == SvenEffect.HammerImpact)
            {
                effect.groundOffset = 0.06f;
                // The ray starts 0.25 above the impact and reaches 3 below it. Hitting ground at y
                // 3 from an origin at y 5 gives 3 - 5 + 0.06 = -1.94, and a miss keeps 0.06.
                if (Physics.Raycast(origin + Vector3.up * 0.25f, Vector3.down,
                    out RaycastHit hit, 3.25f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    effect.groundOffset = hit.point.y - origin.y + 0.06f;
            }
            if (kind == SvenEffect.HammerImpact) SvenAudio.Play("sven_storm_bolt_impact", origin, 0.8f);
        }
    }

    /// <summary>
    /// One child mesh animated purely from elapsed time. delay and life set its visible window,
    /// from and to its scale, spin its degrees per second around Y, velocity its drift, and repeat
    /// its horizontal UV tiling. sourceAtlas switches it to flipbook playback.
    /// </summary>
    internal sealed class SvenVfxLayer
    {
        internal GameObject go;
        internal MeshRenderer renderer;
        internal Mesh mesh;
        internal Color color;
        internal float delay, life, from, to, spin;
        internal float repeat = 1f;
        internal Vector3 position, aspect = Vector3.one, velocity;
        internal bool billboard, sourceAtlas;
        internal float atlasHalfSize = 4f, clipDegrees = 360f, clipRadius = 1f;
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        /// <summary>
        /// Writes tint, tiling and U scroll into this layer's property block, leaving the shared
        /// material unchanged.
        /// </summary>
        internal void Tint(Color tint, float scroll = 0f)
        {
            properties.SetColor("_TintColor", tint);
            properties.SetVector("_MainTex_ST", new Vector4(repeat, 1f, scroll, 0f));
            renderer.SetPropertyBlock(properties);
        }
        internal void Sample(float time)
        {
            // phase is the time since this layer started. For example, delay .02, life .5 and time
            // .27 give phase .25 and progress .5, and the layer is shown only while 0 <= phase <
            // life.
            float phase = time - delay, progress = phase / life;
            bool visible = phase >= 0f && progress < 1f;
            go.SetActive(visible);
            if (!visible) return;
            // Atlas layers keep a fixed transform and colour, and only step through frames and
            // sector clipping.
            if (sourceAtlas)
            {
                go.transform.localPosition = position;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = atlasHalfSize * Vector3.one;
                properties.SetColor("_TintColor", color);
                properties.SetVector("_MainTex_ST", SvenTransientEffect.SourceAtlasUV(phase));
                properties.SetFloat("_ClipSector", 1f);
                // A full circle passes -1 as the sector cosine. A narrower sector passes the
                // cosine of half its angle, so 120 degrees gives cos 60 = .5.
                properties.SetFloat("_SectorCos", clipDegrees >= 359f ? -1f :
                    Mathf.Cos(clipDegrees * 0.5f * Mathf.Deg2Rad));
                properties.SetFloat("_ClipRadius", clipRadius);
                renderer.SetPropertyBlock(properties);
                return;
            }
            go.transform.localPosition = position + velocity * phase;
            // Quadratic ease-out: at progress .5 the scale is 75% of the way, so from .25 to 1.2
            // gives .9625.
            float eased = Mathf.Lerp(from, to, 1f - Mathf.Pow(1f - progress, 2f));
            go.transform.localScale = aspect * eased;
            if (!billboard) go.transform.localRotation = Quaternion.Euler(0f, spin * phase, 0f);
            Color tint = color;
            // Alpha ramps in over the first .025 s, so phase .0125 gives half alpha, and then
            // decays as (1 - progress)^1.35 to zero at the end of life.
            tint.a *= Mathf.Min(1f, phase / 0.025f) * Mathf.Pow(1f - progress, 1.35f);
            Tint(tint, time * 0.3f);
        }
    }

    internal static class SvenVfx
    {
        /// <summary>
        /// Destroy is deferred and is used while playing; outside play mode DestroyImmediate is
        /// needed instead. Null or already destroyed objects are ignored.
        /// </summary>
        internal static void Dispose(UnityEngine.Object obj)
        {
            if (!obj) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }
        /// <summary>
        /// Creates a child on the parent's render layer with the shared texture material, no
        /// shadows and an optional camera-facing component, then applies the starting tint.
        /// </summary>
        internal static SvenVfxLayer Layer(Transform parent, string name, string texture,
            Color color, Mesh mesh, bool billboard = false)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = SvenEffects.Material(texture);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (billboard) go.AddComponent<SvenVfxBillboard>();
            SvenVfxLayer layer = new SvenVfxLayer { go = go, renderer = renderer, mesh = mesh, color = color, billboard = billboard };
            layer.Tint(color, 0f);
            return layer;
        }

        /// <summary>
        /// Square spanning -1..1, so its local scale equals its half-size. It lies flat in XZ, or
        /// in XY when vertical, which is the orientation billboards use.
        /// </summary>
        internal static Mesh Quad(bool vertical = false)
        {
            Mesh m = new Mesh { name = "Sven source sprite" };
            m.vertices = vertical ? new[] { new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0), new Vector3(1, -1, 0) } :
                new[] { new Vector3(-1, 0, -1), new Vector3(-1, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, -1) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Ring band centred on +Z and spanning the given degrees. It has 97 pairs of vertices
        /// (inner radius inner, outer radius 1) and 96 segments, which gives 194 vertices and 96 *
        /// 6 = 576 indices. U runs along the arc and V from inner to outer edge. For 180 degrees,
        /// the first pair lies at angle -90, on -X.
        /// </summary>
        internal static Mesh Arc(float degrees, float inner)
        {
            Vector3[] v = new Vector3[194]; Vector2[] u = new Vector2[194]; Color[] c = new Color[194];
            int[] tri = new int[576];
            for (int i = 0; i <= 96; i++)
            {
                float p = i / 96f, angle = (p - 0.5f) * degrees * Mathf.Deg2Rad;
                Vector3 d = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                v[2 * i] = d * inner; v[2 * i + 1] = d; u[2 * i] = new Vector2(p, 0); u[2 * i + 1] = new Vector2(p, 1);
                // Partial arcs fade toward both ends through alpha sin(p*pi)^0.65, while full
                // rings stay opaque all the way round.
                float fade = degrees < 359f ? Mathf.Pow(Mathf.Clamp01(Mathf.Sin(p * Mathf.PI)), .65f) : 1f;
                c[2 * i] = c[2 * i + 1] = new Color(1f, 1f, 1f, fade);
                if (i < 96) { int t = i * 6, k = i * 2; tri[t] = k; tri[t + 1] = k + 2; tri[t + 2] = k + 1; tri[t + 3] = k + 1; tri[t + 4] = k + 2; tri[t + 5] = k + 3; }
            }
            Mesh mesh = new Mesh { name = "Sven source rope wave", vertices = v, uv = u, colors = c, triangles = tri };
            mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Positions are local to the new child, and the width rises from 15% to full over the
        /// first 15% of the line, then tapers to zero at the end.
        /// </summary>
        internal static LineRenderer Line(Transform parent, string name, string texture,
            Color color, float width, int points)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = SvenEffects.Material(texture);
            line.useWorldSpace = false; line.positionCount = points; line.widthMultiplier = width;
            line.numCornerVertices = 2;
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, .15f), new Keyframe(.15f, 1f),
                new Keyframe(.7f, .65f), new Keyframe(1f, 0f));
            line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Spreads the line's points from start to end and pushes each one sideways by two sine
        /// terms. The sin envelope is zero at both ends, so endpoints stay fixed. The shape
        /// regenerates 18 times per second, so it jumps rather than flows. count - 1 is a divisor,
        /// so the line needs at least two points.
        /// </summary>
        internal static void Bolt(LineRenderer line, Vector3 start, Vector3 end,
            float time, int seed, float noise)
        {
            int count = line.positionCount;
            Vector3 along = (end - start).normalized;
            Vector3 side = Vector3.Cross(along, Vector3.up);
            // A nearly vertical bolt makes its cross product with up almost zero, so world right
            // serves as the side axis instead.
            if (side.sqrMagnitude < .01f) side = Vector3.right;
            Vector3 up = Vector3.Cross(along, side).normalized;
            int generation = Mathf.FloorToInt(time * 18f);
            for (int i = 0; i < count; i++)
            {
                float p = i / (float)(count - 1);
                float envelope = Mathf.Sin(p * Mathf.PI);
                float a = Mathf.Sin(i * 33.41f + seed * 17.31f + generation * 3.77f);
                float b = Mathf.Sin(i * 19.13f + seed * 7.71f + generation * 4.23f);
                line.SetPosition(i, Vector3.Lerp(start, end, p) +
                    (side * a + up * b) * noise * envelope);
            }
        }
    }

    /// <summary>
    /// Runs in the editor too, so previews face the camera. The rotation is set for each camera
    /// just before it renders, with roll applied around the view axis.
    /// </summary>
    [ExecuteAlways]
    public sealed class SvenVfxBillboard : MonoBehaviour
    {
        internal float roll;
        void OnWillRenderObject()
        {
            if (Camera.current) transform.rotation =
                Camera.current.transform.rotation * Quaternion.Euler(0f, 0f, roll);
        }
    }

    /// <summary>
    /// The execution order of 200 makes LateUpdate run after default-order scripts, so following
    /// uses the body's position for this frame.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class SvenTransientEffect : MonoBehaviour
    {
        internal SvenEffect kind;
        internal float scale = 1f;
        internal bool immortal;
        internal CharacterBody follow;
        internal bool spinStrength;
        internal float groundOffset = -1f;
        private readonly List<SvenVfxLayer> layers = new List<SvenVfxLayer>();
        private readonly List<LineRenderer> bolts = new List<LineRenderer>();
        private Light flash;
        private SvenCleaveVisual cleaveVisual;
        private SvenSpinVisual spinVisual;
        private SvenHammerBurst hammerBurst;
        /// <summary>
        /// age is the seconds since spawn; duration is the longest layer end time or the lifetime
        /// of the delegated component.
        /// </summary>
        private float age, duration;
        private bool initialized, preview;

        void Start() => Initialize();

        /// <summary>
        /// Each layer gets its own new mesh, an arc when arc &gt; 0 and otherwise a quad that is
        /// vertical for billboards, and OnDestroy frees it. The effect's duration grows to cover
        /// delay + life.
        /// </summary>
        private SvenVfxLayer Add(string name, string texture, Color color, float life,
            float from, float to, float y = 0f, float delay = 0f, float arc = 0f,
            float inner = .85f, bool billboard = false)
        {
            SvenVfxLayer layer = SvenVfx.Layer(transform, name, texture, color,
                arc > 0f ? SvenVfx.Arc(arc, inner) : SvenVfx.Quad(billboard), billboard);
            layer.life = life; layer.delay = delay; layer.from = from; layer.to = to;
            layer.spin = 0f; layer.position = new Vector3(0, y, 0); layers.Add(layer);
            duration = Mathf.Max(duration, delay + life); return layer;
        }

        private void AddSourceCast(string texture, string name)
        {
            // Building the material first makes a missing atlas throw before any layer object
            // exists.
            SvenEffects.Material(texture);
            // .8 s matches the 24 atlas frames at 30 frames per second.
            SvenVfxLayer cast = Add(name, texture, Color.white, .8f, 4f, 4f, groundOffset, 0f, 0f, .85f, false);
            cast.sourceAtlas = true;
        }
        /// <summary>
        /// 30 frames per second, clamped to the 24 frames, so .5 s gives frame 15 and anything past
        /// .8 s holds the last frame.
        /// </summary>
        public static int SourceAtlasFrame(float seconds) =>
            Mathf.Clamp(Mathf.FloorToInt(seconds * 30f), 0, 23);
        public static Vector4 SourceAtlasUV(float seconds)
        {
            int frame = SourceAtlasFrame(seconds);
            // 6 columns by 4 rows with frame 0 at top left. Frame 15 is column 3, row 2, giving
            // offset (.5, .25).
            return new Vector4(1f / 6f, .25f, frame % 6 / 6f, (3 - frame / 6) / 4f);
        }

        private void Initialize()
        {
            // Runs once; Start, Preview and Sample all come through here.
            if (initialized) return; initialized = true;
            // Only Bkb and Blink scale their ground spread, with magnitude clamped to .25..2, so
            // -3 becomes 2. Height is never scaled.
            float clampedScale = kind == SvenEffect.Bkb || kind == SvenEffect.Blink ?
                Mathf.Clamp(Mathf.Abs(scale), .25f, 2f) : 1f;
            transform.localScale = new Vector3(clampedScale, 1f, clampedScale);
            Color ivory = SvenEffects.Ivory;
            if (kind == SvenEffect.Slash || kind == SvenEffect.StrengthSlash)
            {
                bool strength = kind == SvenEffect.StrengthSlash;
                cleaveVisual = gameObject.AddComponent<SvenCleaveVisual>();
                cleaveVisual.Initialize(false, strength, immortal, scale);
                duration = SvenCleaveVisual.Lifetime;
            }
            else if (kind == SvenEffect.Momentum)
            {
                spinVisual = gameObject.AddComponent<SvenSpinVisual>();
                spinVisual.Initialize(spinStrength);
                duration = SvenSpinVisual.Lifetime;
            }
            else if (kind == SvenEffect.HammerImpact)
            {
                hammerBurst = gameObject.AddComponent<SvenHammerBurst>();
                hammerBurst.Initialize();
                duration = SvenHammerBurst.Lifetime;
            }
            else if (kind == SvenEffect.Warcry)
            {
                AddSourceCast("SvenSourceWarcryCast", "Warcry original-resource cast atlas");
                Add("Warcry chest flare", "aircraft_blue", new Color(1f, .75f, .35f, .08f),
                    .45f, .25f, 1.2f, .15f, 0f, 0f, .8f, true);
                // The Collector skin's warcry adds six lightning lines of nine points, which
                // Sample animates.
                if (immortal) for (int b = 0; b < 6; b++)
                    bolts.Add(SvenVfx.Line(transform, "TI5 Warcry lightning " + b,
                        "ribbon_electric2", ivory, .045f, 9));
            }
            else if (kind == SvenEffect.StrengthCast)
            {
                AddSourceCast("SvenSourceStrengthCast", "Strength original-resource cast atlas");
                Add("Strength body flare", "aircraft_blue", new Color(1f, .13f, .035f, .12f), .6f, .25f,
                    1.2f, .1f, 0f, 0f, .8f, true).aspect = new Vector3(0.85f, 1.25f, 1f);
            }
            else if (kind == SvenEffect.Bkb)
            {
                Add("Avatar rising flare", "yellowflare2", new Color(1f, .8f, .24f, .32f),
                    .55f, .2f, 2.2f, 0f, 0f, 0f, .8f, true);
                Sparks(new Color(1f, .88f, .35f, .7f), 18, .8f, 1.4f, groundOffset, true);
            }
            else if (kind == SvenEffect.Blink)
            {
                Add("Blink void flare", "particle_glow_irregular1", new Color(.4f, .25f, 1f, .6f),
                    .35f, .7f, 2.3f, 0f, 0f, 0f, .8f, true);
                Sparks(new Color(.5f, .45f, 1f, .8f), 12, .45f, 3f, 0f, true);
            }
            // Every kind gets a short flash light, with a longer range for hammer impacts.
            flash = gameObject.AddComponent<Light>();
            flash.color = kind == SvenEffect.StrengthCast ? SvenEffects.Red : ivory;
            flash.range = kind == SvenEffect.HammerImpact ? 8f : 5f;
            flash.shadows = LightShadows.None;
            // Sampling at zero sets each layer's visibility and the flash before the first frame
            // renders.
            Sample(0f);
        }

        /// <summary>
        /// Sparks are spaced by the golden angle (2.399963 rad) for an even spread. Life (65-100%),
        /// start size, delay and speed (50-100%) vary by i modulo 5, 3, 4 and 7, so i = 5 lives 65%
        /// of life, starts at size .063 and waits .02 s.
        /// </summary>
        private void Sparks(Color color, int count, float life, float speed, float y, bool rising)
        {
            for (int i = 0; i < count; i++)
            {
                float angle = i * 2.399963f;
                SvenVfxLayer spark = Add("Source spark " + i, "spark_glow_01", color,
                    life * (.65f + .35f * (i % 5) / 4f), .035f + .014f * (i % 3), .01f,
                    y, .02f * (i % 4), 0f, .8f, true);
                spark.velocity = new Vector3(Mathf.Cos(angle), rising ? 1.4f + (i % 3) * .4f :
                    .1f + (i % 4) * .12f, Mathf.Sin(angle)) * speed * (.5f + .5f * (i % 7) / 6f);
            }
        }

        /// <summary>
        /// Tool entry point. It sets the fields, marks the effect as preview so LateUpdate neither
        /// advances nor destroys it, and shows the given time. Kind is read only on the first call,
        /// because Initialize runs once.
        /// </summary>
        public void Preview(int effect, bool isImmortal, float effectScale, float seconds)
        {
            kind = (SvenEffect)effect; immortal = isImmortal; scale = effectScale;
            preview = true; Initialize(); Sample(seconds);
        }
        public void Sample(float seconds)
        {
            // An uninitialised effect is built and shown at zero time, and the requested time is
            // not applied on that call.
            if (!initialized) { Initialize(); return; }
            foreach (SvenVfxLayer layer in layers) layer.Sample(seconds);
            if (cleaveVisual) cleaveVisual.Sample(seconds);
            if (hammerBurst) hammerBurst.Sample(seconds);
            if (spinVisual) spinVisual.Sample(seconds);
            // Each bolt is shown for .5 s on Warcry (.35 otherwise) while its alpha falls
            // linearly. Its end sits on a golden-angle circle at heights .15, .65 or 1.15, and
            // later indices branch from point 4 of bolt i - 7.
            for (int i = 0; i < bolts.Count; i++)
            {
                LineRenderer line = bolts[i];
                float active = kind == SvenEffect.Warcry ? .5f : .35f;
                line.enabled = seconds < active;
                float angle = i * 2.399963f;
                float radius = kind == SvenEffect.Warcry ? 3.8f : 6.56f;
                Vector3 end = new Vector3(Mathf.Cos(angle) * radius, .15f + (i % 3) * .5f,
                    Mathf.Sin(angle) * radius);
                Vector3 start = i >= 7 ? bolts[i - 7].GetPosition(4) : Vector3.zero;
                if (i >= 7) end = start + end * .45f;
                SvenVfx.Bolt(line, start, end, seconds, i, .3f);
                Color c = SvenEffects.Ivory; c.a = .7f * Mathf.Clamp01(1f - seconds / active);
                line.startColor = line.endColor = c;
            }
            // The flash falls linearly from intensity 1.8 to zero over .16 s.
            if (flash) flash.intensity = 1.8f * Mathf.Clamp01(1f - seconds / .16f);
        }
        void LateUpdate()
        {
            if (preview) return;
            // Following keeps the effect on the body's core as it moves.
            if (follow) transform.position = follow.corePosition;
            age += Time.deltaTime; Sample(age);
            // The object destroys itself once age passes the longest part's duration.
            if (age > duration) Destroy(gameObject);
        }
        /// <summary>
        /// Only the per-layer meshes are freed; the materials are shared and stay in the cache.
        /// </summary>
        void OnDestroy() { foreach (SvenVfxLayer layer in layers) SvenVfx.Dispose(layer.mesh); }
        internal static Mesh ArcMesh(float degrees, float inner) => SvenVfx.Arc(degrees, inner);
    }

    /// <summary>
    /// Carries one effect to clients; Serialize and Deserialize must keep the same field order:
    /// kind byte, owner id, origin, direction, scale.
    /// </summary>
    public sealed class SvenEffectMessage : INetMessage, ISerializableObject
    {
        private SvenEffect kind;
        private NetworkInstanceId owner;
        private Vector3 origin, direction;
        private float scale;
        /// <summary>
        /// An empty instance lets the networking layer create the message before Deserialize fills
        /// it.
        /// </summary>
        public SvenEffectMessage() { }
        internal SvenEffectMessage(SvenEffect k, NetworkInstanceId o, Vector3 p, Vector3 d, float s)
        { kind = k; owner = o; origin = p; direction = d; scale = s; }
        public void Serialize(NetworkWriter w) { w.Write((byte)kind); w.Write(owner); w.Write(origin); w.Write(direction); w.Write(scale); }
        public void Deserialize(NetworkReader r) { kind = (SvenEffect)r.ReadByte(); owner = r.ReadNetworkId(); origin = r.ReadVector3(); direction = r.ReadVector3(); scale = r.ReadSingle(); }
        public void OnReceived()
        {
            // The server already played the effect inside Broadcast, so a host skips it here
            // instead of playing it twice.
            if (NetworkServer.active) return;
            // An owner that is unknown on this client resolves to no body, and the effect plays
            // without one.
            GameObject source = ClientScene.FindLocalObject(owner);
            SvenEffects.Local(kind, source ? source.GetComponent<CharacterBody>() : null, origin, direction, scale);
        }
    }
    /// <summary>
    /// Draws three rings that expand and sweep backwards along a direction. Each is a five-row
    /// glowing ribbon plus a three-row electric edge, written point by point into two
    /// SvenSpatialMesh instances and uploaded every sample. Rows use 65 points (0..64) so each ring
    /// closes on itself.
    /// </summary>
    internal sealed class SvenFlightVisual
    {
        private const int Waves = 3, Steps = 64;
        private readonly Transform root;
        private readonly SvenSpatialMesh waves, electric;
        internal SvenFlightVisual(Transform parent)
        {
            root = parent;
            waves = new SvenSpatialMesh(parent, "Flight expanding pressure waves",
                "beam_plasma_04", Waves, Steps, 5);
            electric = new SvenSpatialMesh(parent, "Flight pressure wave electric edges",
                "ribbon_electric2", Waves, Steps, 3);
        }
        /// <summary>
        /// Rebuilds every point for the given time. The frame is built from direction; the wave
        /// phases are offset by thirds and cycle 2.5 times per second, so each ring lasts .4 s. At
        /// phase .5, radius is .77 * scale, the ring sits -.675 * scale along forward, and opacity
        /// peaks at .72.
        /// </summary>
        internal void Sample(Vector3 center, Vector3 direction, float scale, float seconds)
        {
            Vector3 forward = direction.sqrMagnitude > .0001f ? direction.normalized : Vector3.forward;
            // Near-vertical directions would make the cross product with up degenerate, so world
            // right becomes the reference axis.
            Vector3 anchor = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > .92f ?
                Vector3.right : Vector3.up;
            Vector3 side = Vector3.Cross(anchor, forward).normalized;
            Vector3 up = Vector3.Cross(forward, side).normalized;
            for (int wave = 0; wave < Waves; wave++)
            {
                float phase = Mathf.Repeat(seconds * 2.5f + wave / 3f, 1f);
                float radius = Mathf.Lerp(.42f, 1.12f, phase) * scale;
                float signedForward = Mathf.Lerp(.45f, -1.8f, phase) * scale;
                float opacity = Mathf.Sin(phase * Mathf.PI) * .72f;
                for (int step = 0; step <= Steps; step++)
                {
                    float angle = step / (float)Steps * Mathf.PI * 2f;
                    Vector3 circle = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    float wobble = (Mathf.Sin(angle * 7f + seconds * 12f + wave) * .022f +
                        Mathf.Sin(angle * 11f - seconds * 8f) * .013f) * scale;
                    for (int row = 0; row < 5; row++)
                    {
                        // Rows spread the ribbon across the ring; sin(p*pi) fades its edges, and
                        // the forward terms tilt and bow it into a curved band.
                        float p = row / 4f, ribbon = Mathf.Sin(p * Mathf.PI);
                        float localRadius = radius + (p - .5f) * .24f * scale + wobble;
                        float localForward = signedForward - (p - .5f) * .32f * scale -
                            (p - .5f) * (p - .5f) * .30f * scale;
                        Vector3 point = center + circle * localRadius + forward * localForward;
                        // Colour channels above 1 make the ribbon glow brighter than white.
                        Color color = new Color(1.6f, 1.3f, .64f, opacity * ribbon * .7f);
                        // Points are stored relative to root, the parent the meshes were created
                        // under.
                        waves.Set(wave, step, row, root.InverseTransformPoint(point), color);
                    }
                    // Of the three edge rows, only the middle one is visible; the outer two have
                    // zero alpha.
                    for (int ray = 0; ray < 3; ray++)
                    {
                        float p = ray / 2f;
                        Vector3 point = center + circle * (radius + wobble + (p - .5f) * .09f * scale) +
                            forward * (signedForward + (p - .5f) * .055f * scale);
                        electric.Set(wave, step, ray, root.InverseTransformPoint(point),
                            new Color(1.7f, 1.6f, 1f, opacity * (ray == 1 ? .7f : 0f)));
                    }
                }
            }
            // Uploading after all three waves are filled sends each mesh once per sample.
            waves.Upload(); electric.Upload();
        }
        internal void Dispose() { waves.Dispose(); electric.Dispose(); }
    }
}
