/*
 * Loads wav clips by name through Assets.Find and plays them as 2D sounds from AudioSources on one
 * persistent host object. One-shots share a pool of at most 24 sources and are scaled by distance;
 * loops keep one dedicated source per name. Each start is reported with its final volume to
 * listeners added through ObservePlays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BeltaLin
{
    /// <summary>The mod's sounds: wav files from the asset folder, played through
    /// the mod's own pooled AudioSources. Sources are routed into the game's
    /// mixer group when there is one, so the game's audio options still apply.</summary>
    internal static class FisterAudio
    {
        /// <summary>Fixed trim applied on top of the user's volume setting.</summary>
        internal const float Master = 0.5f;

        static GameObject host;
        static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        static readonly List<AudioSource> pool = new List<AudioSource>();
        static readonly Dictionary<string, AudioSource> loops = new Dictionary<string, AudioSource>();

        /// <summary>
        /// Receives the clip name and effective volume of each play; loop starts arrive with
        /// "(loop)" appended.
        /// </summary>
        static System.Action<string, float> Played;

        internal static void ObservePlays(System.Action<string, float> listener)
        {
            Played += listener;
        }

        internal static AudioClip Clip(string name)
        {
            // A missing sound is stored as null, which fails this test, so it is looked up and
            // warned about again on every call.
            if (clips.TryGetValue(name, out var clip) && clip != null) { return clip; }
            string path = Assets.Find("sfx", name + ".wav");
            clip = File.Exists(path) ? LoadWav(path, name) : null;
            if (clip == null) { FisterPlugin.Log.LogWarning("missing sound " + path); }
            clips[name] = clip;
            return clip;
        }

        // Minimal WAV reader: 16-bit PCM, channel count and rate from the fmt
        // chunk, walking the chunks until the data.
        static AudioClip LoadWav(string path, string name)
        {
            byte[] b = File.ReadAllBytes(path);
            int channels = 1, rate = 44100, bits = 16, dataPos = -1, dataLen = 0;
            // Offset 12 skips the RIFF header; each chunk is then a 4-byte id, a 4-byte
            // little-endian size and its body.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, p, 4);
                int size = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    // Channel count, sample rate and bits per sample sit at offsets 2, 4 and 14 of
                    // the fmt body, which starts 8 bytes into the chunk.
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                }
                else if (id == "data") { dataPos = p + 8; dataLen = Mathf.Min(size, b.Length - dataPos); break; }
                // A chunk with an odd size carries one pad byte, hence size & 1.
                p += 8 + size + (size & 1);
            }
            if (dataPos < 0 || bits != 16) { return null; }
            // Samples are scaled into -1 to just under 1 and stay interleaved; a 400-byte stereo
            // data chunk gives 200 samples and a clip of 100 frames.
            int n = dataLen / 2;
            var floats = new float[n];
            for (int i = 0; i < n; i++) { floats[i] = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f; }
            var clip = AudioClip.Create("fister_" + name, n / channels, channels, rate, false);
            clip.SetData(floats, 0);
            Object.DontDestroyOnLoad(clip);
            return clip;
        }

        static void EnsureHost()
        {
            if (host == null)
            {
                // A destroyed host takes its sources with it, so the pool and loop tables are
                // emptied to drop references to them.
                host = new GameObject("FisterAudio"); Object.DontDestroyOnLoad(host); pool.Clear(); loops.Clear();
            }
        }
        static AudioSource NewSource()
        {
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false; s.spatialBlend = 0f; // 2D
            var mixer = MonoSingleton<AudioMixerController>.Instance;
            if (mixer != null) { s.outputAudioMixerGroup = mixer.allGroup; }
            return s;
        }

        /// <summary>The user's volume setting times the fixed trim.</summary>
        internal static float UserVolume => Master * FisterConfig.Volume.Value;

        internal static void Play(string name, Vector3 at, float volume, float pitch = 1f)
        {
            AudioClip clip = Clip(name); if (clip == null) { return; }
            EnsureHost();
            AudioSource src = null;
            // An idle source is reused; when all are busy and 24 exist, the sound is dropped.
            foreach (var s in pool) { if (s != null && !s.isPlaying) { src = s; break; } }
            if (src == null)
            {
                if (pool.Count >= 24) { return; }
                src = NewSource(); pool.Add(src);
            }
            var mixer = MonoSingleton<AudioMixerController>.Instance;
            // Sources made before the mixer existed get routed now.
            if (mixer != null && src.outputAudioMixerGroup == null) { src.outputAudioMixerGroup = mixer.allGroup; }
            // Distance falloff: full volume up to 20, then down to a floor of 0.3.
            float falloff = 1f;
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm != null)
            {
                float d = Vector3.Distance(nm.transform.position, at) / Units.S;
                // Example: d = 70 gives 1 - 50/100 = 0.5; from 90 onward the floor of 0.3 applies.
                falloff = Mathf.Clamp(1f - (d - 20f) / 100f, 0.3f, 1f);
            }
            // Call volume, user volume and falloff are combined, then clamped to 0..1 before
            // PlayOneShot scales the clip.
            float effective = Mathf.Clamp01(volume * UserVolume * falloff);
            src.pitch = pitch; src.PlayOneShot(clip, effective);
            Played?.Invoke(name, effective);
        }

        internal static void Loop(string name, float volume, float pitch)
        {
            EnsureHost();
            AudioSource src; loops.TryGetValue(name, out src);
            // A near-zero volume stops the loop but keeps its source for the next start.
            if (volume <= 0.001f) { if (src != null && src.isPlaying) { src.Stop(); } return; }
            if (src == null)
            {
                src = NewSource(); src.loop = true; src.clip = Clip(name); loops[name] = src;
            }
            if (src.clip == null) { return; } // missing asset: never silently claim a loop started
            src.volume = Mathf.Clamp01(volume * UserVolume); src.pitch = pitch;
            if (!src.isPlaying) { src.Play(); Played?.Invoke(name + "(loop)", src.volume); }
        }

        internal static void StopLoops()
        {
            // Stops each loop source without removing it, so Loop can restart it by name.
            foreach (var s in loops.Values) { if (s != null) { s.Stop(); } }
        }
    }
}
