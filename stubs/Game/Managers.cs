// Stands in for the host game's singletons and small helpers: MonoSingleton<T>, the game state,
// options, prefs, time (hit stops and parry flashes), style HUD, HUD, railcannon meter, scene
// helper, layer masks, the gravity helper and the audio mixer. Each keeps the state the game would
// change so a host can read it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T instance;
    // A destroyed instance reads as null, so `Instance?.X()` never reaches a dead object.
    public static T Instance { get { return instance != null ? instance : null; } }

    protected virtual void Awake() { instance = (T)this; }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public bool PlayerInputLocked;
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused, frozen;
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public float GetFloat(string key, float fallback = 0f) { return floats.TryGetValue(key, out float v) ? v : fallback; }

    public void SetFloat(string key, float value) { floats[key] = value; }
}

// Hit stops and parry flashes are recorded rather than played, so time keeps its pace for the host.
public class TimeController : MonoSingleton<TimeController>
{
    public int hitStops, parryFlashes;
    public float lastHitStop;

    public void HitStop(float length)
    {
        hitStops++;
        lastHitStop = length;
    }

    public void ParryFlash()
    {
        parryFlashes++;
    }
}

public class StyleHUD : MonoSingleton<StyleHUD>
{
    public readonly Dictionary<string, string> styleNames = new Dictionary<string, string>();
    // Ids in the order they were awarded.
    public readonly List<string> awarded = new List<string>();
    public int points;

    // Dictionary.Add throws ArgumentException on a repeated id, as the game's registry does.
    public void RegisterStyleItem(string id, string name) { styleNames.Add(id, name); }

    public void AddPoints(int points, string pointID, GameObject sourceWeapon = null, EnemyIdentifier eid = null)
    {
        this.points += points;
        awarded.Add(pointID);
    }
}

public class HudController : MonoSingleton<HudController>
{
    public GameObject weaponIcon, armIcon;
}

public class RailcannonMeter : MonoSingleton<RailcannonMeter> { }

public class AudioMixerController : MonoSingleton<AudioMixerController>
{
    public AudioMixerGroup allGroup;
}

public static class SceneHelper
{
    public static string CurrentScene { get { return SceneManager.GetActiveScene().name; } }
}

public enum LMD { Environment, Enemies }

public static class LayerMaskDefaults
{
    // Level geometry sits on layers 8 and 24, enemies on 10 and 11.
    public static LayerMask Get(LMD lmd)
    {
        return lmd == LMD.Environment ? (1 << 8) | (1 << 24) : (1 << 10) | (1 << 11);
    }
}

public static class PhysicsExtensions
{
    public static void SetGravityMode(this Rigidbody rb, bool useGravity) { rb.useGravity = useGravity; }
}
