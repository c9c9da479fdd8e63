/*
 * Checks plugin start-up and shutdown through a Session. At start-up these are the log lines,
 * every ModConfig entry written to the config file at its default, and the Harmony patches taking
 * effect. At shutdown, disposing the session must remove the plugin's own patches while leaving
 * another owner's patch on the same method.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using PortalTweaks.Configuration;
using Xunit;

namespace PortalTweaks.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeWritesEverySettingPatchesAndLogsThenOnDestroyRemovesOnlyItsOwnPatches()
        {
            MethodInfo hover = AccessTools.Method(typeof(TeleportWorld), "GetHoverText");
            var other = new Harmony("other.plugin");
            // A second Harmony owner patches GetHoverText before the session starts, so the plugin
            // has to share that method with it.
            other.Patch(hover, postfix: new HarmonyMethod(typeof(LoadTests), nameof(OtherPostfix)));
            try
            {
                using (var session = new Session())
                {
                    Assert.Contains("[Info   :XpandedPortal] XpandedPortal v1.1.0 initializing...", session.Output);
                    Assert.Contains("[Info   :XpandedPortal] XpandedPortal v1.1.0 loaded successfully.", session.Output);

                    string config = File.ReadAllText(session.ConfigPath);
                    var entries = typeof(ModConfig).GetFields().Where(f => f.FieldType.IsSubclassOf(typeof(ConfigEntryBase))).ToList();
                    // Every non-comment line containing " = " must be one ModConfig entry field,
                    // no more and no fewer.
                    Assert.Equal(entries.Count, config.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
                    foreach (ConfigEntryBase entry in entries.Select(f => f.GetValue(null)))
                    {
                        Assert.Contains($"{entry.Key} = {entry.GetSerializedValue()}", config);
                        // No value was given in advance, so each entry still holds its default.
                        Assert.Equal(entry.DefaultValue, entry.BoxedValue);
                    }

                    string hoverText = session.Run("place A wood 0 0", "place B wood 300 0", "text B", "hover A");
                    Assert.Contains("Portal Energy: 100 / 100", hoverText);
                    Assert.Contains(Harmony.GetPatchInfo(hover).Owners, owner => owner == PortalTweaksPlugin.ModGuid);
                }
                // Once the session is disposed, only the other owner remains on the method.
                Assert.Equal(new[] { "other.plugin" }, Harmony.GetPatchInfo(hover).Owners);
            }
            finally
            {
                // The finally block removes the other patch even when an assertion fails, so it
                // cannot reach later tests.
                other.UnpatchAll("other.plugin");
            }
        }

        [Fact]
        public void AValueAlreadyInTheConfigFileIsReadBack()
        {
            using (var session = new Session("[3 - Distance]\nMinDistanceBetweenPortals = 100\n"))
            {
                // A minimum of 100 read from the file makes B, 50 away, too close, and the value
                // stays in the rewritten file.
                Assert.Contains("Too close to another portal (50m / 100m)", session.Run("place A wood 0 0", "place B wood 50 0"));
                Assert.Contains("MinDistanceBetweenPortals = 100", File.ReadAllText(session.ConfigPath));
            }
        }

        private static void OtherPostfix(ref string __result) => __result += "\nother";
    }
}
