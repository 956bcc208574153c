/*
 * Provides a reusable grid mesh whose vertices are rewritten every frame, and a fading range
 * indicator. SvenSpatialMesh lays out strips of rows × columns vertices and builds its triangles
 * once. After that, callers write positions and colors with Set and push them to the mesh with
 * Upload. SvenRangeVisual draws a forward sector, plus an optional rear half-disc, from line
 * renderers and fan meshes, then fades them through Sample, which callers drive with elapsed
 * seconds. Both classes release their meshes through SvenVfx.Dispose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SvenMod
{
    internal sealed class SvenSpatialMesh
    {
        internal readonly Mesh mesh;
        internal readonly GameObject gameObject;
        internal readonly Vector3[] vertices;
        internal readonly Vector2[] uv;
        internal readonly Color[] colors;
        private readonly int columns;
        private readonly int rows;

        /// <summary>
        /// The vertex index is (strip * rows + row) * columns + column, with rows = steps + 1. For
        /// example, strips 1, steps 120, across 9 gives 121 × 9 = 1089 vertices and 120 × 8 × 6 =
        /// 5760 triangle indices. The u coordinate runs 0 to 1 along rows and v runs 0 to 1 across
        /// columns, so across must be at least 2 to avoid dividing by zero.
        /// </summary>
        internal SvenSpatialMesh(Transform parent, string name, string texture, int strips, int steps, int across)
        {
            columns = across;
            rows = steps + 1;
            vertices = new Vector3[strips * rows * columns];
            uv = new Vector2[vertices.Length];
            colors = new Color[vertices.Length];
            var triangles = new int[strips * steps * (columns - 1) * 6];
            var index = 0;
            for (var strip = 0; strip < strips; strip++)
            {
                for (var row = 0; row < rows; row++)
                {
                    for (var column = 0; column < columns; column++)
                    {
                        var i = (strip * rows + row) * columns + column;
                        uv[i] = new Vector2(row / (float)steps, column / (float)(columns - 1));
                        // The last row and the last column start no quad. Every other vertex
                        // starts two triangles with its right neighbour (i + 1) and the vertex one
                        // row further on (i + columns).
                        if (row == steps || column == columns - 1)
                        {
                            continue;
                        }

                        triangles[index++] = i;
                        triangles[index++] = i + columns;
                        triangles[index++] = i + 1;
                        triangles[index++] = i + 1;
                        triangles[index++] = i + columns;
                        triangles[index++] = i + columns + 1;
                    }
                }
            }

            mesh = new Mesh { name = name };
            // Marked dynamic because Upload replaces the vertex and color arrays repeatedly.
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.colors = colors;
            mesh.triangles = triangles;
            gameObject = SvenVfx.Layer(parent, name, texture, Color.white, mesh, false).go;
        }

        /// <summary>
        /// Only writes to the arrays. Nothing reaches the mesh until Upload is called.
        /// </summary>
        internal void Set(int strip, int row, int column, Vector3 point, Color color)
        {
            var i = (strip * rows + row) * columns + column;
            vertices[i] = point;
            colors[i] = color;
        }

        internal void Upload()
        {
            mesh.vertices = vertices;
            mesh.colors = colors;
            // Bounds are recomputed so that culling follows the moved vertices.
            mesh.RecalculateBounds();
        }

        internal void Dispose()
        {
            SvenVfx.Dispose(mesh);
        }
    }

    public sealed class SvenRangeVisual : MonoBehaviour
    {
        private readonly List<LineRenderer> edges = new List<LineRenderer>();
        private readonly List<SvenVfxLayer> fills = new List<SvenVfxLayer>();
        private Color color;
        private float lifetime;

        /// <summary>
        /// color and lifetime must be set before Sector and Sample run, because both read them.
        /// Sample(0) applies the starting alpha straight away.
        /// </summary>
        public void Initialize(float radius, float degrees, float rearRadius, Color tint, float y, float duration)
        {
            color = tint;
            lifetime = duration;
            Sector(radius, degrees, 0, y);
            if (rearRadius > 0)
            {
                // A half-disc centered on yaw 180, which means it lies behind the owner.
                Sector(rearRadius, 180, 180, y);
            }

            Sample(0);
        }

        private void Sector(float radius, float degrees, float yaw, float y)
        {
            // The outer arc has 97 points spread evenly from -degrees/2 to +degrees/2 around local
            // +Z, then turned by yaw. For degrees 120, point 0 sits at -60° and point 96 at +60°.
            // Line width grows with radius, so radius 10 gives 0.08 + 0.12 = 0.2.
            const int steps = 96;
            var rotation = Quaternion.Euler(0, yaw, 0);
            var outer = SvenVfx.Line(transform, "Hit range outer boundary", "beam_hotwhite", color,
                0.08f + radius * 0.012f, steps + 1);
            outer.widthCurve = AnimationCurve.Constant(0, 1, 1);
            edges.Add(outer);
            for (var i = 0; i <= steps; i++)
            {
                var angle = (i / (float)steps - 0.5f) * degrees * Mathf.Deg2Rad;
                outer.SetPosition(i, rotation * new Vector3(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius));
            }

            // A full circle has no straight sides, so the two radial edges are drawn only for
            // sectors narrower than 359°.
            if (degrees < 359)
            {
                foreach (int side in new[] { -1, 1 })
                {
                    var edge = SvenVfx.Line(transform, "Hit range side boundary", "beam_hotwhite", color,
                        0.055f + radius * 0.007f, 2);
                    edge.widthCurve = AnimationCurve.Constant(0, 1, 1);
                    edge.SetPosition(0, Vector3.up * y);
                    var angle = side * degrees * 0.5f * Mathf.Deg2Rad;
                    edge.SetPosition(1, rotation *
                        new Vector3(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius));
                    edges.Add(edge);
                }
            }

            // The interior fan is placed at height y, turned by the same yaw and scaled uniformly
            // by radius, so it lines up with the boundary lines.
            var fill = SvenVfx.Layer(transform, "Hit range interior", "particle_glow_05", color, SvenVfx.Arc(degrees, 0), false);
            fill.go.transform.localPosition = Vector3.up * y;
            fill.go.transform.localRotation = rotation;
            fill.go.transform.localScale = Vector3.one * radius;
            fills.Add(fill);
        }

        /// <summary>
        /// Alpha holds steady for the first quarter of the lifetime, then eases to zero. For
        /// example, with lifetime 1 and seconds 0.625, (0.625 − 0.25) / 0.75 = 0.5, SmoothStep
        /// gives 0.5, and fade is 0.5, so lines get alpha 0.425 and the fill gets 0.08. Once unit
        /// reaches 1, all pieces are hidden.
        /// </summary>
        public void Sample(float seconds)
        {
            var unit = Mathf.Clamp01(seconds / lifetime);
            var fade = 1 - Mathf.SmoothStep(0, 1, Mathf.Clamp01((unit - 0.25f) / 0.75f));
            var line = color;
            line.a = 0.85f * fade;
            foreach (var edge in edges)
            {
                edge.enabled = unit < 1;
                edge.startColor = edge.endColor = line;
            }

            var surface = color;
            surface.a = 0.16f * fade;
            foreach (var fill in fills)
            {
                fill.go.SetActive(unit < 1);
                fill.Tint(surface, 0);
            }
        }

        private void OnDestroy()
        {
            foreach (var fill in fills)
            {
                SvenVfx.Dispose(fill.mesh);
            }
        }
    }
}
