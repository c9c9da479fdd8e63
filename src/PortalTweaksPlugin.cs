/*
 * Registers the plugin with BepInEx, loads its settings, applies the assembly's Harmony patches
 * and, only when Jotunn is loaded, logs each server configuration sync; destroying the plugin
 * removes the patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System.Runtime.CompilerServices;

namespace PortalTweaks
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class PortalTweaksPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.user.xpandedportal";
        public const string ModName = "XpandedPortal";
        public const string ModVersion = "1.1.0";

        /// <summary>
        /// Shared logger for the other classes; it stays null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo($"{ModName} v{ModVersion} initializing...");

            // Initialize configurations
            Configuration.ModConfig.Init(Config);

            // Setup Harmony
            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully.");
            
            // Subscribe to configuration sync if Jotunn is available
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Jotunn.Main.ModGuid))
            {
                HookJotunnSync();
            }
        }

        /// <summary>
        /// NoInlining keeps the Jotunn event reference in its own method, so Awake compiles and
        /// runs without resolving Jotunn types when the soft dependency is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HookJotunnSync()
        {
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += (sender, args) =>
            {
                Log.LogInfo("Server configuration synchronized successfully.");
            };
        }

        private void OnDestroy()
        {
            // Removes only patches made under this plugin's Harmony id; the null check covers
            // destruction before Awake created the instance.
            _harmony?.UnpatchSelf();
        }
    }
}
