/*
 * Loading: the loader creates the plug-in and calls Awake, which binds and writes the config
 * entries, reads the stored layout and installs the three patches.
 */
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace BattleTactics.Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeWritesTheDefaultsAndPatchesTheThreeGameMethods()
        {
            Host.Start();

            Assert.Equal("True", Host.Entry("Enabled"));
            Assert.Equal("True", Host.Entry("LogPlacement"));
            Assert.Equal("", Host.Entry("Layout"));
            Assert.Equal("", Host.Entry("HostedLayout"));
            MethodInfo[] patched =
            {
                AccessTools.Method(typeof(VenueViewHelper), "_setTilePositionOfCharacter"),
                AccessTools.Method(typeof(EncounterMenuViewHelper2), "Show"),
                AccessTools.Method(typeof(NetworkHelper), "RegisterOnMessageReceived"),
            };
            foreach (MethodInfo method in patched)
                Assert.Contains(Host.PluginGuid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void AwakeReadsTheStoredLayout()
        {
            Host.Start("[General]\nLayout = Sif=4\n");

            Assert.Equal(4, FormationStore.Layout["sif"]);
        }
    }
}
