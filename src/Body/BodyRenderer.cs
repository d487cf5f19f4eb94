using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BeltaLin.Body
{
    /// <summary>
    /// John drawn as one box per part, built from the asset folder's body.txt. The parts are children
    /// of one root at his feet, turned to his heading and scaled from sim units, so each part's local
    /// place is straight from the pose.
    /// </summary>
    internal sealed class BodyRenderer
    {
        sealed class Part
        {
            internal int parent;
            internal Vector3 pivot;
            internal Transform t;
            internal MeshRenderer mr;
        }

        readonly List<Part> parts = new List<Part>();
        readonly GameObject root;
        readonly Material opaque, clear;
        // Each part's pivot and turn in John's frame, from the last Solve.
        readonly Vector3[] pos = new Vector3[Pose.Count];
        readonly Quaternion[] rot = new Quaternion[Pose.Count];
        // John's frame in the world, from the last Draw.
        Vector3 origin;
        Quaternion facing = Quaternion.identity;

        internal float Alpha = 1f;

        internal bool Visible
        {
            get { return root.activeSelf; }
            set { if (root.activeSelf != value) root.SetActive(value); }
        }

        internal BodyRenderer(string name)
        {
            root = new GameObject(name);
            // one body serves the whole session, like the controller that owns it
            Object.DontDestroyOnLoad(root);
            string path = Path.Combine(Assets.Dir, "body.txt");
            string tex = null;
            // A file that fails a check takes the root, with the parts read so far, away again.
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0 || w[0].StartsWith("#")) continue;
                    if (w[0] == "texture" && w.Length == 2) { tex = w[1]; continue; }
                    if (w.Length != 12) throw new FormatException(path + ": expected 12 fields in \"" + line + "\"");
                    var f = new float[9];
                    for (int i = 0; i < 9; i++) f[i] = float.Parse(w[i + 2], CultureInfo.InvariantCulture);
                    int parent = int.Parse(w[1], CultureInfo.InvariantCulture);
                    // Parents come first, so Solve places every part in one pass in file order.
                    if (parent >= parts.Count) throw new FormatException(path + ": " + w[0] + " comes before its parent");
                    var go = new GameObject(w[0]);
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = Box(w[0], new Vector3(f[3], f[4], f[5]), new Vector3(f[6], f[7], f[8]),
                        Fx.Hex(int.Parse(w[11], NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
                    var mr = go.AddComponent<MeshRenderer>();
                    // the blob shadow (Fx) already marks him on the floor
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    parts.Add(new Part { parent = parent, pivot = new Vector3(f[0], f[1], f[2]), t = go.transform, mr = mr });
                }
                // The animator moves parts by index, so the file must hold exactly its parts.
                if (parts.Count != Pose.Count) throw new FormatException(path + ": " + parts.Count + " parts, the animator moves " + Pose.Count);
            }
            catch
            {
                Object.Destroy(root);
                throw;
            }
            Texture t = tex != null ? Assets.Tex(tex) : (Texture)Assets.White;
            // Opaque until the camera comes close and fades him (Alpha), then the blended copy.
            opaque = Assets.Material(t, 2);
            clear = Assets.Material(t, 2, true);
        }

        internal static float Heading(Pose pose, float yaw) { return yaw + pose.turn; }

        /// <summary>
        /// The camera and view are not needed: the parts are ordinary scene meshes that the camera
        /// draws like anything else.
        /// </summary>
        internal void Draw(Pose pose, Vector3 feet, float yaw, Camera camera, Quaternion viewRotation)
        {
            // a limp body lies where the animator let it fall, not at the player's feet
            origin = pose.centre != null ? Units.FeetFromBodyCentre(pose.centre) : feet;
            facing = Quaternion.Euler(0f, Units.UnityYaw(Heading(pose, yaw)), 0f);
            root.transform.SetPositionAndRotation(origin, facing);
            root.transform.localScale = Vector3.one * Units.S;
            Solve(pose);
            // a hit flashes him red; a ready charge warms him toward gold
            Color tint = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.25f), pose.flash);
            tint = Color.Lerp(tint, new Color(1f, 0.9f, 0.5f), 0.7f * pose.glow);
            tint.a = Alpha;
            Material m = Alpha < 0.999f ? clear : opaque;
            m.color = tint;
            for (int i = 0; i < parts.Count; i++)
            {
                parts[i].t.localPosition = pos[i];
                parts[i].t.localRotation = rot[i];
                parts[i].mr.sharedMaterial = m;
            }
        }

        /// <summary>A point fixed to a part (sim units in the part's frame) in the world, in the frame of the last Draw.</summary>
        internal Vector3 PartPointWorld(Pose pose, int part, Vector3 localOffset)
        {
            Solve(pose);
            return origin + facing * ((pos[part] + rot[part] * localOffset) * Units.S);
        }

        // The first part hangs from the avatar origin, each other one from its parent's pivot.
        void Solve(Pose pose)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                Quaternion turn = Quaternion.Euler(pose.rot[i]);
                Vector3 at = p.pivot + pose.offset[i];
                if (p.parent < 0) { pos[i] = Vector3.up * Units.AvatarOrigin + pose.root + at; rot[i] = turn; }
                else { pos[i] = pos[p.parent] + rot[p.parent] * at; rot[i] = rot[p.parent] * turn; }
            }
        }

        /// <summary>A box around centre, coloured through its vertices, with each face its own four corners.</summary>
        static Mesh Box(string name, Vector3 centre, Vector3 size, Color colour)
        {
            var v = new List<Vector3>();
            var tris = new List<int>();
            var uv = new List<Vector2>();
            var col = new List<Color>();
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int face = 0; face < 6; face++)
            {
                // With w = n x u the corners run clockwise seen from outside, Unity's front face.
                Vector3 n = axes[face % 3] * (face < 3 ? 1f : -1f), u = axes[(face + 1) % 3], w = Vector3.Cross(n, u);
                int b = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    float a = k == 1 || k == 2 ? 1f : -1f, c = k >= 2 ? 1f : -1f;
                    Vector3 q = (n + u * a + w * c) * 0.5f;
                    v.Add(centre + new Vector3(q.x * size.x, q.y * size.y, q.z * size.z));
                    uv.Add(new Vector2(0.5f + 0.5f * a, 0.5f + 0.5f * c));
                    col.Add(colour);
                }
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var m = new Mesh { name = "fister_body_" + name };
            m.SetVertices(v);
            m.SetTriangles(tris, 0);
            m.SetUVs(0, uv);
            m.SetColors(col);
            m.RecalculateBounds();
            Object.DontDestroyOnLoad(m);
            return m;
        }
    }
}
