// Stand-in for the Unity engine's audio: clips hold their samples, sources record what they play and for how long.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] d, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, d, 0, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Every Play and PlayOneShot, in order, for a host to read.
        public static readonly List<(AudioSource source, AudioClip clip, float volume, float pitch, float time)> played = new List<(AudioSource, AudioClip, float, float, float)>();
        double playingUntil = double.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        // Sound runs on the real clock, so the game's time scale does not stretch it; a higher pitch shortens it.
        public bool isPlaying => isActiveAndEnabled && Time.unscaledNow < playingUntil;
        double Until(AudioClip c) => Time.unscaledNow + (c != null ? c.length / Math.Max(Math.Abs(pitch), 1e-3f) : 0f);
        public void Play()
        {
            if (clip == null) return;
            playingUntil = loop ? double.PositiveInfinity : Until(clip);
            played.Add((this, clip, volume, pitch, Time.time));
        }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            // A null clip returns silently here; Unity logs an error for a null clip in
            // PlayOneShot.
            if (c == null) return;
            playingUntil = Math.Max(playingUntil, Until(c));
            played.Add((this, c, volume * volumeScale, pitch, Time.time));
        }
        public void Stop() => playingUntil = double.NegativeInfinity;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
