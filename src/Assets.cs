/*
 * Finds the mod's asset folder and builds Unity textures, a shader choice and materials from it.
 * Dir is resolved once and cached, and Find builds file paths from it. Tex loads PNGs through Find
 * into a name-keyed cache, and Material wraps a texture in the shader that Unlit picks. PreloadAll
 * walks the tex and sfx folders so that decoding happens before first use. Each texture, material
 * and clip made here is marked DontDestroyOnLoad so it survives scene changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using BeltaLin.Core;

namespace BeltaLin
{
    /// <summary>Asset folder discovery and texture + material construction.</summary>
    internal static class Assets
    {
        static string dir;
        internal static string Dir
        {
            get
            {
                // Resolved only once: later reads return the cached value even if files appear or
                // vanish afterwards.
                if (dir != null) return dir;
                string pluginDir = FisterPlugin.PluginDir;
                string expected = Path.Combine(pluginDir, "assets");
                // Cached before the check, so when the search finds nothing or throws, Dir still
                // returns the expected <plugin>/assets path.
                dir = expected;
                // The assets are expected at <plugin>/assets/body.txt. If that
                // file is missing, search the plugin folder for it and use the
                // folder it sits in.
                if (!File.Exists(Path.Combine(expected, "body.txt")))
                {
                    try
                    {
                        string found = Directory.GetFiles(pluginDir, "body.txt", SearchOption.AllDirectories).FirstOrDefault();
                        if (found != null)
                        {
                            dir = Path.GetDirectoryName(found);
                            FisterPlugin.Log.LogWarning("assets are not in " + expected + "; using " + dir);
                        }
                        else
                        {
                            FisterPlugin.Log.LogError("BeltaLin's assets are missing: no body.txt under " + pluginDir
                                + ". Reinstall the mod (the package's assets folder must sit next to BeltaLin.dll).");
                        }
                    }
                    catch (Exception e) { FisterPlugin.Log.LogError("asset search failed: " + e.Message); }
                }
                return dir;
            }
        }
        /// <summary>
        /// Resolves a file in three steps: Dir/sub/file, then Dir/file, then a recursive search of
        /// the plugin folder that takes the first match. When nothing matches it returns the first,
        /// non-existent path, so the caller's own existence check fails and logs a usable path.
        /// Example: Find("tex", "a.png") tries assets/tex/a.png, then assets/a.png.
        /// </summary>
        internal static string Find(string sub, string file)
        {
            string primary = Path.Combine(Path.Combine(Dir, sub), file);
            if (File.Exists(primary)) return primary;
            string flat = Path.Combine(Dir, file);
            if (File.Exists(flat)) return flat;
            // A mod manager can nest the payload again; search once.
            try
            {
                var hit = Directory.GetFiles(FisterPlugin.PluginDir, file, SearchOption.AllDirectories).FirstOrDefault();
                return hit ?? primary;
            }
            catch (Exception) { return primary; }
        }

        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        internal static Texture2D Tex(string name)
        {
            // The null test also catches a cached texture that Unity has destroyed, which is then
            // rebuilt.
            if (textures.TryGetValue(name, out var t) && t != null) return t;
            string path = Find("tex", name + ".png");
            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // PNG. If the file is missing, this 2x2 texture is still cached, so the error is
            // logged once per name.
            t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (File.Exists(path)) t.LoadImage(File.ReadAllBytes(path));
            else FisterPlugin.Log.LogError("missing texture " + path);
            t.name = "fister_" + name;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Object.DontDestroyOnLoad(t);
            textures[name] = t;
            return t;
        }

        static bool preloaded;
        /// <summary>Decode every texture and sound in the asset folder up front,
        /// once. Safe to call repeatedly.</summary>
        internal static void PreloadAll()
        {
            // The flag is set before any work, so a failure partway through is not retried on
            // later calls.
            if (preloaded) { return; }
            preloaded = true;
            try
            {
                string texDir = Path.Combine(Dir, "tex");
                if (Directory.Exists(texDir))
                    foreach (string p in Directory.GetFiles(texDir, "*.png"))
                        Tex(Path.GetFileNameWithoutExtension(p));
                string sfxDir = Path.Combine(Dir, "sfx");
                if (Directory.Exists(sfxDir))
                    foreach (string p in Directory.GetFiles(sfxDir, "*.wav"))
                        FisterAudio.Clip(Path.GetFileNameWithoutExtension(p));
                // Reading the property forces the shader lookup now rather than at the first
                // material.
                _ = Unlit;
                Fx.Prewarm();
            }
            catch (Exception e) { FisterPlugin.Log.LogWarning("preload: " + e.Message); }
        }

        static Texture2D white;
        internal static Texture2D White
        {
            get
            {
                // A 4x4 white texture without mipmaps, built on first use; CooldownRing tints it
                // through GUI.color to draw its arc segments.
                if (white == null) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var px = new Color[16]; for (int i = 0; i < 16; i++) px[i] = Color.white; white.SetPixels(px); white.Apply();
                    Object.DontDestroyOnLoad(white);
                }
                return white;
            }
        }

        static Shader unlit;
        /// <summary>Prefers an already loaded "Particles/Standard Unlit" shader;
        /// otherwise falls back to Shader.Find and logs which shader is used.</summary>
        internal static Shader Unlit
        {
            get
            {
                if (unlit == null)
                {
                    // Searches every loaded Shader object first; Shader.Find is only the fallback.
                    unlit = Resources.FindObjectsOfTypeAll<Shader>()
                        .FirstOrDefault(s => s != null && s.name == "Particles/Standard Unlit");
                    if (unlit == null)
                    {
                        // Tries three names in order. If none resolves, unlit stays null and the
                        // whole lookup, including this warning, repeats on every read.
                        unlit = Shader.Find("Particles/Standard Unlit")
                              ?? Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default");
                        FisterPlugin.Log.LogWarning("Particles/Standard Unlit is not loaded; John is drawn with "
                            + (unlit != null ? unlit.name : "NO SHADER"));
                    }
                }
                return unlit;
            }
        }

        /// <summary>
        /// Builds a new Material on each call, with no caching. cull is written unchanged to _Cull.
        /// With transparent, it alpha-blends (SrcAlpha, OneMinusSrcAlpha), or with additive also
        /// set uses SrcAlpha, One; otherwise it is opaque.
        /// </summary>
        internal static Material Material(Texture tex, int cull, bool transparent = false, bool additive = false)
        {
            var m = new Material(Unlit);
            m.mainTexture = tex;
            m.SetColor("_Color", Color.white);
            m.SetFloat("_Cull", cull);
            if (transparent)
            {
                m.SetFloat("_Mode", 2f);
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetFloat("_DstBlend", additive ? (float)UnityEngine.Rendering.BlendMode.One
                                                 : (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // Transparent materials do not write depth and draw in queue 3000, after opaque
                // geometry.
                m.SetFloat("_ZWrite", 0f);
                m.renderQueue = 3000;
            }
            else
            {
                // Opaque: the source replaces the destination (One, Zero), depth is written, and
                // the material draws in queue 2000.
                m.SetFloat("_Mode", 0f);
                m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
                m.SetFloat("_ZWrite", 1f);
                m.renderQueue = 2000;
            }
            Object.DontDestroyOnLoad(m);
            return m;
        }
    }
}
