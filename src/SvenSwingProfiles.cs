/*
 * Picks a cut axis for a swing from a fixed table, and draws a sword ribbon from sampled blade
 * positions. SvenSwordTrail opens a capture window through Schedule, ScheduleAt or Begin. Once it
 * is initialized, LateUpdate records wrist and tip positions while inside that window, prunes old
 * samples, and rebuilds a strip mesh on every frame.
 */
using UnityEngine;
namespace SvenMod
{
    internal static class SvenSwingProfiles
    {
        internal static Vector3 Axis(bool heavy, bool immortal, bool strength, float swing)
        {
            // Profile 3 is heavy, 0 is a near-zero swing, 1 is positive and 2 is negative;
            // immortal adds 8 and strength adds 4. Example: immortal, no strength and swing -0.5
            // gives 8 + 2 = 10.
            int profile = heavy ? 3 : Mathf.Abs(swing) < .01f ? 0 : swing > 0f ? 1 : 2;
            return axes[(immortal ? 8 : 0) + (strength ? 4 : 0) + profile];
        }
        /// <summary>
        /// Every entry lies in the xy plane, and each heavy slot holds (0,-1,0).
        /// </summary>
        private static readonly Vector3[] axes =
        {
            new Vector3(-.002541f, -.999997f, 0f), new Vector3(-.995112f, .098749f, 0f),
            new Vector3(.969818f, .243831f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(-.002541f, -.999997f, 0f), new Vector3(-.995112f, .098749f, 0f),
            new Vector3(.969818f, .243831f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(.010609f, -.999944f, 0f), new Vector3(-.992252f, .124242f, 0f),
            new Vector3(.958998f, .283413f, 0f), new Vector3(0f, -1f, 0f),
            new Vector3(.016001f, -.999872f, 0f), new Vector3(-.993306f, .115509f, 0f),
            new Vector3(.968358f, .249567f, 0f), new Vector3(0f, -1f, 0f)
        };
    }
    /// <summary>
    /// Order 100 runs this LateUpdate after scripts left at the default order.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class SvenSwordTrail : MonoBehaviour
    {
        private Transform wrist, tip; private Vector3 tipOffset; private Mesh mesh; private GameObject visual; private MeshRenderer renderer;
        private struct BladeSample { internal Vector3 start, end; internal float time; }
        private readonly System.Collections.Generic.List<BladeSample> samples = new System.Collections.Generic.List<BladeSample>();
        private float from, until; private Color color; private bool initialized;
        private void Initialize(bool strength, bool immortal)
        {
            // The first successful call fixes the bones and tip offset, so a later call with a
            // different immortal flag keeps them. While a bone is missing, every call searches
            // again.
            if (!initialized)
            {
                Transform[] all = GetComponentsInChildren<Transform>(true);
                wrist = System.Linq.Enumerable.FirstOrDefault(all, t => t.name == "wrist_L");
                tip = System.Linq.Enumerable.FirstOrDefault(all, t => t.name == (immortal ? "sven_ti7_blade_tip" : "sword_1"));
                tipOffset = immortal ? new Vector3(-.447167f, .167242f, -.000034f) : new Vector3(1.662024f, -.218142f, -.243191f);
                if (!wrist || !tip) return;
                visual = new GameObject("Sven source sword ribbon"); visual.layer = gameObject.layer; visual.transform.SetParent(transform, false);
                mesh = new Mesh { name = "Sven sampled blade" }; mesh.MarkDynamic(); visual.AddComponent<MeshFilter>().sharedMesh = mesh;
                renderer = visual.AddComponent<MeshRenderer>(); renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                initialized = true;
            }
            // Material and colour refresh on every call, so each new window uses the current
            // flags.
            renderer.sharedMaterial = SvenEffects.Material(immortal ? "beam_hotblue2" : "particle_beam_generic");
            color = strength ? new Color(1f, .15f, .035f) : immortal ? new Color(.25f, .65f, 1f) : new Color(.85f, .8f, .64f);
            visual.SetActive(true);
        }
        public void Schedule(float delay, float duration, bool strength, bool immortal) { ScheduleAt(Time.time, delay, duration, strength, immortal); }
        /// <summary>
        /// Drops old samples and opens a window that starts after the delay and lasts at least 0.05
        /// seconds.
        /// </summary>
        internal void ScheduleAt(float now, float delay, float duration, bool strength, bool immortal)
        { Initialize(strength, immortal); samples.Clear(); from = now + Mathf.Max(0f, delay); until = from + Mathf.Max(.05f, duration); }
        internal void StopCapture() { until = float.NegativeInfinity; }
        /// <summary>
        /// Keeps the window open for at least 0.12 seconds from now. A window that has already
        /// closed restarts at the current time.
        /// </summary>
        public void Begin(bool strength, bool immortal)
        { Initialize(strength, immortal); if (Time.time > until) from = Time.time; until = Mathf.Max(until, Time.time + .12f); }
        /// <summary>
        /// Outside the window it still runs Sample without emitting, so old points fade and expire.
        /// </summary>
        private void LateUpdate() { if (!initialized) return; Sample(Time.time, Time.time >= from && Time.time <= until); }
        public void Sample(float now, bool emit)
        {
            if (!initialized || !wrist || !tip) return;
            if (emit)
            {
                BladeSample sample = new BladeSample { start = wrist.position, end = tip.TransformPoint(tipOffset), time = now };
                // A wrist jump of over 5 units restarts the trail instead of bridging the gap.
                if (samples.Count > 0 && (sample.start - samples[samples.Count - 1].start).sqrMagnitude > 25f) samples.Clear();
                if (samples.Count > 0) {
                    BladeSample prev = samples[samples.Count - 1]; float length = Vector3.Distance(prev.end, sample.end);
                    // Adds one interpolated sample per 0.18 units of tip travel, up to 6. A 0.5
                    // move inserts 2, placed at the thirds.
                    int inserted = Mathf.Min(6, Mathf.FloorToInt(length / .18f));
                    for (int i = 1; i <= inserted; i++) { float t = i / (float)(inserted + 1); samples.Add(new BladeSample { start = Vector3.Lerp(prev.start, sample.start, t), end = Vector3.Lerp(prev.end, sample.end, t), time = Mathf.Lerp(prev.time, now, t) }); }
                }
                samples.Add(sample);
            }
            // Keeps only samples younger than 0.18 seconds, and at most the newest 32.
            samples.RemoveAll(s => now - s.time > .18f); while (samples.Count > 32) samples.RemoveAt(0);
            if (samples.Count < 2) { mesh.Clear(); return; }
            Vector3[] vertices = new Vector3[samples.Count * 5]; Vector2[] uvs = new Vector2[vertices.Length]; Color[] colors = new Color[vertices.Length];
            int[] triangles = new int[(samples.Count - 1) * 4 * 6];
            // Alpha reaches zero at 0.15 seconds (exponent 1.7), so samples aged 0.15 to 0.18
            // seconds are kept but invisible.
            for (int s = 0; s < samples.Count; s++) { BladeSample sample = samples[s]; float fade = Mathf.Pow(Mathf.Clamp01(1f - (now - sample.time) / .15f), 1.7f);
                for (int rib = 0; rib < 5; rib++) {
                    // The five ribs span 38% to 100% of the wrist-to-tip line. They are converted
                    // into the ribbon's local space because the mesh is drawn there.
                    int vertex = s * 5 + rib; float t = rib / 4f; vertices[vertex] = visual.transform.InverseTransformPoint(Vector3.Lerp(sample.start, sample.end, .38f + .62f * t));
                    // sin(πt) makes both ribbon edges transparent, with a peak alpha of 0.65 on
                    // the middle rib.
                    uvs[vertex] = new Vector2(s / (float)(samples.Count - 1), t); Color c = color; c.a = fade * Mathf.Clamp01(Mathf.Sin(t * Mathf.PI)) * .65f; colors[vertex] = c;
                    // Each pair of neighbouring samples forms four quads of two triangles each,
                    // joining rib vertices to the vertices five indices ahead.
                    if (s < samples.Count - 1 && rib < 4) { int i = (s * 4 + rib) * 6; triangles[i] = vertex; triangles[i + 1] = vertex + 5; triangles[i + 2] = vertex + 1; triangles[i + 3] = vertex + 1; triangles[i + 4] = vertex + 5; triangles[i + 5] = vertex + 6; }
                }
            }
            mesh.Clear(); mesh.vertices = vertices; mesh.uv = uvs; mesh.colors = colors; mesh.triangles = triangles; mesh.RecalculateBounds();
        }
        /// <summary>
        /// until becomes negative infinity, so the next Begin restarts the window from the current
        /// time.
        /// </summary>
        private void OnDisable() { StopCapture(); samples.Clear(); if (mesh) mesh.Clear(); if (visual) visual.SetActive(false); }
        private void OnDestroy() { SvenVfx.Dispose(visual); SvenVfx.Dispose(mesh); }
    }
}
