/*
 * Procedural cleave effect whose meshes are rewritten from scratch for any given time. Initialize
 * builds four crest tubes, four sheets of streak ribbons and, with strength, two golden tip
 * sprites and a cloned hot-core material. Heavy strikes also get a rear crescent. Sample(time)
 * sets every vertex position and colour. A point at fan fraction u lags by SweepDelay × u, so the
 * crest sweeps across the fan, and its radius grows from 12% to 100% through Travel. OnDestroy
 * disposes the meshes and the cloned material.
 */
using RoR2;
using UnityEngine;
namespace SvenMod
{
    internal sealed class SvenCleaveVisual : MonoBehaviour
    {
        /// <summary>
        /// SectorLifetime bounds each point's fade, and Lifetime bounds the whole effect. The last
        /// point (u = 1) reaches age 0.55 at time 0.7, inside Lifetime 0.8.
        /// </summary>
        internal const float SectorLifetime = 0.55f, SweepDelay = 0.15f, Lifetime = 0.8f;
        /// <summary>
        /// Steps 80 gives 81 rows along the fan. Across samples 9 points around each tube. 12
        /// streaks per sheet over 4 sheets make 48 streaks, the divisor used for spawn.
        /// </summary>
        const int Steps = 80, Across = 9, StreakSteps = 7, StreaksPerSheet = 12;
        SvenSpatialMesh[] crests, streaks;
        float radius, degrees, transverseScale;
        Vector3 cutAxis, planeNormal;
        bool empowered, heavy;
        Material hotCoreMaterial;
        SvenVfxLayer[] tips;
        SvenRearCleaveVisual rear;

        internal void Initialize(bool heavyStrike, bool strength, bool immortal, float mirror)
        {
            heavy = heavyStrike;
            empowered = strength;
            // Radius, angle, cut axis and transverse scale come from the same balance and geometry
            // helpers as the hit test.
            radius = SvenBalance.SweepRadius(heavy);
            degrees = SvenBalance.SweepAngle(heavy);
            cutAxis = SvenSwingProfiles.Axis(heavy, immortal, strength, mirror);
            // Anisotropic cut dimension → plane of the axe along its own path.
            planeNormal = Vector3.Cross(Vector3.forward, cutAxis).normalized;
            transverseScale = SvenSweepGeometry.TransverseScale(heavy, cutAxis);
            crests = new SvenSpatialMesh[]
            {
                new(transform, "Cleave plasma volume", strength ? "beam_plasma_05" : "beam_plasma_06", 1, Steps, Across),
                new(transform, "Cleave hot curved blade", strength ? "beam_hotwhite" : "beam_hotblue", 1, Steps, Across),
                new(transform, "Cleave electric edge", strength ? "beam_jagged_01" : "ribbon_electric2", 1, Steps, Across),
                new(transform, "Cleave swept residual", "beam_plasma_06", 1, Steps, Across)
            };
            if (strength)
            {
                // A separate plasma core instance gets OneMinus writes, leaving the base white-hot mesh untouched.
                MeshRenderer renderer = crests[1].gameObject.GetComponent<MeshRenderer>();
                // The clone is disposed in OnDestroy.
                hotCoreMaterial = new(renderer.sharedMaterial);
                hotCoreMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                renderer.sharedMaterial = hotCoreMaterial;
                // One compact brilliant mouth at each visible fan end reads as a pair of blades.
                tips = new SvenVfxLayer[2];
                for (int i = 0; i < 2; i++)
                {
                    tips[i] = SvenVfx.Layer(transform, "Cleave golden blade tip " + i,
                        "particle_glow_05", new Color(2.5f, 1.7f, 0.18f, 0.7f), SvenVfx.Quad(true), true);
                    tips[i].life = SectorLifetime;
                    // Each tip grows from 1.8% to 7.5% of the sweep radius over SectorLifetime.
                    tips[i].from = radius * 0.018f;
                    tips[i].to = radius * 0.075f;
                }
            }
            streaks = new SvenSpatialMesh[4];
            for (int layer = 0; layer < 4; layer++)
            {
                // Each sheet holds 24 strips (12 streaks × 2 sides), each 8 rows long and 3
                // ribbons wide.
                streaks[layer] = new(transform, "Cleave inward source trails " + layer,
                    "electrical_arc2_seq" + layer, StreaksPerSheet * 2, StreakSteps, 3);
            }
            if (heavy)
            {
                rear = gameObject.AddComponent<SvenRearCleaveVisual>();
                rear.Initialize();
            }
            // Posing at time 0 right away gives the effect valid geometry before the first
            // external Sample.
            Sample(0f);
        }

        /// <summary>
        /// Position(t) = 1 − e^(−11.65t), since 1.35 × 8.63046 ≈ 11.65. Dividing by 1 − e^−3.02 ≈
        /// 0.951 means the clamp reaches 1 at t ≈ 0.26 s. At t = 0.1 the result is about 0.72, and
        /// negative t gives 0.
        /// </summary>
        internal static float Travel(float seconds)
        {
            // Exponential ease-out of the crest, normalised so the full span is reached early.
            const float slow = 1.35f, rate = 8.63046f;
            static float Position(float t) =>
                1f - Mathf.Exp(-Mathf.Max(0, t) * slow * rate);
            return Mathf.Clamp01(Position(seconds) / (1f - Mathf.Exp(-3.0206609f)));
        }
        /// <summary>
        /// At time 0.1, the far end (u = 1) has age −0.05, so it has not appeared yet.
        /// </summary>
        internal static float SectorAge(float seconds, float u) => seconds - SweepDelay * u;
        float Age(float time, float u) => SectorAge(time, u);
        /// <summary>
        /// Fades in over the first 0.025 s and out over the last 0.28 s before SectorLifetime. Age
        /// 0.4 gives (0.55 − 0.4) / 0.28 ≈ 0.54, and negative age gives 0.
        /// </summary>
        static float Opacity(float age) =>
            Mathf.Clamp01(age / 0.025f) * Mathf.Clamp01((SectorLifetime - age) / 0.28f);

        /// <summary>
        /// HDR colours above 1 feed bloom. The pulse term travels along u as age grows.
        /// </summary>
        static Color WarmTint(int layer, float u, float age)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(u * 9f - age * 7f);
            if (layer == 1) return Color.Lerp(new(2.8f, 0.06f, 0.045f), new(3.1f, 0.48f, 0.035f), pulse);
            if (layer == 2) return Color.Lerp(new(2.6f, 0.75f, 0.12f), new(2.6f, 2f, 0.72f), pulse);
            if (layer == 3) return Color.Lerp(new(1.25f, 0.025f, 0.12f), new(2f, 0.18f, 0.035f), pulse);
            return Color.Lerp(new(2.2f, 0.12f, 0.04f), new(3f, 0.7f, 0.08f), pulse);
        }

        /// <summary>
        /// The angle is measured from forward. The sideways part lies along cutAxis, stretched by
        /// transverseScale, and lift offsets along planeNormal.
        /// </summary>
        Vector3 OnArc(float angle, float r, float lift = 0)
        {
            return cutAxis * (Mathf.Sin(angle) * r * transverseScale) +
                Vector3.forward * (Mathf.Cos(angle) * r) + planeNormal * lift;
        }

        static Color CoolTint(int layer, float u, float age)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(u * 7f - age * 3f);
            if (layer == 1) return Color.Lerp(new(1.25f, 2.15f, 2.6f), new(1.7f, 1.85f, 2.6f), pulse);
            return Color.Lerp(new(.18f, .95f, 1.85f), new(.5f, .48f, 2f), pulse);
        }

        internal void Sample(float time)
        {
            if (crests == null) return;
            var active = time >= 0 && time < Lifetime;
            foreach (var crest in crests) crest.gameObject.SetActive(active);
            foreach (var layer in streaks) layer.gameObject.SetActive(active);
            // The rear crescent and tips are sampled before the early return, so they follow their
            // own timing.
            if (rear) rear.Sample(time);
            if (tips != null)
                for (int tip = 0; tip < 2; tip++)
                {
                    // The tips sit at 3% and 97% of the fan, just inside its ends.
                    float u = tip == 0 ? 0.03f : 0.97f;
                    float age = Age(time, u);
                    tips[tip].position = OnArc((u - .5f) * degrees * Mathf.Deg2Rad,
                        radius * Mathf.Lerp(.12f, 1, Travel(age)), 0f);
                    tips[tip].Sample(age);
                }
            if (!active) return;

            for (int layer = 0; layer < crests.Length; layer++)
            {
                float width = radius * (layer == 2 ? .036f : layer == 1 ? .021f : layer == 0 ? .085f : .045f);
                float core = radius * (layer == 2 ? .045f : layer == 1 ? .035f : layer == 0 ? .09f : .025f);
                if (empowered && layer == 1) { width *= 1.4f; core *= 1.3f; }
                float tangential = layer == 2 ? .45f : layer == 1 ? .95f : layer == 0 ? .3f : .18f;
                // Light strikes shrink the electric-edge layer's size and alpha to 80%.
                if (!heavy && layer == 2) { width *= Lifetime; core *= Lifetime; tangential *= Lifetime; }
                for (int step = 0; step <= Steps; step++)
                {
                    float u = step / (float)Steps;
                    float signed = (u - .5f) * degrees * Mathf.Deg2Rad;
                    float age = Age(time, u);
                    float opacity = Opacity(age);
                    float r = radius * Mathf.Lerp(.12f, 1, Travel(age))
                        * (layer == 3 ? 0.86f : 1f);
                    Color tint = empowered ? WarmTint(layer, u, age) : CoolTint(layer, u, age);
                    // The profile tapers the tube to nothing at both fan ends. u = 0.5 gives 1,
                    // and u = 0.1 gives about 0.49.
                    float profile = Mathf.Pow(Mathf.Max(0, Mathf.Sin(u * Mathf.PI)), 0.6f);
                    Vector3 p = OnArc(signed, r, layer == 3 ? -0.25f : 0f);
                    Vector3 radial = (cutAxis * (Mathf.Sin(signed) * transverseScale)
                        + Vector3.forward * Mathf.Cos(signed)).normalized;
                    float beatInPhase = layer == 2
                        ? Mathf.Sin(u * 129f + age * 25f) * 0.045f : 0f;
                    for (int across = 0; across < Across; across++)
                    {
                        // Angles run 0 to 2π over 9 samples, so the first and last coincide and
                        // close the tube.
                        float round = across / (float)(Across - 1) * Mathf.PI * 2f;
                        Vector3 point = p + radial * (Mathf.Cos(round) * width * profile + beatInPhase)
                            + planeNormal * (Mathf.Sin(round) * core * profile);
                        Color color = tint;
                        color.a = opacity * profile * tangential;
                        crests[layer].Set(0, step, across, point, color);
                    }
                }
                crests[layer].Upload();
            }

            for (int layer = 0; layer < 4; layer++)
            {
                for (int s = 0; s < StreaksPerSheet; s++)
                {
                    // Streaks interleave across sheets. s = 2 on sheet 1 is streak 9, spawning at
                    // u = 9.5 / 48 ≈ 0.198.
                    int streak = s * 4 + layer;
                    float spawn = (streak + 0.5f) / 48f, signed = (spawn - 0.5f) * degrees * Mathf.Deg2Rad;
                    float age = Age(time, spawn), opacity = Opacity(age);
                    float crestR = radius * Mathf.Lerp(.12f, 1, Travel(age));
                    float noise = .5f + .5f * Mathf.Sin(streak * 17.13f);
                    float fraction = Mathf.Lerp(.18f, .68f, noise);
                    float swirl = Mathf.Sin(streak * 7.31f) * radius * .11f;
                    Vector3 source = OnArc(signed, crestR, swirl * .3f);
                    // Each streak runs from an inner point, at 18–68% of the crest radius with a
                    // small angular jitter, out to the crest itself.
                    Vector3 crest = OnArc(signed + .04f * Mathf.Sin(streak), crestR * fraction, swirl);
                    Vector3 tangent = (source - crest).normalized;
                    // across0 and across1 span the plane perpendicular to the streak, for its two
                    // crossed ribbon sides.
                    Vector3 across0 = Vector3.Cross(tangent, planeNormal).normalized;
                    Vector3 across1 = Vector3.Cross(across0, tangent).normalized;
                    float width = radius * (.018f + .024f * noise);
                    if (!heavy) width *= 0.7f;
                    for (int step = 0; step <= StreakSteps; step++)
                    {
                        float t = step / (float)StreakSteps;
                        Vector3 path = Vector3.Lerp(crest, source, t)
                            + across1 * (Mathf.Sin(t * 13 + streak * 3) * .055f * crestR * Mathf.Sin(t * Mathf.PI));
                        float profile = Mathf.Clamp01(Mathf.Sin(t * Mathf.PI)) * (0.3f + 0.7f * t);
                        for (int side = 0; side < 2; side++) for (int ribbon = 0; ribbon < 3; ribbon++)
                        {
                            Color color = empowered ? WarmTint(streak % 3, spawn, age) : CoolTint(2, spawn, age);
                            // Only the middle ribbon is visible, and the outer two get alpha 0.
                            color.a = opacity * (ribbon == 1 ? 1 : 0) * profile * .52f * (heavy ? 1f : 0.65f);
                            streaks[layer].Set(s * 2 + side, step, ribbon,
                                path + (side == 0 ? across0 : across1) * (ribbon - 1) * width, color);
                        }
                    }
                }
                streaks[layer].Upload();
            }
        }

        void OnDestroy()
        {
            if (crests != null) foreach (var mesh in crests) mesh.Dispose();
            if (streaks != null) foreach (var mesh in streaks) mesh.Dispose();
            if (tips != null) foreach (var tip in tips) SvenVfx.Dispose(tip.mesh);
            SvenVfx.Dispose(hotCoreMaterial);
        }
    }

    /// <summary>
    /// Blue half ring behind the body for heavy strikes. It grows from 20% to 100% of
    /// MomentumRearRadius and disappears after 0.45 s.
    /// </summary>
    internal sealed class SvenRearCleaveVisual : MonoBehaviour
    {
        SvenSpatialMesh mesh;
        internal void Initialize()
        {
            mesh = new(transform, "Momentum short rear crescent", "beam_hotblue", 1, 40, 5);
        }
        internal void Sample(float t)
        {
            if (mesh == null) return;
            mesh.gameObject.SetActive(t >= 0 && t < 0.45f);
            if (t < 0 || t >= 0.45f) return;
            float r = SvenBalance.MomentumRearRadius * Mathf.Lerp(.2f, 1, SvenCleaveVisual.Travel(t));
            for (int step = 0; step <= 40; step++) for (int across = 0; across < 5; across++)
            {
                // Angles run 90° to 270°, so the ring passes through negative z. Step 20 lies at
                // (0, …, −r).
                float u = (90f + step * 180 / 40f) * Mathf.Deg2Rad;
                float v = across / 4f * Mathf.PI * 2;
                Vector3 p = new(Mathf.Sin(u) * (r + .1f * Mathf.Cos(v)), .15f * Mathf.Sin(v), Mathf.Cos(u) * (r + .1f * Mathf.Cos(v)));
                // Alpha fades in over 0.025 s, falls linearly to zero at 0.45 s and tapers to zero
                // at both ends of the ring.
                mesh.Set(0, step, across, p, new(.4f, .8f, 1.6f,
                    Mathf.Min(1, t / .025f) * (1 - t / 0.45f) * Mathf.Clamp01(Mathf.Sin(step / 40f * Mathf.PI))));
            }
            mesh.Upload();
        }
        void OnDestroy() { mesh?.Dispose(); }
    }
}
