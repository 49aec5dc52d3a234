using System.IO;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void D1_RefusesOtherBuilds_StartsBehindTheCheck()
        {
            using (World refused = new World(behindBuildCheck: false))
            {
                Assert.Contains("Gunner Director disabled: System.InvalidOperationException: Unsupported game build", refused.Log);
                Assert.False(File.Exists(refused.ConfigFile));
                Assert.False(Harmony.HasAnyPatches(ScavlandGunnerDirector.Plugin.Id + ".lifecycle"));
                Assert.Null(refused.Director.GetComponent<ScavlandGangLand.Plugin>());
            }
            using (World world = new World(World.War))
            {
                world.Frames(2);
                Assert.DoesNotContain("disabled", world.Log);
                Assert.Contains("Gunner Director 0.4.2 ready; mode=GUNNER WAR", world.Log);
                string settings = File.ReadAllText(world.ConfigFile);
                Assert.Contains("GunnerWar = true", settings);
                Assert.Contains("## Added once to every currently Gunner-owned outpost", settings);
                Assert.Contains("CapacityBonus = 10", settings);
                Assert.Contains("OrderCheckSeconds = 5", settings);
                Assert.True(Harmony.HasAnyPatches("com.brivolor.gangland"));
                Assert.NotNull(world.Director.GetComponent<ScavlandGangLand.Plugin>());
            }
        }
    }
}
