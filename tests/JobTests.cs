/*
 * Drives the example host under xUnit with one Session per test, disposed at the end of its using
 * block. A Session is built from optional config-file text; Run feeds it text commands and returns
 * the text they produced. The assertions match that text, read back the config file at ConfigPath,
 * or query the live player and settings. All commands in one Run, and all Runs in one session, act
 * in order on the same world. Later steps therefore see the portals, settings, energy and sickness
 * that earlier steps left. Session.LinkAB is the shared setup sequence that several tests extend
 * with Append or Concat.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using PortalTweaks.Configuration;
using UnityEngine;
using Xunit;

namespace PortalTweaks.Tests
{
    /// <summary>One test a job of JOBS.md, through the example host.</summary>
    public class JobTests
    {
        [Fact]
        public void SyncLogsTheNotice()
        {
            using (var session = new Session())
            {
                // The match includes the exact prefix with its padded level name, so a change in
                // log level or source name fails the test.
                Assert.Contains("[Info   :XpandedPortal] Server configuration synchronized successfully.", session.Run("sync"));
            }
        }

        [Fact]
        public void PanelListsDestinationsNearestFirstChecksThePasswordAndSaveLinks()
        {
            using (var session = new Session())
            {
                // C is a stone portal 100 from A, and B is a wood portal 300 from A. C gets the
                // tag Cee and a password, so A's list later marks C as locked.
                session.Run("place A wood 0 0", "place B wood 300 0", "place C stone 100 0", "interact C", "tag Cee", "password pw");
                // C's panel carries the stone heading; the save that follows stores C's tag and
                // password before A is opened.
                Assert.Contains("STONE PORTAL CONFIGURATION", session.Run("panel"));
                session.Run("save");

                string shown = session.Run("interact A", "panel");
                // The two leading spaces keep this from matching the stone heading checked above.
                Assert.Contains("  PORTAL CONFIGURATION", shown);
                // A new portal starts on option 0, the unconnected entry, marked with >.
                Assert.Contains("> 0: [ None / Unconnected ]", shown);
                // The order check: C at 100m must come before B at 300m. B has no tag and is
                // listed as unnamed.
                Assert.True(shown.IndexOf("1: Cee [Locked] (100m)") < shown.IndexOf("2: [Unnamed Portal] (1:2) (300m)"));

                // Choosing C with a wrong outgoing password shows the error, and the save step
                // only reports that Save & Connect is disabled.
                string locked = session.Run("choose 1", "outpass nope", "panel", "save");
                Assert.Contains("Destination is password-protected! Incorrect password.", locked);
                Assert.Contains("Save & Connect is disabled.", locked);

                // With the right outgoing password the save routes A to C. The tag typed here
                // names A itself, as the reopened panel shows.
                Assert.Contains("Portal destination routed!", session.Run("outpass pw", "tag Home", "save"));
                string reopened = session.Run("interact A", "panel");
                Assert.Contains("> 1: Cee [Locked] (100m)", reopened);
                // A's own tag fills its field. The field sits at x -140 because the password
                // column is shown beside it (compare PanelLayoutFollowsTheToggles).
                Assert.Contains("[tag at x -140] \"Home\"", reopened);
                Assert.Contains("Distance to target: 100m", reopened);
                // Escape closes the panel, so the following panel command finds none open.
                Assert.Contains("The panel is closed.", session.Run("escape", "panel"));
                // The trip lands on C's position, 100 0, within the default 8 second load time
                // that LoadTimeZeroArrivesNextFrameAndLongerTimesStretchTheTrip measures.
                Assert.Contains("Player1 is at 100 0.", session.Run("teleport A", "wait 8"));
            }
        }

        [Fact]
        public void WithoutTheTargetUiPortalsPairByTag()
        {
            // With the target UI and passwords both off, portals pair only by matching tags, and
            // interacting opens a plain tag prompt instead of the panel.
            using (var session = new Session("[2 - Linking]\nEnableTargetSelectionUI = false\nEnablePasswordSystem = false\n"))
            {
                Assert.Contains("The tag prompt opened", session.Run("place A wood 0 0", "place B wood 300 0", "interact A"));
                // Giving A and B the same tag Home pairs them, which connect lists as A -> B.
                Assert.Contains("A -> B", session.Run("text Home", "interact B", "text Home", "connect"));
                Assert.Contains("Player1 arrived: Player1 is at 300 0.", session.Run("teleport A", "wait 8"));
            }
        }

        [Fact]
        public void APortalTooCloseToAnotherIsRefused()
        {
            using (var session = new Session())
            {
                // B at (6,6) is about 8.5 from A, printed as 8m, below the default minimum of 10,
                // so the ghost is invalid and B is not placed.
                string placed = session.Run("place A wood 0 0", "place B wood 6 6");
                Assert.Contains("Ghost at 6 6: invalid.", placed);
                Assert.Contains("[Player1] Too close to another portal (8m / 10m)", placed);
                Assert.Contains("B was not placed.", placed);
            }
        }

        [Fact]
        public void TargetEffectHidesForInterferenceDistanceAndMissingEnergy()
        {
            using (var session = new Session())
            {
                // The effect shows with A and B linked at defaults. Each later step breaks one
                // condition, and the step after it restores that condition before breaking the
                // next.
                Assert.Contains("target effect shown", session.Run(Session.LinkAB.Append("runes A").ToArray()));
                // A minimum spacing of 400 puts B, at 300, inside the interference range.
                Assert.Contains("target effect hidden", session.Run("set 3 - Distance MinDistanceBetweenPortals 400", "runes A"));
                // Spacing goes back to 10, and a 200m wood limit makes the 300m link too far.
                Assert.Contains("target effect hidden", session.Run("set 3 - Distance MinDistanceBetweenPortals 10", "set 3 - Distance EnableDistanceLimit true", "set 3 - Distance MaxDistanceWood 200", "runes A"));
                // A base cost of 300 becomes 150 at the 0.50 distance factor for 300m, more than
                // A's 100 energy.
                Assert.Contains("target effect hidden", session.Run("set 3 - Distance EnableDistanceLimit false", "set 6 - Energy BaseCostWood 300", "runes A"));
                // The cost is still unmet, but with deactivation on low energy turned off the
                // effect shows again.
                Assert.Contains("target effect shown", session.Run("set 6 - Energy DeactivateVortexWhenInsufficientEnergy false", "runes A"));
            }
        }

        [Fact]
        public void EnergyIsSpentWithItsBreakdownAndLogged()
        {
            using (var session = new Session("[1 - General]\nLogPortalTeleports = true\n"))
            {
                // A portal with no destination refuses the trip in the game's own method, after
                // the patch, and keeps its energy.
                Assert.Contains("Portal Energy: 100 / 100", session.Run("place C wood 0 1000", "teleport C", "hover C"));
                string trip = session.Run(Session.LinkAB.Append("teleport A").ToArray());
                // The cost is 10 base x 0.50 at 300m = 5.0, leaving 95.0 of 100.0. The empty
                // brackets are A's unset tag.
                Assert.Contains("Portal [] consumed 5.0 energy (Base: 10, Dist (300m): x0.50). Remaining: 95.0/100.0", trip);
                // LogPortalTeleports, set in the config text above, also produces this per-player
                // log line.
                Assert.Contains("Player 'Player1' teleporting via portal [Tag: '']", trip);
            }
        }

        [Fact]
        public void SicknessIsAppliedOnArrivalAndBlocksPortals()
        {
            using (var session = new Session("[1 - General]\nPortalLoadTime = 0\n"))
            {
                // The sickness status effect must already be registered in ObjectDB once the
                // session has loaded.
                Assert.Contains(ObjectDB.instance.m_StatusEffects, effect => effect.name == "SE_TeleportSickness");
                // A 300m wood trip gives 33s of sickness, and afterwards the sword stands at
                // 95/100 durability. The weight line shows the carried 5 against a 250 limit.
                string status = session.Run(Session.LinkAB.Concat(new[] { "item sword 5 equipable", "teleport A", "status" }).ToArray());
                Assert.Contains("Effect Teleport Sickness: 33s left, icon \"33s\"", status);
                Assert.Contains("Item sword: 5, durability 95/100", status);
                Assert.Contains("Weight: 5 / 250", status);
                // While sickness lasts, a new trip is refused with the remaining time.
                Assert.Contains("Cannot teleport: Teleportation sickness active (33s remaining)", session.Run("teleport A"));
                // After the full 33 seconds no effect is listed at all.
                Assert.DoesNotContain("Effect", session.Run("wait 33", "status"));
            }
        }

        [Fact]
        public void ATripTakesThePortalLoadTime()
        {
            using (var session = new Session("[1 - General]\nPortalLoadTime = 4\n"))
            {
                // With a 4 second load time nothing arrives by 3.9s, and 0.2s more passes 4s.
                Assert.DoesNotContain("arrived", session.Run(Session.LinkAB.Concat(new[] { "teleport A", "wait 3.9" }).ToArray()));
                Assert.Contains("Player1 arrived: Player1 is at 300 0.", session.Run("wait 0.2"));
            }
        }

        [Fact]
        public void HoverTextGainsDistanceAndEnergyLines()
        {
            using (var session = new Session())
            {
                string hover = session.Run(Session.LinkAB.Append("hover A").ToArray());
                // Replace strips carriage returns so the newline-separated lines match on every
                // platform. Cost 5 is the same 10 x 0.50 as a 300m trip.
                Assert.Contains("Portal \"\"\n[E] Set tag\nPortal distance: 300m\nPortal Energy: 100 / 100 (Cost: 5)", hover.Replace("\r", ""));
            }
        }

        [Fact]
        public void IsTeleportableFollowsTierWeightAndSickness()
        {
            // The stone portal's tier and weight limit stay off a wood portal's check, even when the wood tier is Unrestricted.
            using (var session = new Session("[1 - General]\nPortalLoadTime = 0\n[5 - Items]\nItemRestrictionWood = Unrestricted\nItemRestrictionStone = Vanilla\n"))
            {
                Player player = session.Host.LocalPlayer;
                // The ore is marked noteleport, yet the Unrestricted wood tier still allows it.
                session.Run("item ore 10 noteleport");
                Assert.True(player.IsTeleportable(false));
                Assert.Contains("The trip started.", session.Run(Session.LinkAB.Append("teleport A").ToArray()));
                // After the trip, sickness alone makes the player not teleportable.
                Assert.False(player.IsTeleportable(false));

                // With sickness no longer blocking, the Vanilla wood tier now refuses the ore.
                session.Run("set 7 - Teleport Sickness SicknessBlockTeleport false", "set 5 - Items ItemRestrictionWood Vanilla");
                Assert.False(player.IsTeleportable(false));
                // With an empty inventory plus 10 rock, a wood weight limit of 5 refuses.
                session.Run("clear", "item rock 10", "set 5 - Items ItemRestrictionWood Unrestricted", "set 4 - Weight EnableMaxWeightLimit true", "set 4 - Weight MaxWeightWood 5");
                Assert.False(player.IsTeleportable(false));
                // A limit of 10 equals the carried weight and passes, so the weight limit is
                // inclusive.
                session.Run("set 4 - Weight MaxWeightWood 10");
                Assert.True(player.IsTeleportable(false));
            }
        }

        [Fact]
        public void RuneColourFollowsEnergyAndShowsTheConduit()
        {
            using (var session = new Session("[6 - Energy]\nBaseCostWood = 100\n"))
            {
                // At full energy the rune shows the first colour. The trip then spends 100 x 0.50
                // = 50, and half energy gives the dimmer second colour.
                Assert.Contains("RGBA(1.000, 0.500, 0.100, 1.000)", session.Run(Session.LinkAB.Append("runes A").ToArray()));
                Assert.Contains("RGBA(0.550, 0.300, 0.100, 1.000)", session.Run("teleport A", "runes A"));
                // Switching to another player, for whom the conduit applies, shows the third
                // colour.
                Assert.Contains("RGBA(0.150, 0.950, 0.800, 1.000)", session.Run("player P2", "runes A"));
            }
        }

        [Fact]
        public void ASettingChangedWhileRunningTakesEffectAtOnceAndIsSaved()
        {
            using (var session = new Session())
            {
                // PortalLoadTime set mid-session applies to the very next trip, which arrives
                // within the same Run, and the new value is written to the file.
                Assert.Contains("arrived", session.Run(Session.LinkAB.Concat(new[] { "set 1 - General PortalLoadTime 0", "teleport A" }).ToArray()));
                Assert.Contains("PortalLoadTime = 0", File.ReadAllText(session.ConfigPath));
                // MaxEnergyWood carries an admin-only tag and ShowHoverEnergyInfo does not.
                Assert.True(IsAdminOnly(ModConfig.MaxEnergyWood));
                Assert.False(IsAdminOnly(ModConfig.ShowHoverEnergyInfo));
            }
        }

        /// <summary>
        /// True when any tag on the description is ConfigurationManagerAttributes with IsAdminOnly
        /// exactly true; a null IsAdminOnly counts as not admin-only.
        /// </summary>
        private static bool IsAdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly == true);
    }
}
