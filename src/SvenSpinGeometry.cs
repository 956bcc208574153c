/*
 * Handles a spinning area attack: the volume it covers, how it deals damage over time, and its
 * visual. SvenSpinGeometry tests offsets against a flat disc, fixed in Contains at radius 20 and
 * half-height 3. It finds contact points on colliders by repeatedly narrowing ClosestPoint
 * queries. SvenSpinAttack records a frame and crit roll for each of its two turns in BeginTurn.
 * Advance, called with the state's age, then turns elapsed time into swept degrees and calls
 * SvenCombat.Spin for each slice of at most 12°. SvenSpinVisual rebuilds its SvenSpatialMesh tubes
 * and trails for each sampled time.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SvenMod
{
    internal static class SvenSpinGeometry
    {
        /// <summary>
        /// Bearings are measured from +Z toward +X. The sector is centered on (from + to) / 2 with
        /// half-width (to − from) / 2. For example, from −30 and to 90 give center 30 and
        /// half-width 60, so a point at bearing 100 is 70° off and falls outside.
        /// </summary>
        internal static bool InSector(Vector3 local, float from, float to)
        {
            if (!Contains(local))
            {
                return false;
            }

            // A point on the vertical axis has no defined bearing, so it counts as inside every
            // sector.
            if (local.x * local.x + local.z * local.z < 0.000001f)
            {
                return true;
            }

            var angle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            return Mathf.Abs(Mathf.DeltaAngle((from + to) * 0.5f, angle)) <= (to - from) * 0.5f + 0.001f;
        }

        /// <summary>
        /// Clamps the bearing into the sector, then keeps the offset's length along that bearing
        /// between 0 and MomentumRadius and clamps its height to ±MomentumHalfThickness. The result
        /// is a point inside the sector, or on its edge, to use as the next query target.
        /// </summary>
        private static Vector3 ProjectSector(Vector3 local, float from, float to)
        {
            var center = (from + to) * 0.5f;
            var half = (to - from) * 0.5f;
            var angle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            var clamped = center + Mathf.Clamp(Mathf.DeltaAngle(center, angle), -half, half);
            var radial = new Vector3(Mathf.Sin(clamped * Mathf.Deg2Rad), 0, Mathf.Cos(clamped * Mathf.Deg2Rad));
            return radial * Mathf.Clamp(Vector3.Dot(local, radial), 0, SvenBalance.MomentumRadius) +
                Vector3.up * Mathf.Clamp(local.y, -SvenBalance.MomentumHalfThickness, SvenBalance.MomentumHalfThickness);
        }

        /// <summary>
        /// frame maps sector-local directions to world space, and inverse maps world offsets back.
        /// The method first tries the collider point nearest the origin. If that point is outside
        /// the sector, it starts from the bounds center and alternates between projecting into the
        /// sector and asking the collider for its nearest point. It stops after 12 passes, or early
        /// once the offset moves less than 1e-4. point keeps the last candidate even when the
        /// method returns false.
        /// </summary>
        internal static bool SectorContact(Collider collider, Vector3 origin, Quaternion frame, float from,
            float to, out Vector3 point)
        {
            var inverse = Quaternion.Inverse(frame);
            point = collider.ClosestPoint(origin);
            if (InSector(inverse * (point - origin), from, to))
            {
                return true;
            }

            var local = inverse * (collider.bounds.center - origin);
            for (var pass = 0; pass < 12; pass++)
            {
                point = collider.ClosestPoint(origin + frame * ProjectSector(local, from, to));
                var next = inverse * (point - origin);
                if (InSector(next, from, to))
                {
                    return true;
                }

                if ((next - local).sqrMagnitude < 0.00000001f)
                {
                    break;
                }

                local = next;
            }

            return false;
        }

        /// <summary>
        /// NaN or infinite offsets are rejected first. The 0.001 margins let points lying exactly
        /// on the boundary count as inside.
        /// </summary>
        internal static bool Contains(Vector3 local)
        {
            return !(float.IsNaN(local.sqrMagnitude) || float.IsInfinity(local.sqrMagnitude)) &&
                local.x * local.x + local.z * local.z <= 20.001f * 20.001f && Mathf.Abs(local.y) <= 3.001f;
        }

        /// <summary>
        /// Works the same way as SectorContact but for the whole disc. Each pass clamps the
        /// horizontal distance to MomentumRadius and the height to MomentumHalfThickness, for at
        /// most 8 passes.
        /// </summary>
        internal static bool Contact(Collider collider, Vector3 origin, out Vector3 point)
        {
            point = collider.ClosestPoint(origin);
            if (Contains(point - origin))
            {
                return true;
            }

            var local = collider.bounds.center - origin;
            for (var pass = 0; pass < 8; pass++)
            {
                var flat = new Vector3(local.x, 0, local.z);
                point = collider.ClosestPoint(origin + Vector3.ClampMagnitude(flat, SvenBalance.MomentumRadius) +
                    Vector3.up * Mathf.Clamp(local.y, -SvenBalance.MomentumHalfThickness, SvenBalance.MomentumHalfThickness));
                var next = point - origin;
                if (Contains(next))
                {
                    return true;
                }

                if ((next - local).sqrMagnitude < 0.00000001f)
                {
                    break;
                }

                local = next;
            }

            return false;
        }
    }

    /// <summary>
    /// One instance tracks a single cast, identified by id. Shots and cancels carrying another id
    /// are ignored.
    /// </summary>
    internal sealed class SvenSpinAttack
    {
        private readonly CharacterBody body;
        private readonly uint cast;
        private readonly Turn[] turns = { new Turn(), new Turn() };
        private float coefficient;
        private bool snapshot;
        private bool canceled;

        internal SvenSpinAttack(CharacterBody owner, uint id)
        {
            body = owner;
            cast = id;
        }

        /// <summary>
        /// A shot is dropped if it belongs to another cast, has an index outside 0–1, targets a
        /// turn that is already ready, or arrives after a cancel. The damage coefficient is taken
        /// from the first accepted shot's speed, and any later turn reuses it.
        /// </summary>
        internal void BeginTurn(SvenMomentumShot shot)
        {
            if (canceled || shot.cast != cast || shot.index < 0 || shot.index >= turns.Length ||
                turns[shot.index].ready)
            {
                return;
            }

            if (!snapshot)
            {
                coefficient = SvenBalance.SpinDamage(shot.speed);
                snapshot = true;
            }

            var turn = turns[shot.index];
            turn.ready = true;
            turn.crit = body.RollCrit();
            // The turn's frame is built from the shot direction flattened onto the horizontal
            // plane, together with the body's forward vector.
            turn.frame = SvenSweepGeometry.Rotation(Vector3.ProjectOnPlane(shot.direction, Vector3.up),
                body.transform.forward);
        }

        /// <summary>
        /// Turn i starts at SpinEntry + i × SpinTurnDuration, and its swept angle grows in
        /// proportion to elapsed time up to 360°. An age of 0.399999 or more forces a full turn.
        /// For example, at half of SpinTurnDuration the sweep target is 180, so a fresh turn calls
        /// Spin 15 times over [0,12], [12,24] … [168,180].
        /// </summary>
        internal void Advance(float stateAge)
        {
            if (canceled || !body || !body.healthComponent.alive)
            {
                return;
            }

            for (var index = 0; index < turns.Length; index++)
            {
                var turn = turns[index];
                if (!turn.ready)
                {
                    continue;
                }

                var age = stateAge - SvenBalance.SpinEntry - index * SvenBalance.SpinTurnDuration;
                var sweep = age >= 0.399999f ? 360 : Mathf.Clamp01(age / SvenBalance.SpinTurnDuration) * 360;
                // Cancel and death are checked again between slices, so the remaining slices of a
                // frame stop at once. The turn's hit set and crit roll are passed to every slice
                // of that turn.
                while (turn.swept < sweep && !canceled && body.healthComponent.alive)
                {
                    var from = turn.swept;
                    var to = Mathf.Min(sweep, from + 12);
                    turn.swept = to;
                    SvenCombat.Spin(body, coefficient, turn.frame, SvenBalance.SpinStartDegrees + from,
                        SvenBalance.SpinStartDegrees + to, turn.hit, turn.crit);
                }
            }
        }

        internal void Cancel()
        {
            canceled = true;
        }

        /// <summary>
        /// Cancels only when the id matches this cast.
        /// </summary>
        internal void Cancel(uint id)
        {
            if (id == cast)
            {
                Cancel();
            }
        }

        private sealed class Turn
        {
            internal readonly System.Collections.Generic.HashSet<HealthComponent> hit =
                new System.Collections.Generic.HashSet<HealthComponent>();
            internal float swept;
            internal Quaternion frame;
            internal bool ready;
            internal bool crit;
        }
    }

    internal sealed class SvenSpinVisual : MonoBehaviour
    {
        internal const float Lifetime = 0.62f;
        private const int Steps = 120;
        private const int Across = 9;
        private SvenSpatialMesh[] bands;
        private SvenSpatialMesh[] trails;
        private bool strength;

        /// <summary>
        /// Builds three single-strip tubes with 121 rows around the circle and 9 vertices around
        /// each tube's cross-section, plus four trail meshes of 24 strips each.
        /// </summary>
        internal void Initialize(bool empowered)
        {
            strength = empowered;
            bands = new[]
            {
                new SvenSpatialMesh(transform, "Spin plasma wake", "beam_plasma_06", 1, Steps, Across),
                new SvenSpatialMesh(transform, "Spin hot blade", empowered ? "beam_hotwhite" : "beam_hotblue", 1,
                    Steps, Across),
                new SvenSpatialMesh(transform, "Spin inner pressure", "ribbon_electric2", 1, Steps, Across)
            };
            trails = new SvenSpatialMesh[4];
            for (var index = 0; index < trails.Length; index++)
            {
                trails[index] = new SvenSpatialMesh(transform, "Spin inward volume trails " + index,
                    "electrical_arc2_seq" + index, 24, 8, 3);
            }

            Sample(0);
        }

        internal void Sample(float time)
        {
            if (bands == null)
            {
                return;
            }

            // Outside the range [0, Lifetime) every mesh is hidden and no vertices are rewritten.
            var live = time >= 0 && time < Lifetime;
            foreach (var band in bands)
            {
                band.gameObject.SetActive(live);
            }

            foreach (var trail in trails)
            {
                trail.gameObject.SetActive(live);
            }

            if (!live)
            {
                return;
            }

            const float radius = SvenBalance.MomentumRadius;
            for (var band = 0; band < bands.Length; band++)
            {
                // Band 0 is the widest wake, band 1 the thinnest blade, and band 2 sits at 72% of
                // the radius with a height wave of sin(2θ) × 0.65.
                float minor = radius * (band == 1 ? 0.035f : band == 0 ? 0.085f : 0.05f);
                float major = radius * (band == 1 ? 0.065f : band == 0 ? 0.095f : 0.075f);
                var reach = radius * (band == 2 ? 0.72f : 1) - minor;
                for (var step = 0; step <= Steps; step++)
                {
                    var unit = step / (float)Steps;
                    // Each point on the circle is reached at unit × SpinTurnDuration. From that
                    // moment it fades in over 0.015 s and is fully gone 0.22 s later, which makes
                    // a bright head chase a fading tail.
                    var age = time - unit * SvenBalance.SpinTurnDuration;
                    var fade = age < 0 ? 0 : Mathf.Clamp01(age / 0.015f) * Mathf.Clamp01(1 - age / 0.22f);
                    var angle = (SvenBalance.SpinStartDegrees + unit * 360) * Mathf.Deg2Rad;
                    var radial = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    var center = radial * reach +
                        Vector3.up * (band == 2 ? Mathf.Sin(angle * 2) * 0.65f : 0);
                    var tone = strength
                        ? Color.Lerp(new Color(2.7f, 0.1f, 0.025f), new Color(3, 1.4f, 0.2f),
                            0.5f + 0.5f * Mathf.Sin(angle * 3))
                        : band == 1 ? new Color(1.5f, 2, 2.6f) : new Color(0.2f, 0.7f, 2.2f);
                    tone.a = fade * (band == 1 ? 0.85f : band == 0 ? 0.28f : 0.2f);
                    for (var column = 0; column < Across; column++)
                    {
                        // Columns 0 and 8 both land at angle 0 (and 2π), which closes the tube's
                        // cross-section.
                        var around = column / (float)(Across - 1) * Mathf.PI * 2;
                        bands[band].Set(0, step, column, center + radial * (Mathf.Cos(around) * minor) +
                            Vector3.up * (Mathf.Sin(around) * major), tone);
                    }
                }

                bands[band].Upload();
            }

            // 48 ribbons come from 12 samples × 4 trail meshes. strip = sample × 4 + trail
            // interleaves them around the circle, so neighbouring ribbons use different textures.
            var ribbons = 48;
            var samples = 12;
            for (var trail = 0; trail < 4; trail++)
            {
                for (var sample = 0; sample < samples; sample++)
                {
                    var strip = sample * 4 + trail;
                    var unit = (strip + 0.5f) / ribbons;
                    var age = time - unit * SvenBalance.SpinTurnDuration;
                    var fade = age < 0 ? 0 : Mathf.Clamp01(age / 0.015f) * Mathf.Clamp01(1 - age / 0.22f);
                    var angle = (SvenBalance.SpinStartDegrees + unit * 360) * Mathf.Deg2Rad;
                    var radial = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    var azimuth = new Vector3(radial.z, 0, -radial.x);
                    // A fixed pseudo-random value from the sine of the strip index, so each ribbon
                    // keeps the same start and width on every frame.
                    var random = 0.5f + 0.5f * Mathf.Sin(strip * 17.13f);
                    var start = radial * (radius * Mathf.Lerp(0.2f, 0.6f, random)) +
                        Vector3.up * (Mathf.Sin(strip * 7.3f) * radius * 0.075f);
                    var finish = radial * (radius * 0.96f);
                    var width = radius * (0.018f + 0.02f * random);
                    for (var node = 0; node <= 8; node++)
                    {
                        var along = node / 8f;
                        var center = Vector3.Lerp(start, finish, along) +
                            Vector3.up * (Mathf.Sin(along * 11 + strip) * radius * 0.035f *
                                Mathf.Sin(along * Mathf.PI));
                        var brightness = Mathf.Max(0, Mathf.Sin(along * Mathf.PI));
                        for (var half = 0; half < 2; half++)
                        {
                            for (var column = 0; column < 3; column++)
                            {
                                var tone = strength
                                    ? Color.Lerp(new Color(2.5f, 0.15f, 0.025f), new Color(2.7f, 1.35f, 0.12f),
                                        random)
                                    : new Color(0.18f, 0.8f, 2.2f);
                                // Only the middle column is opaque, so each ribbon fades out
                                // toward its edges, and brightness peaks halfway along its length.
                                tone.a = fade * (column == 1 ? 1 : 0) * brightness * 0.45f;
                                // Each ribbon fills two mesh strips, one spread sideways along
                                // azimuth and one spread vertically. 12 samples × 2 matches the 24
                                // strips, and nodes 0–8 match the 8 steps given to the
                                // constructor.
                                trails[trail].Set(sample * 2 + half, node, column,
                                    center + (half == 0 ? azimuth : Vector3.up) * (column - 1) * width, tone);
                            }
                        }
                    }
                }

                trails[trail].Upload();
            }
        }

        private void OnDestroy()
        {
            // The null checks cover destruction before Initialize has run.
            if (bands != null)
            {
                foreach (var band in bands)
                {
                    band.Dispose();
                }
            }

            if (trails != null)
            {
                foreach (var trail in trails)
                {
                    trail.Dispose();
                }
            }
        }
    }
}
