/*
 * Makes live enemies glow by re-drawing their mesh renderers with one additive material through a
 * command buffer on the main camera. RenderersOf collects the renderers and, on first call,
 * subscribes OnPreCull to every camera's pre-cull event. OnPreCull ignores all but the main
 * camera, moves the buffer there when that camera changes, and rebuilds the buffer's draw list
 * each frame from the live victims.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BeltaLin;

/// <summary>
/// Draws the renderers of live victims a second time with an additive, pulsing orange glow,
/// through a command buffer on the main camera.
/// </summary>
internal static class LiveTint
{
    private static readonly Color Glow = new(1f, 0.4f, 0f); // #FF6600

    private static CommandBuffer cb;
    private static Camera attachedTo;
    private static Material mat;
    private static bool hooked;

    internal static Renderer[] RenderersOf(EnemyIdentifier eid)
    {
        Hook();
        var list = new List<Renderer>();
        foreach (var r in eid.GetComponentsInChildren<Renderer>())
        {
            // Only skinned and plain mesh renderers with a material are kept; objects on layer 2,
            // Unity's built-in Ignore Raycast layer, are left out.
            if (r is SkinnedMeshRenderer || r is MeshRenderer)
                if (r.sharedMaterial != null && r.gameObject.layer != 2)
                    list.Add(r);
        }
        return list.ToArray();
    }

    private static void Hook()
    {
        if (hooked) return;
        hooked = true;
        Camera.onPreCull += OnPreCull;
    }

    private static Material Mat()
    {
        if (mat == null)
        {
            // Additive, back-face culled, depth-tested but not depth-writing.
            var shader = Shader.Find("Hidden/Internal-Colored");
            // Without the shader mat stays null, so each frame tries again and draws nothing
            // meanwhile.
            if (shader == null) return null;
            mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            mat.SetInt("_ZWrite", 0);
            mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            mat.SetColor("_Color", Glow * 0.55f);
            Object.DontDestroyOnLoad(mat);
        }
        return mat;
    }

    private static void OnPreCull(Camera cam)
    {
        var main = MonoSingleton<CameraController>.Instance;
        if (main == null || cam != main.cam) return;
        try
        {
            cb ??= new CommandBuffer { name = "BeltaLin live ragdoll glow" };
            if (attachedTo != cam)
            {
                if (attachedTo != null)
                    attachedTo.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, cb);
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, cb);
                attachedTo = cam;
            }

            // Clearing first means the buffer stays empty, and nothing glows, whenever the option
            // or the mode is off.
            cb.Clear();
            var material = Mat();
            if (material == null || !FisterConfig.LiveRagdollTint.Value || !FisterMode.Active) return;
            // The factor swings between 0.30 and 0.60 about once per second, replacing the 0.55
            // set in Mat.
            material.SetColor("_Color", Glow * (0.45f + 0.15f * Mathf.Sin(Time.time * 6f)));
            foreach (var v in FisterWorld.Victims.Values)
            {
                if (v.eid == null || v.dead || v.eid.dead || v.tintRenderers == null) continue;
                foreach (var r in v.tintRenderers)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    // One draw per material slot, and at least one, so every submesh is tinted.
                    int n = Mathf.Max(1, r.sharedMaterials.Length);
                    for (int sub = 0; sub < n; sub++) cb.DrawRenderer(r, material, sub);
                }
            }
        }
        catch (System.Exception e)
        {
            FisterPlugin.Log.LogWarning("live tint: " + e.Message);
            // Clearing on failure keeps a half-built draw list from being rendered.
            cb?.Clear();
        }
    }
}
