/*
 * Harmony hooks that enforce portal rules: placement spacing, connection checks, what a player may
 * carry, energy cost, portal glow, hover warnings, teleport sickness and load time. The public
 * helpers hold the checks, and several hooks call the same helpers so that hover text, the
 * portal's look and the actual trip agree. A trip runs through the Teleport prefix, which rejects
 * the trip or charges energy and schedules sickness. The Teleport postfix then drops that pending
 * sickness if the trip did not start. The UpdateTeleport postfix applies it when the load screen
 * ends. Portal state lives in each portal's ZDO, so every check reads current values.
 */
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using PortalTweaks.Configuration;
using PortalTweaks.Data;
using PortalTweaks.Energy;
using PortalTweaks.StatusEffects;
using System.Linq;
using UnityEngine;

namespace PortalTweaks.Patches
{
    /// <summary>
    /// The bare class-level attribute lets Harmony's PatchAll pick up the per-method patch
    /// attributes nested below.
    /// </summary>
    [HarmonyPatch]
    public static class TeleportPatch
    {
        /// <summary>
        /// This is the emission colour shown while a conduit discount is active. It is used both as
        /// the lerp target and as a flat override in PostfixUpdate.
        /// </summary>
        public static readonly Color ConduitRuneColor = new Color(0.15f, 0.95f, 0.8f, 1.0f);

        // ==================================================
        // Helper Methods
        // ==================================================

        public static bool IsOverWeightLimit(Player player, TeleportWorld portal, out float currentWeight, out float maxWeight)
        {
            currentWeight = 0f;
            // maxWeight is filled in before the null check, so callers get the limit even when
            // there is no player or inventory to weigh.
            maxWeight = ModConfig.GetMaxWeight(portal);

            if (player == null || player.GetInventory() == null)
            {
                return false;
            }

            currentWeight = player.GetInventory().GetTotalWeight();
            // The weight is still reported when the limit is switched off; only the verdict
            // depends on EnableMaxWeightLimit. The comparison is strict, so carrying exactly the
            // limit passes.
            return ModConfig.EnableMaxWeightLimit.Value && currentWeight > maxWeight;
        }

        /// <summary>
        /// This overload picks the limit by the stone flag rather than a portal instance, for
        /// callers such as the IsTeleportable postfix that have no portal.
        /// </summary>
        public static bool IsOverWeightLimit(Player player, bool isStone, out float currentWeight, out float maxWeight)
        {
            currentWeight = 0f;
            maxWeight = ModConfig.GetMaxWeight(isStone);

            if (player == null || player.GetInventory() == null)
            {
                return false;
            }

            currentWeight = player.GetInventory().GetTotalWeight();
            return ModConfig.EnableMaxWeightLimit.Value && currentWeight > maxWeight;
        }

        public static bool IsOverWeightLimit(Player player, out float currentWeight, out float maxWeight)
        {
            // This passes a null portal, so the limit comes from
            // ModConfig.GetMaxWeight(TeleportWorld) given null.
            return IsOverWeightLimit(player, null, out currentWeight, out maxWeight);
        }

        public static bool CanTeleportItems(Player player, TeleportWorld portal, out string rejectionReason)
        {
            return CanTeleportItems(player, ModConfig.IsStonePortal(portal), out rejectionReason);
        }

        public static bool CanTeleportItems(Player player, bool isStone, out string rejectionReason)
        {
            // Checks run in a fixed order: mod switch, disabled tier, unrestricted tier, missing
            // inventory, then the tier's per-item rule. The first failure sets the reason and
            // returns.
            rejectionReason = string.Empty;

            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }

            var tier = ModConfig.GetRestrictionTier(isStone);

            // A Disabled tier rejects even before the player is looked at, so it applies to a null
            // player too.
            if (tier == ItemRestrictionTier.Disabled)
            {
                rejectionReason = "Portals are disabled";
                return false;
            }

            if (tier == ItemRestrictionTier.Unrestricted)
            {
                return true;
            }

            // With no player or inventory there is nothing to inspect, so the items are allowed.
            if (player == null || player.GetInventory() == null)
            {
                return true;
            }

            var inventoryItems = player.GetInventory().GetAllItems();

            switch (tier)
            {
                case ItemRestrictionTier.Naked:
                    // Under Naked, any single item fails, even one that is equipped.
                    if (inventoryItems.Count > 0)
                    {
                        rejectionReason = "Inventory must be empty";
                        return false;
                    }
                    break;

                case ItemRestrictionTier.EquippedOnly:
                    foreach (var item in inventoryItems)
                    {
                        // Under EquippedOnly, each item must be worn right now. A spare sword that
                        // could be equipped but is not fails here, while it would pass
                        // EquipmentOnly below.
                        if (!item.m_equipped)
                        {
                            rejectionReason = "Only actively equipped items allowed";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.EquipmentOnly:
                    foreach (var item in inventoryItems)
                    {
                        if (!item.IsEquipable())
                        {
                            rejectionReason = "Only equipment is allowed";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.GearAndProvisions:
                    foreach (var item in inventoryItems)
                    {
                        bool isGear = item.IsEquipable();
                        // An item passes this tier if it is equipable, a Consumable, or either
                        // kind of Ammo. A missing m_shared counts as neither food nor ammo, so
                        // only IsEquipable can let it through.
                        bool isFood = item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
                        bool isAmmo = item.m_shared != null &&
                                      (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                                       item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
                        if (!isGear && !isFood && !isAmmo)
                        {
                            rejectionReason = "Only equipment, food, and ammo allowed";
                            return false;
                        }
                    }
                    break;

                case ItemRestrictionTier.Vanilla:
                    foreach (var item in inventoryItems)
                    {
                        // Only items whose shared data marks them non-teleportable are refused. An
                        // item with null m_shared passes.
                        if (item.m_shared != null && !item.m_shared.m_teleportable)
                        {
                            rejectionReason = "Carrying non-teleportable items (ores/metals)";
                            return false;
                        }
                    }
                    break;
            }

            return true;
        }

        public static bool CanTeleportItems(Player player, out string rejectionReason)
        {
            return CanTeleportItems(player, false, out rejectionReason);
        }

        public static bool TryGetTargetPortalDistance(TeleportWorld portal, out float distance)
        {
            // Every early false leaves distance at 0. Callers that ignore the return value, like
            // the sickness scheduling in OnTeleportPrefix, therefore see 0 m for an unknown
            // target.
            distance = 0f;

            if (portal == null)
            {
                return false;
            }

            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            // The paired portal is found through the Portal connection stored on this portal's
            // ZDO. ZDOID.None means the portal is not linked.
            ZDOID targetId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (targetId == ZDOID.None)
            {
                return false;
            }

            if (ZDOMan.instance == null)
            {
                return false;
            }

            ZDO targetZdo = ZDOMan.instance.GetZDO(targetId);
            if (targetZdo == null)
            {
                // The target is linked but its ZDO is not held here, so it is requested and no
                // distance is reported on this call.
                ZDOMan.instance.RequestZDO(targetId);
                return false;
            }

            Vector3 sourcePos = portal.transform.position;
            Vector3 targetPos = targetZdo.GetPosition();

            // The result is the Utils.DistanceXZ value between this portal's transform and the
            // target ZDO's stored position.
            distance = Utils.DistanceXZ(sourcePos, targetPos);
            return true;
        }

        public static bool IsDistanceViolated(TeleportWorld portal, out float distance, out string rejectionReason)
        {
            distance = 0f;
            rejectionReason = string.Empty;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableDistanceLimit.Value)
            {
                return false;
            }

            // When the distance cannot be found, for example an unlinked portal or an unloaded
            // target, the limit is not treated as broken.
            if (!TryGetTargetPortalDistance(portal, out distance))
            {
                return false;
            }

            float maxDistance = ModConfig.GetMaxDistance(portal);
            // The maximum is checked before the minimum, and both comparisons are strict. With a
            // 1000 m limit, a 1200 m pair gives "Portals are too far apart (1200m / 1000m)".
            if (distance > maxDistance)
            {
                rejectionReason = $"Portals are too far apart ({distance:F0}m / {maxDistance:F0}m)";
                return true;
            }

            // The minimum applies only when its own switch is on, in addition to the general
            // distance switch checked above.
            if (ModConfig.EnableMinDistanceLimit.Value)
            {
                float minDistance = ModConfig.GetMinDistance(portal);
                if (distance < minDistance)
                {
                    rejectionReason = $"Portals are too close together ({distance:F0}m / {minDistance:F0}m)";
                    return true;
                }
            }

            return false;
        }

        public static bool IsPasswordMismatched(TeleportWorld portal, out string reason)
        {
            reason = string.Empty;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePasswordSystem.Value)
            {
                return false;
            }

            if (portal == null)
            {
                return false;
            }

            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            ZDOID targetId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            // Unlike TryGetTargetPortalDistance, no request is sent for a missing target ZDO. An
            // unlinked portal or an unloaded target counts as matching.
            if (targetId == ZDOID.None || ZDOMan.instance == null)
            {
                return false;
            }

            ZDO targetZdo = ZDOMan.instance.GetZDO(targetId);
            if (targetZdo == null)
            {
                return false;
            }

            string targetPassword = targetZdo.GetString(PortalDataManager.KeyPassword, string.Empty);
            // With the target selection UI on, the target's password is checked against this
            // portal's outbound password. ValidatePasswordMatch decides the result and supplies
            // the reason text.
            if (ModConfig.EnableTargetSelectionUI.Value)
            {
                string outboundPassword = zdo.GetString(PortalDataManager.KeyOutboundPassword, string.Empty);
                if (!PortalDataManager.ValidatePasswordMatch(targetPassword, outboundPassword, out reason))
                {
                    return true;
                }
            }
            else
            {
                // Without the UI, both portals must store exactly the same password string. Two
                // portals with no password stored both read string.Empty and match.
                string portalPassword = zdo.GetString(PortalDataManager.KeyPassword, string.Empty);
                if (portalPassword != targetPassword)
                {
                    reason = "Password mismatch between paired portals";
                    return true;
                }
            }

            return false;
        }

        public static bool HasProximityConflict(Vector3 pos, ZDOID excludeId, out float closestDist, out Vector3 closestPos)
        {
            // closestDist starts at float.MaxValue, so a disabled check or an empty world reports
            // no nearby portal at all.
            closestDist = float.MaxValue;
            closestPos = Vector3.zero;

            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return false;
            }

            float minDist = ModConfig.MinDistanceBetweenPortals.Value;
            // A zero or negative minimum spacing disables the check.
            if (minDist <= 0f)
            {
                return false;
            }

            if (ZDOMan.instance == null)
            {
                return false;
            }

            var portals = ZDOMan.instance.GetPortalList();
            if (portals == null || portals.Count == 0)
            {
                return false;
            }

            foreach (var otherZdo in portals)
            {
                // excludeId lets a portal skip its own ZDO; otherwise it would find itself at
                // distance 0 and always conflict.
                if (otherZdo == null || otherZdo.m_uid == ZDOID.None || otherZdo.m_uid == excludeId)
                {
                    continue;
                }

                Vector3 otherPos = otherZdo.GetPosition();
                // This is a linear scan over every known portal, keeping only the nearest one seen
                // so far.
                float dist = Utils.DistanceXZ(pos, otherPos);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestPos = otherPos;
                }
            }

            // The conflict test uses only the nearest portal, and it is strict. With a 20 m
            // minimum, a nearest portal at 15 m conflicts and reports 15, while one at exactly 20
            // m does not.
            return closestDist < minDist;
        }

        public static bool HasProximityConflict(TeleportWorld portal, out float closestDist)
        {
            closestDist = float.MaxValue;

            if (portal == null)
            {
                return false;
            }

            ZNetView nview = portal.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            // The portal's own ZDO id is excluded. If the ZDO is missing, nothing is excluded.
            ZDOID excludeId = zdo != null ? zdo.m_uid : ZDOID.None;

            return HasProximityConflict(portal.transform.position, excludeId, out closestDist, out _);
        }

        // ==================================================
        // Placement Interception
        // ==================================================

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void PostfixUpdatePlacementGhost(Player __instance, GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return;
            }

            // This postfix runs after the game has set the ghost's status on every placement
            // update, so it can override a status the game thought was valid.
            if (___m_placementGhost == null)
            {
                return;
            }

            // Only ghosts that contain a TeleportWorld component anywhere in their hierarchy are
            // checked.
            TeleportWorld portal = ___m_placementGhost.GetComponentInChildren<TeleportWorld>();
            if (portal == null)
            {
                return;
            }

            // ZDOID.None excludes no portal, so every existing portal counts against the ghost's
            // position.
            if (HasProximityConflict(___m_placementGhost.transform.position, ZDOID.None, out float closestDist, out _))
            {
                // Marking the status Invalid and turning on the red highlight shows the player
                // that the spot is rejected before they try to place.
                ___m_placementStatus = Player.PlacementStatus.Invalid;

                Piece piece = ___m_placementGhost.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.SetInvalidPlacementHeightlight(true);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        [HarmonyPrefix]
        private static bool PrefixTryPlacePiece(Player __instance, Piece piece, GameObject ___m_placementGhost)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return true;
            }

            if (piece == null)
            {
                return true;
            }

            // The piece argument and the current ghost are both checked, so a portal is caught if
            // either one carries a TeleportWorld.
            bool isPiecePortal = piece.GetComponentInChildren<TeleportWorld>() != null;
            bool isGhostPortal = ___m_placementGhost != null && ___m_placementGhost.GetComponentInChildren<TeleportWorld>() != null;

            if (!isPiecePortal && !isGhostPortal)
            {
                return true;
            }

            // The ghost's position is preferred. The player's own position is used only when there
            // is no ghost.
            Vector3 placementPos = ___m_placementGhost != null ? ___m_placementGhost.transform.position : __instance.transform.position;

            if (HasProximityConflict(placementPos, ZDOID.None, out float closestDist, out _))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                __instance.Message(MessageHud.MessageType.Center, $"Too close to another portal ({closestDist:F0}m / {minDist:F0}m)");
                // Returning false skips the game's TryPlacePiece, so nothing is placed and only
                // the message is shown.
                return false;
            }

            return true;
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPrefix]
        private static bool PrefixPlacePiece(Player __instance, Piece piece, Vector3 pos)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnablePortalProximityLimit.Value)
            {
                return true;
            }

            if (piece == null)
            {
                return true;
            }

            TeleportWorld portal = piece.GetComponentInChildren<TeleportWorld>();
            if (portal == null)
            {
                return true;
            }

            // This second guard checks the exact position handed to PlacePiece. It blocks
            // placement even if the earlier hooks were passed.
            if (HasProximityConflict(pos, ZDOID.None, out float closestDist, out _))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                __instance.Message(MessageHud.MessageType.Center, $"Too close to another portal ({closestDist:F0}m / {minDist:F0}m)");
                return false;
            }

            return true;
        }

        // ==================================================
        // Connection Validation
        // ==================================================

        [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
        [HarmonyPostfix]
        private static void PostfixTargetFound(TeleportWorld __instance, ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // The postfix can only turn a found target into not found; it never makes an unlinked
            // portal look linked. Checks run in order: proximity, distance, password.
            if (__result)
            {
                if (HasProximityConflict(__instance, out _))
                {
                    __result = false;
                    return;
                }

                if (IsDistanceViolated(__instance, out _, out _))
                {
                    __result = false;
                    return;
                }

                if (IsPasswordMismatched(__instance, out _))
                {
                    __result = false;
                    return;
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
        [HarmonyPostfix]
        private static void PostfixUpdatePortal(TeleportWorld __instance)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // A portal too close to another has its found-target object switched off every update.
            // The return skips the energy check below.
            if (HasProximityConflict(__instance, out _))
            {
                if (__instance.m_target_found != null)
                {
                    __instance.m_target_found.SetActive(false);
                }
                return;
            }

            if (!ModConfig.EnableEnergySystem.Value)
            {
                return;
            }

            if (ModConfig.DeactivateVortexWhenInsufficientEnergy)
            {
                // The vortex is switched off when the stored energy cannot pay the cost. That cost
                // is worked out for the local player, so the look reflects what this client would
                // be charged.
                if (EnergyManager.GetCurrentEnergy(__instance, out float current, out _, out _))
                {
                    float cost = EnergyManager.CalculateTeleportCost(Player.m_localPlayer, __instance, out _, out _);
                    if (current < cost)
                    {
                        if (__instance.m_target_found != null)
                        {
                            __instance.m_target_found.SetActive(false);
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Update")]
        [HarmonyPostfix]
        private static void PostfixUpdate(TeleportWorld __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableEnergySystem.Value)
            {
                return;
            }

            // The glow is set through the model's material, so a portal without one is left as the
            // game draws it.
            if (__instance.m_model == null || __instance.m_model.material == null)
            {
                return;
            }

            // The conduit discount is checked for the local player and shared by both branches
            // below.
            bool conduitDiscount = EnergyManager.IsConduitDiscountActive(__instance, Player.m_localPlayer, out _);

            if (ModConfig.ScalePortalVfxWithEnergy.Value)
            {
                if (EnergyManager.GetCurrentEnergy(__instance, out float current, out float max, out _))
                {
                    ZNetView nview = __instance.GetComponent<ZNetView>();
                    // The portal counts as connected only when its ZDO is valid and holds a Portal
                    // connection.
                    bool isConnected = nview != null && nview.IsValid() && nview.GetZDO() != null &&
                                       nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;

                    // The fill fraction sets how far the glow moves toward the connected colour.
                    // For example, 30 of 120 energy gives 0.25, and an active conduit discount
                    // forces 1. A maximum near zero gives 0 instead of dividing by it.
                    float factor = conduitDiscount ? 1.0f : (max > 0.001f ? Mathf.Clamp01(current / max) : 0.0f);

                    Color unconnected = __instance.m_colorUnconnected;
                    Color connectedColor = conduitDiscount ? ConduitRuneColor : __instance.m_colorTargetfound;
                    // When not connected, both lerp ends are the unconnected colour, so the fill
                    // has no visible effect.
                    Color connectionTarget = isConnected ? connectedColor : unconnected;

                    Color mixed = Color.Lerp(unconnected, connectionTarget, factor);
                    __instance.m_model.material.SetColor("_EmissionColor", mixed);
                }
            }
            else if (conduitDiscount)
            {
                // Without energy scaling, only the conduit colour is forced; otherwise the game's
                // own emission is left alone.
                __instance.m_model.material.SetColor("_EmissionColor", ConduitRuneColor);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
        [HarmonyPrefix]
        private static void PrefixIsTeleportable(ref bool allowAllItems, out bool __state)
        {
            // __state keeps the flag as the caller passed it, before any change below, so the
            // postfix can choose its tier from the same value.
            __state = allowAllItems;
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // allowAllItems is passed where the stone-portal flag is expected, so its value picks
            // which tier applies. For an Unrestricted tier, forcing it true stops the original
            // method from rejecting any item; the postfix gets the flag as passed in __state.
            if (ModConfig.GetRestrictionTier(allowAllItems) == ItemRestrictionTier.Unrestricted)
            {
                allowAllItems = true;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "IsTeleportable")]
        [HarmonyPostfix]
        private static void PostfixIsTeleportable(Humanoid __instance, bool __state, ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            // Only players are checked further. Other humanoids keep the result the game gave
            // them.
            if (__instance is Player player)
            {
                // These checks can only turn a teleportable result into a refusal: weight first,
                // then the item tier, then sickness.
                if (IsOverWeightLimit(player, __state, out _, out _))
                {
                    __result = false;
                    return;
                }

                if (!CanTeleportItems(player, __state, out _))
                {
                    __result = false;
                    return;
                }

                // Sickness blocks only when both the sickness feature and its blocking option are
                // on.
                if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value)
                {
                    if (TeleportSicknessManager.HasSickness(player, out _))
                    {
                        __result = false;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPrefix]
        private static bool OnTeleportPrefix(TeleportWorld __instance, Player player)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }

            // The trip checks run in order: sickness, proximity, password, distance, weight,
            // items. Each refusal shows one centre message, and returning false skips the game's
            // Teleport entirely.
            if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value)
            {
                if (TeleportSicknessManager.HasSickness(player, out float remaining))
                {
                    if (player != null)
                    {
                        player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Teleportation sickness active ({remaining:F0}s remaining)");
                    }
                    return false;
                }
            }

            // This hook refuses the trip on proximity even though PostfixTargetFound already hides
            // such a link, so the rule holds here regardless of that result.
            if (HasProximityConflict(__instance, out float proxDist))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Portal interference (within {proxDist:F0}m of another portal, minimum {minDist:F0}m required)");
                }
                return false;
            }

            if (IsPasswordMismatched(__instance, out string pwReason))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: {pwReason}");
                }
                return false;
            }

            if (IsDistanceViolated(__instance, out _, out string distReason))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: {distReason}");
                }
                return false;
            }

            // The weight check here uses this portal's own limit rather than the stone flag used
            // by the IsTeleportable postfix.
            if (IsOverWeightLimit(player, __instance, out float currentWeight, out float maxWeight))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Too heavy for portal: {currentWeight:F0} / {maxWeight:F0}");
                }
                return false;
            }

            if (!CanTeleportItems(player, __instance, out string itemRejectionReason))
            {
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, $"Cannot teleport: {itemRejectionReason}");
                }
                return false;
            }

            // Every check above costs nothing, and energy is only spent below them. A trip refused
            // for any of those reasons, or by the original method for a target that is not found,
            // therefore leaves the portal's energy untouched.
            float overdraftSickness = 0f;
            // The __instance.TargetFound() call here also runs PostfixTargetFound, so energy is
            // charged only for a connection that passes those checks too.
            if (ModConfig.EnableEnergySystem.Value && __instance.TargetFound())
            {
                float currentEnergy, maxEnergy, rechargeRate;
                EnergyManager.GetCurrentEnergy(__instance, out currentEnergy, out maxEnergy, out rechargeRate);
                float cost = EnergyManager.CalculateTeleportCost(player, __instance, out _, out string costBreakdown);

                if (currentEnergy < cost)
                {
                    if (ModConfig.LowEnergyAction.Value == PortalLowEnergyAction.Block)
                    {
                        // In Block mode, a cost above the portal's maximum can never be paid
                        // however long the portal recharges, so it gets its own message. Otherwise
                        // the player is told how long recharging will take.
                        if (cost > maxEnergy)
                        {
                            string exceedReason = EnergyManager.GetExceedsCapacityReason(player, __instance, maxEnergy);
                            if (player != null)
                            {
                                player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Exceeds portal capacity ({exceedReason})");
                            }
                            return false;
                        }
                        else
                        {
                            float rechargeTime = EnergyManager.GetRechargeTimeRemaining(currentEnergy, cost, rechargeRate);
                            if (player != null)
                            {
                                player.Message(MessageHud.MessageType.Center, $"Cannot teleport: Portal recharging ({currentEnergy:F0} / {cost:F0} energy, ~{rechargeTime:F0}s)");
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // In overdraft mode the portal is drained of all it has, and the shortfall
                        // becomes extra sickness. For example, 40 stored against a cost of 100
                        // spends the 40 and passes a deficit of 60 to
                        // CalculateOverdraftExtraSickness.
                        float deficit = cost - currentEnergy;
                        EnergyManager.ConsumeEnergy(__instance, currentEnergy, out _);
                        overdraftSickness = EnergyManager.CalculateOverdraftExtraSickness(deficit);
                        if (ModConfig.LogPortalTeleports.Value)
                        {
                            PortalTweaksPlugin.Log.LogInfo($"Portal [{__instance.GetText()}] overdrafted by {deficit:F1} energy. Sickness extended by {overdraftSickness:F0}s.");
                        }
                    }
                }
                else
                {
                    EnergyManager.ConsumeEnergy(__instance, cost, out float remainingEnergy);
                    if (ModConfig.LogPortalTeleports.Value)
                    {
                        PortalTweaksPlugin.Log.LogInfo($"Portal [{__instance.GetText()}] consumed {cost:F1} energy ({costBreakdown}). Remaining: {remainingEnergy:F1}/{maxEnergy:F1}");
                    }
                }

                // Conduit travel is recorded after any energy spend, whether it was a full payment
                // or an overdraft.
                EnergyManager.RecordConduitTravel(__instance, player);
            }

            if (ModConfig.LogPortalTeleports.Value && player != null)
            {
                string portalTag = __instance.GetText();
                PortalTweaksPlugin.Log.LogInfo($"Player '{player.GetPlayerName()}' teleporting via portal [Tag: '{portalTag}']");
            }

            // Overdraft sickness is scheduled even when the sickness feature is off, so an
            // overdraft always carries its penalty.
            if (ModConfig.EnableTeleportSickness.Value || overdraftSickness > 0)
            {
                if (player != null)
                {
                    bool isStonePortal = ModConfig.IsStonePortal(__instance);
                    // The return value is ignored. An unknown target distance reaches the
                    // scheduler as 0.
                    TryGetTargetPortalDistance(__instance, out float targetDist);
                    // Sickness is only scheduled here. PostfixUpdateTeleport applies it once the
                    // teleport finishes, and OnTeleportPostfix drops it if the trip never starts.
                    TeleportSicknessManager.SchedulePendingSickness(player, targetDist, isStonePortal, overdraftSickness);
                }
            }

            return true;
        }

        [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
        [HarmonyPostfix]
        private static void OnTeleportPostfix(TeleportWorld __instance, Player player)
        {
            // If the player is not teleporting after the game's Teleport ran, the trip did not
            // start, so the pending sickness is dropped rather than applied on a later trip.
            if (player != null && !player.IsTeleporting())
            {
                TeleportSicknessManager.ClearPendingSickness(player);
            }
        }

        [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
        [HarmonyPostfix]
        private static void GetHoverTextPostfix(TeleportWorld __instance, ref string __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;

            // Each failing check appends its own coloured line, so several reasons can show at
            // once.
            if (ModConfig.EnableTeleportSickness.Value && ModConfig.SicknessBlockTeleport.Value && localPlayer != null)
            {
                if (TeleportSicknessManager.HasSickness(localPlayer, out float remaining))
                {
                    __result += $"\n<color=red>Cannot teleport: Teleportation sickness ({remaining:F0}s)</color>";
                }
            }

            // The proximity, password and distance lines depend only on the portal, so they appear
            // even when there is no local player.
            if (HasProximityConflict(__instance, out float proxDist))
            {
                float minDist = ModConfig.MinDistanceBetweenPortals.Value;
                __result += $"\n<color=red>Portal interference: Too close to another portal ({proxDist:F0}m / {minDist:F0}m)</color>";
            }

            if (IsPasswordMismatched(__instance, out string pwReason))
            {
                __result += $"\n<color=red>Cannot teleport: {pwReason}</color>";
            }

            string hoverDistReason;
            // The distance line appears only when the target distance is known. A violation line
            // takes the place of the plain distance line.
            if (TryGetTargetPortalDistance(__instance, out float dist))
            {
                if (IsDistanceViolated(__instance, out _, out hoverDistReason))
                {
                    __result += $"\n<color=red>Cannot teleport: {hoverDistReason}</color>";
                }
                else if (ModConfig.ShowDistanceInHoverText.Value)
                {
                    __result += $"\n<color=#80c0ff>Portal distance: {dist:F0}m</color>";
                }
            }

            // The weight, item and energy lines below all depend on what the local player carries,
            // so they stop here without one.
            if (localPlayer == null)
            {
                return;
            }

            if (ModConfig.ShowHoverWeightWarning.Value && IsOverWeightLimit(localPlayer, __instance, out float currentWeight, out float maxWeight))
            {
                __result += $"\n<color=red>Too heavy to teleport: {currentWeight:F0} / {maxWeight:F0}</color>";
            }

            if (ModConfig.ShowHoverItemWarning.Value && !CanTeleportItems(localPlayer, __instance, out string hoverItemReason))
            {
                __result += $"\n<color=red>Cannot teleport: {hoverItemReason}</color>";
            }

            if (ModConfig.EnableEnergySystem.Value && ModConfig.ShowHoverEnergyInfo.Value)
            {
                if (EnergyManager.GetCurrentEnergy(__instance, out float current, out float max, out float rechargeRate))
                {
                    float cost = EnergyManager.CalculateTeleportCost(localPlayer, __instance, out _, out _);
                    // The energy line has one of three states: enough energy, a cost that can
                    // never fit in Block mode, or a wait. The wait reads as recharging in Block
                    // mode and as an overdraft preview otherwise.
                    if (current >= cost)
                    {
                        __result += $"\n<color=#ffd700>Portal Energy: {current:F0} / {max:F0} (Cost: {cost:F0})</color>";
                    }
                    else if (cost > max && ModConfig.LowEnergyAction.Value == PortalLowEnergyAction.Block)
                    {
                        string exceedReason = EnergyManager.GetExceedsCapacityReason(localPlayer, __instance, max);
                        __result += $"\n<color=#ff8080>Portal Energy: {current:F0} / {max:F0} (Cost: {cost:F0} - {exceedReason})</color>";
                    }
                    else
                    {
                        float timeRemaining = EnergyManager.GetRechargeTimeRemaining(current, cost, rechargeRate);
                        if (ModConfig.LowEnergyAction.Value == PortalLowEnergyAction.Block)
                        {
                            __result += $"\n<color=#ff8080>Portal Recharging: {current:F0} / {max:F0} (Requires {cost:F0}, ready in ~{timeRemaining:F0}s)</color>";
                        }
                        else
                        {
                            // The preview uses the same deficit formula as OnTeleportPrefix. For
                            // example, 40 stored against a cost of 100 shows the extra sickness
                            // for a 60 deficit.
                            float deficit = cost - current;
                            float extraSickness = EnergyManager.CalculateOverdraftExtraSickness(deficit);
                            __result += $"\n<color=#ffaa00>Portal Overdraft: {current:F0} / {cost:F0} (+{extraSickness:F0}s sickness! Ready in ~{timeRemaining:F0}s)</color>";
                        }
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        private static void PostfixObjectDBAwake(ObjectDB __instance)
        {
            // The status effect is registered from both Awake and CopyOtherDB, so it is present in
            // either object database the game builds.
            RegisterCustomStatusEffects(__instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void PostfixCopyOtherDB(ObjectDB __instance)
        {
            RegisterCustomStatusEffects(__instance);
        }

        private static void RegisterCustomStatusEffects(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null)
            {
                return;
            }

            var template = TeleportSicknessManager.GetOrCreateTemplate();
            // The Contains check stops repeated calls from adding the same template object twice
            // to one database.
            if (!db.m_StatusEffects.Contains(template))
            {
                db.m_StatusEffects.Add(template);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPrefix]
        private static void PrefixUpdateTeleport(Player __instance, ref float dt, bool ___m_teleporting, out bool __state)
        {
            // __state records whether the player was teleporting when this update began. The
            // postfix compares it with the value afterward to spot the frame in which teleporting
            // ends.
            __state = ___m_teleporting;

            if (!ModConfig.ModEnabled.Value || !___m_teleporting)
            {
                return;
            }

            float customLoadTime = ModConfig.PortalLoadTime.Value;
            // A setting of 8 matches the game's own wait, so dt is left as it is.
            if (Mathf.Approximately(customLoadTime, 8.0f))
            {
                return; // Standard vanilla speed, bypass overriding
            }

            // Player.UpdateTeleport waits for 8 seconds then calls Teleport.
            // If customLoadTime is 0, we want to teleport instantly (next frame).
            if (customLoadTime <= 0.05f)
            {
                // Raising dt to at least the full wait makes the game's timer finish on this
                // update. A zero or negative setting is treated as instant as well.
                dt = Mathf.Max(dt, 8.0f);
            }
            else
            {
                // Scale 'dt' so 8s real time equals customLoadTime
                dt = dt * (8.0f / customLoadTime);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        private static void PostfixUpdateTeleport(Player __instance, bool __state, bool ___m_teleporting)
        {
            // A change from teleporting to not teleporting during this update means the teleport
            // has just finished, so the pending sickness is applied then.
            if (__state && !___m_teleporting)
            {
                TeleportSicknessManager.ApplyPendingSickness(__instance);
            }
        }
    }
}
