/*
 * Harmony patches that hook the portal configuration panel into the game. The panel is created
 * after Game.Awake. Text entry on a portal opens the panel instead when the target UI or the
 * password system is on. Game.ConnectPortals is skipped while target selection is on.
 */
using HarmonyLib;
using UnityEngine;
using PortalTweaks.Configuration;

namespace PortalTweaks.Patches
{
    [HarmonyPatch]
    public static class UIPatches
    {
        [HarmonyPatch(typeof(Game), "Awake")]
        [HarmonyPostfix]
        private static void OnGameAwake()
        {
            PortalTweaks.UI.PortalConfigPanel.Initialize();
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original RequestText. Portals then never
        /// open the plain text dialog while either feature is on. Other text receivers still get
        /// it.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), "RequestText")]
        [HarmonyPrefix]
        private static bool PrefixRequestText(TextReceiver sign)
        {
            if (!ModConfig.ModEnabled.Value)
                return true;

            if (ModConfig.EnableTargetSelectionUI.Value || ModConfig.EnablePasswordSystem.Value)
            {
                if (sign is TeleportWorld portal)
                {
                    // The panel is created here if Game.Awake has not yet done it.
                    if (PortalTweaks.UI.PortalConfigPanel.Instance == null)
                        PortalTweaks.UI.PortalConfigPanel.Initialize();

                    PortalTweaks.UI.PortalConfigPanel.Instance?.Show(portal);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returning false skips Game.ConnectPortals. Portal links then come only from the targets
        /// stored by SavePortal.
        /// </summary>
        [HarmonyPatch(typeof(Game), "ConnectPortals")]
        [HarmonyPrefix]
        private static bool PrefixConnectPortals()
        {
            if (ModConfig.ModEnabled.Value && ModConfig.EnableTargetSelectionUI.Value)
            {
                return false;
            }
            return true;
        }
    }
}
