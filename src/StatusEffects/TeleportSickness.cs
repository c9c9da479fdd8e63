/*
 * Defines a teleport-sickness debuff built on SE_Stats, plus a static manager that schedules it,
 * sizes it and applies it. A teleport stores pending data under the player's ID through
 * SchedulePendingSickness. ApplyPendingSickness later uses that entry once: it damages inventory
 * durability, works out a duration from jump distance plus overdraft seconds, and passes one
 * shared template effect to the player's status effect manager. Config values are copied into the
 * effect's stat fields in Setup and again before each application, while the tooltip reads config
 * directly. HasSickness finds the active effect by the stable hash of its name.
 */
using System.Collections.Generic;
using UnityEngine;
using PortalTweaks.Configuration;

namespace PortalTweaks.StatusEffects
{
    /// <summary>
    /// Extended SE_Stats for teleport sickness debuff.
    /// Applies movement, regening, carry weight penalties.
    /// Can also block teleportation via config toggle.
    /// </summary>
    public class SE_TeleportSickness : SE_Stats
    {
        public const string EffectName = "SE_TeleportSickness";
        /// <summary>
        /// Stable hash of EffectName. The constructor and the template both set name to EffectName,
        /// so HasSickness can match the applied effect through this hash.
        /// </summary>
        public static readonly int EffectHash = StringExtensionMethods.GetStableHashCode(EffectName);
        
        /// <summary>
        /// Runs when CreateInstance builds the template. It sets the asset name that the hash
        /// lookup depends on, along with the display name and tooltip.
        /// </summary>
        public SE_TeleportSickness()
        {
            name = EffectName;
            m_name = "Teleport Sickness";
            m_tooltip = "Suffering from spatial displacement disorientation.";
        }
        
        /// <summary>
        /// The base setup runs first so the effect is bound to the character, and then the config
        /// overrides are written. As a result the stats reflect config as it stands when the effect
        /// is attached.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            ApplyConfigModifiers();
        }
        
        /// <summary>
        /// Apply config values to debuff parameters.
        /// </summary>
        public void ApplyConfigModifiers()
        {
            // Carry weight reduction (negative = penalty)
            m_addMaxCarryWeight = -Mathf.Max(0f, ModConfig.SicknessCarryWeightReduction.Value);
            
            // Movement speed (0-100% → multiplier)
            float moveSpeedPercent = Mathf.Clamp(ModConfig.SicknessMovementSpeed.Value, 0f, 100f);
            // SE_Stats takes a relative speed change, so a percentage of normal speed becomes
            // percent/100 minus 1. For example, 70 gives -0.3, 100 gives 0 (no change) and 0 gives
            // -1.
            m_speedModifier = (moveSpeedPercent / 100f) - 1f; // Convert to relative modifier
            
            // Health regeneration (0-100% → multiplier)
            float healthRegenPercent = Mathf.Clamp(ModConfig.SicknessHealthRegen.Value, 0f, 100f);
            // Regen fields are plain multipliers. For example, 50 gives 0.5 (half regen) and 100
            // leaves regen unchanged.
            m_healthRegenMultiplier = healthRegenPercent / 100f;
            
            // Stamina regeneration (0-100% → multiplier)
            float staminaRegenPercent = Mathf.Clamp(ModConfig.SicknessStaminaRegen.Value, 0f, 100f);
            m_staminaRegenMultiplier = staminaRegenPercent / 100f;
            
            // Eitr regeneration (0-100% → multiplier)
            float eitrRegenPercent = Mathf.Clamp(ModConfig.SicknessEitrRegen.Value, 0f, 100f);
            m_eitrRegenMultiplier = eitrRegenPercent / 100f;
        }
        
        /// <summary>
        /// Builds the tooltip from live config values, not from the effect's fields. Only values
        /// that differ from neutral are listed, one per line, and the result is an empty string
        /// when none do.
        /// </summary>
        public override string GetTooltipString()
        {
            var lines = new List<string>();
            
            if (ModConfig.SicknessBlockTeleport.Value)
            {
                lines.Add($"<color=#ff6060>Unable to use portals</color>");
            }
            
            if (ModConfig.SicknessCarryWeightReduction.Value > 0)
            {
                lines.Add($"Carry weight: -{ModConfig.SicknessCarryWeightReduction.Value:F0}");
            }
            
            if (ModConfig.SicknessMovementSpeed.Value < 100)
            {
                lines.Add($"Movement speed: {ModConfig.SicknessMovementSpeed.Value:F0}%");
            }
            
            if (ModConfig.SicknessHealthRegen.Value < 100)
            {
                lines.Add($"Health regen: {ModConfig.SicknessHealthRegen.Value:F0}%");
            }
            
            if (ModConfig.SicknessStaminaRegen.Value < 100)
            {
                lines.Add($"Stamina regen: {ModConfig.SicknessStaminaRegen.Value:F0}%");
            }
            
            if (ModConfig.SicknessEitrRegen.Value < 100)
            {
                lines.Add($"Eitr regen: {ModConfig.SicknessEitrRegen.Value:F0}%");
            }
            
            return string.Join("\n", lines);
        }
        
        /// <summary>
        /// Shows the remaining time as whole seconds, so 12.6 becomes "13s" because F0 rounds. It
        /// returns empty once no time is left.
        /// </summary>
        public override string GetIconText()
        {
            float timeRemaining = GetRemaningTime();
            if (timeRemaining <= 0) return "";
            return timeRemaining.ToString("F0") + "s";
        }
    }
    
    /// <summary>
    /// Manages teleport sickness application and removal.
    /// </summary>
    public static class TeleportSicknessManager
    {
        /// <summary>
        /// Created lazily and shared: every ApplySickness call configures and passes this same
        /// instance.
        /// </summary>
        private static SE_TeleportSickness _templateEffect;
        /// <summary>
        /// Keyed by player ID, so each player holds at most one pending entry.
        /// </summary>
        private static readonly Dictionary<long, PendingSicknessData> _pendingSickness = new Dictionary<long, PendingSicknessData>();
        
        private struct PendingSicknessData
        {
            public float JumpDistance;
            public bool IsStonePortal;
            public float OverdraftExtraSeconds;
        }
        
        /// <summary>
        /// Schedule sickness to apply when player lands after teleport.
        /// </summary>
        public static void SchedulePendingSickness(Player player, float jumpDist, bool isStonePortal = false, float overdraftExtraSeconds = 0f)
        {
            if (player == null) return;
            // Indexer assignment replaces any earlier pending entry for this player, so only the
            // latest teleport's data counts.
            _pendingSickness[player.GetPlayerID()] = new PendingSicknessData 
            { 
                JumpDistance = jumpDist, 
                IsStonePortal = isStonePortal,
                OverdraftExtraSeconds = overdraftExtraSeconds
            };
        }
        
        /// <summary>
        /// Clear pending sickness for player (used when overdraft is canceled).
        /// </summary>
        public static void ClearPendingSickness(Player player)
        {
            if (player == null) return;
            _pendingSickness.Remove(player.GetPlayerID());
        }
        
        /// <summary>
        /// Apply pending sickness after landing from teleport.
        /// </summary>
        public static void ApplyPendingSickness(Player player)
        {
            if (player == null) return;
            long playerId = player.GetPlayerID();
            // No entry means nothing was scheduled, or the entry was already used or cleared; the
            // method then does nothing.
            if (!_pendingSickness.TryGetValue(playerId, out var pending))
            {
                return;
            }
            // The entry is removed before anything is applied, so a repeated call for the same
            // landing has no effect.
            _pendingSickness.Remove(playerId);
            
            // EnableTeleportSickness gates both durability loss and the distance-based duration.
            // Overdraft seconds are added either way, so with sickness disabled an overdraft still
            // applies sickness lasting only the extra seconds.
            if (ModConfig.EnableTeleportSickness.Value)
            {
                ApplyDurabilityLoss(player, pending.IsStonePortal);
            }
            
            float baseDuration = 0f;
            if (ModConfig.EnableTeleportSickness.Value)
            {
                baseDuration = CalculateDuration(pending.JumpDistance, pending.IsStonePortal);
            }
            
            // Total duration = sickness from time + extra overdraft sickness
            float totalDuration = baseDuration + pending.OverdraftExtraSeconds;
            
            // The small threshold skips zero-length effects. The overdraft message appears only
            // when overdraft seconds were part of the total.
            if (totalDuration > 0.001f)
            {
                ApplySickness(player, totalDuration);
                
                // Notify player if overdraft was applied
                if (pending.OverdraftExtraSeconds > 0.001f)
                {
                    player.Message(MessageHud.MessageType.Center, 
                        $"Teleported via overdraft! Sickness extended (+{pending.OverdraftExtraSeconds:F0}s)");
                }
            }
        }
        
        /// <summary>
        /// Calculate sickness duration based on jump distance and config.
        /// </summary>
        public static float CalculateDuration(float distance, bool isStonePortal = false)
        {
            // The base duration comes from config and depends on whether a stone portal was used.
            // A base of zero or less disables sickness from distance entirely.
            float baseDuration = ModConfig.GetSicknessBaseDuration(isStonePortal);
            if (baseDuration <= 0.001f)
            {
                return 0f;
            }
            
            float baseDist = ModConfig.SicknessBaseDistance.Value;
            float exponent = ModConfig.SicknessDurationExponent.Value;
            
            // A non-positive distance, or a base distance too small to divide by, falls back to
            // the flat base duration.
            if (distance <= 0f || baseDist <= 0.001f)
            {
                return baseDuration;
            }
            
            // distanceRatio = distance / baseDistanceForSickness
            float distanceRatio = Mathf.Max(0f, distance / baseDist);
            
            // duration = baseDuration * (distanceRatio ^ exponent)
            float duration = baseDuration * Mathf.Pow(distanceRatio, exponent);
            
            // Worked example: base 30s, base distance 1000, exponent 0.5, jump 4000. The ratio is
            // 4, 4^0.5 is 2, so the result is 60s. An exponent of 1 scales linearly with distance;
            // below 1 the duration grows more slowly than distance.
            return Mathf.Max(0f, duration);
        }
        
        /// <summary>
        /// Apply durability loss to all items in the inventory.
        /// </summary>
        public static void ApplyDurabilityLoss(Player player, bool isStonePortal = false)
        {
            if (player == null || player.GetInventory() == null) return;
            
            // The configured percentage is clamped to 0–100. Each item loses that fraction of its
            // maximum durability, not its current durability, and is floored at zero. For example,
            // at 10% an item with max 200 loses 20, so one sitting at 15 drops to 0.
            float durabilityLoss = Mathf.Clamp(ModConfig.GetSicknessDurabilityLossPercent(isStonePortal), 0f, 100f);
            if (durabilityLoss <= 0.001f)
            {
                return;
            }
            
            float durabilityLossPercent = durabilityLoss / 100f;
            
            // Apply to all items in inventory
            var items = player.GetInventory().GetAllItems();
            foreach (var item in items)
            {
                // Items without shared data, or that do not use durability, are left untouched.
                if (item?.m_shared != null && item.m_shared.m_useDurability)
                {
                    float maxDura = item.GetMaxDurability();
                    float durabilityToRemove = maxDura * durabilityLossPercent;
                    item.m_durability = Mathf.Max(0f, item.m_durability - durabilityToRemove);
                }
            }
        }
        
        /// <summary>
        /// Get icon for sickness effect.
        /// </summary>
        public static Sprite GetSicknessIcon()
        {
            // Tries the wood portal piece's icon first, then the Frost status effect's icon, and
            // returns null if neither is available.
            if (ZNetScene.instance != null)
            {
                var portalPrefab = ZNetScene.instance.GetPrefab("portal_wood");
                if (portalPrefab != null)
                {
                    var piece = portalPrefab.GetComponent<Piece>();
                    if (piece != null && piece.m_icon != null)
                    {
                        return piece.m_icon;
                    }
                }
            }
            
            if (ObjectDB.instance != null)
            {
                int hash = StringExtensionMethods.GetStableHashCode("Frost");
                var frostEffect = ObjectDB.instance.GetStatusEffect(hash);
                if (frostEffect != null && frostEffect.m_icon != null)
                {
                    return frostEffect.m_icon;
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Create or get template SE_Stats with correct icon.
        /// </summary>
        public static SE_TeleportSickness GetOrCreateTemplate()
        {
            if (_templateEffect == null)
            {
                _templateEffect = ScriptableObject.CreateInstance<SE_TeleportSickness>();
                // HasSickness looks the effect up by EffectHash, the hash of this name.
                _templateEffect.name = SE_TeleportSickness.EffectName;
                _templateEffect.m_name = "Teleport Sickness";
                _templateEffect.m_icon = GetSicknessIcon();
            }
            
            // Retries the icon lookup when an earlier attempt ran before ZNetScene or ObjectDB
            // existed, so a missing icon is filled in on a later call.
            if (_templateEffect.m_icon == null)
            {
                _templateEffect.m_icon = GetSicknessIcon();
            }
            
            return _templateEffect;
        }
        
        /// <summary>
        /// Apply sickness debuff to player (or refresh if already present).
        /// </summary>
        public static void ApplySickness(Player player, float duration)
        {
            if (player == null || duration <= 0.001f) return;
            
            SE_TeleportSickness template = GetOrCreateTemplate();
            // Because the template is shared, each call rewrites its config stats and ttl on the
            // same object before handing it to AddStatusEffect. The duration passed in becomes the
            // effect's time to live.
            template.ApplyConfigModifiers();
            template.m_ttl = duration;
            
            player.GetSEMan()?.AddStatusEffect(template, true, 0, 0f, -1);
        }
        
        /// <summary>
        /// Check if sickness debuff is currently active.
        /// </summary>
        public static bool HasSickness(Player player, out float remainingSeconds)
        {
            remainingSeconds = 0f;
            if (player == null) return false;
            
            var seman = player.GetSEMan();
            // Both the presence check and the lookup use EffectHash. True is returned only when
            // more than 0.001 seconds remain, and remainingSeconds is never negative.
            if (seman == null || !seman.HaveStatusEffect(SE_TeleportSickness.EffectHash))
            {
                return false;
            }
            
            var effect = seman.GetStatusEffect(SE_TeleportSickness.EffectHash);
            if (effect != null)
            {
                remainingSeconds = Mathf.Max(0f, effect.GetRemaningTime());
                return remainingSeconds > 0.001f;
            }
            
            return false;
        }
    }
}
