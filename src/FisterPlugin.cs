/*
 * BepInEx entry point. Awake stores the static instance, logger and plugin folder, binds the
 * config, and applies every Harmony patch class in this assembly one at a time, counting any
 * failures. It then logs whether body.txt is present and creates a hidden, persistent host object
 * that carries the FisterController.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BeltaLin
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class FisterPlugin : BaseUnityPlugin
    {
        public const string Guid = "zalrenix.beltalin";
        public const string Name = "BeltaLin";
        public const string Version = "1.1.1";

        internal static FisterPlugin Instance;
        internal static ManualLogSource Log;
        internal static string PluginDir;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            FisterConfig.Bind(Config);

            // Each patch class is applied on its own so one mismatch doesn't take the rest down.
            harmony = new Harmony(Guid);
            int failed = 0;
            foreach (Type type in typeof(FisterPlugin).Assembly.GetTypes())
            {
                // Only types carrying HarmonyPatch themselves count; inherited attributes are not
                // looked at.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    failed++;
                    Log.LogError("patch " + type.Name + " failed: " + e.Message);
                }
            }
            // Failures are reported here but loading continues, so the patches that did apply stay
            // active.
            if (failed > 0)
                Log.LogError(failed.ToString() + " patch(es) failed; this game version may not match the mod");

            string body = Path.Combine(Assets.Dir, "body.txt");
            // A missing body.txt is only logged and does not stop loading.
            Log.LogInfo("assets: " + Assets.Dir + (File.Exists(body) ? "" : "  (body.txt MISSING)"));

            GameObject host = new GameObject("BeltaLin");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // HideAndDontSave keeps the host out of the hierarchy view and out of scene saving.
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<FisterController>();
            Log.LogInfo(Name + " " + Version + " loaded from " + PluginDir);
        }
    }
}
