/*
 * Runs the example program with the build check in force and asserts that it refuses, creates no
 * BepInEx folder and applies no Harmony patches. It then builds a World behind the check and
 * asserts that the plugin logs ready, writes out its settings and applies the gang-land patches.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void RefusesOtherBuilds_StartsBehindTheCheck()
        {
            // The example, the README's start: on the stand-in build the plugin refuses and patches nothing.
            BuildCheck.Patch(false);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The refusal line is read from captured console output; the finally restores the
            // console even if Invoke throws.
            Console.SetOut(output);
            try { Assembly.Load("Example").EntryPoint.Invoke(null, new object[] { new string[0] }); }
            finally { Console.SetOut(console); }
            Assert.Contains("Gunner Director disabled: System.InvalidOperationException: Unsupported game build", output.ToString());
            Assert.False(Directory.Exists("BepInEx"));
            Assert.False(Harmony.HasAnyPatches(ScavlandGunnerDirector.Plugin.Id + ".lifecycle"));
            Assert.False(Harmony.HasAnyPatches("com.brivolor.gangland"));
            using (World world = new World(World.War))
            {
                world.Frames(2);
                Assert.DoesNotContain("disabled", world.Log);
                Assert.Contains("Gunner Director 0.4.2 ready; mode=GUNNER WAR", world.Log);
                // The file was seeded with only the War line, so the other keys and the comment
                // line show the plugin filled in its defaults.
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
