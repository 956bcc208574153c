/*
 * Builds and animates the hammer's procedural effects, and finds where the hammer's sweep first
 * touches the world or an enemy. SvenHammerBurst and SvenHammerWake each create their meshes in
 * Initialize and fill them once with Sample(0). Each later Sample call rebuilds every vertex from
 * one elapsed-time value. Both place points with a golden-angle spiral and draw bolts as two
 * crossed ribbons, whose outer vertices are transparent. SvenHammerCollision stands apart: it
 * sweeps spheres through physics queries and reports the nearest accepted contact.
 */
using RoR2;
using System;
using UnityEngine;

namespace SvenMod
{
    /// <summary>
    /// Impact burst of radius MaxRadius made of a pressure shell, a plasma coil, a radial lightning
    /// cage and falling spark trails, plus a flash and twelve cloud billboards; the mesh pieces and
    /// cloud are held within MaxRadius of the centre.
    /// </summary>
    sealed class SvenHammerBurst : MonoBehaviour
    {
        /// <summary>
        /// Seconds; Sample draws the meshes only in [0, Lifetime), and the shell, coil and cage
        /// stop earlier, at .34 and .35 s.
        /// </summary>
        internal const float Lifetime = 0.8f;
        const float MaxRadius = SvenBalance.HammerRadius;
        /// <summary>
        /// Golden angle in radians, the azimuth step of SphereDirection.
        /// </summary>
        const float GoldenAngle = 2.3999631f;
        const int Longitude = 64, Latitude = 24, WaveSteps = 96, ArcCount = 14, ArcSteps = 12, SparkCount = 32;
        SvenSpatialMesh shell, wave, trails, arcs;
        Material shellMaterial;
        /// <summary>
        /// Reused every frame so shell normals are written without a new allocation; laid out row
        /// by row with Longitude + 1 entries per row.
        /// </summary>
        Vector3[] shellNormals;
        SvenVfxLayer core;
        readonly SvenVfxLayer[] cloud = new SvenVfxLayer[12];

        internal void Initialize()
        {
            // Sample writes Latitude + 1 rows of Longitude + 1 vertices; the extra column repeats
            // the first so the texture wraps across the seam.
            shell = new SvenSpatialMesh(transform, "Hammer spherical pressure front", "particle_glow_irregular1", 1, Latitude, Longitude + 1);
            // Prefers the bundled shader and falls back to a lookup by name; if neither is found,
            // initialization stops with an exception.
            var shader = SvenAssets.Load<Shader>("SvenStormShell") ?? Shader.Find("Sven/StormShell");
            if (!shader)
                throw new InvalidOperationException("Sven spherical shock shader missing");
            // Sized from the mesh so that assigning it to mesh.normals in Sample matches the
            // vertex count.
            shellNormals = new Vector3[shell.vertices.Length];
            shellMaterial = new Material(shader) { mainTexture = SvenAssets.Load<Texture2D>("particle_glow_irregular1") };
            shell.gameObject.GetComponent<MeshRenderer>().sharedMaterial = shellMaterial;
            wave = new SvenSpatialMesh(transform, "Hammer rising plasma coils", "beam_plasma_04", 1, WaveSteps, 7);
            arcs = new SvenSpatialMesh(transform, "Hammer radial lightning volume", "ribbon_electric2", ArcCount * 2, ArcSteps, 3);
            trails = new SvenSpatialMesh(transform, "Hammer ballistic source sparks", "sparks_seq0", SparkCount * 2, 5, 3);
            core = SvenVfx.Layer(transform, "Hammer source flash", "particle_glow_05", new Color(2.5f, 2.2f, .9f, Lifetime), SvenVfx.Quad(true), true);
            // A short flash that grows from .4 to 2.56 within .12 s.
            core.life = .12f;
            core.from = .4f;
            core.to = 2.56f;
            for (var i = 0; i < cloud.Length; i++)
            {
                var puff = SvenVfx.Layer(transform, "Hammer source electrical cloud " + i, "electrical_arc_white_seq" + i % 4, new Color(2.1f, 1.95f, 1.05f, .72f), SvenVfx.Quad(true), true);
                // Life varies per puff from .235 to .386 s because i * 7 % 11 visits 0..10; e.g. i
                // = 3 gives 21 % 11 = 10, so .235 + .151 = .386.
                puff.life = .235f + .151f * (i * 7 % 11) / 10f;
                puff.from = .56f;
                // Final size cycles through .24, .30 and .36 of MaxRadius.
                puff.to = MaxRadius * (.24f + .06f * (i % 3));
                // ArcSteps is 12, the cloud's length, so indices 0..11 cover the whole sphere;
                // each puff starts slightly out and up and drifts outward along the same
                // direction.
                puff.position = SphereDirection(i, ArcSteps) * MaxRadius * .08f + Vector3.up * MaxRadius * .06f;
                puff.velocity = SphereDirection(i, ArcSteps) * MaxRadius * 1.25f;
                puff.go.GetComponent<SvenVfxBillboard>().roll = i * 131.7f;
                cloud[i] = puff;
            }
            // Fills every mesh for time zero before the first frame renders.
            Sample(0f);
        }

        /// <summary>
        /// Fibonacci sphere: y steps evenly from near 1 to near -1 while the azimuth advances by
        /// the golden angle, spreading count directions roughly evenly. For count 14, index 0 has y
        /// = 1 - 1/14 ≈ .929 and a horizontal radius ≈ .371. y never reaches ±1, so crossing a
        /// result with Vector3.up never gives zero.
        /// </summary>
        internal static Vector3 SphereDirection(int index, int count)
        {
            var y = 1f - 2f * (index + .5f) / count;
            var azimuth = index * GoldenAngle;
            // Max absorbs a tiny negative from rounding before the square root.
            var radius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
            return new Vector3(Mathf.Cos(azimuth) * radius, y, Mathf.Sin(azimuth) * radius);
        }

        /// <summary>
        /// Rebuilds the burst for time seconds after impact; before Initialize has run it returns
        /// at once.
        /// </summary>
        internal void Sample(float time)
        {
            if (shell == null)
                return;
            var distance = MaxRadius;
            var active = time >= 0f && time < Lifetime;
            shell.gameObject.SetActive(active && time < .34f);
            wave.gameObject.SetActive(active && time < .35f);
            arcs.gameObject.SetActive(active && time < .35f);
            trails.gameObject.SetActive(active);
            // The flash and cloud are sampled before the active check, so they are updated for any
            // time, including times past Lifetime.
            core.Sample(time);
            foreach (var layer in cloud)
            {
                layer.Sample(time);
                // Caps each puff's scale at the distance left to the edge divided by √2; a puff at
                // .8 R from the centre is capped at .2 R / 1.414 ≈ .14 R.
                var remaining = Mathf.Max(0f, distance - layer.go.transform.localPosition.magnitude);
                var lastFrame = Mathf.Min(layer.go.transform.localScale.x, remaining / Mathf.Sqrt(2f));
                layer.go.transform.localScale = Vector3.one * lastFrame;
            }
            if (!active)
                return;
            // Shell radius grows from .08 R to the full radius in the first .18 s and then holds.
            var rise = distance * Mathf.Lerp(.08f, 1f, Mathf.Clamp01(time / .18f));
            // Fades in over 18 ms and out as (1 - t/.34)^1.3; at .17 s that gives 1 × .5^1.3 ≈
            // .41, which the colour scales further by .075.
            var shockAlpha = Mathf.Min(1f, time / .018f) * Mathf.Pow(Mathf.Clamp01(1f - time / .34f), 1.3f);
            if (time < .34f)
            {
                for (var lat = 0; lat <= Latitude; lat++)
                {
                    for (var lon = 0; lon <= Longitude; lon++)
                    {
                        var phi = lat / (float)Latitude * Mathf.PI;
                        var theta = lon / (float)Longitude * Mathf.PI * 2f;
                        var normal = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                        // Each normal is the unit direction from the centre, the same direction
                        // the vertex is pushed out along.
                        shellNormals[lat * (Longitude + 1) + lon] = normal;
                        shell.Set(0, lat, lon, normal * rise, new Color(1.7f, 1.45f, .62f, shockAlpha * .075f));
                    }
                }
                shell.Upload();
                // Assigned after Upload, so the normals go onto a mesh already holding this
                // frame's vertices.
                shell.mesh.normals = shellNormals;
            }
            // Coil radius widens from .1 R to .94 R over .2 s.
            var coilRadius = distance * Mathf.Lerp(.1f, .94f, Mathf.Clamp01(time / .2f));
            // Fades in over 15 ms and out linearly to zero at .35 s; the tube thickness also
            // shrinks with it.
            var coilAlpha = Mathf.Min(1f, time / .015f) * Mathf.Clamp01(1f - time / .35f);
            if (time < .35f)
            {
                // A dense elastic coil, visually contained by the impact shell.
                for (var step = 0; step <= WaveSteps; step++)
                {
                    var t = step / (float)WaveSteps;
                    // Two full turns along the coil's length.
                    var theta = t * Mathf.PI * 4f;
                    var height = (t - .5f) * distance * .9f + distance * .15f * Mathf.Sin(theta * 2f + time * 17f);
                    // The horizontal radius is the smaller of the sphere's cross-section at this
                    // height and the wobbling coil radius, which keeps the coil inside the shell.
                    var angular = Mathf.Min(Mathf.Sqrt(Mathf.Max(0f, distance * distance - height * height)), coilRadius * (.8f + .13f * Mathf.Sin(theta * 3f + .2f)));
                    // Heights start flattened to zero and reach full height by .12 s.
                    var center = new Vector3(Mathf.Cos(theta) * angular, height * Mathf.Clamp01(time / .12f), Mathf.Sin(theta) * angular);
                    var radial = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                    for (var tube = 0; tube < 7; tube++)
                    {
                        // Seven ring points at tube/6 of a turn, so tubes 0 and 6 coincide and
                        // close the ring; the ring is 1.8 times taller than it is wide.
                        var angle = tube / 6f * Mathf.PI * 2f;
                        var tubeRadius = distance * .1f * coilAlpha;
                        // sin(tπ) makes the coil transparent at both ends.
                        var color = new Color(3.1f, 2.8f, 1.65f, coilAlpha * Mathf.Clamp01(Mathf.Sin(t * Mathf.PI)) * .85f);
                        wave.Set(0, step, tube, Vector3.ClampMagnitude(center + radial * Mathf.Cos(angle) * tubeRadius + Vector3.up * Mathf.Sin(angle) * tubeRadius * 1.8f, distance), color);
                    }
                }
                wave.Upload();
                // Radial electric cage through the explosive volume.
                for (var arc = 0; arc < ArcCount; arc++)
                {
                    var direction = SphereDirection(arc, ArcCount);
                    // Two tangents perpendicular to the bolt's direction; they never degenerate
                    // because SphereDirection never returns a vertical direction.
                    var tangentA = Vector3.Cross(direction, Vector3.up).normalized;
                    var tangentB = Vector3.Cross(direction, tangentA).normalized;
                    // The bolt length grows from .25 R to .98 R within .11 s.
                    var radiusGrow = distance * Mathf.Lerp(.25f, .98f, Mathf.Clamp01(time / .11f));
                    for (var step = 0; step <= ArcSteps; step++)
                    {
                        var t = step / (float)ArcSteps;
                        var envelope = Mathf.Clamp01(Mathf.Sin(t * Mathf.PI));
                        // Steps 30 times a second, so the jitter jumps rather than slides.
                        var flicker = Mathf.Floor(time * 30f);
                        // The jitter is scaled by the envelope, so each bolt starts exactly at the
                        // centre and ends on its ray.
                        var point = direction * (radiusGrow * t) + (tangentA * Mathf.Sin(arc * 7 + step * 19 + flicker * 5f) + tangentB * Mathf.Sin(arc * 13 + step * 11 + flicker * 3f)) * distance * .045f * envelope;
                        // Each bolt is two ribbons offset along different tangents so it reads
                        // from any side; only the middle of the three vertices across has alpha,
                        // which fades the edges.
                        for (var side = 0; side < 2; side++)
                            for (var layer = 0; layer < 3; layer++)
                                arcs.Set(arc * 2 + side, step, layer, Vector3.ClampMagnitude(point + (side == 0 ? tangentA : tangentB) * (layer - 1) * distance * .014f, distance), new Color(2.7f, 2.45f, 1.35f, coilAlpha * envelope * (layer == 1 ? .8f : 0f)));
                    }
                }
                arcs.Upload();
            }
            for (var i = 0; i < SparkCount; i++)
            {
                // Life runs from .4 to .8 s per spark; e.g. i = 5 gives 35 % 31 = 4, so .4 + .4 ×
                // 4/30 ≈ .453 s.
                var life = .4f + .4f * (i * 7 % 31) / 30f;
                var alpha = Mathf.Clamp01(1f - time / life);
                var direction = SphereDirection(i, SparkCount);
                var tangentA = Vector3.Cross(direction, Vector3.up).normalized;
                var tangentB = Vector3.Cross(direction, tangentA).normalized;
                for (var step = 0; step <= 5; step++)
                {
                    var t = step / 5f;
                    // The head (t = 1) uses the current age and the tail lags .075 s behind, so
                    // the trail traces the spark's recent path.
                    var age = Mathf.Max(0f, time - (1f - t) * .075f);
                    // Eases outward towards .95 R at rate 6 while dropping by age² × .35 R; at age
                    // .2 s the outward term is .1 + .85(1 - e^-1.2) ≈ .69 R and the drop is .014
                    // R.
                    var point = direction * (distance * (.1f + .85f * (1f - Mathf.Exp(-age * 6f)))) - Vector3.up * (age * age * distance * .35f);
                    // Alpha is multiplied by t, so the tail end is fully transparent.
                    for (var side = 0; side < 2; side++)
                        for (var layer = 0; layer < 3; layer++)
                            trails.Set(i * 2 + side, step, layer, Vector3.ClampMagnitude(point + (side == 0 ? tangentA : tangentB) * (layer - 1) * distance * .009f, distance), new Color(2.6f, 1.75f, .65f, alpha * (layer == 1 ? 1f : 0f) * t));
                }
            }
            trails.Upload();
        }

        /// <summary>
        /// Frees the meshes and the shell material that Initialize created; the null checks cover
        /// destruction before the meshes exist.
        /// </summary>
        void OnDestroy()
        {
            shell?.Dispose();
            wave?.Dispose();
            arcs?.Dispose();
            trails?.Dispose();
            if (core != null)
                SvenVfx.Dispose(core.mesh);
            foreach (var layer in cloud)
                if (layer != null)
                    SvenVfx.Dispose(layer.mesh);
            SvenVfx.Dispose(shellMaterial);
        }
    }

    /// <summary>
    /// A looping flight trail drawn behind the hammer along local -Z: a golden envelope of
    /// revolution, six twisting streams and 48 recycling sparks, each recomputed from elapsed
    /// seconds.
    /// </summary>
    sealed class SvenHammerWake : MonoBehaviour
    {
        const float GoldenAngle = 2.3999631f;
        const int PointCount = 24, PointSteps = 16, StreamCount = 6, StreamSteps = 18, SparkCount = 48;
        SvenSpatialMesh envelope, streams, sparks;

        internal void Initialize()
        {
            envelope = new SvenSpatialMesh(transform, "Hammer golden flight envelope", "beam_generic_2", 1, PointCount, PointSteps + 1);
            streams = new SvenSpatialMesh(transform, "Hammer axial golden streams", "ribbon_electric2", StreamCount * 2, StreamSteps, 3);
            sparks = new SvenSpatialMesh(transform, "Hammer backward flying sparks", "particle_glow_05", SparkCount * 2, 1, 3);
            Sample(0f);
        }

        /// <summary>
        /// A spark's local position at a given time: it moves back from z .1 to -6.4 over each
        /// cycle while its ring radius widens by .75.
        /// </summary>
        internal static Vector3 SparkPosition(int i, float seconds)
        {
            // Each phase cycles 2.4 times a second; the .618034 offset per index staggers the
            // sparks so they don't recycle together.
            var life = Mathf.Repeat(seconds * 2.4f + i * .618034f, 1f);
            var angle = i * GoldenAngle;
            // The base radius runs .35 to .95 through i * 7 % 13, e.g. i = 2 gives 14 % 13 = 1, so
            // .35 + .05 = .40.
            var radius = .35f + .6f * (i * 7 % 13) / 12f + life * .75f;
            return new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, .1f - life * 6.5f);
        }

        internal void Sample(float seconds)
        {
            if (envelope == null)
                return;
            for (var lat = 0; lat <= PointCount; lat++)
            {
                var t = lat / (float)PointCount;
                var height = Mathf.Lerp(.75f, -6.5f, t);
                // The bulge peaks where t^.55 = .5, at t ≈ .28, with a radius of about 1.83 × .80
                // ≈ 1.47; it narrows to .054 at the tail.
                var radius = (.18f + 1.65f * Mathf.Sin(Mathf.Pow(t, .55f) * Mathf.PI)) * Mathf.Lerp(1f, .3f, t);
                for (var lon = 0; lon <= PointSteps; lon++)
                {
                    var theta = lon / (float)PointSteps * Mathf.PI * 2f;
                    // A three-lobed ±6% ripple that travels along the envelope.
                    var oscillation = 1f + .06f * Mathf.Sin(theta * 3f + seconds * 11f - t * 9f);
                    var color = Color.Lerp(new Color(2.2f, 1.65f, .45f), new Color(1.3f, .83f, .12f), t);
                    // Alpha ramps in over the first 1/14 of the length and fades as (1 - t)^1.5
                    // towards the tail.
                    color.a = .38f * Mathf.Clamp01(t * 14f) * Mathf.Pow(1f - t, 1.5f);
                    envelope.Set(0, lat, lon, new Vector3(Mathf.Cos(theta) * radius * oscillation, Mathf.Sin(theta) * radius * oscillation, height), color);
                }
            }
            envelope.Upload();
            for (var stream = 0; stream < StreamCount; stream++)
            {
                for (var step = 0; step <= StreamSteps; step++)
                {
                    var t = step / (float)StreamSteps;
                    // Six streams π/3 apart rotate at .65 rad/s and twist .7 rad along their
                    // length.
                    var theta = stream * Mathf.PI / 3f + seconds * .65f + t * .7f;
                    var normal = new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0f);
                    var tangent = new Vector3(-normal.y, normal.x, 0f);
                    // Distance from the axis: .28 at both ends, bulging by about .85 in the middle
                    // with a moving ripple.
                    var path = .28f + Mathf.Sin(t * Mathf.PI) * (.85f + .13f * Mathf.Sin(t * 17f - seconds * 16f + stream));
                    var center = normal * path + Vector3.forward * Mathf.Lerp(.5f, -5.7f, t);
                    for (var side = 0; side < 2; side++)
                        for (var layer = 0; layer < 3; layer++)
                        {
                            var color = Color.Lerp(new Color(2.5f, 2.15f, .8f), new Color(1.9f, 1.1f, .12f), t);
                            color.a = (layer == 1 ? .6f : 0f) * Mathf.Clamp01(t * 12f) * Mathf.Pow(1f - t, 1.4f);
                            // The ribbon half-width tapers from .15 at the head to .03 at the
                            // tail.
                            streams.Set(stream * 2 + side, step, layer, center + (side == 0 ? normal : tangent) * (layer - 1) * (.12f * (1f - t) + .03f), color);
                        }
                }
            }
            streams.Upload();
            for (var i = 0; i < SparkCount; i++)
            {
                // The same phase that SparkPosition computes, needed again here for the fade.
                var life = Mathf.Repeat(seconds * 2.4f + i * .618034f, 1f);
                var position = SparkPosition(i, seconds);
                for (var side = 0; side < 2; side++)
                    for (var end = 0; end <= 1; end++)
                        for (var layer = 0; layer < 3; layer++)
                        {
                            // sin(lifeπ) is zero at both ends of a cycle, which hides the jump
                            // back to the start.
                            var color = new Color(2.4f, 2.2f, .8f, (layer == 1 ? .85f : 0f) * Mathf.Sin(life * Mathf.PI));
                            // Each spark is a .22-long streak made of two crossed quads.
                            sparks.Set(i * 2 + side, end, layer, position + Vector3.back * (end * .22f) + (side == 0 ? Vector3.right : Vector3.up) * (layer - 1) * .07f, color);
                        }
            }
            sparks.Upload();
        }

        void OnDestroy()
        {
            envelope?.Dispose();
            streams?.Dispose();
            sparks?.Dispose();
        }
    }

    static class SvenHammerCollision
    {
        /// <summary>
        /// Sweeps a worldRadius sphere against worldMask and a HammerEnemyRadius sphere against
        /// enemyMask. Returns true on a world contact or an accepted enemy contact, and sets point
        /// to the sweep centre at the nearest one. An enemy counts only if the enemy callback
        /// accepts it and linecasts against worldMask find nothing in the way.
        /// </summary>
        internal static bool TryHit(Vector3 origin, Vector3 direction, float distance, float worldRadius, int worldMask, int enemyMask, Func<Collider, bool> enemy, out Vector3 point)
        {
            point = origin;
            direction = direction.normalized;
            distance = Mathf.Max(0f, distance);
            // Starting inside world geometry leaves a world distance of zero.
            var embedded = Physics.CheckSphere(origin, worldRadius, worldMask, QueryTriggerInteraction.Ignore);
            var worldDistance = embedded ? 0f : distance;
            if (!embedded && Physics.SphereCast(origin, worldRadius, direction, out var world, distance, worldMask, QueryTriggerInteraction.Ignore))
            {
                // From here on, embedded means any world contact, including one found by the cast.
                embedded = true;
                worldDistance = world.distance;
            }
            if (embedded)
                point = origin + direction * worldDistance;
            var hit = embedded;

            // Enemies overlapping the start win at distance zero, unless the hammer started inside
            // world geometry (world distance zero), in which case the wall wins.
            foreach (var collider in Physics.OverlapSphere(origin, SvenBalance.HammerEnemyRadius, enemyMask, QueryTriggerInteraction.Collide))
                if (enemy(collider) && !Physics.Linecast(origin, collider.ClosestPoint(origin), worldMask, QueryTriggerInteraction.Ignore) && (!embedded || worldDistance > 0f))
                {
                    point = origin;
                    return true;
                }
            // With no distance to sweep, the world result stands.
            if (distance <= 0f)
                return hit;

            // Results are unordered, so worldDistance tightens on each accepted victim to keep the
            // nearest. A victim at exactly the world contact distance loses to the wall. E.g. a
            // wall at 5 and enemies at 3 and 4 give point = origin + 3 × direction.
            foreach (var victim in Physics.SphereCastAll(origin, SvenBalance.HammerEnemyRadius, direction, distance, enemyMask, QueryTriggerInteraction.Collide))
                if (victim.distance <= worldDistance && (!embedded || victim.distance < worldDistance) && enemy(victim.collider))
                {
                    var contact = origin + direction * victim.distance;
                    var enemyPoint = victim.collider.ClosestPoint(contact);
                    // Both legs must be clear: origin to the sweep position, and from there to the
                    // enemy's surface.
                    if (!Physics.Linecast(origin, contact, worldMask, QueryTriggerInteraction.Ignore) && !Physics.Linecast(contact, enemyPoint, worldMask, QueryTriggerInteraction.Ignore))
                    {
                        worldDistance = victim.distance;
                        point = contact;
                        hit = true;
                    }
                }
            return hit;
        }
    }
}
