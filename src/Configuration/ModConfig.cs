/*
 * Holds every setting of the portal rules as static ConfigEntry fields. Init binds them all to the
 * plug-in's ConfigFile and must run before any field or helper is read, since each field is null
 * until then. Rule marks an entry admin-only through ConfigurationManagerAttributes, Local leaves
 * it per player, and Range attaches bounds the entry clamps to. The paired wood/stone getters pass
 * IsStonePortal's answer, which comes from the portal's m_allowAllItems flag, to ByKind to pick an
 * entry. The host's set command addresses these entries by section string and key.
 */
using BepInEx.Configuration;

namespace PortalTweaks.Configuration
{
    /// <summary>
    /// What a player may carry through a portal, from nothing at all to everything.
    /// </summary>
    public enum ItemRestrictionTier
    {
        /// <summary>
        /// Members take the values 0 to 6 in declared order; inserting one shifts the numbers of
        /// every member after it.
        /// </summary>
        Disabled,
        Naked,
        EquippedOnly,
        EquipmentOnly,
        GearAndProvisions,
        Vanilla,
        Unrestricted
    }

    /// <summary>
    /// What happens when a portal holds less energy than a trip costs.
    /// </summary>
    public enum PortalLowEnergyAction
    {
        /// <summary>
        /// The default of LowEnergyAction.
        /// </summary>
        Block,
        ExtendSickness
    }

    /// <summary>
    /// Every setting of the mod, bound to the plug-in's config file. Values are read through
    /// .Value each time, so a change made while the game runs takes effect at once. Where wood and
    /// stone portals differ, each has its own entry and a GetX helper picks by portal kind.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// Section strings are part of each entry's identity in the config file and in the set
        /// command, so renaming one makes its entries start again from their defaults.
        /// </summary>
        private const string SectionGeneral = "1 - General";
        private const string SectionLinking = "2 - Linking";
        private const string SectionDistance = "3 - Distance";
        private const string SectionWeight = "4 - Weight";
        private const string SectionItems = "5 - Items";
        private const string SectionEnergy = "6 - Energy";
        private const string SectionSickness = "7 - Teleport Sickness";

        // General
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<bool> LogPortalTeleports;
        /// <summary>
        /// Bound with range 0 to 60 seconds; values outside are clamped when set.
        /// </summary>
        public static ConfigEntry<float> PortalLoadTime;

        // Linking
        public static ConfigEntry<bool> EnableTargetSelectionUI;
        public static ConfigEntry<bool> EnablePasswordSystem;

        // Distance
        public static ConfigEntry<bool> EnableDistanceLimit;
        public static ConfigEntry<float> MaxDistanceWood;
        public static ConfigEntry<float> MaxDistanceStone;
        public static ConfigEntry<bool> EnableMinDistanceLimit;
        public static ConfigEntry<float> MinDistanceWood;
        public static ConfigEntry<float> MinDistanceStone;
        public static ConfigEntry<bool> EnablePortalProximityLimit;
        public static ConfigEntry<float> MinDistanceBetweenPortals;
        public static ConfigEntry<bool> ShowDistanceInHoverText;

        // Weight
        public static ConfigEntry<bool> EnableMaxWeightLimit;
        public static ConfigEntry<float> MaxWeightWood;
        public static ConfigEntry<float> MaxWeightStone;
        public static ConfigEntry<bool> ShowHoverWeightWarning;

        // Items
        public static ConfigEntry<ItemRestrictionTier> ItemRestrictionWood;
        public static ConfigEntry<ItemRestrictionTier> ItemRestrictionStone;
        public static ConfigEntry<bool> ShowHoverItemWarning;

        // Energy
        public static ConfigEntry<bool> EnableEnergySystem;
        public static ConfigEntry<float> MaxEnergyWood;
        public static ConfigEntry<float> MaxEnergyStone;
        public static ConfigEntry<float> RechargeRateWood;
        public static ConfigEntry<float> RechargeRateStone;
        /// <summary>
        /// A percentage of the kind's capacity, bounded 0 to 100.
        /// </summary>
        public static ConfigEntry<float> StartingEnergyPercentage;
        public static ConfigEntry<float> BaseCostWood;
        public static ConfigEntry<float> BaseCostStone;
        public static ConfigEntry<bool> EnableWeightCostScaling;
        public static ConfigEntry<float> WeightCostFactorWood;
        public static ConfigEntry<float> WeightCostFactorStone;
        public static ConfigEntry<bool> AmmoCostsEnergy;
        public static ConfigEntry<bool> FoodCostsEnergy;
        public static ConfigEntry<bool> EquipmentCostsEnergy;
        public static ConfigEntry<bool> EnableOreCostScaling;
        public static ConfigEntry<float> OreCostFactorWood;
        public static ConfigEntry<float> OreCostFactorStone;
        public static ConfigEntry<bool> EnableDistanceCostScaling;
        public static ConfigEntry<float> DistanceCostBaseWood;
        public static ConfigEntry<float> DistanceCostBaseStone;
        public static ConfigEntry<float> DistanceCostExponentWood;
        public static ConfigEntry<float> DistanceCostExponentStone;
        /// <summary>
        /// Bounded 0 to 10; it acts as a floor under the distance multiplier described for
        /// EnableDistanceCostScaling.
        /// </summary>
        public static ConfigEntry<float> MinDistanceCostMultiplier;
        public static ConfigEntry<PortalLowEnergyAction> LowEnergyAction;
        public static ConfigEntry<float> OverdraftSicknessSecondsPerEnergy;
        public static ConfigEntry<bool> EnableGroupConduitDiscount;
        public static ConfigEntry<float> GroupConduitWindowSeconds;
        /// <summary>
        /// The raw entry behind the DeactivateVortexWhenInsufficientEnergy property; its key in the
        /// file drops the "Entry" suffix.
        /// </summary>
        public static ConfigEntry<bool> DeactivateVortexWhenInsufficientEnergyEntry;
        public static ConfigEntry<bool> ScalePortalVfxWithEnergy;
        public static ConfigEntry<bool> ShowHoverEnergyInfo;

        // Teleport Sickness
        public static ConfigEntry<bool> EnableTeleportSickness;
        public static ConfigEntry<bool> SicknessBlockTeleport;
        public static ConfigEntry<float> SicknessBaseDurationWood;
        public static ConfigEntry<float> SicknessBaseDurationStone;
        public static ConfigEntry<float> SicknessBaseDistance;
        public static ConfigEntry<float> SicknessDurationExponent;
        public static ConfigEntry<float> SicknessDurabilityLossPercentWood;
        public static ConfigEntry<float> SicknessDurabilityLossPercentStone;
        public static ConfigEntry<float> SicknessCarryWeightReduction;
        public static ConfigEntry<float> SicknessMovementSpeed;
        public static ConfigEntry<float> SicknessHealthRegen;
        public static ConfigEntry<float> SicknessStaminaRegen;
        public static ConfigEntry<float> SicknessEitrRegen;

        /// <summary>
        /// Reads the entry's Value on every access, so it follows runtime changes and throws if
        /// Init hasn't run.
        /// </summary>
        public static bool DeactivateVortexWhenInsufficientEnergy => DeactivateVortexWhenInsufficientEnergyEntry.Value;

        /// <summary>
        /// Binding the same section and key again returns the entry already bound, so a second call
        /// hands back the existing entries.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            ModEnabled = config.Bind(SectionGeneral, "ModEnabled", true, Rule("Turns every portal rule of this mod on or off."));
            LogPortalTeleports = config.Bind(SectionGeneral, "LogPortalTeleports", false, Local("Writes each trip and its energy cost to the log."));
            // Stored and checked in seconds; the description's own figures bound the ordinary use:
            // 8 is the game's trip time and 0 means arrival on the next frame.
            PortalLoadTime = config.Bind(SectionGeneral, "PortalLoadTime", 8f, Rule("Seconds a trip takes (the game's own is 8; 0 arrives on the next frame).", Range(0f, 60f)));

            EnableTargetSelectionUI = config.Bind(SectionLinking, "EnableTargetSelectionUI", true, Rule("Portals are linked by picking a destination in the portal panel instead of by matching tags."));
            EnablePasswordSystem = config.Bind(SectionLinking, "EnablePasswordSystem", true, Rule("Portals can carry a password that a linked portal must match."));

            EnableDistanceLimit = config.Bind(SectionDistance, "EnableDistanceLimit", false, Rule("Linked portals may be no farther apart than the maximum distance."));
            // Range makes the entry clamp values set outside it, so "set 3 - Distance
            // MaxDistanceWood 200000" stores and prints 100000.
            MaxDistanceWood = config.Bind(SectionDistance, "MaxDistanceWood", 2000f, Rule("Maximum distance in metres between linked wood portals.", Range(0f, 100000f)));
            MaxDistanceStone = config.Bind(SectionDistance, "MaxDistanceStone", 6000f, Rule("Maximum distance in metres between linked stone portals.", Range(0f, 100000f)));
            EnableMinDistanceLimit = config.Bind(SectionDistance, "EnableMinDistanceLimit", false, Rule("Linked portals must be at least the minimum distance apart."));
            MinDistanceWood = config.Bind(SectionDistance, "MinDistanceWood", 100f, Rule("Minimum distance in metres between linked wood portals.", Range(0f, 100000f)));
            MinDistanceStone = config.Bind(SectionDistance, "MinDistanceStone", 500f, Rule("Minimum distance in metres between linked stone portals.", Range(0f, 100000f)));
            EnablePortalProximityLimit = config.Bind(SectionDistance, "EnablePortalProximityLimit", true, Rule("Portals may not be built, or work, near another portal."));
            MinDistanceBetweenPortals = config.Bind(SectionDistance, "MinDistanceBetweenPortals", 10f, Rule("Metres a portal must keep from every other portal (0 turns the rule off).", Range(0f, 1000f)));
            ShowDistanceInHoverText = config.Bind(SectionDistance, "ShowDistanceInHoverText", true, Local("Shows the distance to the linked portal when hovering over a portal."));

            EnableMaxWeightLimit = config.Bind(SectionWeight, "EnableMaxWeightLimit", false, Rule("Players carrying more than the maximum weight can't use portals."));
            MaxWeightWood = config.Bind(SectionWeight, "MaxWeightWood", 300f, Rule("Maximum carried weight for wood portals.", Range(0f, 10000f)));
            MaxWeightStone = config.Bind(SectionWeight, "MaxWeightStone", 600f, Rule("Maximum carried weight for stone portals.", Range(0f, 10000f)));
            ShowHoverWeightWarning = config.Bind(SectionWeight, "ShowHoverWeightWarning", true, Local("Warns in the hover text when the carried weight is over the limit."));

            // Enum entries carry no range; an unknown name fails to convert, which the host's set
            // command reports as a format error.
            ItemRestrictionWood = config.Bind(SectionItems, "ItemRestrictionWood", ItemRestrictionTier.Vanilla, Rule("What may be carried through wood portals."));
            ItemRestrictionStone = config.Bind(SectionItems, "ItemRestrictionStone", ItemRestrictionTier.Unrestricted, Rule("What may be carried through stone portals."));
            ShowHoverItemWarning = config.Bind(SectionItems, "ShowHoverItemWarning", true, Local("Warns in the hover text when carried items aren't allowed."));

            EnableEnergySystem = config.Bind(SectionEnergy, "EnableEnergySystem", true, Rule("Portals store energy that recharges over time, and each trip costs some."));
            // Capacities are bounded from 1, so clamping never lets a portal's maximum energy
            // reach 0.
            MaxEnergyWood = config.Bind(SectionEnergy, "MaxEnergyWood", 100f, Rule("Energy a wood portal can store.", Range(1f, 10000f)));
            MaxEnergyStone = config.Bind(SectionEnergy, "MaxEnergyStone", 300f, Rule("Energy a stone portal can store.", Range(1f, 10000f)));
            RechargeRateWood = config.Bind(SectionEnergy, "RechargeRateWood", 0.5f, Rule("Energy a wood portal regains per second.", Range(0f, 1000f)));
            RechargeRateStone = config.Bind(SectionEnergy, "RechargeRateStone", 1f, Rule("Energy a stone portal regains per second.", Range(0f, 1000f)));
            // By its description, a stone portal at the default capacity of 300 with this set to
            // 50 starts with 150 energy.
            StartingEnergyPercentage = config.Bind(SectionEnergy, "StartingEnergyPercentage", 100f, Rule("Share of its capacity, in percent, a portal starts with.", Range(0f, 100f)));
            BaseCostWood = config.Bind(SectionEnergy, "BaseCostWood", 10f, Rule("Base energy toll of a trip through a wood portal.", Range(0f, 10000f)));
            BaseCostStone = config.Bind(SectionEnergy, "BaseCostStone", 20f, Rule("Base energy toll of a trip through a stone portal.", Range(0f, 10000f)));
            EnableWeightCostScaling = config.Bind(SectionEnergy, "EnableWeightCostScaling", true, Rule("Carried weight adds to the cost."));
            WeightCostFactorWood = config.Bind(SectionEnergy, "WeightCostFactorWood", 0.1f, Rule("Energy per unit of carried weight through wood portals.", Range(0f, 100f)));
            WeightCostFactorStone = config.Bind(SectionEnergy, "WeightCostFactorStone", 0.05f, Rule("Energy per unit of carried weight through stone portals.", Range(0f, 100f)));
            AmmoCostsEnergy = config.Bind(SectionEnergy, "AmmoCostsEnergy", false, Rule("Ammo counts toward the weight cost."));
            FoodCostsEnergy = config.Bind(SectionEnergy, "FoodCostsEnergy", false, Rule("Food counts toward the weight cost."));
            EquipmentCostsEnergy = config.Bind(SectionEnergy, "EquipmentCostsEnergy", false, Rule("Equipment counts toward the weight cost."));
            // Ore here means items whose teleportable flag is false, such as those the host adds
            // with the noteleport flag.
            EnableOreCostScaling = config.Bind(SectionEnergy, "EnableOreCostScaling", true, Rule("Non-teleportable items (ores, metals) add to the cost where they may pass."));
            OreCostFactorWood = config.Bind(SectionEnergy, "OreCostFactorWood", 1f, Rule("Energy per unit of ore weight through wood portals.", Range(0f, 100f)));
            OreCostFactorStone = config.Bind(SectionEnergy, "OreCostFactorStone", 0.5f, Rule("Energy per unit of ore weight through stone portals.", Range(0f, 100f)));
            // Worked through the stated formula: a wood trip of 2000 m with base 1000 and exponent
            // 1 gives a multiplier of 2; a 300 m trip gives 0.3, raised to the 0.5 floor of
            // MinDistanceCostMultiplier.
            EnableDistanceCostScaling = config.Bind(SectionEnergy, "EnableDistanceCostScaling", true, Rule("The cost is multiplied by (distance / base distance) ^ exponent."));
            DistanceCostBaseWood = config.Bind(SectionEnergy, "DistanceCostBaseWood", 1000f, Rule("Distance in metres at which a wood portal's multiplier is 1.", Range(0f, 100000f)));
            DistanceCostBaseStone = config.Bind(SectionEnergy, "DistanceCostBaseStone", 2000f, Rule("Distance in metres at which a stone portal's multiplier is 1.", Range(0f, 100000f)));
            DistanceCostExponentWood = config.Bind(SectionEnergy, "DistanceCostExponentWood", 1f, Rule("Exponent of the distance multiplier for wood portals.", Range(0f, 5f)));
            DistanceCostExponentStone = config.Bind(SectionEnergy, "DistanceCostExponentStone", 1f, Rule("Exponent of the distance multiplier for stone portals.", Range(0f, 5f)));
            MinDistanceCostMultiplier = config.Bind(SectionEnergy, "MinDistanceCostMultiplier", 0.5f, Rule("Lowest distance multiplier, for short trips.", Range(0f, 10f)));
            // Only two choices exist; with Block the trip waits, with ExtendSickness the missing
            // energy is converted at OverdraftSicknessSecondsPerEnergy, 2 s per unit by default,
            // so a 10-unit shortfall means 20 extra seconds.
            LowEnergyAction = config.Bind(SectionEnergy, "LowEnergyAction", PortalLowEnergyAction.Block, Rule("Block waits for the portal to recharge; ExtendSickness drains it and turns the shortfall into sickness."));
            OverdraftSicknessSecondsPerEnergy = config.Bind(SectionEnergy, "OverdraftSicknessSecondsPerEnergy", 2f, Rule("Seconds of sickness per missing unit of energy in an overdraft.", Range(0f, 600f)));
            EnableGroupConduitDiscount = config.Bind(SectionEnergy, "EnableGroupConduitDiscount", true, Rule("A second player following the same way soon after pays no base toll."));
            // Bounded 0 to 3600 seconds.
            GroupConduitWindowSeconds = config.Bind(SectionEnergy, "GroupConduitWindowSeconds", 30f, Rule("Seconds the conduit stays open after a trip.", Range(0f, 3600f)));
            DeactivateVortexWhenInsufficientEnergyEntry = config.Bind(SectionEnergy, "DeactivateVortexWhenInsufficientEnergy", true, Rule("Hides the portal's vortex while it can't pay for a trip."));
            ScalePortalVfxWithEnergy = config.Bind(SectionEnergy, "ScalePortalVfxWithEnergy", true, Local("The rune glow follows the stored energy."));
            ShowHoverEnergyInfo = config.Bind(SectionEnergy, "ShowHoverEnergyInfo", true, Local("Shows energy and cost when hovering over a portal."));

            EnableTeleportSickness = config.Bind(SectionSickness, "EnableTeleportSickness", true, Rule("Each trip leaves the player sick for a while."));
            SicknessBlockTeleport = config.Bind(SectionSickness, "SicknessBlockTeleport", true, Rule("Sick players can't use portals."));
            SicknessBaseDurationWood = config.Bind(SectionSickness, "SicknessBaseDurationWood", 60f, Rule("Seconds of sickness after a wood-portal trip of the base distance.", Range(0f, 3600f)));
            SicknessBaseDurationStone = config.Bind(SectionSickness, "SicknessBaseDurationStone", 30f, Rule("Seconds of sickness after a stone-portal trip of the base distance.", Range(0f, 3600f)));
            SicknessBaseDistance = config.Bind(SectionSickness, "SicknessBaseDistance", 1000f, Rule("Trip length in metres that gives the base duration.", Range(0f, 100000f)));
            // Worked through the stated formula: a stone trip of 4000 m with base distance 1000
            // and exponent 0.5 gives 30 × 4^0.5 = 60 seconds; exponent 0 makes every trip last the
            // base duration.
            SicknessDurationExponent = config.Bind(SectionSickness, "SicknessDurationExponent", 0.5f, Rule("Duration = base duration x (distance / base distance) ^ exponent.", Range(0f, 5f)));
            // A percentage of maximum durability, so at the default 5 a wood trip takes an item
            // with maximum 100, like the host's equipable items, from 100 to 95.
            SicknessDurabilityLossPercentWood = config.Bind(SectionSickness, "SicknessDurabilityLossPercentWood", 5f, Rule("Percent of maximum durability carried items lose per wood-portal trip.", Range(0f, 100f)));
            SicknessDurabilityLossPercentStone = config.Bind(SectionSickness, "SicknessDurabilityLossPercentStone", 0f, Rule("Percent of maximum durability carried items lose per stone-portal trip.", Range(0f, 100f)));
            // A flat amount of carry weight, while the four settings below are percentages of
            // normal.
            SicknessCarryWeightReduction = config.Bind(SectionSickness, "SicknessCarryWeightReduction", 50f, Rule("Carry weight lost while sick.", Range(0f, 1000f)));
            SicknessMovementSpeed = config.Bind(SectionSickness, "SicknessMovementSpeed", 80f, Rule("Movement speed while sick, in percent.", Range(0f, 100f)));
            SicknessHealthRegen = config.Bind(SectionSickness, "SicknessHealthRegen", 50f, Rule("Health regeneration while sick, in percent.", Range(0f, 100f)));
            SicknessStaminaRegen = config.Bind(SectionSickness, "SicknessStaminaRegen", 50f, Rule("Stamina regeneration while sick, in percent.", Range(0f, 100f)));
            SicknessEitrRegen = config.Bind(SectionSickness, "SicknessEitrRegen", 50f, Rule("Eitr regeneration while sick, in percent.", Range(0f, 100f)));
        }

        public static bool IsStonePortal(TeleportWorld portal)
        {
            // Portal kind is read only from m_allowAllItems: a null portal counts as wood, and any
            // portal that allows all items counts as stone. GetMaxDistance(null) therefore gives
            // MaxDistanceWood, 2000 by default.
            return portal != null && portal.m_allowAllItems;
        }

        public static float GetMaxDistance(TeleportWorld portal) { return ByKind(IsStonePortal(portal), MaxDistanceWood, MaxDistanceStone); }
        public static float GetMinDistance(TeleportWorld portal) { return ByKind(IsStonePortal(portal), MinDistanceWood, MinDistanceStone); }
        /// <summary>
        /// The bool overloads serve callers that already know the kind; the portal versions derive
        /// it through IsStonePortal.
        /// </summary>
        public static float GetMaxWeight(TeleportWorld portal) { return GetMaxWeight(IsStonePortal(portal)); }
        public static float GetMaxWeight(bool isStone) { return ByKind(isStone, MaxWeightWood, MaxWeightStone); }
        public static ItemRestrictionTier GetRestrictionTier(bool isStone) { return ByKind(isStone, ItemRestrictionWood, ItemRestrictionStone); }
        public static float GetMaxEnergy(TeleportWorld portal) { return ByKind(IsStonePortal(portal), MaxEnergyWood, MaxEnergyStone); }
        public static float GetRechargeRate(TeleportWorld portal) { return ByKind(IsStonePortal(portal), RechargeRateWood, RechargeRateStone); }
        public static float GetBaseCost(TeleportWorld portal) { return ByKind(IsStonePortal(portal), BaseCostWood, BaseCostStone); }
        public static float GetWeightCostFactor(TeleportWorld portal) { return ByKind(IsStonePortal(portal), WeightCostFactorWood, WeightCostFactorStone); }
        public static float GetOreCostFactor(TeleportWorld portal) { return ByKind(IsStonePortal(portal), OreCostFactorWood, OreCostFactorStone); }
        public static float GetDistanceCostBase(TeleportWorld portal) { return ByKind(IsStonePortal(portal), DistanceCostBaseWood, DistanceCostBaseStone); }
        public static float GetDistanceCostExponent(TeleportWorld portal) { return ByKind(IsStonePortal(portal), DistanceCostExponentWood, DistanceCostExponentStone); }
        public static float GetSicknessBaseDuration(bool isStone) { return ByKind(isStone, SicknessBaseDurationWood, SicknessBaseDurationStone); }
        public static float GetSicknessDurabilityLossPercent(bool isStone) { return ByKind(isStone, SicknessDurabilityLossPercentWood, SicknessDurabilityLossPercentStone); }

        /// <summary>
        /// Reads Value at call time, so a change made through the set command or a server sync
        /// applies to the very next lookup.
        /// </summary>
        private static T ByKind<T>(bool isStone, ConfigEntry<T> wood, ConfigEntry<T> stone)
        {
            return isStone ? stone.Value : wood.Value;
        }

        /// <summary>A gameplay rule: the server's value applies to every player.</summary>
        private static ConfigDescription Rule(string description, AcceptableValueBase range = null)
        {
            // Jotunn synchronizes entries marked IsAdminOnly from the server; the host's sync
            // command drives that path. The range may be null, which leaves the entry unbounded.
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>A setting each player keeps for themselves.</summary>
        private static ConfigDescription Local(string description)
        {
            // No range and no attributes: any value of the type is kept, and the entry isn't
            // marked admin-only.
            return new ConfigDescription(description);
        }

        private static AcceptableValueRange<float> Range(float min, float max)
        {
            // Both bounds are inclusive; the entry clamps any value set outside them to the nearer
            // bound.
            return new AcceptableValueRange<float>(min, max);
        }
    }
}
