using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace BeltaLin
{
    // After the camera's own LateUpdate, hand it to the controller when one is active,
    // otherwise place the third-person view.
    [HarmonyPatch(typeof(CameraController), "LateUpdate")]
    internal static class CameraLateUpdatePatch
    {
        /// <summary>
        /// The controller path skips Apply, so Apply's restore and matrix reset do not run there.
        /// </summary>
        private static void Postfix(CameraController __instance)
        {
            if (FisterController.Instance != null && FisterMode.Active)
                FisterController.Instance.OnCameraLateUpdate(__instance);
            else
                FisterCamera.Apply(__instance);
        }
    }
}
