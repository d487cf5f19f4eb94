/*
 * Spawns and animates short-lived visual effects for the fist mode, plus a few long-lived helpers:
 * a blob shadow, an aim line with a hit marker, and full-screen overlays. Every transient effect
 * takes a Piece from Get. Get reuses a pooled GameObject from one of two free stacks, opaque or
 * clear, or builds a new one with its own material, then adds it to the live list; the caller sets
 * the piece's life and an update callback. Each frame, Update ages the live pieces, runs their
 * callbacks, and returns a piece to its pool once its age reaches its life or its callback throws.
 * Update then decays the screen flash and runs UpdateContinuous, which turns simulation state
 * changes into one-shot effects, emits trails and puffs, and moves the shadow. LateFrame draws the
 * aim line, and OnGUI paints the speed lines and flash from the feel and flash values left by the
 * per-frame code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BeltaLin
{
    /// <summary>
    /// Transient effects for the fist mode: bursts, rings, shockwaves, floor cracks, debris,
    /// speed trails, the blob shadow, the aim line and the screen overlays.
    ///
    /// Object pool: every transient piece is a pooled object turned off and back on, each with
    /// its own material instance so a repeat only has to recolour.
    /// </summary>
    sealed class Fx : MonoBehaviour
    {
        internal static Fx Instance;

        /// <summary>
        /// Local copy of Units.S. The effect methods multiply their distance, speed and size
        /// arguments by it, so callers pass unscaled values.
        /// </summary>
        const float S = Units.S;
        /// <summary>
        /// Every piece currently shown. Update walks this list backwards, so RemoveAt during the
        /// walk never skips an entry. The 256 only presizes the list.
        /// </summary>
        readonly List<Piece> live = new List<Piece>(256);
        /// <summary>
        /// Pieces are kept on separate stacks by material kind, so a freed piece always goes back
        /// to the stack whose template its material was copied from.
        /// </summary>
        readonly Stack<Piece> freeOpaque = new Stack<Piece>();   // opaque
        readonly Stack<Piece> freeClear = new Stack<Piece>();    // clear queue

        /// <summary>
        /// Built lazily by EnsureRoot. Each new piece gets its own copy of one of these through new
        /// Material.
        /// </summary>
        Material opaqueTemplate, clearTemplate;
        /// <summary>
        /// Parent of every pooled piece. It survives scene loads through DontDestroyOnLoad.
        /// </summary>
        GameObject root;

        // ---------- palette & colour ramps ----------
        internal static readonly Color[] FireRamp = Ramp(0xFFF3B0, 0xFFC93A, 0xFF7A1A, 0xE2410F, 0x6D5148);
        /// <summary>
        /// Colour stops read by Sample from t = 0 (first entry, at birth) to t = 1 (last entry, at
        /// expiry).
        /// </summary>
        internal static readonly Color[] SparkRamp = Ramp(0xFFFFFF, 0xFFF27A, 0xFFD52E, 0xFFA51F);
        internal static readonly Color[] SmokeRamp = Ramp(0x8A6A5E, 0x6B5750, 0x57504D, 0x4A4644);
        internal static readonly Color[] SteamRamp = Ramp(0xFFFFFF, 0xEEF1F3, 0xD3D8DC, 0xB3BAC0);
        /// <summary>
        /// Converts each packed int to a Color through Hex, keeping the order of the stops.
        /// </summary>
        static Color[] Ramp(params int[] stops)
        {
            var r = new Color[stops.Length];
            for (int i = 0; i < stops.Length; i++) r[i] = Hex(stops[i]);
            return r;
        }
        /// <summary>
        /// Unpacks 0xRRGGBB with bits 16–23 as red, 8–15 as green and 0–7 as blue; alpha comes from
        /// the argument. For example, 0x0080FF gives (0, 128/255 ≈ 0.502, 1).
        /// </summary>
        internal static Color Hex(int h, float a = 1f) =>
            new Color((h >> 16 & 255) / 255f, (h >> 8 & 255) / 255f, (h & 255) / 255f, a);
        /// <summary>
        /// Piecewise-linear lookup over a ramp of at least two stops. On a 5-stop ramp, t = 0.6
        /// gives x = 2.4, i = 2, and the colour lerps ramp[2]→ramp[3] by 0.4. At t = 1, x = 4 but i
        /// is capped at 3, so the lerp by 1 returns ramp[4] without reading past the end.
        /// </summary>
        static Color Sample(Color[] ramp, float t)
        {
            float x = Mathf.Clamp01(t) * (ramp.Length - 1);
            int i = Mathf.Min(ramp.Length - 2, (int)x);
            return Color.Lerp(ramp[i], ramp[i + 1], x - i);
        }

        // ---------- pieces ----------
        sealed class Piece
        {
            public GameObject go;
            public MeshFilter mf;
            public MeshRenderer mr;
            public Material mat;
            public bool opaque;
            /// <summary>
            /// Update advances age. A piece is freed once age ≥ life, and Get resets only age, so
            /// every spawner must set life itself.
            /// </summary>
            public float age, life;
            /// <summary>
            /// Called every frame with the piece and dt. Spawners also call it once with dt 0, so
            /// the first rendered frame already has the right scale and colour.
            /// </summary>
            public Action<Piece, float> update;
            /// <summary>
            /// vel is in world units per second. spin is used only by Debris, as Euler degrees per
            /// second.
            /// </summary>
            public Vector3 vel, spin;
            public float size0, drag, lift;
            /// <summary>
            /// Per-effect scratch slots whose meaning each spawner picks. Ring uses them as start
            /// radius, end radius and opacity; TrailSegment uses a0 for width and b0 for length.
            /// </summary>
            public float a0, b0, c0;
            public Color[] ramp;
            public Color color;
        }

        /// <summary>
        /// Lazily builds the root and the material templates.
        /// </summary>
        void EnsureRoot()
        {
            // When the root is missing (never made, or destroyed with its children), the pooled
            // and live pieces went with it, so all three collections are cleared before a new root
            // is made.
            if (root == null)
            {
                root = new GameObject("FisterFx");
                DontDestroyOnLoad(root);
                live.Clear(); freeOpaque.Clear(); freeClear.Clear();
            }
            // Only opaqueTemplate is tested, so both templates are rebuilt together.
            if (opaqueTemplate == null)
            {
                opaqueTemplate = Assets.Material(Assets.White, 0, false, false);
                clearTemplate = new Material(Shader.Find("Sprites/Default")); // transparent, no cull
                DontDestroyOnLoad(clearTemplate);
            }
        }

        /// <summary>
        /// Pops pooled entries until it finds one whose GameObject still exists; stale entries are
        /// dropped. It resets mesh, texture (Assets.White by default), texture scale and offset,
        /// render queue, age, scale and rotation. Position, velocity, life, colour and update are
        /// left for the caller to set.
        /// </summary>
        Piece Get(bool opaque, Mesh mesh, Texture tex = null)
        {
            EnsureRoot();
            var pool = opaque ? freeOpaque : freeClear;
            Piece p = null;
            while (pool.Count > 0 && (p == null || p.go == null)) p = pool.Pop();
            if (p == null || p.go == null)
            {
                p = new Piece { opaque = opaque };
                p.go = new GameObject("fx");
                p.go.transform.SetParent(root.transform, false);
                p.mf = p.go.AddComponent<MeshFilter>();
                p.mr = p.go.AddComponent<MeshRenderer>();
                p.mr.shadowCastingMode = ShadowCastingMode.Off;
                p.mr.receiveShadows = false;
                // Each piece owns its material copy, so SetColor or a texture change on one piece
                // never shows on another.
                p.mat = new Material(opaque ? opaqueTemplate : clearTemplate);
                p.mr.sharedMaterial = p.mat;
            }
            p.go.SetActive(true);
            p.mf.sharedMesh = mesh;
            p.mat.mainTexture = tex != null ? tex : Assets.White;
            p.mat.mainTextureScale = Vector2.one;
            p.mat.mainTextureOffset = Vector2.zero;
            // Queue is reset on every reuse because Blast, Crack, ExplosionSprite, TrailSegment
            // and CriticalIcon raise it on the pieces they take.
            p.mat.renderQueue = opaque ? 2000 : 3000;
            p.age = 0f;
            p.go.transform.localScale = Vector3.one;
            p.go.transform.rotation = Quaternion.identity;
            // The piece is live from here, so its life and update must be set before the next
            // Update runs it.
            live.Add(p);
            return p;
        }
        /// <summary>
        /// Returns a piece to its pool without touching live. Callers remove it from live first, as
        /// Update does. A piece whose GameObject is already gone is not pooled again.
        /// </summary>
        void Free(Piece p)
        {
            if (p.go == null) return;
            // A freed icon piece may be taken by another effect, so the icon lets go of it.
            if (p == icon) icon = null;
            // Deactivation hides the piece while it sits in the pool.
            p.go.SetActive(false);
            (p.opaque ? freeOpaque : freeClear).Push(p);
        }
        /// <summary>
        /// Since every piece owns its material, this recolours that piece alone.
        /// </summary>
        static void SetColor(Piece p, Color c) { p.mat.color = c; }

        /// <summary>
        /// Runs the live pieces, then the screen flash, then the per-frame continuous effects.
        /// </summary>
        void Update()
        {
            float dt = Time.deltaTime;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                // A destroyed GameObject is dropped from live without being pooled.
                if (p.go == null) { live.RemoveAt(i); continue; }
                p.age += dt;
                // Expiry is checked before the callback, so callbacks only ever see t = age / life
                // below 1.
                if (p.age >= p.life) { live.RemoveAt(i); Free(p); continue; }
                // A throwing callback retires only its own piece; the rest of the list still runs.
                try { p.update(p, dt); }
                catch (Exception) { live.RemoveAt(i); Free(p); }
            }
            // Frame-rate-independent decay by a factor of 0.85 per 1/60 s. A flash of 0.3 is about
            // 0.3 × 0.85^30 ≈ 0.0023 after half a second, so it has already been snapped to zero.
            flash *= Mathf.Pow(0.85f, dt * 60f);
            if (flash < 0.01f) flash = 0f;
            // Errors in the continuous effects are logged as warnings, and the frame goes on.
            try { UpdateContinuous(dt); }
            catch (Exception e) { FisterPlugin.Log.LogWarning("fx: " + e.Message); }
        }

        // ---------------------------------------------------------------- bursts

        internal void Burst(Color[] ramp, Vector3 at, int count, float speed, float size, float life, float lift = 0f)
        {
            // Each mote is an opaque piece with the FxMeshes.Ico mesh, animated by UpdateMote.
            for (int i = 0; i < count; i++)
            {
                var p = Get(true, FxMeshes.Ico);
                var dir = UnityEngine.Random.onUnitSphere;
                // A random direction at 45–100% of speed, plus a fixed upward push of a quarter of
                // speed.
                p.vel = (dir * speed * (0.45f + UnityEngine.Random.value * 0.55f) + Vector3.up * speed * 0.25f) * S;
                // Size varies from 60% to 120% of the given size.
                p.size0 = size * (0.6f + UnityEngine.Random.value * 0.6f) * S;
                // Life varies from 70% to 120% of the given life, never below 0.05 s.
                p.life = Mathf.Max(0.05f, life * (0.7f + UnityEngine.Random.value * 0.5f));
                // Drag is a per-second rate that UpdateMote applies to every axis.
                p.drag = 3.2f; p.lift = lift * S; p.ramp = ramp;
                p.go.transform.position = at;
                p.go.transform.rotation = UnityEngine.Random.rotation;
                p.update = UpdateMote;
                UpdateMote(p, 0f);
            }
        }

        /// <summary>
        /// Drag slows all three axes, and lift adds upward acceleration.
        /// </summary>
        static void UpdateMote(Piece p, float dt)
        {
            float t = p.age / p.life;
            // The factor is clamped at 0, so a frame longer than 1/drag (about 0.31 s at drag 3.2)
            // stops the mote instead of reversing it.
            float drag = Mathf.Max(0f, 1f - p.drag * dt);
            p.vel.x *= drag; p.vel.z *= drag;
            p.vel.y = p.vel.y * drag + p.lift * dt;
            p.go.transform.position += p.vel * dt;
            // Size envelope: it grows from 45% to 100% over the first 18% of life, then falls as 1
            // − ((t − 0.18)/0.82)^1.6 to zero at t = 1. For example, t = 0.59 gives 0.5^1.6 ≈
            // 0.33, so size ≈ 0.67.
            float size = t < 0.18f ? 0.45f + t / 0.18f * 0.55f : 1f - Mathf.Pow((t - 0.18f) / 0.82f, 1.6f);
            p.go.transform.localScale = Vector3.one * (p.size0 * Mathf.Max(0f, size));
            SetColor(p, Sample(p.ramp, t));
        }

        /// <summary>
        /// A torus whose forward axis is turned to face along facing; a near-zero facing falls back
        /// to straight up.
        /// </summary>
        internal void Ring(Vector3 at, Vector3 facing, Color c, float from, float to, float dur, float opacity)
        {
            var p = Get(false, FxMeshes.Torus);
            p.go.transform.position = at;
            p.go.transform.rotation = Quaternion.FromToRotation(Vector3.forward,
                facing.sqrMagnitude > 1e-6f ? facing.normalized : Vector3.up);
            p.life = dur; p.a0 = from * S; p.b0 = to * S; p.c0 = opacity; p.color = c;
            p.update = (q, dt) =>
            {
                float t = q.age / q.life;
                // Cubic ease-out. At t = 0.5, e = 0.875, so most of the growth happens early.
                float e = 1f - Mathf.Pow(1f - t, 3f);
                q.go.transform.localScale = Vector3.one * (q.a0 + (q.b0 - q.a0) * e);
                // Quadratic fade: at t = 0.5 alpha is still 75% of the starting opacity.
                var col = q.color; col.a = q.c0 * (1f - t * t);
                SetColor(q, col);
            };
            p.update(p, 0f);
        }

        /// <summary>
        /// Same growth curve as Ring, but on a sphere with a linear alpha fade. Note that the
        /// parameter order is opacity before duration, the reverse of Ring.
        /// </summary>
        internal void Pulse(Vector3 at, Color c, float from, float to, float opacity, float dur)
        {
            var p = Get(false, FxMeshes.SphereMesh);
            p.go.transform.position = at;
            p.life = dur; p.a0 = from * S; p.b0 = to * S; p.c0 = opacity; p.color = c;
            p.update = (q, dt) =>
            {
                float t = q.age / q.life;
                float e = 1f - Mathf.Pow(1f - t, 3f);
                q.go.transform.localScale = Vector3.one * (q.a0 + (q.b0 - q.a0) * e);
                var col = q.color; col.a = q.c0 * (1f - t);
                SetColor(q, col);
            };
            p.update(p, 0f);
        }

        /// <summary>
        /// A directional burst: two layered cones along <paramref name="dir"/> that shoot
        /// forward, then fade.
        /// </summary>
        internal void Blast(Vector3 at, Vector3 dir, float length, float radius, float dur, int outerHex, int innerHex)
        {
            // Layer 0 is the outer cone at full size. Layer 1 has 85% of the length and 50% of the
            // radius, and queue 3001 draws it after the outer cone.
            for (int layer = 0; layer < 2; layer++)
            {
                var p = Get(false, FxMeshes.Cone);
                p.go.transform.position = at;
                p.go.transform.rotation = Quaternion.FromToRotation(Vector3.forward, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward);
                p.life = dur;
                p.a0 = length * S * (layer == 0 ? 1f : 0.85f);
                p.b0 = radius * S * (layer == 0 ? 1f : 0.5f);
                p.color = Hex(layer == 0 ? outerHex : innerHex);
                p.mat.renderQueue = 3000 + layer;
                bool outer = layer == 0;
                p.update = (q, dt) =>
                {
                    float t = q.age / q.life;
                    // Length grows from 35% to 100% by t = 0.25. fade holds at 1 until then, then
                    // falls linearly to 0 at t = 1, shrinking the radius with it; at t = 0.625,
                    // fade = 0.5.
                    float grow = Mathf.Min(1f, 4f * t);   // shoots forward, then holds and fades
                    float fade = 1f - Mathf.Max(0f, (t - 0.25f) / 0.75f);
                    q.go.transform.localScale = new Vector3(q.b0 * fade, q.b0 * fade, q.a0 * (0.35f + 0.65f * grow));
                    // The outer layer's alpha is capped at 0.9 of fade; the inner layer uses fade
                    // directly.
                    var col = q.color; col.a = outer ? 0.9f * fade : fade;
                    SetColor(q, col);
                };
                p.update(p, 0f);
            }
        }

        internal void Shockwave(Vector3 at, float maxRadius, Vector3? normal = null)
        {
            // With an explicit normal, the ring sits at at with that normal. Otherwise a ray from
            // 2.5 S above at looks down 6 S for environment ground.
            Vector3 point = at, n = Vector3.up;
            if (normal.HasValue) n = normal.Value.normalized;
            else
            {
                var a = at + Vector3.up * 2.5f * S;
                if (Physics.Raycast(a, Vector3.down, out var h, 2.5f * S + 3.5f * S,
                    LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore) && h.normal.y > 0.25f)
                { n = h.normal; point = h.point + h.normal * ((h.normal.y <= 0.65f ? 0.075f : 0.045f) * S); }
            }
            var p = Get(false, FxMeshes.ShockRing);
            p.go.transform.position = point;
            p.go.transform.rotation = Quaternion.FromToRotation(Vector3.forward, n);
            // Fixed 0.5 s life; a0 holds the final radius.
            p.life = 0.5f; p.a0 = maxRadius * S;
            p.update = (q, dt) =>
            {
                float t = q.age / q.life;
                // Quadratic ease-out: at t = 0.5 the radius is 75% of max. X and Y scale take the
                // diameter 2 × radius; Z stays 1.
                float radius = q.a0 * (1f - (1f - t) * (1f - t));   // ease-out
                q.go.transform.localScale = new Vector3(2f * radius, 2f * radius, 1f);
                SetColor(q, new Color(1f, 1f, 1f, 0.8f * (1f - t)));
            };
            p.update(p, 0f);
        }

        /// <summary>
        /// Decal size rises with strength and gets an extra 3× slope above 0.7, then a random
        /// 0.6–1.4 multiplier. At strength 1: 0.8 + 1.2 + 0.9 = 2.9, so 1.74–4.06 S.
        /// </summary>
        internal void Crack(Vector3 point, Vector3 normal, float strength)
        {
            float scale = (0.8f + 1.2f * strength + Mathf.Max(0f, strength - 0.7f) * 3f)
                          * (0.6f + UnityEngine.Random.value * 0.8f) * S;
            var p = Get(false, FxMeshes.Quad, Assets.Tex("crack"));
            // Lifted slightly along the normal. LookRotation(−normal) points the quad's forward
            // into the surface, and a random roll around that axis varies each crack.
            p.go.transform.position = point + normal * 0.055f * S;
            p.go.transform.rotation = Quaternion.LookRotation(-normal)
                * Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.forward);
            p.go.transform.localScale = new Vector3(scale, scale, 1f);
            p.mat.renderQueue = 3001;       // over the floor it landed on
            p.life = 6f;                    // holds, then fades over the last half second
            // Alpha holds at 0.9 for 5.5 s, then falls linearly to 0 at the 6 s life.
            p.update = (q, dt) => SetColor(q, new Color(1f, 1f, 1f, q.age < 5.5f ? 0.9f : 0.9f * (1f - (q.age - 5.5f) / 0.5f)));
            p.update(p, 0f);

        }

        internal void Debris(Vector3 point, Vector3 normal, float strength, Color color)
        {
            // Count is 2 + 4 × strength, rounded and capped at 6: strength 0 gives 2, 0.5 gives 4,
            // 1 or more gives 6.
            int n = Mathf.Min(6, Mathf.RoundToInt(2f + 4f * strength));
            for (int i = 0; i < n; i++)
            {
                var p = Get(false, FxMeshes.Quad);
                // The normal plus a random ±0.6 jitter per axis and a +0.3 upward bias,
                // normalised, so chips spray mostly away from the surface.
                var d = (normal + new Vector3((UnityEngine.Random.value - .5f) * 1.2f,
                           (UnityEngine.Random.value - .5f) * 1.2f + .3f, (UnityEngine.Random.value - .5f) * 1.2f)).normalized;
                // Speed is 2–5 plus 6 × strength.
                p.vel = d * (2f + UnityEngine.Random.value * 3f + 6f * strength) * S;
                p.spin = new Vector3(UnityEngine.Random.value - .5f, UnityEngine.Random.value - .5f,
                           UnityEngine.Random.value - .5f) * (6f + 12f * strength) * Mathf.Rad2Deg;  // deg/s
                p.go.transform.position = point;
                p.go.transform.rotation = UnityEngine.Random.rotation;
                float s = (0.6f + 1.2f * strength) * S;
                // Flat quads 0.08 × s on a side.
                p.go.transform.localScale = new Vector3(0.08f * s, 0.08f * s, 1f);
                float j = 0.8f + UnityEngine.Random.value * 0.4f; // +-20%, but never past white
                p.color = new Color(Mathf.Min(1, color.r * j), Mathf.Min(1, color.g * j), Mathf.Min(1, color.b * j), 1f);
                // Life of 1–2 s plus 0.5 × strength.
                p.life = 1f + UnityEngine.Random.value + 0.5f * strength;
                p.update = (q, dt) =>
                {
                    // Gravity of 9.82 S per second squared.
                    q.vel.y -= 9.82f * S * dt;
                    var np = q.go.transform.position + q.vel * dt;
                    // bounce off whatever's below this frame
                    if (q.vel.y < 0f && Physics.Raycast(q.go.transform.position, Vector3.down, out var h,
                        Mathf.Max(0.05f, -q.vel.y * dt + 0.05f), LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                    {
                        // Chips falling faster than 1.2 S/s bounce at 30% of vertical speed,
                        // losing 40% of horizontal speed and half their spin. Slower ones stop
                        // vertically and damp the rest at 7 per second.
                        if (q.vel.y < -1.2f * S) { q.vel.y *= -0.3f; q.vel.x *= 0.6f; q.vel.z *= 0.6f; q.spin *= 0.5f; }
                        else { q.vel.y = 0f; q.vel *= Mathf.Max(0f, 1f - 7f * dt); }
                        // On contact the chip moves only horizontally this frame, so it does not
                        // sink through the surface.
                        np = q.go.transform.position + new Vector3(q.vel.x, 0f, q.vel.z) * dt;
                    }
                    q.go.transform.position = np;
                    q.go.transform.rotation *= Quaternion.Euler(q.spin * dt);
                    // Linear fade over the chip's life.
                    var col = q.color; col.a = 1f - q.age / q.life;
                    SetColor(q, col);
                };
                p.update(p, 0f);
            }
        }

        internal void SpawnImpact(Vector3 at, float strength, Color color, bool skipFloorDecal = false, Vector3? normal = null)
        {
            Vector3 n, point; bool hit;
            // A given normal is used directly and counts as a hit.
            if (normal.HasValue) { n = normal.Value; point = at; hit = true; }
            else
            {
                // Six axis rays, each limited to the nearest distance found so far, so the closest
                // surface within 1.1 S wins. On equal distance, the earlier ray in this order
                // keeps the hit.
                var dirs = new[] { Vector3.down, Vector3.forward, Vector3.back, Vector3.left, Vector3.right, Vector3.up };
                n = Vector3.up; point = at; float best = 1.1f * S;
                hit = false;
                foreach (var dir in dirs)
                    if (Physics.Raycast(at, dir, out var h, best, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                    { best = h.distance; point = h.point; n = h.normal; hit = true; }
            }
            // A crack needs a hit. skipFloorDecal drops it only for floors (n.y > 0.7), so walls
            // still crack.
            if (hit) { if (!skipFloorDecal || n.y <= 0.7f) Crack(point, n, strength); }
            // Debris always spawns; with no hit it uses at and an up normal.
            Debris(point, n, strength, color);
        }

        /// <summary>
        /// One pop of the explosion sheet: a 3x3 spritesheet flipbook driven by age,
        /// turned to face the camera.
        /// </summary>
        internal void ExplosionSprite(Vector3 at, float size)
        {
            var tex = Assets.Tex("explosion_sheet");
            tex.filterMode = FilterMode.Point;
            var p = Get(false, FxMeshes.Quad, tex);
            p.go.transform.position = at + Vector3.up * size * 0.3f * S;
            // Height is size × 234/200 of the width. The quad is raised 0.3 × size above at.
            p.go.transform.localScale = new Vector3(size * S, size * 234f / 200f * S, 1f);
            // Each frame shows one cell of the 3×3 sheet.
            p.mat.mainTextureScale = new Vector2(1f / 3f, 1f / 3f);
            p.mat.renderQueue = 3004;   // above the white shockwave ring at the same feet
            p.life = 0.6f;
            p.update = (q, dt) =>
            {
                // The frame advances every 0.1 s and stops at 5, so the first six cells play over
                // the 0.6 s life. Frame 4: column 4 % 3 = 1 gives offset x 1/3; row 4/3 = 1 gives
                // y = 1 − 2/3 = 1/3, since texture offsets count from the bottom.
                int frame = Mathf.Min(5, (int)(q.age / 0.1f));
                q.mat.mainTextureOffset = new Vector2((frame % 3) / 3f, 1f - (frame / 3 + 1) / 3f);
                Billboard(q.go.transform);
                float t = q.age / q.life;
                // Fully opaque until 70% of life, then a linear fade.
                SetColor(q, new Color(1, 1, 1, t <= 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f));
            };
            p.update(p, 0f);
        }

        /// <summary>
        /// Copies the camera rotation instead of looking at the camera, so quads lie parallel to
        /// the view plane. It uses FisterCamera.ViewRotation while the mode is active, else the
        /// main camera, else identity.
        /// </summary>
        internal static void Billboard(Transform t)
        {
            var q = FisterMode.Active ? FisterCamera.ViewRotation
                : (Camera.main != null ? Camera.main.transform.rotation : Quaternion.identity);
            t.rotation = q;
        }

        // ---------------------------------------------------------------- continuous

        /// <summary>A single spark for the rocket-punch and charge trails.</summary>
        internal void FireParticle(Vector3 rootPos)
        {
            // Opaque Diamond-mesh spark, spread within ±0.075 S and lifted 0.1 S.
            var p = Get(true, FxMeshes.Diamond);
            p.go.transform.position = rootPos + new Vector3((UnityEngine.Random.value - .5f) * .15f,
                .1f + (UnityEngine.Random.value - .5f) * .15f, (UnityEngine.Random.value - .5f) * .15f) * S;
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            // Pitch runs from −0.3π to 0.7π (about −54° to 126°), so most sparks leave upward.
            float pitch = (UnityEngine.Random.value - .3f) * Mathf.PI;
            float sp = 2.5f + UnityEngine.Random.value * 2f;
            // Plus a constant 1 upward on top of the random direction.
            p.vel = new Vector3(Mathf.Cos(ang) * Mathf.Cos(pitch) * sp, Mathf.Sin(pitch) * sp + 1f,
                                Mathf.Sin(ang) * Mathf.Cos(pitch) * sp) * S;
            p.size0 = (0.8f + UnityEngine.Random.value * .4f) * .35f * S;
            p.go.transform.rotation = UnityEngine.Random.rotation;
            p.life = .35f;
            p.update = (q, dt) =>
            {
                float t = q.age / q.life;
                q.go.transform.position += q.vel * dt;
                // Drag of 3 per second and gravity of 4 S per second squared.
                q.vel *= 1f - 3f * dt; q.vel.y -= 4f * S * dt;
                q.go.transform.Rotate(4f * dt * Mathf.Rad2Deg, 0f, 3f * dt * Mathf.Rad2Deg);
                // Shrinks linearly but never below 0.0175 S, so it stays visible until it expires.
                q.go.transform.localScale = Vector3.one * Mathf.Max(.0175f * S, (1f - t) * q.size0);
                // Red falls from 1 to 0.7 and green from 0.6 to 0 by t = 2/3, with blue at 0.
                SetColor(q, new Color(1f - .3f * t, Mathf.Max(0f, .6f * (1f - 1.5f * t)), 0f, 1f));
            };
            p.update(p, 0f);
        }

        /// <summary>One puff of the smoke stream while charging.</summary>
        internal void SmokePuff(Vector3 at, float intensity)
        {
            // Intensity is clamped to 0.2–9. It widens the spread and raises speed, rise, size and
            // life. Life is 0.55 × (0.75 + 0.25i): 0.55 s at i = 1, 1.65 s at i = 9.
            float i = Mathf.Clamp(intensity, 0.2f, 9f);
            var p = Get(false, FxMeshes.Puff);
            float ang = UnityEngine.Random.value * Mathf.PI * 2f;
            float sp = 0.35f + UnityEngine.Random.value * .9f * i;
            p.go.transform.position = at + new Vector3((UnityEngine.Random.value - .5f) * .36f, .06f + UnityEngine.Random.value * .16f,
                (UnityEngine.Random.value - .5f) * .36f) * S;
            p.vel = new Vector3(Mathf.Cos(ang) * sp, .8f + UnityEngine.Random.value * 1.6f * i, Mathf.Sin(ang) * sp) * S;
            p.size0 = (0.45f + UnityEngine.Random.value * .45f * i) * .28f * S;
            float g = .34f + UnityEngine.Random.value * .24f;
            // Grey with slightly less blue and a fixed 0.72 alpha. The puff fades by shrinking,
            // not by alpha.
            p.color = new Color(g, g, .95f * g, .72f);
            p.life = .55f * (.75f + .25f * i);
            p.update = (q, dt) =>
            {
                float t = q.age / q.life;
                q.go.transform.position += q.vel * dt;
                q.vel *= Mathf.Max(0f, 1f - 2.4f * dt); q.vel.y += .2f * S * dt;
                // Scale factor stays 1 until t = 0.66, then falls linearly to 0 at the end.
                float life = t > .66f ? Mathf.Max(0f, (1f - t) / .34f) : 1f;
                q.go.transform.localScale = Vector3.one * (q.size0 * (.5f + .9f * t) * life);
                SetColor(q, q.color);
            };
            p.update(p, 0f);
        }

        /// <summary>One speed-trail streak between two root positions, thicker and longer-lived the faster you go.</summary>
        internal void TrailSegment(Vector3 from, Vector3 to, float feel)
        {
            var delta = to - from;
            float len = delta.magnitude;
            // Zero-length moves are skipped, which also keeps the division by len below from
            // running on zero.
            if (len < 0.001f) return;
            for (int layer = 0; layer < 2; layer++)
            {
                var p = Get(false, FxMeshes.Cylinder);
                p.go.transform.position = from;
                p.go.transform.rotation = Quaternion.LookRotation(delta / len);
                // Width runs from 0.025 to 0.16 S as feel goes 0→1; the inner layer is 45% as
                // wide.
                p.a0 = Mathf.Lerp(0.025f, 0.16f, feel) * S * (layer == 0 ? 1f : 0.45f);
                // Z scale takes the distance between the two points, so the segment spans them.
                p.b0 = len;
                // Life runs from 45 ms to 170 ms with feel.
                p.life = Mathf.Lerp(45f, 170f, feel) / 1000f;
                p.color = layer == 0 ? Color.Lerp(Hex(0xE6EEF4), Hex(0x7FD6FF), feel) : Hex(0xEEFAFF);
                p.color.a = layer == 0 ? 0.75f : 1f;
                p.mat.renderQueue = 3000 + layer;
                p.update = (q, dt) =>
                {
                    // Width shrinks linearly to 0 over the segment's life.
                    float w = q.a0 * (1f - q.age / q.life);
                    q.go.transform.localScale = new Vector3(w, w, q.b0);
                    SetColor(q, q.color);
                };
                p.update(p, 0f);
            }
        }

        // ---------------------------------------------------------------- hits

        internal void PunchHit(Vector3 at, Vector3 dir, float s)
        {
            // Everything scales with s. At s = 1: the pulse grows to 1.35 over 140 ms, the blast
            // is 3.0 long and 0.42 wide over 170 ms, and 12 sparks fly. Smoke is added only from s
            // ≥ 0.95.
            Pulse(at, Color.white, 0.12f, 0.45f + 0.9f * s, 0.85f, (80f + 60f * s) / 1000f);
            Blast(at, dir, 0.7f + 2.3f * s, 0.1f + 0.32f * s, (100f + 70f * s) / 1000f, 0xDFE8FF, 0xFFFFFF);
            Burst(SparkRamp, at, Mathf.RoundToInt(3f + 9f * s), 4f + 5f * s, 0.05f, 0.25f, 1f);
            if (s >= 0.95f)
                Burst(SmokeRamp, at - Vector3.up * S, 7, 2.2f, 0.25f, 0.65f, 0.8f);
        }

        internal void WallPunch(Vector3 at, float strength)
        {
            // Impact strength is clamped to 0–1; the shake uses the raw strength.
            SpawnImpact(at, Mathf.Clamp01(strength), Hex(0x888888));
            FisterCombat.Shake(0.1f + 0.15f * strength);
        }

        internal void GroundHop(Vector3 feet, float scale)
        {
            // Scale has a floor of 0.3, so the ring reaches at least 0.9.
            Shockwave(feet, 3f * Mathf.Max(0.3f, scale));
            FisterCombat.Shake(0.15f * scale);
        }

        internal void DiveLand(Vector3 at, float charge)
        {
            // Charge is clamped to 0–1.35 for the ring, giving radius 5 to 14.45; the impact
            // strength uses charge unclamped.
            Shockwave(at, 5f + 7f * Mathf.Clamp(charge, 0f, 1.35f));
            SpawnImpact(at, 0.8f + 0.2f * charge, Hex(0x888888));
        }

        internal void AirKickWhiff(Vector3 at, float st)
        {
            // Ring and smoke face opposite the kick direction. If that points mostly up (y > 0.6),
            // it snaps to straight up and the smoke rises faster (lift 1.2 instead of 0.4).
            var facing = -AirKickDir();
            bool upward = facing.y > 0.6f;
            if (upward) facing = Vector3.up;
            SpawnImpact(at, Mathf.Clamp(st, 0.65f, 1f), Hex(0x888888));
            Ring(at, facing, Hex(0xD8CBB0), 0.3f, 1.2f + 1.1f * st, 0.3f, 0.85f);
            Burst(SmokeRamp, at, 7, 2.5f, 0.25f, 0.7f, upward ? 1.2f : 0.4f);
            Burst(SparkRamp, at, 6, 5f, 0.05f, 0.3f, 1f);
            Flash(Hex(0xFFD36A), 0.14f + 0.16f * Mathf.Clamp01(st));
            CriticalIcon();
        }

        internal void AirKickHit(Vector3 at, float st)
        {
            var facing = AirKickDir();
            Ring(at, facing, Hex(0xEEFAFF), 0.3f, 1.6f + 1.2f * st, 0.24f, 1f);
            Ring(at, facing, Hex(0x7FD6FF), 0.2f, 1f + 0.8f * st, 0.32f, 0.7f);
            // Spark count is 12 × st, rounded, so st near 0 gives none.
            Burst(SparkRamp, at, Mathf.RoundToInt(12f * st), 6f + 3f * st, 0.06f, 0.35f, 1f);
            // Passing true skips the floor crack but keeps wall cracks and debris.
            SpawnImpact(at, 0.8f + 0.3f * st, Hex(0x7FD6FF), true);
            Flash(Hex(0xFFD36A), 0.14f + 0.16f * Mathf.Clamp01(st));
            CriticalIcon();
        }

        /// <summary>
        /// Falls back to world forward when there is no controller.
        /// </summary>
        static Vector3 AirKickDir()
        {
            var c = FisterController.Instance;
            if (c == null) return Vector3.forward;
            return Units.DirToUnity(c.player.sim.AirKickDirection());
        }

        internal void RailingBounce(Vector3 at, float st)
        {
            // st is clamped to 1–2.35 before every use, and the flash only fires from 2 up.
            st = Mathf.Clamp(st, 1f, 2.35f);
            Shockwave(at, 6f + 4f * st);
            SpawnImpact(at, Mathf.Clamp(0.85f * st, 1f, 1.8f), Hex(0xFF4A1F));
            if (st >= 2f) Flash(Hex(0xFF4A1F), 0.32f);
        }

        internal void RailingHit(Vector3 at, float st)
        {
            var facing = RailingDir();
            Ring(at, facing, Hex(0xFFF2C0), 0.3f, 2.2f, 0.22f, 1f);
            SpawnImpact(at, 1f, Hex(0xFF6A1F), true);
            Burst(FireRamp, at, 10, 7f, 0.12f, 0.5f, 1f);
            Burst(SparkRamp, at, 12, 8f, 0.06f, 0.35f, 0f);
            st = Mathf.Clamp(st, 1f, 2.35f);
            Shockwave(at, 6f + 4f * st);
            FisterCombat.Shake(Mathf.Min(1.2f, 0.35f + 0.22f * st));
            // The flash colour and strength switch at st = 2.
            Flash(Hex(st >= 2f ? 0xFF4A1F : 0xFFB347), st >= 2f ? 0.32f : 0.268f);
            CriticalIcon();
        }

        static Vector3 RailingDir()
        {
            var c = FisterController.Instance;
            if (c == null) return Vector3.forward;
            return Units.DirToUnity(c.player.sim.OverchargeDashDirection());
        }

        internal void MegaBoost(Vector3 at)
        {
            // Passing the dash direction as the normal aligns the ring with it and skips the floor
            // raycast.
            Shockwave(at, 12f, RailingDir());
            FisterCombat.Shake(0.24f);
            Flash(Hex(0xDFF8FF), 0.16f);
        }

        internal void Parry(Vector3 at)
        {
            Flash(Hex(0x9FD7FF), 0.3f);
            FisterCombat.Shake(0.12f);
        }

        internal void Impact(Vector3 at, float scale)
        {
            // Fires only when scale > 0.2 (15 × scale > 3).
            if (scale * 15f > 3f)
                SpawnImpact(at, Mathf.Clamp01(scale), Hex(0x888888));
        }

        internal void Explode(Vector3 at)
        {
            Shockwave(at, 8f);
            ExplosionSprite(at, 4f);
        }

        internal void Kill(Vector3 at)
        {
            ExplosionSprite(at, 4f);
        }

        /// <summary>
        /// The piece currently showing the critical icon, or null. Free clears it when that piece
        /// goes back to the pool.
        /// </summary>
        Piece icon;

        /// <summary>The critical-hit fist icon above the player; a repeat while it shows restarts it.</summary>
        internal void CriticalIcon()
        {
            // A repeat restarts the icon only while the same piece is still active and in live.
            // Resetting age extends its life without spawning a second icon.
            if (icon != null && icon.go != null && icon.go.activeSelf && live.Contains(icon))
            {
                icon.age = 0f;
                return;
            }
            icon = Get(false, FxMeshes.Quad, Assets.Tex("criticalfist"));
            // Queue 4000 draws it after the other effects here, which use queues up to 3500.
            icon.mat.renderQueue = 4000;
            icon.life = 0.9f;
            icon.update = (q, dt) =>
            {
                float t = q.age / q.life;
                if (FisterCamera.HasFollow)
                    q.go.transform.position = FisterCamera.FollowFeet + Vector3.up * (3.3165f + 0.35f * t) * S;
                q.go.transform.localScale = Vector3.one * (1.1f * (1f + 0.35f * t) * S);
                Billboard(q.go.transform);
                // Opaque until 65% of life, then a linear fade.
                SetColor(q, new Color(1, 1, 1, t <= 0.65f ? 1f : 1f - (t - 0.65f) / 0.35f));
            };
            icon.update(icon, 0f);
        }

        Vector3 lastFirePos;
        float fireTimer;
        Vector3 lastTrailPos;
        bool haveTrail;
        float puffTimer;
        float feel;
        /// <summary>
        /// Previous-frame states, compared each frame so one-shot effects fire once on the frame a
        /// state turns on.
        /// </summary>
        bool wasKicking, wasRailing, wasChargeFull, wasRailReady;

        void UpdateContinuous(float dt)
        {
            var c = FisterController.Instance;
            // Without a controller, an active mode or a follow target, the speed feel, FOV feel
            // and trail chain reset and the shadow hides.
            if (c == null || !FisterMode.Active || !FisterCamera.HasFollow)
            { feel = 0f; fovFeel = 0f; haveTrail = false; HideShadow(); return; }
            var sim = c.player.sim;
            Vector3 feet = FisterCamera.FollowFeet;
            // Effects that start at the body use this point 1.5 S above the feet.
            Vector3 root = feet + Vector3.up * 1.5f * S;

            // air-kick dash
            bool kicking = sim.IsAirKickDashing();
            if (kicking && !wasKicking)
            {
                // d points opposite the kick, so the blast and steam start behind the player.
                var d = -AirKickDir();
                Blast(root + d * 0.4f * S, d, 2.2f, 0.7f, 0.18f, 0xDFF4FF, 0xEEFAFF);
                Burst(SteamRamp, root + d * 0.4f * S, 7, 3f, 0.1f, 0.35f, 0.3f);
            }
            wasKicking = kicking;

            bool railing = sim.IsOverchargeDashing();
            if (railing && !wasRailing)
            {
                var rd = RailingDir();
                Blast(root + rd * 0.6f * S, rd, 3.4f, 1.1f, 0.21f, 0xDFF8FF, 0xFFFFFF);
                Ring(feet, Vector3.up, Hex(0xD8CBB0), 0.5f, 2.4f, 0.3f, 0.85f);
                Burst(SmokeRamp, feet, 10, 4f, 0.3f, 0.8f, 1f);
            }
            wasRailing = railing;
            // Counts as ready once ChargeTime reaches 10, the same point where the puff progress
            // below reaches 1.
            bool railReady = sim.IsOverchargeDashCharging() && sim.ChargeTime() >= 10f;
            if (railReady && !wasRailReady)
            {
                Ring(feet, Vector3.up, Hex(0xFFF2C0), 0.5f, 2.4f, 0.26f, 1f);
                Burst(SparkRamp, feet, 12, 5f, 0.06f, 0.4f, 2f);
            }
            wasRailReady = railReady;
            bool chargeFull = sim.Charge() >= 1f && sim.IsAirborneForFullChargePunch();
            if (chargeFull && !wasChargeFull)
                Burst(SparkRamp, root - Vector3.up * 0.85f * S, 10, 4f, 0.05f, 0.3f, 1f);
            wasChargeFull = chargeFull;

            // charge puff on cadence
            if (sim.IsOverchargeDashCharging())
            {
                // Progress is 0 at ChargeTime 1 and 1 at 10.
                float progress = Mathf.Clamp01((sim.ChargeTime() - 1f) / 9f);
                // Once ready: 5 × max(1.25, 1 + 0.65p), which is 8.25 at p = 1. Before that:
                // max(0.38, 0.32 + 1.05p), so 0.38 at p = 0 and 0.845 at p = 0.5.
                float intensity = railReady ? 5f * Mathf.Max(1.25f, 1f + 0.65f * progress)
                                            : Mathf.Max(0.38f, 0.32f + 1.05f * progress);
                puffTimer -= dt;
                if (puffTimer <= 0f)
                {
                    // The interval is 0.09 − 0.035 × intensity, floored at 0.018 s. That gives
                    // 0.0767 s at 0.38 and the floor from about 2.06 up. Above 1.25, a second puff
                    // at 85% intensity is added nearby.
                    puffTimer = Mathf.Max(0.018f, 0.09f - 0.035f * Mathf.Min(intensity, 9f));
                    var p = feet + Vector3.up * 0.28f * S;
                    SmokePuff(p, intensity);
                    if (intensity > 1.25f)
                        SmokePuff(p + new Vector3(UnityEngine.Random.value - .5f, 0f, UnityEngine.Random.value - .5f) * 0.45f * S, 0.85f * intensity);
                }
            }

            // rocket punch+ sparks behind you, and a crackling trail while charging on the ground
            bool firing = sim.IsRocketPunchDiving() || sim.IsRocketPunchAscending() || kicking || railing;
            // Ground charging emits only when charge is full and the feet have moved more than 0.2
            // S since the last emit.
            bool charging = sim.Charge() >= 1f && (feet - lastFirePos).magnitude > 0.2f * S;
            if (firing || charging)
            {
                // dt is capped at 0.1, so a long frame emits at most two sparks. The normal rate
                // is one spark every 0.05 s.
                fireTimer += Mathf.Min(dt, 0.1f);
                while (fireTimer >= 0.05f)
                {
                    fireTimer -= 0.05f;
                    FireParticle(feet + Vector3.up * S);
                }
                // While emitting, the anchor follows the feet, so movement keeps the charging
                // check true.
                lastFirePos = feet;
            }
            else { fireTimer = 0f; if ((feet - lastFirePos).magnitude > 0.2f * S) lastFirePos = feet; }

            // speed read for the sprint/flight tell
            var v = sim.Velocity();
            // Backward z speed (negative) counts half in the speed read.
            float vz = v.z < 0 ? v.z * 0.5f : v.z;
            // Speed times TravelScale, mapped so that 13 gives 0 and 45 gives 1.
            float norm = Mathf.Clamp01((Mathf.Sqrt(v.x * v.x + v.y * v.y + vz * vz) * c.player.TravelScale() - 13f) / 32f);
            // Smoothstep: norm 0.25 gives about 0.156, and 0.5 gives 0.5.
            float target = norm * norm * (3f - 2f * norm);
            if (kicking || railing) target = 1f;
            if (sim.IsLimp() || MonoSingleton<NewMovement>.Instance == null || MonoSingleton<NewMovement>.Instance.dead) target = 0f;
            // Exponential approach, rising at rate 7 and falling at rate 4 per second, independent
            // of frame rate. At 60 fps, rising closes about 11% of the gap each frame.
            feel += (target - feel) * (1f - (float)Math.Exp(-(target > feel ? 7f : 4f) * dt));
            // Dashes force full feel, with no easing.
            if (kicking || railing) feel = 1f;
            if (feel < 0.005f) feel = 0f;
            // fovFeel trails feel at slower rates and is read through FovFeel.
            fovFeel += (feel - fovFeel) * (1f - (float)Math.Exp(-(feel > fovFeel ? 3.2f : 2.4f) * dt));

            if (feel >= 0.03f)
            {
                // The first frame of a trail only sets the start point.
                if (!haveTrail) { lastTrailPos = root; haveTrail = true; }
                float d = Vector3.Distance(lastTrailPos, root) / S;
                // A jump of more than 12 units restarts the chain without drawing. Otherwise a
                // segment is drawn once the player has moved 0.5 units (feel 0) down to 0.3 units
                // (feel 1).
                if (d > 12f) lastTrailPos = root;
                else if (d >= Mathf.Lerp(0.5f, 0.3f, feel)) { TrailSegment(lastTrailPos, root, feel); lastTrailPos = root; }
            }
            else haveTrail = false;

            UpdateShadow(sim, feet);
        }

        GameObject shadow;
        Material shadowMat;

        /// <summary>Blob shadow projected straight down, shrinking and fading with height.</summary>
        void UpdateShadow(Core.Sim sim, Vector3 feet)
        {
            // The shadow hides when the player is limp, knocked down or dead, or there is no
            // ground within 140 S below a point 0.3 above the feet. OR-ing 1 adds layer 0 to the
            // environment mask.
            var nm = MonoSingleton<NewMovement>.Instance;
            if (sim.IsLimp() || sim.IsHardKnockdown() || nm == null || nm.dead
                || !Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, out var ground,
                    140f * S, LayerMaskDefaults.Get(LMD.Environment) | 1, QueryTriggerInteraction.Ignore))
            { HideShadow(); return; }
            if (shadow == null)
            {
                shadow = new GameObject("FisterShadow");
                DontDestroyOnLoad(shadow);
                shadow.AddComponent<MeshFilter>().sharedMesh = FxMeshes.Disc;
                var r = shadow.AddComponent<MeshRenderer>();
                // Queue 2999 sits just before the effects' transparent queue 3000.
                shadowMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = Assets.Tex("shadow"), renderQueue = 2999 };
                r.sharedMaterial = shadowMat;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            shadow.SetActive(true);
            // Height in unscaled units; t reaches 1 at 45. Over that range the scale shrinks from
            // 1.2 to 0.78 S and alpha from 0.72 to 0.30.
            float height = Mathf.Max(0f, (feet.y - ground.point.y) / S);
            float t = Mathf.Min(1f, height / 45f);
            // Lifted 0.035 S off the surface and turned to face into it.
            shadow.transform.position = ground.point + ground.normal * 0.035f * S;
            shadow.transform.rotation = Quaternion.LookRotation(-ground.normal);
            shadow.transform.localScale = Vector3.one * (1.2f * (1f - 0.35f * t) * S);
            shadowMat.color = new Color(1, 1, 1, 0.72f - 0.42f * t);
        }

        void HideShadow()
        {
            if (shadow != null && shadow.activeSelf) shadow.SetActive(false);
        }

        // ---------------------------------------------------------------- late frame

        float fovFeel;
        internal float FovFeel => fovFeel;

        /// <summary>The aim line and its hit marker, evaluated after everything has settled.</summary>
        internal void LateFrame(Vector3 feet, Quaternion view)
        {
            var c = FisterController.Instance;
            var sim = c.player.sim;
            float pitch = c.player.pitch;
            // The air line needs near-full charge, being airborne, no kick dash, and pitch from
            // just above −1.45 rad up to 30°.
            bool airLine = sim.Charge() >= 0.995f && sim.IsAirborneForFullChargePunch()
                           && !sim.IsAirKickDashing() && pitch <= 30f * Mathf.Deg2Rad && pitch > -1.45f;
            bool railLine = sim.IsOverchargeDashCharging();
            // With neither line wanted, the line, ring and dot hide.
            if (!airLine && !railLine) { SetAim(false); return; }

            Vector3 fwd; Vector3 from; Color color; float length;
            if (airLine)
            {
                fwd = view * Vector3.forward; from = feet + Vector3.up * 1.9f * S;
                // Line colour switches once the air-kick lock progress reaches 1.
                color = Hex(sim.AirKickLockProgress() >= 1f ? 0xFF334C : 0xA8FF3D, 0.96f);
                length = 226.64757f * Tuning.AirKick.Value;
            }
            else
            {
                // The rail line is flattened to the horizontal plane.
                var flat = view * Vector3.forward; fwd = new Vector3(flat.x, 0f, flat.z).normalized;
                from = feet + Vector3.up * 1.75f * S;
                // Alpha rises from 0.62 to 0.94 with smoothstepped progress, then jumps to 1 once
                // charge is ready.
                float progress = Mathf.Clamp01((sim.ChargeTime() - 1f) / 9f);
                progress = progress * progress * (3f - 2f * progress);
                color = Hex(0xA8FF3D, sim.ChargeTime() >= 10f ? 1f : 0.62f + 0.32f * progress);
                length = 240f * S * Tuning.Railing.Value;
            }

            from += fwd * 0.8f * S;
            // Ends at the first environment hit within length, else at full length.
            bool hit = Physics.Raycast(from, fwd, out var h, length, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
            Vector3 end = hit ? h.point : from + fwd * length;
            SetAim(true);
            aimLine.SetPosition(0, from); aimLine.SetPosition(1, end);
            float dist = Vector3.Distance(from, end);
            // The dash texture repeats once per 0.57 S of line, so dashes keep a constant world
            // size (DashTexture sets Repeat wrapping).
            aimMat.mainTextureScale = new Vector2(dist / (0.57f * S), 1f);
            // fixed on-screen width
            var cam = MonoSingleton<CameraController>.Instance != null ? MonoSingleton<CameraController>.Instance.cam : null;
            if (cam != null)
            {
                // World size of one screen pixel at distance 1 is 2·tan(fov/2)/screen height.
                // Multiplied by each end's distance and 4.75, it keeps both ends about 4.75 pixels
                // wide; Max(1, …) guards a zero height.
                float perPixel = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, Screen.height);
                aimLine.startWidth = 4.75f * perPixel * Vector3.Distance(FisterCamera.ViewPosition, from);
                aimLine.endWidth = 4.75f * perPixel * Vector3.Distance(FisterCamera.ViewPosition, end);
            }
            aimMat.color = color;

            // The ring and dot show only where the ray hits.
            aimRing.SetActive(hit);
            aimDot.SetActive(hit);
            if (hit)
            {
                // Both markers pulse ±6% at 7.5 rad/s.
                float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 7.5f);
                var cf = Quaternion.LookRotation(-h.normal);
                aimRing.transform.SetPositionAndRotation(h.point + h.normal * 0.04f * S, cf);
                aimRing.transform.localScale = Vector3.one * 0.64f * S * pulse;
                // The ring's material belongs to it alone (see MarkerPiece), so recolouring it
                // through sharedMaterial affects nothing else.
                aimRing.GetComponent<MeshRenderer>().sharedMaterial.color = new Color(color.r, color.g, color.b, 0.82f);
                aimDot.transform.SetPositionAndRotation(h.point + h.normal * 0.045f * S, cf);
                aimDot.transform.localScale = Vector3.one * 0.12f * S * pulse;
            }
        }

        // ---------------------------------------------------------------- aim line

        LineRenderer aimLine;
        Material aimMat;
        GameObject aimRing, aimDot;
        static Texture2D dash;

        /// <summary>
        /// Off hides all three objects. On builds them on first use and shows only the line;
        /// LateFrame decides the ring and dot.
        /// </summary>
        void SetAim(bool on)
        {
            if (!on)
            {
                if (aimLine != null) { aimLine.gameObject.SetActive(false); aimRing.SetActive(false); aimDot.SetActive(false); }
                return;
            }
            if (aimLine == null)
            {
                var go = new GameObject("FisterAimLine"); DontDestroyOnLoad(go);
                aimLine = go.AddComponent<LineRenderer>();
                aimMat = new Material(Shader.Find("Sprites/Default"))
                {
                    mainTexture = DashTexture(),
                    renderQueue = 3500,
                };
                aimLine.sharedMaterial = aimMat;
                // Width set here is a multiplier; LateFrame's start and end widths override the
                // look per frame.
                aimLine.positionCount = 2; aimLine.widthMultiplier = 0.06f * S;
                aimLine.textureMode = LineTextureMode.Stretch;
                aimLine.shadowCastingMode = ShadowCastingMode.Off;
                aimRing = MarkerPiece("FisterAimRing", FxMeshes.FlatRing, Color.white);
                aimDot = MarkerPiece("FisterAimDot", FxMeshes.Disc, Hex(0xF4FFD6, 0.95f));
            }
            aimLine.gameObject.SetActive(true);
        }

        /// <summary>
        /// Each marker gets its own Sprites/Default material and starts inactive.
        /// </summary>
        static GameObject MarkerPiece(string name, Mesh mesh, Color c)
        {
            var go = new GameObject(name); DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { color = c, renderQueue = 3500 };
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// 57×1 hard-edged dash pattern: 35 solid texels, the rest clear, point-filtered.
        /// </summary>
        static Texture2D DashTexture()
        {
            // Built once and cached. 35 of 57 texels are opaque, so each dash covers about 61% of
            // its period.
            if (dash != null) return dash;
            dash = new Texture2D(57, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            for (int i = 0; i < 57; i++)
                dash.SetPixel(i, 0, i < 35 ? Color.white : new Color(1, 1, 1, 0));
            dash.Apply();
            DontDestroyOnLoad(dash);
            return dash;
        }

        // ---------------------------------------------------------------- UI

        float flash;
        /// <summary>
        /// Default colour, replaced by each Flash call.
        /// </summary>
        Color flashColor = Hex(0xFFB36B);
        static Texture2D speedLines;

        /// <summary>
        /// Replaces the current flash rather than adding to it, so a weak flash can cut short a
        /// stronger one still fading.
        /// </summary>
        internal void Flash(Color c, float intensity) { flash = intensity; flashColor = c; }

        /// <summary>Builds the lazily created textures and meshes ahead of the first frame that needs them.</summary>
        internal static void Prewarm()
        {
            // Reading each FxMeshes property forces its creation; the array itself is discarded.
            SpeedLinesTexture();
            DashTexture();
            _ = new Mesh[] { FxMeshes.Puff, FxMeshes.Ico, FxMeshes.SphereMesh, FxMeshes.Diamond, FxMeshes.Torus,
                             FxMeshes.Cone, FxMeshes.ShockRing, FxMeshes.FlatRing, FxMeshes.Disc, FxMeshes.Quad,
                             FxMeshes.Cylinder };
        }

        /// <summary>
        /// Radial speed-line overlay: a thin spoke every 11 degrees, fading in outside the
        /// centre, on a 512x512 texture.
        /// </summary>
        static Texture2D SpeedLinesTexture()
        {
            if (speedLines != null) return speedLines;
            const int r = 512;
            var t = speedLines = new Texture2D(r, r, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            const float spokePeriod = 11f, lineStart = 5.4f, lineEnd = 5.9f;
            var px = new Color[r * r];
            for (int y = 0; y < r; y++)
                for (int x = 0; x < r; x++)
                {
                    // Maps the pixel centre to −1…1 on both axes.
                    float xx = (x + .5f) / r * 2f - 1f, yy = (y + .5f) / r * 2f - 1f;
                    // Distance from the centre: about 1 at the middle of an edge and about 1.414
                    // at the corners.
                    float radius = Mathf.Sqrt(xx * xx + yy * yy) / Mathf.Sqrt(2f) * 1.414f;
                    // Angle folded into an 11° period. The spoke is where the remainder falls in
                    // 5.4–5.9, a half-degree line every 11°.
                    float angle = Mathf.Repeat(Mathf.Atan2(yy, xx) * Mathf.Rad2Deg, spokePeriod);
                    float line = angle >= lineStart && angle <= lineEnd ? .55f : 0f;
                    // No lines inside radius 0.52; strength rises linearly to 0.9 at 0.88 and
                    // holds there.
                    float fade = radius <= .52f ? 0f : Mathf.Clamp01((radius - .52f) / .36f) * .9f;
                    px[y * r + x] = new Color(1, 1, 1, line * fade);
                }
            t.SetPixels(px); t.Apply();
            DontDestroyOnLoad(t);
            return t;
        }

        void OnGUI()
        {
            if (!FisterMode.Active) return;
            // Drawing only on Repaint avoids drawing again for the layout and input events OnGUI
            // also receives.
            if (UnityEngine.Event.current.type != EventType.Repaint) return;
            // 0 below feel 0.35 and 1 at 0.85, squared: feel 0.6 gives 0.25.
            float a = Mathf.Clamp01((feel - 0.35f) / 0.5f); a *= a;
            if (a > 0.01f)
            {
                float sh = 7f * a;
                // The overlay is 8% larger than the screen and offset by 4%, so the random shake
                // of up to 7 × a pixels does not expose its edges.
                float bw = Screen.width * 1.08f, bh = Screen.height * 1.08f;
                var area = new Rect(-Screen.width * 0.04f + UnityEngine.Random.Range(-sh, sh),
                                    -Screen.height * 0.04f + UnityEngine.Random.Range(-sh, sh), bw, bh);
                GUI.color = new Color(1, 1, 1, a);
                GUI.DrawTexture(area, SpeedLinesTexture(), ScaleMode.StretchToFill, true);
            }
            if (flash > 0.01f)
            {
                GUI.color = new Color(flashColor.r, flashColor.g, flashColor.b, flash);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true);
            }
            // Resets the tint so later GUI drawing is not coloured.
            GUI.color = Color.white;
        }
    }
}
