/*
 * Keeps a per-portal energy pool and prices each teleport against it. The pool is stored on the
 * portal ZDO as an energy value plus the time it was last written, held as the bits of a double in
 * a long. Current energy is never ticked: each read adds the recharge earned since that time.
 * CalculateTeleportCost adds the base toll, inventory weight and non-teleportable weight, then
 * applies a distance multiplier. ConsumeEnergy then takes the cost off the recharged value and
 * resets the timestamp. RecordConduitTravel and IsConduitDiscountActive share three ZDO keys,
 * which let a second player through the same link soon after skip the base toll.
 */
using System;
using UnityEngine;
using PortalTweaks.Configuration;
using PortalTweaks.Data;

namespace PortalTweaks.Energy
{
    public static class EnergyManager
    {
        /// <summary>
        /// Returns false when the portal has no valid net view or ZDO. In that case currentEnergy
        /// is left equal to maxEnergy.
        /// </summary>
        public static bool GetCurrentEnergy(TeleportWorld portal, out float currentEnergy, out float maxEnergy, out float rechargeRate)
        {
            maxEnergy = ModConfig.GetMaxEnergy(portal);
            rechargeRate = ModConfig.GetRechargeRate(portal);
            // Preset to the maximum, so every early-return path reports a full pool.
            currentEnergy = maxEnergy;

            if (portal == null)
                return false;

            var netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return false;

            var zdo = netView.GetZDO();
            if (zdo == null)
                return false;

            // A stored value of 0 means the pool has never been written, so it is initialised
            // below.
            long lastTime = zdo.GetLong(PortalDataManager.KeyEnergyTime, 0L);
            // Unity's Time.time is used as the clock when no ZNet instance exists.
            double timeNow = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

            if (lastTime == 0L)
            {
                // Initialize
                float pct = Mathf.Clamp(ModConfig.StartingEnergyPercentage.Value, 0f, 100f) / 100f;
                currentEnergy = maxEnergy * pct;
                
                // Claim ownership and save the initial state
                if (!netView.IsOwner())
                {
                    // Ownership is claimed before the initial energy and time are written to the
                    // ZDO.
                    netView.ClaimOwnership();
                }
                zdo.Set(PortalDataManager.KeyEnergy, currentEnergy);
                zdo.Set(PortalDataManager.KeyEnergyTime, BitConverter.DoubleToInt64Bits(timeNow));
                
                return true;
            }

            double timeLast = BitConverter.Int64BitsToDouble(lastTime);
            float savedEnergy = zdo.GetFloat(PortalDataManager.KeyEnergy, 0f);

            // Calculate recharge
            double elapsed = timeNow - timeLast;
            // A clock that goes backwards gives no recharge instead of draining energy.
            if (elapsed < 0) elapsed = 0; // Safeguard clock resets

            // Worked example: saved 20, rate 0.5 per second and 60 seconds elapsed give 20 + 30 =
            // 50, then capped at the maximum.
            currentEnergy = Mathf.Min(maxEnergy, savedEnergy + (float)(elapsed * rechargeRate));
            currentEnergy = Mathf.Max(0f, currentEnergy);

            return true;
        }

        /// <summary>
        /// Counts both equipable and non-equipable ammo types as ammo.
        /// </summary>
        public static bool IsAmmoItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                   item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// An item counts as food if it is a consumable or has any positive health, stamina or eitr
        /// food value.
        /// </summary>
        public static bool IsFoodItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable ||
                   item.m_shared.m_food > 0f ||
                   item.m_shared.m_foodStamina > 0f ||
                   item.m_shared.m_foodEitr > 0f;
        }

        /// <summary>
        /// Ammo and food are ruled out first. This is what puts each item under exactly one energy
        /// toggle in CalculateChargeableWeight.
        /// </summary>
        public static bool IsEquipmentItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return false;

            // Ammo and food are technically IsEquipable() but we group them under their own toggles
            if (IsAmmoItem(item) || IsFoodItem(item))
                return false;

            return item.m_equipped || item.IsEquipable();
        }

        /// <summary>
        /// The branch order matters: ammo, then food, then equipment, then everything else. Only
        /// the first matching category's toggle decides whether the item's weight is counted.
        /// Returns 0 for a null inventory.
        /// </summary>
        public static float CalculateChargeableWeight(Inventory inventory)
        {
            if (inventory == null) return 0f;

            float weight = 0f;
            var items = inventory.GetAllItems();
            foreach (var item in items)
            {
                if (item == null) continue;

                if (IsAmmoItem(item))
                {
                    if (ModConfig.AmmoCostsEnergy.Value)
                        weight += item.GetWeight(-1);
                }
                else if (IsFoodItem(item))
                {
                    if (ModConfig.FoodCostsEnergy.Value)
                        weight += item.GetWeight(-1);
                }
                else if (IsEquipmentItem(item))
                {
                    if (ModConfig.EquipmentCostsEnergy.Value)
                        weight += item.GetWeight(-1);
                }
                else
                {
                    // Regular item: always count
                    weight += item.GetWeight(-1);
                }
            }

            return weight;
        }

        /// <summary>
        /// True only when all three toggles are on and a conduit time exists within the window. The
        /// recorded player must also differ from this player, and the portal's current connection
        /// must still be the recorded target. secondsRemaining is 0 unless the method returns true.
        /// </summary>
        public static bool IsConduitDiscountActive(TeleportWorld portal, Player player, out float secondsRemaining)
        {
            secondsRemaining = 0f;
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableEnergySystem.Value || !ModConfig.EnableGroupConduitDiscount.Value)
                return false;

            if (portal == null || player == null)
                return false;

            var netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return false;

            var zdo = netView.GetZDO();
            if (zdo == null)
                return false;

            long lastTime = zdo.GetLong(PortalDataManager.KeyConduitTime, 0L);
            if (lastTime == 0L)
                return false;

            double timeLast = BitConverter.Int64BitsToDouble(lastTime);
            double timeNow = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            double elapsed = timeNow - timeLast;
            float window = ModConfig.GroupConduitWindowSeconds.Value;

            // Example: with a window of 30 and 12 seconds elapsed, the discount is active and
            // secondsRemaining becomes 18.
            if (elapsed < 0 || elapsed > window)
                return false;

            string lastTarget = zdo.GetString(PortalDataManager.KeyConduitTarget, string.Empty);
            long lastPlayer = zdo.GetLong(PortalDataManager.KeyConduitPlayer, 0L);
            long currentPlayer = player.GetPlayerID();

            // The player who opened the conduit doesn't get a discount
            if (lastPlayer == 0L || lastPlayer == currentPlayer)
                return false;

            // Check if current target is the same as the last target
            ZDOID currentTargetId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (currentTargetId == ZDOID.None)
                return false;

            // The target is compared as text because RecordConduitTravel stores it as
            // ZDOID.ToString().
            if (string.IsNullOrEmpty(lastTarget) || lastTarget != currentTargetId.ToString())
                return false;

            secondsRemaining = Mathf.Max(0f, window - (float)elapsed);
            return true;
        }

        /// <summary>
        /// Overwrites the last traveller, time and target on the source portal. It does nothing
        /// when the portal has no connection, so an unlinked portal never starts a conduit window.
        /// </summary>
        public static void RecordConduitTravel(TeleportWorld portal, Player player)
        {
            if (portal == null || player == null)
                return;

            var netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return;

            var zdo = netView.GetZDO();
            if (zdo == null)
                return;

            ZDOID targetId = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (targetId == ZDOID.None)
                return;

            if (!netView.IsOwner())
            {
                netView.ClaimOwnership();
            }

            double timeNow = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

            zdo.Set(PortalDataManager.KeyConduitPlayer, player.GetPlayerID());
            zdo.Set(PortalDataManager.KeyConduitTime, BitConverter.DoubleToInt64Bits(timeNow));
            zdo.Set(PortalDataManager.KeyConduitTarget, targetId.ToString());
        }

        /// <summary>
        /// Returns the same value it writes to totalCost: (base + weight cost + ore cost) ×
        /// distance multiplier, never below 0. Example: base 10, weight cost 10 and ore cost 20
        /// give 40; at 1000 m with a distance base of 500 and exponent 1, that becomes 40 × 2 = 80.
        /// costBreakdown lists each part that applied.
        /// </summary>
        public static float CalculateTeleportCost(Player player, TeleportWorld portal, out float totalCost, out string costBreakdown, float? overrideDistance = null)
        {
            float baseCost = ModConfig.GetBaseCost(portal);

            // Conduit discount: discount is ONLY the base portal toll - waive entirely for conduit trips
            if (IsConduitDiscountActive(portal, player, out float _))
            {
                // Only the base toll is waived; weight, ore and distance still apply. The
                // breakdown then shows "Base: 0".
                baseCost = 0f;
            }

            float inventoryCost = 0f;
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>
            {
                $"Base: {baseCost:F0}"
            };

            if (player != null && player.GetInventory() != null)
            {
                if (ModConfig.EnableWeightCostScaling.Value)
                {
                    float weight = CalculateChargeableWeight(player.GetInventory());
                    float weightCost = weight * ModConfig.GetWeightCostFactor(portal);
                    inventoryCost += weightCost;
                    // Weight costs of 0.01 or less are left out of the breakdown but still added
                    // to the cost.
                    if (weightCost > 0.01f)
                        parts.Add($"Weight: +{weightCost:F0}");
                }

                if (ModConfig.EnableOreCostScaling.Value)
                {
                    float nonTeleportableWeight = 0f;
                    var items = player.GetInventory().GetAllItems();
                    foreach (var item in items)
                    {
                        // Any non-teleportable item is counted here, whatever the category toggles
                        // say. Such an item can add to both the weight cost and the ore cost.
                        if (item.m_shared != null && !item.m_shared.m_teleportable)
                        {
                            nonTeleportableWeight += item.GetWeight(-1);
                        }
                    }
                    if (nonTeleportableWeight > 0f)
                    {
                        float oreCost = nonTeleportableWeight * ModConfig.GetOreCostFactor(portal);
                        inventoryCost += oreCost;
                        parts.Add($"Ore: +{oreCost:F0}");
                    }
                }
            }

            float actualBaseCost = baseCost;

            // Add inventory cost to base
            actualBaseCost += inventoryCost;
            actualBaseCost = Mathf.Max(0f, actualBaseCost);

            // Calculate distance cost
            totalCost = actualBaseCost;
         
            if (ModConfig.EnableDistanceCostScaling.Value)
            {
                float distance = 0f;
                bool hasDistance = false;
                // An override distance takes precedence over the looked-up target distance. With
                // neither, no distance factor is applied and no Dist entry is listed.
                if (overrideDistance.HasValue)
                {
                    distance = overrideDistance.Value;
                    hasDistance = true;
                }
                else if (portal != null && PortalTweaks.Patches.TeleportPatch.TryGetTargetPortalDistance(portal, out float targetDistance))
                {
                    distance = targetDistance;
                    hasDistance = true;
                }

                if (hasDistance)
                {
                    float distBase = ModConfig.GetDistanceCostBase(portal);
                    float distExp = ModConfig.GetDistanceCostExponent(portal);

                    float distMultiplier = 1f;
                    // A distance base of 0.001 or less leaves the multiplier at 1, but the
                    // breakdown still lists "x1.00".
                    if (distBase > 0.001f)
                    {
                        distMultiplier = Mathf.Pow(Mathf.Max(0f, distance / distBase), distExp);
                        // Raised to at least the configured minimum. For example, 100 m over a
                        // base of 500 with exponent 1 gives 0.2, which is lifted to that floor.
                        distMultiplier = Mathf.Max(ModConfig.MinDistanceCostMultiplier.Value, distMultiplier);
                    }
                    
                    // Total cost is base + inventory multiplied by distance
                    totalCost = actualBaseCost * distMultiplier;
                    parts.Add($"Dist ({distance:F0}m): x{distMultiplier:F2}");
                }
            }

            totalCost = Mathf.Max(0f, totalCost);
            costBreakdown = string.Join(", ", parts);
            return totalCost;
        }

        /// <summary>
        /// Recharges the pool up to now through GetCurrentEnergy, subtracts the amount, and stores
        /// the result with the current time as the new recharge start. Any shortfall beyond zero is
        /// not stored; remainingEnergy stops at 0.
        /// </summary>
        public static void ConsumeEnergy(TeleportWorld portal, float amount, out float remainingEnergy)
        {
            remainingEnergy = 0f;
            if (portal == null)
                return;

            var netView = portal.GetComponent<ZNetView>();
            if (netView == null || !netView.IsValid())
                return;

            var zdo = netView.GetZDO();
            if (zdo == null)
                return;

            // On a portal that has never been written, this call also initialises the pool at the
            // starting percentage before the subtraction.
            GetCurrentEnergy(portal, out float currentEnergy, out _, out _);

            remainingEnergy = Mathf.Max(0f, currentEnergy - amount);

            if (!netView.IsOwner())
            {
                netView.ClaimOwnership();
            }

            double timeNow = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            zdo.Set(PortalDataManager.KeyEnergy, remainingEnergy);
            zdo.Set(PortalDataManager.KeyEnergyTime, BitConverter.DoubleToInt64Bits(timeNow));
        }

        /// <summary>
        /// Returns 0 when the cost is already affordable or the rate is effectively zero. Example:
        /// 30 energy, cost 80 and rate 0.5 give (80 - 30) / 0.5 = 100 seconds.
        /// </summary>
        public static float GetRechargeTimeRemaining(float currentEnergy, float targetCost, float rechargeRate)
        {
            if (currentEnergy >= targetCost || rechargeRate <= 0.0001f)
                return 0f;

            return Mathf.Max(0f, (targetCost - currentEnergy) / rechargeRate);
        }

        /// <summary>
        /// Rebuilds the same cost parts as CalculateTeleportCost but keeps them separate. This lets
        /// it tell whether the cargo or the distance pushes the trip past maxEnergy.
        /// </summary>
        public static string GetExceedsCapacityReason(Player player, TeleportWorld portal, float maxEnergy, float? overrideDistance = null)
        {
            float baseCost = ModConfig.GetBaseCost(portal);

            if (IsConduitDiscountActive(portal, player, out float _))
            {
                baseCost = 0f;
            }

            float weightCost = 0f;
            float oreCost = 0f;

            if (player != null && player.GetInventory() != null)
            {
                if (ModConfig.EnableWeightCostScaling.Value)
                {
                    float weight = CalculateChargeableWeight(player.GetInventory());
                    weightCost = weight * ModConfig.GetWeightCostFactor(portal);
                }

                if (ModConfig.EnableOreCostScaling.Value)
                {
                    float nonTeleportableWeight = 0f;
                    var items = player.GetInventory().GetAllItems();
                    foreach (var item in items)
                    {
                        if (item.m_shared != null && !item.m_shared.m_teleportable)
                        {
                            nonTeleportableWeight += item.GetWeight(-1);
                        }
                    }
                    // Unlike CalculateTeleportCost, the ore cost is kept as a separate figure for
                    // the comparisons below.
                    oreCost = nonTeleportableWeight * ModConfig.GetOreCostFactor(portal);
                }
            }

            float inventoryCost = weightCost + oreCost;
            float actualBaseCost = baseCost + inventoryCost;

            float distanceMultiplier = 1f;
            if (ModConfig.EnableDistanceCostScaling.Value)
            {
                float distance = 0f;
                bool hasDistance = false;
                if (overrideDistance.HasValue)
                {
                    distance = overrideDistance.Value;
                    hasDistance = true;
                }
                else if (portal != null && PortalTweaks.Patches.TeleportPatch.TryGetTargetPortalDistance(portal, out float targetDistance))
                {
                    distance = targetDistance;
                    hasDistance = true;
                }

                float distBase = ModConfig.GetDistanceCostBase(portal);
                float distExp = ModConfig.GetDistanceCostExponent(portal);

                // Without a known distance, or with a distance base of 0.001 or less, the
                // multiplier stays 1.
                if (hasDistance && distBase > 0.001f)
                {
                    distanceMultiplier = Mathf.Pow(Mathf.Max(0f, distance / distBase), distExp);
                    distanceMultiplier = Mathf.Max(ModConfig.MinDistanceCostMultiplier.Value, distanceMultiplier);
                }
            }

            bool inventoryExceeds = (actualBaseCost > maxEnergy);
            // The distance test uses the base toll alone, without inventory, so each cause is
            // judged on its own.
            bool distanceExceeds = (baseCost * distanceMultiplier > maxEnergy);

            if (inventoryExceeds && !distanceExceeds)
            {
                return "Carrying too much";
            }
            else if (distanceExceeds && !inventoryExceeds)
            {
                return "Portal is too far away";
            }
            else
            {
                // Used when both tests or neither pass. A multiplier above 1.8 with inventory cost
                // no more than base blames distance. Example: base 20, inventory 50, multiplier
                // 1.1 gives 50 > 40, which blames cargo.
                if (distanceMultiplier > 1.8f && (weightCost + oreCost) <= baseCost)
                    return "Portal is too far away";
                else if ((weightCost + oreCost) > (baseCost * 2f) && distanceMultiplier <= 1.2f)
                    return "Carrying too much";
                return "Carrying too much or portal too far";
            }
        }

        /// <summary>
        /// Zero or negative deficits add nothing. Example: a deficit of 20 at 1.5 seconds per
        /// energy gives 30 extra seconds.
        /// </summary>
        public static float CalculateOverdraftExtraSickness(float deficit)
        {
            if (deficit <= 0f)
                return 0f;

            return Mathf.Max(0f, deficit * ModConfig.OverdraftSicknessSecondsPerEnergy.Value);
        }
    }
}
