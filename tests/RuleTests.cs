/*
 * Exercises the rules behind the portal features. Each test runs commands in its own Session and
 * matches the printed lines, often changing one setting between trips with set <section> <key>
 * <value>. QuickTrips makes trips arrive as soon as they start and turns sickness off, so repeated
 * teleports need no waiting and are never refused for sickness.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalTweaks.Tests
{
    /// <summary>The rules the jobs rest on: their order, branches, limits and error paths.</summary>
    public class RuleTests
    {
        private const string QuickTrips = "[1 - General]\nPortalLoadTime = 0\n[7 - Teleport Sickness]\nEnableTeleportSickness = false\n";

        [Fact]
        public void TheGateRefusesInOrderWithoutSpendingEnergyOrLeavingSickness()
        {
            using (var session = new Session("[1 - General]\nPortalLoadTime = 0\n"))
            {
                // After one trip A's player carries sickness, B gets a password that A's link
                // lacks, and a 10-weight sword is carried. Waiting 10 refills A from 95 to 100
                // while sickness still remains.
                session.Run(Session.LinkAB.Concat(new[] { "teleport A", "interact B", "password pw", "save", "item sword 10 equipable", "wait 10" }).ToArray());
                // Every other gate is then set to fail as well: spacing 400, a 200m maximum, a 5
                // weight limit and the Naked item tier.
                session.Run("set 3 - Distance MinDistanceBetweenPortals 400", "set 3 - Distance EnableDistanceLimit true", "set 3 - Distance MaxDistanceWood 200",
                    "set 4 - Weight EnableMaxWeightLimit true", "set 4 - Weight MaxWeightWood 5", "set 5 - Items ItemRestrictionWood Naked");
                string[] loosen =
                {
                    "set 7 - Teleport Sickness SicknessBlockTeleport false", "set 3 - Distance MinDistanceBetweenPortals 10",
                    "set 2 - Linking EnablePasswordSystem false", "set 3 - Distance EnableDistanceLimit false", "set 4 - Weight EnableMaxWeightLimit false"
                };
                string[] reasons =
                {
                    "Teleportation sickness active", "Portal interference (within 300m of another portal, minimum 400m required)",
                    "Cannot teleport: Password mismatch: incorrect password for destination.", "Portals are too far apart (300m / 200m)",
                    "Too heavy for portal: 10 / 5", "Cannot teleport: Inventory must be empty"
                };
                // Each trip must be refused for reasons[i], the first gate still failing.
                // loosen[i] then clears that gate, so the next trip reaches the next one. The item
                // tier, last, is never loosened.
                for (int i = 0; i < reasons.Length; i++)
                {
                    string refused = session.Run("teleport A");
                    Assert.Contains(reasons[i], refused);
                    Assert.Contains("No trip.", refused);
                    if (i < loosen.Length)
                    {
                        session.Run(loosen[i]);
                    }
                }
                // No refused trip spent energy; A is still full.
                Assert.Contains("Portal Energy: 100 / 100", session.Run("hover A"));

                // A trip the game itself refuses after the gate (no destination) leaves no sickness for the next arrival.
                Assert.Contains("The portal has no destination", session.Run("set 5 - Items ItemRestrictionWood Vanilla", "teleport B"));
                // The player is moved directly, with no portal trip, to produce the next arrival.
                session.Host.LocalPlayer.TeleportTo(new Vector3(50f, 0f, 0f), Quaternion.identity, true);
                Assert.DoesNotContain("Effect", session.Run("wait 40", "status"));
            }
        }

        [Fact]
        public void EachItemTierOnWoodAndStone()
        {
            using (var session = new Session(QuickTrips))
            {
                // S, a stone portal at 1000, is linked to its nearest portal, T, 500 away. The
                // cases below only change the wood tier, so S's later trips show the stone tier is
                // kept apart.
                session.Run(Session.LinkAB.Concat(new[] { "place S stone 1000 0", "place T stone 1500 0", "interact S", "choose 1", "save" }).ToArray());
                (string tier, string items, string refusal)[] cases =
                {
                    ("Disabled", "", "Portals are disabled"),
                    ("Naked", "sword 5 equipable equipped", "Inventory must be empty"),
                    ("Naked", "", null),
                    ("EquippedOnly", "sword 5 equipable", "Only actively equipped items allowed"),
                    ("EquippedOnly", "sword 5 equipable equipped", null),
                    ("EquipmentOnly", "stone 1", "Only equipment is allowed"),
                    ("EquipmentOnly", "sword 5 equipable", null),
                    ("GearAndProvisions", "stone 1", "Only equipment, food, and ammo allowed"),
                    ("GearAndProvisions", "sword 5 equipable;berries 1 food;arrows 1 ammo", null),
                    ("Vanilla", "ore 10 noteleport", "Carrying non-teleportable items (ores/metals)"),
                    ("Vanilla", "stone 1", null),
                    ("Unrestricted", "ore 10 noteleport", null),
                };
                // Each case clears the inventory, sets the tier and adds the ';'-separated items.
                // An empty string splits to one empty item, which the Length filter drops. A null
                // refusal expects arrival.
                foreach (var (tier, items, refusal) in cases)
                {
                    session.Run("clear", "set 5 - Items ItemRestrictionWood " + tier);
                    session.Run(items.Split(';').Where(item => item.Length > 0).Select(item => "item " + item).ToArray());
                    Assert.Contains(refusal == null ? "arrived" : "Cannot teleport: " + refusal, session.Run("teleport A"));
                }

                // The stone portal's default tier lets the ore through even though the wood tier
                // now refuses it.
                session.Run("clear", "item ore 10 noteleport", "set 5 - Items ItemRestrictionWood Vanilla");
                Assert.Contains("arrived", session.Run("teleport S"));
                // The stone tier set to Naked refuses S while carrying a stone, and A's Vanilla
                // wood tier still lets the stone through.
                Assert.Contains("Inventory must be empty", session.Run("clear", "item stone 1", "set 5 - Items ItemRestrictionStone Naked", "teleport S"));
                Assert.Contains("arrived", session.Run("teleport A"));
            }
        }

        [Fact]
        public void CostAddsWeightAndOreThenMultipliesByDistance()
        {
            using (var session = new Session(QuickTrips + "[5 - Items]\nItemRestrictionWood = Unrestricted\n[1 - General]\nLogPortalTeleports = true\n"))
            {
                session.Run(Session.LinkAB.Concat(new[] { "item rock 20", "item ore 10 noteleport", "item sword 10 equipable", "item berries 5 food", "item arrows 5 ammo" }).ToArray());
                // rock 20 and ore 10 make 30, giving Weight +3, while the equipment, food and ammo
                // are not counted by default. (10 + 3 + 10) x 0.50 = 11.5.
                Assert.Contains("consumed 11.5 energy (Base: 10, Weight: +3, Ore: +10, Dist (300m): x0.50)", session.Run("teleport A"));
                // Counting sword 10, berries 5 and arrows 5 as well makes 50, giving Weight +5:
                // one point per 10 weight in both cases.
                string counted = session.Run("set 6 - Energy EquipmentCostsEnergy true", "set 6 - Energy FoodCostsEnergy true", "set 6 - Energy AmmoCostsEnergy true", "teleport A");
                Assert.Contains("(Base: 10, Weight: +5, Ore: +10, Dist (300m): x0.50)", counted);

                // C at 3000 becomes option 2 in A's list, after B at 300.
                session.Run("clear", "place C wood 3000 0", "interact A", "choose 2", "save");
                Assert.Contains("consumed 30.0 energy (Base: 10, Dist (3000m): x3.00)", session.Run("teleport A"));
                // Waiting 200 seconds refills A before each trip, so energy never limits these
                // costs. Exponent 2 squares the 3.00 factor to 9.00.
                Assert.Contains("consumed 90.0 energy (Base: 10, Dist (3000m): x9.00)", session.Run("wait 200", "set 6 - Energy DistanceCostExponentWood 2", "teleport A"));
                // With scaling off the cost is the base alone, with no Dist term.
                Assert.Contains("consumed 10.0 energy (Base: 10)", session.Run("wait 200", "set 6 - Energy EnableDistanceCostScaling false", "teleport A"));
            }
        }

        [Fact]
        public void BlockWaitsOrRefusesOverCapacityAndOverdraftTurnsTheShortfallIntoSickness()
        {
            using (var session = new Session("[1 - General]\nPortalLoadTime = 0\n[7 - Teleport Sickness]\nSicknessBlockTeleport = false\n[6 - Energy]\nBaseCostWood = 120\n"))
            {
                // 120 base x 0.50 = 60 is spent from 100, leaving 40.
                session.Run(Session.LinkAB.Append("teleport A").ToArray());
                // The next trip needs 60, so A is 20 short. The ~40s shown means recharge runs at
                // 0.5 a second, which the 45 after waiting 10 confirms.
                Assert.Contains("Portal Recharging: 40 / 100 (Requires 60, ready in ~40s)", session.Run("hover A"));
                Assert.Contains("Cannot teleport: Portal recharging (40 / 60 energy, ~40s)", session.Run("teleport A"));
                Assert.Contains("Portal Recharging: 45 / 100", session.Run("wait 10", "hover A"));

                // Adding rock 1000 gives (120 + 100) x 0.50 = 110, more than the 100 the portal
                // can ever hold. Block therefore refuses outright instead of waiting.
                Assert.Contains("Cannot teleport: Exceeds portal capacity (Carrying too much)", session.Run("item rock 1000", "teleport A"));
                Assert.Contains("(Cost: 110 - Carrying too much)", session.Run("hover A"));
                // Back at base 10, C at 20000 also exceeds capacity, this time on distance.
                Assert.Contains("Exceeds portal capacity (Portal is too far away)", session.Run("clear", "set 6 - Energy BaseCostWood 10", "place C wood 20000 0", "interact A", "choose 2", "save", "teleport A"));

                // ExtendSickness is set, A is relinked to B and the base is back to 120, so A has
                // 45 of the 60 needed.
                session.Run("set 6 - Energy LowEnergyAction ExtendSickness", "interact A", "choose 1", "save", "set 6 - Energy BaseCostWood 120");
                // The 15 missing units take ~30s at 0.5 a second; the added sickness is also 30s
                // here.
                Assert.Contains("Portal Overdraft: 45 / 60 (+30s sickness! Ready in ~30s)", session.Run("hover A"));
                // The panel states the same overdraft against the portal's maximum of 100 instead
                // of the 60 needed.
                Assert.Contains("Portal Overdraft: 45 / 100 (+30s sickness! Ready in ~30s)", session.Run("interact A", "panel", "cancel"));
                // The overdraft trip goes ahead, and the extra 30s is part of the 62s left.
                string overdraft = session.Run("teleport A", "status");
                Assert.Contains("Teleported via overdraft! Sickness extended (+30s)", overdraft);
                Assert.Contains("Effect Teleport Sickness: 62s left", overdraft);
                // Back on Block, the hover shows the overdraft drained A to 0.
                Assert.Contains("Portal Recharging: 0 / 100", session.Run("set 6 - Energy LowEnergyAction Block", "hover A"));
            }
        }

        [Fact]
        public void TheConduitWaivesTheBaseTollForAnotherPlayerWithinTheWindow()
        {
            using (var session = new Session(QuickTrips + "[1 - General]\nLogPortalTeleports = true\n"))
            {
                session.Run(Session.LinkAB.Append("teleport A").ToArray());
                // The same player pays the base 10 again.
                Assert.Contains("(Base: 10, Dist", session.Run("teleport A"));
                // Another player travelling within the window pays base 0.
                Assert.Contains("(Base: 0, Dist", session.Run("player P2", "teleport A"));
                // After 31 seconds the window is over, and the base 10 applies again.
                Assert.Contains("(Base: 10, Dist", session.Run("player Player1", "wait 31", "teleport A"));
            }
        }

        [Fact]
        public void SicknessLastsByDistanceAndKindWithItsPenalties()
        {
            using (var session = new Session("[1 - General]\nPortalLoadTime = 0\n[7 - Teleport Sickness]\nSicknessBlockTeleport = false\nSicknessMovementSpeed = 100\n"))
            {
                session.Run(Session.LinkAB.Concat(new[] { "place S stone 1000 0", "place T stone 1500 0", "interact S", "choose 1", "save", "item sword 5 equipable" }).ToArray());
                // The 500m stone trip from S to T gives 21s and leaves the sword undamaged. With
                // movement speed at 100 the speed penalty is 0 and no line is shown for it, and
                // with blocking off there is no portal line. The other penalties keep their
                // defaults: carry -50 and half regen.
                string stone = session.Run("teleport S", "status");
                Assert.Contains("Effect Teleport Sickness: 21s left", stone);
                Assert.Contains("durability 100/100", stone);
                Assert.DoesNotContain("Movement speed", stone);
                Assert.DoesNotContain("Unable to use portals", stone);
                Assert.Contains("Carry -50, speed 0, regen health x0.50 stamina x0.50 eitr x0.50", stone);

                // With exponent 1 the 300m wood trip gives 18s and costs the sword 5 durability.
                // Health regen 100 gives x1.00 and drops the health regen line.
                string longer = session.Run("set 7 - Teleport Sickness SicknessDurationExponent 1", "set 7 - Teleport Sickness SicknessHealthRegen 100", "teleport A", "status");
                Assert.Contains("Effect Teleport Sickness: 18s left", longer);
                Assert.Contains("durability 95/100", longer);
                Assert.DoesNotContain("Health regen", longer);
                Assert.Contains("regen health x1.00", longer);
            }
        }

        [Fact]
        public void PasswordRuleDependsOnTheTargetUi()
        {
            using (var session = new Session(QuickTrips))
            {
                // B gets password pw while A's outgoing password is empty, so A's hover already
                // reports the mismatch.
                session.Run(Session.LinkAB.Concat(new[] { "interact B", "password pw", "save" }).ToArray());
                Assert.Contains("Password mismatch: incorrect password for destination.", session.Run("hover A"));
                // Entering pw as A's outgoing password lets the trip through.
                Assert.Contains("arrived", session.Run("interact A", "outpass pw", "save", "teleport A"));
                // With the target UI on, the link runs only from A, so B shows no destination.
                Assert.Contains("B -> (none)", session.Run("connect"));

                // With the target UI off, matching tags pair both ways. The rule then compares the
                // two portals' own passwords: B has pw and A has none.
                session.Run("set 2 - Linking EnableTargetSelectionUI false", "interact A", "tag Home", "save", "interact B", "tag Home", "save");
                Assert.Contains("B -> A", session.Run("connect"));
                Assert.Contains("Cannot teleport: Password mismatch between paired portals", session.Run("teleport A"));
                // Giving A the same password pw clears the mismatch.
                Assert.Contains("arrived", session.Run("interact A", "password pw", "save", "teleport A"));
            }
        }

        [Fact]
        public void DistanceLimitsRefuseTooFarBeforeTooCloseAndDisableSave()
        {
            using (var session = new Session(QuickTrips))
            {
                // Both limits fail at 300m: it is above the 200 maximum and below the 400 minimum.
                session.Run(Session.LinkAB.Concat(new[] { "set 3 - Distance EnableDistanceLimit true", "set 3 - Distance MaxDistanceWood 200",
                    "set 3 - Distance EnableMinDistanceLimit true", "set 3 - Distance MinDistanceWood 400" }).ToArray());
                // Too far is reported first; raising the maximum exposes too close.
                Assert.Contains("Portals are too far apart (300m / 200m)", session.Run("teleport A"));
                Assert.Contains("Portals are too close together (300m / 400m)", session.Run("set 3 - Distance MaxDistanceWood 1000", "teleport A"));
                // The panel shows the failing minimum and disables Save & Connect.
                string panel = session.Run("interact A", "panel");
                Assert.Contains("Distance: 300m (Below 400m limit)", panel);
                Assert.Contains("<Save & Connect> disabled", panel);
                // With both limits failing again, the panel also reports the maximum first.
                Assert.Contains("Distance: 300m (Exceeds 200m limit)", session.Run("cancel", "set 3 - Distance MaxDistanceWood 200", "interact A", "panel"));
                // With both limits off the trip arrives.
                Assert.Contains("arrived", session.Run("cancel", "set 3 - Distance EnableDistanceLimit false", "set 3 - Distance EnableMinDistanceLimit false", "teleport A"));
            }
        }

        [Fact]
        public void SpacingAllowsExactlyTheMinimumAndTurnsOffAtZero()
        {
            using (var session = new Session())
            {
                // B at (6,8) is exactly 10 from A, the default minimum, and is placed, so spacing
                // is inclusive.
                Assert.Contains("Placed wood portal B", session.Run("place A wood 0 0", "place B wood 6 8"));
                // A minimum of 0 turns spacing off, so C can sit 1 from A.
                Assert.Contains("Placed stone portal C", session.Run("set 3 - Distance MinDistanceBetweenPortals 0", "place C stone 1 0"));
                // The minimum is back at 10, but with the proximity limit off, D at 2 is placed
                // anyway.
                Assert.Contains("Placed wood portal D", session.Run("set 3 - Distance MinDistanceBetweenPortals 10", "set 3 - Distance EnablePortalProximityLimit false", "place D wood 2 0"));
            }
        }

        [Fact]
        public void LoadTimeZeroArrivesNextFrameAndLongerTimesStretchTheTrip()
        {
            using (var session = new Session("[7 - Teleport Sickness]\nEnableTeleportSickness = false\n"))
            {
                session.Run(Session.LinkAB);
                // Default load time: nothing by 7.9s and arrival by 8.1s, so the default is 8
                // seconds.
                Assert.DoesNotContain("arrived", session.Run("teleport A", "wait 7.9"));
                Assert.Contains("arrived", session.Run("wait 0.2"));
                // A load time of 0 arrives within the same Run.
                Assert.Contains("arrived", session.Run("set 1 - General PortalLoadTime 0", "teleport A"));
                // 16 seconds doubles the default, so there is no arrival by 15.9s.
                Assert.DoesNotContain("arrived", session.Run("set 1 - General PortalLoadTime 16", "teleport A", "wait 15.9"));
                Assert.Contains("arrived", session.Run("wait 0.2"));
            }
        }

        [Fact]
        public void PanelLayoutFollowsTheToggles()
        {
            using (var session = new Session())
            {
                session.Run("place A wood 0 0", "set 2 - Linking EnablePasswordSystem false");
                string oneColumn = session.Run("interact A", "panel", "cancel");
                // Without the password system the panel is 380 wide, with the tag field at x 0 and
                // no password field.
                Assert.Contains("Panel 380 x", oneColumn);
                Assert.Contains("[tag at x 0]", oneColumn);
                Assert.DoesNotContain("[password", oneColumn);
                Assert.Contains("0: [ None / Unconnected ]", oneColumn);

                // With passwords on but the destination list off, the panel widens to 580 and the
                // password field sits at x 140. There is no outgoing-password field and no
                // destination list.
                string noDropdown = session.Run("set 2 - Linking EnablePasswordSystem true", "set 2 - Linking EnableTargetSelectionUI false", "interact A", "panel", "cancel");
                Assert.Contains("Panel 580 x", noDropdown);
                Assert.Contains("[password at x 140]", noDropdown);
                Assert.DoesNotContain("[outpass", noDropdown);
                Assert.DoesNotContain("Unconnected", noDropdown);

                // With passwords and the target UI both off, interacting opens the tag prompt
                // instead of a panel.
                Assert.Contains("The tag prompt opened", session.Run("set 2 - Linking EnablePasswordSystem false", "interact A"));
            }
        }
    }
}
