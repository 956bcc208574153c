/*
 * Drives the hammer projectile ghost's in-flight look. On first use it spawns the spinning model,
 * three tails, glow quads, a SvenHammerWake, flickering electrical sprites, four line-renderer
 * arcs and a light. Update then feeds accumulated age into Sample every frame. Sample initializes
 * on demand, so it works before Start. When the parent projectile is destroyed, Release detaches
 * the tails so they fade out; OnDestroy calls Release too and frees the quad meshes.
 */
using RoR2.Projectile;
using SvenMod.Modules;
using UnityEngine;

namespace SvenMod
{
    public sealed class SvenHammerVisual : MonoBehaviour
    {
        private const float VisualScale = 2.1f;
        private const float ModelScale = 2.793f;

        private SvenHammerWake wake;
        private Transform model;
        private Quaternion modelRotation;
        private float age;
        private bool initialized, released;

        private SvenVfxLayer core, halo;
        private SvenVfxLayer[] sourceArcs;
        private LineRenderer[] arcs;
        private TrailRenderer[] trails;
        private Light glow;

        private void Start()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Prevents a second build when Sample ran before Start.
            if (initialized)
            {
                return;
            }

            initialized = true;

            var modelPrefab = SvenAssets.Load<GameObject>("SvenHammerModel");

            if (modelPrefab)
            {
                model = Instantiate(modelPrefab, transform, false).transform;
                model.localScale = Vector3.one * ModelScale;
                // The offset is given in model units and scaled with the model.
                model.localPosition = new Vector3(0.010902f, 0.018556f, 0.19522f) * ModelScale;

                foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                {
                    var materials = renderer.sharedMaterials;

                    for (var index = 0; index < materials.Length; index++)
                    {
                        // Each material is converted, and the array is then assigned back to apply
                        // the change.
                        materials[index] = Materials.ConvertDefaultShaderToHopoo(materials[index]);
                    }

                    renderer.sharedMaterials = materials;
                }
            }

            // Sample applies its spin on top of this base rotation, which is identity when no
            // model loaded.
            modelRotation = model ? model.localRotation : Quaternion.identity;

            trails = new TrailRenderer[3];

            for (var index = 0; index < trails.Length; index++)
            {
                var trailObject = new GameObject("Storm Bolt source tail " + index);
                trailObject.transform.SetParent(transform, false);
                // The three tails sit side by side .11 × 2.1 ≈ .23 apart, about .53 behind the
                // centre; the first gets the gold colour, the larger width and the beam texture.
                trailObject.transform.localPosition = new Vector3((index - 1) * 0.11f, 0f, -0.25f) * VisualScale;
                trails[index] = SvenEffects.AddTrail(trailObject, index == 0 ? new Color(1.5f, 1.15f, 0.3f) : SvenEffects.Ivory, (index == 0 ? 0.55f : 0.14f) * VisualScale, index == 0 ? 0.32f : 0.28f, index == 0 ? "beam_generic_2" : "ribbon_electric2");
            }

            core = SvenVfx.Layer(transform, "Hammer ivory core", "particle_glow_05", new Color(1.5f, 1.45f, 1.1f, .42f), SvenVfx.Quad(true), true);
            halo = SvenVfx.Layer(transform, "Hammer soft corona", "particle_glow_05", new Color(1.6f, 1.25f, .3f, .38f), SvenVfx.Quad(true), true);
            halo.go.transform.localPosition = Vector3.back * 1.5f;

            wake = gameObject.AddComponent<SvenHammerWake>();
            wake.Initialize();

            sourceArcs = new SvenVfxLayer[4];
            for (var index = 0; index < sourceArcs.Length; index++)
            {
                sourceArcs[index] = SvenVfx.Layer(transform, "Source electrical flash " + index, "electrical_arc_white_seq" + index, new Color(2.94f, 2.89f, 2.2f, .5f), SvenVfx.Quad(true), true);
            }

            arcs = new LineRenderer[4];

            for (var index = 0; index < arcs.Length; index++)
            {
                arcs[index] = SvenVfx.Line(transform, "Hammer electrical cage " + index, "ribbon_electric2", new Color(1.0f, 0.92f, 0.62f, .7f), 0.035f * VisualScale, 11);
            }

            glow = gameObject.AddComponent<Light>();
            glow.color = SvenEffects.Ivory;
            glow.range = 6.3f;
            glow.intensity = 0.8f;

            var controller = GetComponent<ProjectileGhostController>();

            if (controller)
            {
                // Release runs when the parent projectile is destroyed.
                controller.ParentProjectileDestroyedEvent.AddListener(Release);
            }

            Sample(0f);
        }

        public void Sample(float seconds)
        {
            if (!initialized)
            {
                Initialize();
            }

            if (model)
            {
                // 540° a second, 1.5 turns, about local forward.
                model.localRotation = modelRotation * Quaternion.AngleAxis(seconds * 540f, Vector3.forward);
            }

            wake.Sample(seconds);
            core.go.transform.localScale = Vector3.one * (0.52f + 0.025f * Mathf.Sin(seconds * 29f)) * VisualScale;
            halo.go.transform.localScale = Vector3.one * 4.2f;

            // Advances every 12.5 ms, 80 steps a second.
            var step = Mathf.FloorToInt(seconds / 0.0125f);

            for (var index = 0; index < sourceArcs.Length; index++)
            {
                // Exactly two neighbouring sprites show per step; at step 5 those are indices 1
                // and 2.
                sourceArcs[index].go.SetActive(index == step % 4 || index == (step + 1) % 4);
                var angle = index * 2.3999631f + step * 0.7f;
                sourceArcs[index].go.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.32f, Mathf.Sin(angle) * 0.32f, -0.2f) * VisualScale;
                // Scale cycles through .7, .77 and .84 times VisualScale.
                sourceArcs[index].go.transform.localScale = Vector3.one * (0.7f + 0.07f * (step % 3)) * VisualScale;
                // The roll is in degrees and follows the sprite's angle around the ring.
                sourceArcs[index].go.GetComponent<SvenVfxBillboard>().roll = angle * Mathf.Rad2Deg;
            }

            for (var index = 0; index < arcs.Length; index++)
            {
                // Four arcs 90° apart, rotating at 4 rad/s.
                var angle = index * Mathf.PI * .5f + seconds * 4f;
                var base0 = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                for (var step2 = 0; step2 < arcs[index].positionCount; step2++)
                {
                    var t = step2 / (float)(arcs[index].positionCount - 1);
                    // The jitter pattern changes 24 times a second.
                    var wobble = Mathf.Sin(step2 * 17.3f + index * 9f + Mathf.Floor(seconds * 24f) * 3.7f) * .055f;
                    // Each arc runs from 1.6 behind to .65 ahead and bows out to about .52 at its
                    // middle; sin(tπ) pins both ends to the axis.
                    arcs[index].SetPosition(step2, (Vector3.Lerp(Vector3.back * 1.6f, Vector3.forward * .65f, t) + base0 * (.52f + wobble * 2f) * Mathf.Sin(t * Mathf.PI)) * VisualScale);
                }
            }
        }

        private void Update()
        {
            age += Time.deltaTime;
            Sample(age);
        }

        /// <summary>
        /// Runs at most once, whether called by the projectile event or by OnDestroy.
        /// </summary>
        private void Release()
        {
            if (released)
                return;
            released = true;
            if (trails != null)
                foreach (var trail in trails)
                    if (trail)
                    {
                        // Outside play mode the tail objects are disposed at once rather than left
                        // to fade.
                        if (!Application.isPlaying)
                            SvenVfx.Dispose(trail.gameObject);
                        else
                        {
                            // Detached in world space so the tail stays in place; it stops
                            // emitting and is destroyed 50 ms after its last segment's trail time
                            // has run out.
                            trail.transform.SetParent(null, true);
                            trail.emitting = false;
                            Destroy(trail.gameObject, trail.time + 0.05f);
                        }
                    }
        }

        private void OnDestroy()
        {
            Release();
            if (core != null) SvenVfx.Dispose(core.mesh);
            if (halo != null) SvenVfx.Dispose(halo.mesh);
            if (sourceArcs != null) foreach (var source in sourceArcs) SvenVfx.Dispose(source.mesh);
        }
    }
}
