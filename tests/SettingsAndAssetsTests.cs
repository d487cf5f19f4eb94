/*
 * Checks three things: how saved settings are migrated and held to their ranges, how sound clips
 * are read from WAV files, and what happens when the body file fails its checks. WithSettings
 * writes settings text to a temporary file, binds FisterConfig to it, hands the check the text
 * saved back to disk, and then rebinds to a new empty file so that later tests see defaults. The
 * WAV test builds RIFF bytes in memory with Wav and writes them under Assets.Dir/sfx with unique
 * names, deleting them afterwards. The body test damages body.txt and restores it in a finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using BeltaLin.Example;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace BeltaLin.Tests
{
    // The settings' migration and ranges (FisterConfig), the WAV reader behind every sound (FisterAudio) and
    // the body file's checks (BodyRenderer).
    public class SettingsAndAssetsTests
    {
        /// <summary>
        /// A GUID in "N" format (32 hex digits, no dashes) makes each path unique, so tests never
        /// share or overwrite a settings file.
        /// </summary>
        static string TempCfg() { return Path.Combine(Path.GetTempPath(), "beltalin-test-" + Guid.NewGuid().ToString("N") + ".cfg"); }

        // Binds the plug-in's settings to a file holding the given text; afterwards they go back to defaults.
        static void WithSettings(string text, Action<string> check)
        {
            Level.Start(TextWriter.Null);
            string path = TempCfg(), fresh = TempCfg();
            File.WriteAllText(path, text);
            try
            {
                // The check reads the file only after Bind returns, so it sees what binding and
                // migration wrote back, including dropped keys and the new version number.
                FisterConfig.Bind(new ConfigFile(path, true));
                check(File.ReadAllText(path));
            }
            finally
            {
                // The fresh path does not exist yet, so binding to it puts every setting back at
                // its default. This runs in finally so a failed assertion cannot leak migrated
                // values into other tests.
                FisterConfig.Bind(new ConfigFile(fresh, true));
                File.Delete(path);
                File.Delete(fresh);
            }
        }

        [Fact]
        public void OldDefaultsMoveCustomValuesStayAndParryBrakeOrphansGo()
        {
            // Version 0 makes every migration step run. Values equal to an old default are
            // replaced: DamageScale 0.1 becomes 0.15, EnemyLaunch 0.5 becomes 0.9, PunchDamage 5
            // becomes 3.5. Custom values such as HeavyPunchFraction 0.25 and
            // RailingWallReverseLaunch 1.5 stay. Old keys land on Tuning's renamed entries.
            // ParryBrakeTime and [Parry brake] are removed, but unknown keys such as OldKnob and
            // the [Gone] section are kept.
            WithSettings(@"[General]
ConfigVersion = 0
[Combat]
DamageScale = 0.1
PunchDamage = 5
HeavyPunchFraction = 0.25
AirKickChainMax = 99
[Room scale]
EnemyLaunch = 0.5
WallParryLaunch = 0.6
SurfaceParryLaunch = 0.6
RailingWallReverseLaunch = 1.5
ParryBrakeTime = 3
OldKnob = 1
[Parry brake]
Strength = 2
[Gone]
Key = 7
", saved =>
            {
                Assert.Equal(0.15f, FisterConfig.DamageScale.Value);
                Assert.Equal(0.9f, Tuning.EnemyLaunch.Value);
                Assert.Equal(0.5f, Tuning.WallParry.Value);
                Assert.Equal(0.7f, Tuning.GroundParry.Value);       // 0.6 was the default of the next version
                Assert.Equal(1.5f, Tuning.RailingBounce.Value);
                Assert.Equal(3.5f, FisterConfig.PunchDamage.Value);
                Assert.Equal(0.25f, FisterConfig.HeavyPunchFraction.Value);
                // The saved 99 comes back as 50, held by the setting's range.
                Assert.Equal(50, FisterConfig.AirKickChainMax.Value);
                Assert.Equal(110, FisterConfig.ConfigVersion.Value);
                Assert.DoesNotContain("[Parry brake]", saved);
                Assert.DoesNotContain("ParryBrakeTime", saved);
                Assert.Contains("OldKnob = 1", saved);
                Assert.Contains("[Gone]", saved);
                Assert.Contains("ConfigVersion = 110", saved);
            });
            // A file already past a step keeps what that step would have moved.
            WithSettings("[General]\nConfigVersion = 106\n[Room scale]\nSurfaceParryLaunch = 0.6\n[Parry brake]\nStrength = 2\n[Combat]\nPunchDamage = 5\n", saved =>
            {
                // At version 106, SurfaceParryLaunch 0.6 and [Parry brake] are left alone, so the
                // steps that change them are already past. PunchDamage 5 still becomes 3.5, so its
                // step comes after 106.
                Assert.Equal(0.6f, Tuning.GroundParry.Value);
                Assert.Equal(3.5f, FisterConfig.PunchDamage.Value);
                Assert.Contains("[Parry brake]", saved);
            });
            // The finally block in WithSettings has rebound to a fresh file, so GroundParry is
            // back at its default.
            Assert.Equal(0.7f, Tuning.GroundParry.Value);
        }

        [Fact]
        public void RangesHoldSavedValuesInside()
        {
            // Version 110 means no migration step touches these values, so only the ranges act on
            // them: 0 becomes 0.01, -3 becomes 0, 1000 becomes 500, and 0.05 becomes 0.1.
            WithSettings("[General]\nConfigVersion = 110\n[Combat]\nDamageScale = 0\nAirKickChainMax = -3\n[Room scale]\nThrowMaxTravel = 1000\nDiveTravel = 0.05\n", _ =>
            {
                Assert.Equal(0.01f, FisterConfig.DamageScale.Value);
                Assert.Equal(0, FisterConfig.AirKickChainMax.Value);
                Assert.Equal(500f, Tuning.ThrowMaxTravel.Value);
                Assert.Equal(0.1f, Tuning.Dive.Value);
            });
        }

        // A RIFF file: an odd-sized chunk before the format (padded), then fmt and data chunks.
        static byte[] Wav(short channels, int rate, short bits, byte[] data, int claimedDataSize = -1)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // The RIFF size field is written as 0. The stereo clip still decodes, so the reader
            // does not rely on that field.
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            // The LIST chunk declares 3 bytes but is followed by 4, the last being RIFF's pad byte
            // after an odd-sized chunk. The reader must skip the size rounded up to even to find
            // "fmt ".
            w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
            // Byte rate and block align follow from the other fields. For example, stereo 16-bit
            // at 22050 Hz gives 88200 bytes a second and 4 bytes a frame.
            w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            // With claimedDataSize set, the data header can claim more bytes than actually follow.
            w.Write("data".ToCharArray()); w.Write(claimedDataSize >= 0 ? claimedDataSize : data.Length); w.Write(data);
            return m.ToArray();
        }

        [Fact]
        public void WavReaderDecodes16BitPcmAndRefusesWhatItCannotRead()
        {
            Level level = Level.Start(TextWriter.Null);
            string dir = Path.Combine(Assets.Dir, "sfx"), stem = "test" + Guid.NewGuid().ToString("N");
            string[] names = { stem + "stereo", stem + "cut", stem + "eight", stem + "nodata" };
            var stereo = new byte[8000];
            stereo[0] = 0x00; stereo[1] = 0x80;             // -32768: the first left sample is -1
            stereo[2] = 0x00; stereo[3] = 0x40;             // 16384: the first right sample is 0.5
            try
            {
                // Before its file exists the clip is null and a warning naming it is logged.
                Assert.Null(FisterAudio.Clip(names[0]));
                Assert.Contains(level.Lines, l => l.StartsWith("log Warning: missing sound") && l.Contains(names[0]));
                // 8000 bytes at 4 bytes per stereo frame give the 2000 samples checked below.
                File.WriteAllBytes(Path.Combine(dir, names[0] + ".wav"), Wav(2, 22050, 16, stereo));
                // The header claims 100000 bytes but only 101 follow. 101 / 2 gives 50 whole
                // 16-bit samples, and the odd byte is dropped.
                File.WriteAllBytes(Path.Combine(dir, names[1] + ".wav"), Wav(1, 44100, 16, new byte[101], claimedDataSize: 100000));
                File.WriteAllBytes(Path.Combine(dir, names[2] + ".wav"), Wav(1, 8000, 8, new byte[100]));
                // The first 48 bytes are the RIFF header (12), the padded LIST chunk (8 + 4) and
                // the fmt chunk (8 + 16). The file therefore ends before any data chunk.
                File.WriteAllBytes(Path.Combine(dir, names[3] + ".wav"), Wav(1, 8000, 16, new byte[0]).Take(12 + 12 + 24).ToArray());

                AudioClip clip = FisterAudio.Clip(names[0]);      // a missing clip is looked for again
                Assert.Equal((2000, 2, 22050), (clip.samples, clip.channels, clip.frequency));
                var first = new float[2];
                clip.GetData(first, 0);
                // Little-endian signed samples divided by 32768, interleaved left then right:
                // 0x8000 gives -1 and 0x4000 gives 0.5.
                Assert.Equal(new[] { -1f, 0.5f }, first);
                Assert.Equal(50, FisterAudio.Clip(names[1]).samples);    // the data there is, whole samples only
                Assert.Null(FisterAudio.Clip(names[2]));
                Assert.Null(FisterAudio.Clip(names[3]));
            }
            finally
            {
                // File.Delete does not throw for a missing file, so cleanup works even if a write
                // above failed.
                foreach (string n in names) File.Delete(Path.Combine(dir, n + ".wav"));
            }
        }

        [Fact]
        public void ABodyFileThatFailsItsChecksFallsBackToV1AndLeavesNoBodyBehind()
        {
            Level level = Level.Start(TextWriter.Null);
            FisterController c = FisterController.Instance;
            // The good text is kept so the finally block can put it back.
            string path = Path.Combine(Assets.Dir, "body.txt"), good = File.ReadAllText(path);
            // FindObjectsOfTypeAll also returns inactive objects, so a hidden leftover body or leg
            // still counts.
            bool Left() => Resources.FindObjectsOfTypeAll<GameObject>().Any(g => g.name == "BeltaLinBody" || g.name == "legL");
            try
            {
                // The last part line one field short; the body made before is dropped so a new one is read.
                File.WriteAllText(path, good.TrimEnd().Substring(0, good.TrimEnd().LastIndexOf(' ')));
                foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "BeltaLinBody")) UnityEngine.Object.Destroy(g);
                c.body = null;
                // With the damaged file, loading a level leaves the mode off and no body objects
                // behind.
                level.Run("scene Level\nbox 0 -0.5 0 400 1 400\nplayer 0 1.5 0\nwait 0.1");
                Assert.False(FisterMode.Active);
                Assert.False(Left());
                // A manual toggle reads the file again and fails the same way.
                level.Run("tap toggle\nwait 0.1");
                Assert.False(FisterMode.Active);
                Assert.False(Left());
            }
            finally
            {
                File.WriteAllText(path, good);
                // Toggling after the restore reads the good file, so the last assertion shows the
                // failure was not permanent.
                level.Run("tap toggle\nwait 0.1");
            }
            Assert.True(FisterMode.Active && Left());
        }
    }
}
