/*
 * Describes a sword sweep in a local frame whose z axis follows the swing: a curved, flattened
 * lens around a cut axis, plus a rear cylinder for heavy sweeps. Rotation builds the frame,
 * Contains tests local points, and Contact searches a collider for a point inside the shape, using
 * Project to snap guesses onto it. Sizes come from SvenBalance, and the heavy flag picks which set
 * applies.
 */
using UnityEngine;
namespace SvenMod
{
    internal static class SvenSweepGeometry
    {
        internal static Quaternion Rotation(Vector3 direction, Vector3 fallbackForward)
        {
            // Below length 0.01 (squared 0.0001), the fallback and then world forward take over.
            if (!Finite(direction) || direction.sqrMagnitude < 0.0001f) direction = fallbackForward;
            if (!Finite(direction) || direction.sqrMagnitude < 0.0001f) direction = Vector3.forward;
            direction.Normalize();
            Vector3 left = Vector3.Cross(Vector3.up, direction);
            // A vertical direction has no cross product with world up, so the flattened fallback
            // supplies the sideways axis.
            if (left.sqrMagnitude < 0.0001f)
            {
                Vector3 flat = Vector3.ProjectOnPlane(fallbackForward, Vector3.up);
                if (!Finite(flat) || flat.sqrMagnitude < 0.0001f) flat = Vector3.forward;
                left = Vector3.Cross(Vector3.up, flat.normalized);
            }
            // Example: direction (0,0,1) gives sideways (1,0,0) and up (0,1,0), so a level sweep
            // keeps world up.
            return Quaternion.LookRotation(direction, Vector3.Cross(direction, left).normalized);
        }
        internal static float TransverseScale(bool heavy, Vector3 cutAxis)
        {
            float previewHeight = SvenBalance.SweepRadius(heavy) * Mathf.Sin(SvenBalance.SweepAngle(heavy) * .5f * Mathf.Deg2Rad) * Mathf.Abs(cutAxis.y);
            // Squashes the cut-axis extent to fit SweepHalfHeight, never stretching it: a preview
            // height of 8 against a half height of 4 gives 0.5. The 0.001 floor keeps the division
            // finite when the cut axis is level.
            return Mathf.Min(1f, SvenBalance.SweepHalfHeight(heavy) / Mathf.Max(.001f, previewHeight));
        }
        internal static bool Contains(Vector3 local, bool heavy, Vector3 cutAxis)
        {
            if (!Finite(local)) return false;
            // Heavy sweeps also accept points behind the origin within a vertical cylinder of
            // radius 3 and half-height 6.
            if (heavy && local.z < 0f)
                return local.x * local.x + local.z * local.z <= Mathf.Pow(3.001f, 2f)
                    && Mathf.Abs(local.y) <= 6.001f;
            Vector3 normal = Vector3.Cross(Vector3.forward, cutAxis);
            if (Mathf.Abs(Vector3.Dot(local, normal)) > SvenBalance.SweepHalfThickness(heavy) + .001f) return false;
            float scale = TransverseScale(heavy, cutAxis);
            // Dividing by the scale undoes the squash before the radius and half-angle checks in
            // the cut plane.
            float distance = Mathf.Sqrt(Mathf.Pow(Vector3.Dot(local, cutAxis) / scale, 2f) + local.z * local.z);
            return distance <= SvenBalance.SweepRadius(heavy) + .001f && (distance < .001f || local.z / distance >= Mathf.Cos(SvenBalance.SweepAngle(heavy) * .5f * Mathf.Deg2Rad) - .00001f);
        }
        // The collider's closest point is only a seed. Project that seed into the curved lens; heavy sweeps also
        // try a projection into the rear hook.
        internal static bool Contact(Collider collider, Vector3 origin, Quaternion rotation, bool heavy, Vector3 cutAxis, out Vector3 point)
        {
            Quaternion inverse = Quaternion.Inverse(rotation);
            point = collider.ClosestPoint(origin);
            if (Contains(inverse * (point - origin), heavy, cutAxis)) return true;
            // Heavy sweeps run a second pass, again starting from the bounds centre, against the
            // rear cylinder.
            for (int r = 0; r < (heavy ? 2 : 1); r++)
            {
                Vector3 local = inverse * (collider.bounds.center - origin);
                // Alternates snapping onto the shape and taking the collider's closest point for
                // up to 8 rounds, stopping early once the estimate stops moving.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 swept = Project(local, heavy, cutAxis, r == 1);
                    point = collider.ClosestPoint(origin + rotation * swept);
                    Vector3 real = inverse * (point - origin);
                    if (Contains(real, heavy, cutAxis)) return true;
                    if ((real - local).sqrMagnitude < .00000001f) break;
                    local = real;
                }
            }
            return false;
        }
        private static Vector3 Project(Vector3 local, bool heavy, Vector3 cutAxis, bool rear)
        {
            if (rear)
                return Vector3.ClampMagnitude(new Vector3(local.x, 0f, Mathf.Min(0f, local.z)), SvenBalance.MomentumRearRadius)
                    + Vector3.up * Mathf.Clamp(local.y, -SvenBalance.MomentumHalfHeight, SvenBalance.MomentumHalfHeight);
            float scale = TransverseScale(heavy, cutAxis); float cut = Vector3.Dot(local, cutAxis) / scale;
            float half = SvenBalance.SweepAngle(heavy) * .5f * Mathf.Deg2Rad;
            // The angle is clamped to the half angle; the distance is the point's projection onto
            // that ray, clamped between 0 and the radius.
            float angle = Mathf.Clamp(Mathf.Atan2(cut, local.z), -half, half);
            float distance = Mathf.Clamp(cut * Mathf.Sin(angle) + local.z * Mathf.Cos(angle), 0f, SvenBalance.SweepRadius(heavy));
            Vector3 normal = Vector3.Cross(Vector3.forward, cutAxis); float thickness = SvenBalance.SweepHalfThickness(heavy);
            return cutAxis * (Mathf.Sin(angle) * distance * scale) + Vector3.forward * (Mathf.Cos(angle) * distance)
                + normal * Mathf.Clamp(Vector3.Dot(local, normal), -thickness, thickness);
        }
        /// <summary>
        /// A squared length that overflows to infinity also counts as non-finite.
        /// </summary>
        private static bool Finite(Vector3 value) { return !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude); }
    }
}
