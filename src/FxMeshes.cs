/*
 * Builds simple procedural meshes on first request and caches each in a static field: spheres, an
 * icosahedron, a torus, a cone, rings, a disc, a quad and a cylinder. Each property returns its
 * cached mesh, or fills vertex and index lists and hands them to Make. Sphere and Annulus are
 * shared generators called with different sizes. Unity's equality treats a destroyed mesh as null,
 * so a destroyed mesh is rebuilt on the next access.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BeltaLin;

/// <summary>
/// Procedural meshes for the mod's effects, built once on first use and kept across scenes.
/// </summary>
internal static class FxMeshes
{
    private static Mesh puff;
    /// <summary>
    /// 5 columns by 4 rings gives 6 x 5 = 30 vertices and 40 triangles.
    /// </summary>
    internal static Mesh Puff => puff != null ? puff : puff = Sphere("puff", 5, 4);

    private static Mesh ico, sphere, torus, cone, shockRing, quad, diamond, cylinder,
        flatRing, disc;

    /// <summary>
    /// Vertices go in before triangles because Unity checks indices against the current vertex
    /// count; colours and UVs, when given, need one entry per vertex. Bounds are recalculated from
    /// the new vertices.
    /// </summary>
    private static Mesh Make(string name, List<Vector3> v, List<int> t,
        List<Color> c = null, List<Vector2> uv = null)
    {
        var m = new Mesh { name = "fister_" + name };
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        if (c != null) m.SetColors(c);
        if (uv != null) m.SetUVs(0, uv);
        m.RecalculateBounds();
        Object.DontDestroyOnLoad(m);
        return m;
    }

    /// <summary>Faceted icosphere (radius 1) for crystal fragments.</summary>
    internal static Mesh Ico
    {
        get
        {
            if (ico != null) return ico;
            // t is the golden ratio, about 1.618; the points (0, ±1, ±t) in cyclic order are the
            // twelve corners of a regular icosahedron.
            float t = (1f + Mathf.Sqrt(5f)) / 2f;
            var corners = new[]
            {
                new Vector3(-1, t, 0), new Vector3(1, t, 0), new Vector3(-1, -t, 0),
                new Vector3(1, -t, 0), new Vector3(0, -1, t), new Vector3(0, 1, t),
                new Vector3(0, -1, -t), new Vector3(0, 1, -t), new Vector3(t, 0, -1),
                new Vector3(t, 0, 1), new Vector3(-t, 0, -1), new Vector3(-t, 0, 1)
            };
            var idx = new[]
            {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
                3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
            };
            var v = new List<Vector3>();
            var tris = new List<int>();
            // Each of the 20 triangles gets its own three vertices, 60 in all, instead of sharing
            // corners; normalizing moves each onto the unit sphere, and the index list is just 0,
            // 1, 2 and so on.
            for (int i = 0; i < idx.Length; i++)
            {
                v.Add(corners[idx[i]].normalized);
                tris.Add(i);
            }
            return ico = Make("ico", v, tris);
        }
    }

    /// <summary>
    /// A UV sphere, radius 1: (ws + 1) x (hs + 1) vertices long-lat,
    /// 2 * ws * hs triangles.
    /// </summary>
    private static Mesh Sphere(string name, int ws, int hs)
    {
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int h = 0; h <= hs; h++)
        {
            // pole runs from 0 at the top ring (y = 1) to pi at the bottom (y = -1); column w = ws
            // repeats column 0, so the seam has its own vertices.
            float pole = Mathf.PI * h / hs;
            for (int w = 0; w <= ws; w++)
            {
                float a = 2f * Mathf.PI * w / ws;
                v.Add(new Vector3(
                    -Mathf.Cos(a) * Mathf.Sin(pole), Mathf.Cos(pole), Mathf.Sin(a) * Mathf.Sin(pole)));
            }
        }
        for (int h = 0; h < hs; h++)
        for (int w = 0; w < ws; w++)
        {
            // Each ring holds ws + 1 vertices, so r is the same column one ring down; with ws = 5,
            // h = 1, w = 2 this gives i = 8 and r = 14, and the quad i, r, r + 1, i + 1 becomes
            // two triangles.
            int i = h * (ws + 1) + w, r = i + ws + 1;
            t.Add(i); t.Add(r); t.Add(i + 1);
            t.Add(r); t.Add(r + 1); t.Add(i + 1);
        }
        return Make(name, v, t);
    }
    internal static Mesh SphereMesh => sphere != null ? sphere : sphere = Sphere("sphere", 16, 12);

    /// <summary>A very low-poly UV sphere (3 x 3 segments).</summary>
    internal static Mesh Diamond => diamond != null ? diamond : diamond = Sphere("diamond", 3, 3);

    /// <summary>Unit torus (major radius 1, minor 0.08) in the XY plane.</summary>
    internal static Mesh Torus
    {
        get
        {
            if (torus != null) return torus;
            var v = new List<Vector3>();
            var t = new List<int>();
            // Both loops include their end value to duplicate the seams, giving 7 x 37 = 259
            // vertices and 432 triangles.
            int major = 36, minor = 6;
            for (int i = 0; i <= minor; i++)
            for (int j = 0; j <= major; j++)
            {
                // u goes around Z and w around the tube; a tube of radius 0.08 at distance 1 spans
                // radius 0.92 to 1.08 in XY and ±0.08 in Z.
                float u = j / (float)major * Mathf.PI * 2f, w = i / (float)minor * Mathf.PI * 2f;
                v.Add(new Vector3((1f + 0.08f * Mathf.Cos(w)) * Mathf.Cos(u),
                    (1f + 0.08f * Mathf.Cos(w)) * Mathf.Sin(u), 0.08f * Mathf.Sin(w)));
            }
            for (int i = 1; i <= minor; i++)
            for (int j = 1; j <= major; j++)
            {
                // a and d lie on tube ring i, and b and c on ring i - 1, in the same two columns.
                int a = (major + 1) * i + j - 1, b = (major + 1) * (i - 1) + j - 1,
                    c = (major + 1) * (i - 1) + j, d = (major + 1) * i + j;
                t.Add(a); t.Add(b); t.Add(d); t.Add(b); t.Add(c); t.Add(d);
            }
            return torus = Make("torus", v, t);
        }
    }

    /// <summary>Unit flame cone from the origin (base circle at z = 1), radius 1.</summary>
    internal static Mesh Cone
    {
        get
        {
            if (cone != null) return cone;
            // Index 0 is the apex; rim vertices 1..13 follow, with 13 repeating 1 so the last fan
            // triangle closes. No base cap is built.
            var v = new List<Vector3> { Vector3.zero };
            var t = new List<int>();
            int seg = 12;
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1f));
            }
            for (int i = 1; i <= seg; i++)
            {
                t.Add(0); t.Add(i); t.Add(i + 1);
            }
            return cone = Make("cone", v, t);
        }
    }

    /// <summary>Thin ring on XY with vertex colours: a bright outer crest fading out inward.</summary>
    internal static Mesh ShockRing
    {
        get
        {
            if (shockRing != null) return shockRing;
            var v = new List<Vector3>();
            var c = new List<Color>();
            var t = new List<int>();
            int segs = 40;
            var crest = new Color(0.97f, 0.95f, 0.90f, 0.85f);
            const int bands = 2;
            for (int band = 0; band <= bands; band++)
            {
                // thin annulus 0.3 .. 0.5, all cream, soft inner edge
                float r = 0.3f + 0.2f * (band / (float)bands);
                // The rows sit at r = 0.3, 0.4 and 0.5, so t01 is 0, 0.5 and 1: alpha is 0 inside
                // and 0.25 in the middle, and only the outer row passes 0.9 and takes the crest
                // colour.
                float t01 = Mathf.Clamp01((r - 0.3f) / 0.2f);
                var col = t01 > 0.9f ? crest : new Color(0.86f, 0.83f, 0.78f, t01 * 0.5f);
                for (int i = 0; i <= segs; i++)
                {
                    float a = i / (float)segs * Mathf.PI * 2f;
                    v.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f));
                    c.Add(col);
                }
            }
            for (int band = 0; band < bands; band++)
            for (int i = 0; i < segs; i++)
            {
                // Each row holds segs + 1 = 41 vertices, so b is directly outward from a.
                int a = band * (segs + 1) + i, b = a + segs + 1;
                t.Add(a); t.Add(b); t.Add(a + 1);
                t.Add(b); t.Add(b + 1); t.Add(a + 1);
            }
            return shockRing = Make("shockring", v, t, c);
        }
    }

    /// <summary>Flat annulus from 0.59375 to 1 in XY with planar UVs.</summary>
    internal static Mesh FlatRing => flatRing != null ? flatRing : flatRing = Annulus("flatring", 0.59375f, 1f, 28);
    internal static Mesh Disc => disc != null ? disc : disc = Annulus("disc", 0f, 1f, 16);

    /// <param name="inner">Inner radius (0 = closed disc).</param>
    private static Mesh Annulus(string name, float inner, float outer, int segs)
    {
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        // Vertices come in pairs, inner at even and outer at odd index, with the last pair
        // repeating the first. UVs map the radius-1 circle onto 0..1; for example, the outer
        // vertex at angle 0 gets (1, 0.5).
        for (int i = 0; i <= segs; i++)
        {
            float a = i / (float)segs * Mathf.PI * 2f;
            var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            v.Add(dir * inner);
            v.Add(dir * outer);
            uv.Add(new Vector2(0.5f + dir.x * inner * 0.5f, 0.5f + dir.y * inner * 0.5f));
            uv.Add(new Vector2(0.5f + dir.x * outer * 0.5f, 0.5f + dir.y * outer * 0.5f));
        }
        for (int i = 0; i < segs; i++)
        {
            // a and a + 1 are the inner and outer vertex at one angle, and a + 2 and a + 3 the
            // pair at the next; two triangles fill the gap.
            int a = i * 2;
            t.Add(a); t.Add(a + 1); t.Add(a + 2);
            t.Add(a + 1); t.Add(a + 3); t.Add(a + 2);
        }
        return Make(name, v, t, null, uv);
    }

    internal static Mesh Quad
    {
        get
        {
            if (quad != null) return quad;
            // A unit quad centred on the origin, split along the 0-2 diagonal, with UV (0, 0) at
            // the lower left.
            var v = new List<Vector3>
            {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0)
            };
            var uv = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            return quad = Make("quad", v, new List<int> { 0, 2, 1, 0, 3, 2 }, null, uv);
        }
    }

    /// <summary>Open unit cylinder, radius 1, from z = 0 to z = 1.</summary>
    internal static Mesh Cylinder
    {
        get
        {
            if (cylinder != null) return cylinder;
            var v = new List<Vector3>();
            var t = new List<int>();
            int seg = 8;
            // Gives 18 vertices as bottom/top pairs, the last pair repeating the first; the
            // pairing matches Annulus and yields 16 side triangles with no end caps.
            for (int i = 0; i <= seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f));
                v.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1f));
            }
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2;
                t.Add(a); t.Add(a + 1); t.Add(a + 2);
                t.Add(a + 1); t.Add(a + 3); t.Add(a + 2);
            }
            return cylinder = Make("cylinder", v, t);
        }
    }
}
