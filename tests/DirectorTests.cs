/*
 * Tests for the Gunner Director plugin. In default mode the game keeps its native values. In War
 * mode only the Gunner faction's manager, outposts, campaigns, reinforcements and spawning change,
 * and everything goes back when War is switched off, when the plugin fails or when it is unloaded.
 * Each test builds a World from optional settings text, runs it with Frames(count) or
 * Frames(count, seconds per frame), and changes settings with Edit(section, key, value). It then
 * checks manager fields, outposts, agents and the log. Harmony owner ids show which patches are in
 * force, and private state is read through AccessTools.
 */
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using __Scripts;
using __Scripts.AI;
using __Scripts.AI.Habitats;
using __Scripts.Systems.AIAgents;
using __Scripts.Ui.AIOutposts;

namespace Tests
{
    public class DirectorTests
    {
        /// <summary>
        /// Harmony owner id of the War-only patches: HasAnyPatches on it is false in default mode
        /// and after a restore, and true while War is on.
        /// </summary>
        private const string WarPatches = ScavlandGunnerDirector.Plugin.Id + ".war";

        /// <summary>
        /// Straight-line distance built from sqrMagnitude, used for every spacing check below.
        /// </summary>
        private static float Distance(Vector2 a, Vector2 b) => (float)System.Math.Sqrt((a - b).sqrMagnitude);

        [Fact]
        public void DefaultModeLeavesTheGameNative()
        {
            using World world = new World();
            world.Frames(4);
            // Four frames in default mode leave no War patch and the native Gunner values: squads
            // of 3 to 5, 6 seconds per reinforcement agent, outposts of 12.
            Assert.False(Harmony.HasAnyPatches(WarPatches));
            Assert.Equal(new Vector2Int(3, 5), world.Gunners.minMaxSquadCapacity);
            Assert.Equal(6f, world.Gunners.reinforcementSecondsPerAgent);
            Assert.Equal(12, world.GunnerPost.agentCapacity);
            Assert.True(world.Gunners.Squads.Single().Members.Count <= 5);
        }

        [Fact]
        public void WarWritesSettingsIntoTheGunnerManagerOnly_WithoutCompounding()
        {
            using World world = new World(World.War + "[Squads]\nMinimum = 25\nMaximum = 12\n");
            // Written on the manager's Awake, before any frame.
            Assert.Equal(new Vector2Int(12, 20), world.Gunners.minMaxSquadCapacity);
            // A Minimum of 25 with a Maximum of 12 comes out as 12 to 20, and six more frames
            // leave it there, so applying the settings again does not compound them.
            world.Frames(6);
            Assert.Equal(new Vector2Int(12, 20), world.Gunners.minMaxSquadCapacity);
            Assert.Equal(30, world.Gunners.agentBufferOnTopOfMaxAllowedOnAllOutposts);
            Assert.Equal(1.2f, world.Gunners.agentCapMultiplier);
            Assert.Equal(0.7f, world.Gunners.guardShare, 5);
            Assert.Equal(3f, world.Gunners.reinforcementSecondsPerAgent);
            Assert.Equal(new Vector2(2f, 4f), world.Gunners.investigatePOIDurationInMinutes);
            Assert.Equal(30f, world.Gunners.heavyLossReinforcementCooldownMinutes);
            // The bandits' manager keeps its native 3 to 5 and 6 seconds, so War writes into the
            // Gunner manager alone.
            Assert.Equal(new Vector2Int(3, 5), world.Bandits.minMaxSquadCapacity);
            Assert.Equal(6f, world.Bandits.reinforcementSecondsPerAgent);
        }

        [Fact]
        public void OutpostCapacityBonusOnceWhileGunnerOwned()
        {
            using World world = new World(World.War);
            world.Frames(6);
            // The War bonus of 10 lifts the Gunner outpost from its native 12 to 22.
            Assert.Equal(22, world.GunnerPost.agentCapacity);
            // Handing the bandits' outpost to gangsters_one applies the bonus at once, with no
            // frame in between.
            world.BanditPost.SetFaction(FactionName.gangsters_one);
            Assert.Equal(22, world.BanditPost.agentCapacity);
            // Losing the Gunner outpost to the bandits takes its bonus back within two frames. The
            // other outpost stays at 22 rather than gaining a second bonus.
            world.GunnerPost.SetFaction(FactionName.bandits);
            world.Frames(2);
            Assert.Equal(12, world.GunnerPost.agentCapacity);
            Assert.Equal(22, world.BanditPost.agentCapacity);
            Object.Destroy(world.BanditPost.gameObject);
            world.Frames(2);
            // After the outpost is destroyed, the plugin's private per-outpost record holds a
            // single entry, so destroyed outposts do not linger in it.
            IDictionary capacities = (IDictionary)AccessTools.Field(typeof(ScavlandGunnerDirector.Plugin), "capacities").GetValue(world.Director);
            Assert.Single(capacities);
        }

        [Fact]
        public void GuardDemandOfGunnerOutposts()
        {
            using World world = new World(World.War + "[Bases]\nGuardSharePercent = 50\nExtraGuards = 4\n");
            world.Frames(2);
            // 10 guard positions: ceil(10 x 50%) + 4; bandits keep the native ceil(10 x 0.5).
            Assert.Equal(9, world.Gunners.GetGuardDemand(world.GunnerPost));
            Assert.Equal(5, world.Bandits.GetGuardDemand(world.BanditPost));
            // Never above the outpost's capacity, 12 + 10.
            world.Edit("Bases", "ExtraGuards", "40");
            Assert.Equal(22, world.Gunners.GetGuardDemand(world.GunnerPost));
        }

        [Fact]
        public void AtMostGroupsPerCheckReinforcementsPerUpdate()
        {
            using World world = new World(World.War);
            // The first frame makes the opening squads, so the count below is taken after them.
            world.Frames(1);
            int before = world.Gunners.Squads.Count;
            // One 600-second frame would allow many reinforcements, yet the Gunners gain exactly
            // two squads. The bandits, untouched by War, end with more than three.
            world.Frames(1, 600f);
            Assert.Equal(before + 2, world.Gunners.Squads.Count);
            Assert.True(world.Bandits.Squads.Count > 3);
        }

        [Fact]
        public void GunnerCampaignsRunFasterWithWarLimits()
        {
            using World world = new World(World.War);
            world.Frames(2);
            // Bandits hold one outpost: War's EnemyMinimumOutposts 1 makes it a target, native 2 doesn't.
            AIOutpostCampaign campaign = world.Campaigns.Campaigns.Single();
            // gangsters_one is the faction the Gunner manager runs here, so the single campaign is
            // a Gunner attack on the bandits' only outpost.
            Assert.Equal(FactionName.gangsters_one, campaign.Attacker);
            Assert.Same(world.BanditPost, campaign.Target);
            // Both values are ulong, so this only works while the deadline lies ahead. 595 to 600
            // seconds left is the native 1800 divided by the 3x campaign rate (600), less the time
            // already played.
            ulong left = world.Gunners._nextCampaignSeconds - GameManager.WorldSeconds;
            Assert.InRange(left, 595UL, 600UL);
            // Four more frames do not push the deadline out again: it still ends within 600
            // seconds.
            world.Frames(4);
            Assert.InRange(world.Gunners._nextCampaignSeconds - GameManager.WorldSeconds, 593UL, 600UL);
            // Turning War off brings back the native spacing of about 1800 seconds straight away,
            // with no frame run.
            world.Edit("Mode", "GunnerWar", "false");
            Assert.InRange(world.Gunners._nextCampaignSeconds - GameManager.WorldSeconds, 1770UL, 1800UL);
        }

        [Fact]
        public void CampaignLimitsAndGunnerOnlySpacing()
        {
            using World world = new World(World.War + "[Campaign]\nMaximumOwnedOutposts = 1\n");
            world.Frames(2);
            // No campaign starts: the Gunners already hold the maximum of one outpost, and one
            // Gunner outpost is not a bandit target.
            Assert.Empty(world.Campaigns.Campaigns);
            // Gunners now hold two outposts: still too many for them, a target for the bandits. A
            // bandit campaign starts; 30 minutes must pass before another, 10 for Gunners.
            World.Outpost(FactionName.gangsters_one, new Vector2(30f, -20f));
            world.Frames(1);
            Assert.Equal(FactionName.bandits, world.Campaigns.Campaigns.Single().Attacker);
            // A second bandit campaign right after the first is refused by the spacing.
            Assert.False(world.Campaigns.TryBeginCampaign(FactionName.bandits, world.GunnerPost));
            // Twenty 30-second frames make 600 seconds, the Gunners' 10 minutes. The bandits,
            // still short of their 30 minutes, are refused, while the Gunners are let through.
            world.Frames(20, 30f);
            Assert.False(world.Campaigns.TryBeginCampaign(FactionName.bandits, world.GunnerPost));
            Assert.True(world.Campaigns.TryBeginCampaign(FactionName.gangsters_one, world.BanditPost));
        }

        [Fact]
        public void ReinforcementsSpacedOnFreeConnectedGround_OrDeferred()
        {
            using World world = new World(World.War);
            world.Game.LoadNewGame();
            world.Game.playerController.transform.position = new Vector2(20f, 4f);
            world.Overworld.onlineRadius = 0f;
            // One 600-second frame spawns over twenty agents. Each must stand at least 15 from the
            // player at (20, 4) and at least 1 from every other agent.
            world.Frames(1, 600f);
            AIAgent[] agents = world.Gunners.Agents.ToArray();
            Assert.True(agents.Length > 20);
            foreach (AIAgent agent in agents)
            {
                Assert.True(Distance(agent.Position, new Vector2(20f, 4f)) >= 15f);
                Assert.All(agents.Where(other => other != agent), other => Assert.True(Distance(agent.Position, other.Position) >= 1f));
            }
            // Only a 3 x 3 patch around the outpost is walkable: no room for a squad, so none spawns.
            AstarPath.active.Scan(new Vector2(-40f, -40f), 80, 80, p => Distance(p, new Vector2(20f, 20f)) < 2f);
            // With only nine walkable points no squad can be spaced out, so another 600 seconds
            // add no agent: the spawn is deferred instead of stacked.
            world.Frames(1, 600f);
            Assert.Equal(agents.Length, world.Gunners.Agents.Count);
        }

        [Fact]
        public void OnlineAgentsAreSpacedOrKeptOffline()
        {
            using World world = new World();
            world.Game.LoadNewGame();
            world.Overworld.onlineRadius = 0f;
            world.Frames(1);
            // Natively the whole initial squad stands on the outpost's point.
            Assert.All(world.Gunners.Agents, agent => Assert.True(agent.Position.Equals(new Vector2(20f, 20f))));
            // Switching War on and widening onlineRadius to 40 brings every agent online in one
            // frame, each at least 1 from the others.
            world.Edit("Mode", "GunnerWar", "true");
            world.Overworld.onlineRadius = 40f;
            world.Frames(1);
            AIAgent[] online = world.Gunners.Agents.Where(agent => agent.SpawnedAgent != null).ToArray();
            Assert.Equal(world.Gunners.Agents.Count, online.Length);
            foreach (AIAgent agent in online)
                Assert.All(online.Where(other => other != agent), other =>
                    Assert.True(Distance(agent.SpawnedAgent.transform.position, other.SpawnedAgent.transform.position) >= 1f));
            // With no free ground an overlapping agent stays offline.
            AIAgent late = new AIAgent(FactionName.gangsters_one, world.Gunners.Squads[0], online[0].Position);
            world.Gunners.Agents.Add(late);
            world.Overworld.Agents.Add(late);
            AstarPath.active.Scan(new Vector2(-40f, -40f), 80, 80, p => false);
            world.Frames(2);
            Assert.Null(late.SpawnedAgent);
            // GetResult throws on an unfinished Awaitable, so this also shows the refusal
            // completes at once.
            Assert.False(late.TransitionToOnlineAI().GetResult());
        }

        [Fact]
        public void ExistingOverlapsRepairedFourAPoll()
        {
            using World world = new World();
            // The 6-6 capacity is set before the game loads, so the squads it creates are of six.
            world.Gunners.minMaxSquadCapacity = new Vector2Int(6, 6);
            world.Game.LoadNewGame();
            world.Frames(2);
            // In default mode all of them come online.
            Assert.All(world.Gunners.Agents, agent => Assert.NotNull(agent.SpawnedAgent));
            world.Edit("Mode", "GunnerWar", "true");
            // Right after the edit two agents still share the outpost's point, and one frame later
            // only one does: overlaps are cleared over successive polls, not all at once.
            Assert.Equal(2, world.Gunners.Agents.Count(agent => agent.Position.Equals(new Vector2(20f, 20f))));
            world.Frames(1);
            Assert.Equal(1, world.Gunners.Agents.Count(agent => agent.Position.Equals(new Vector2(20f, 20f))));
        }

        [Fact]
        public void FullGunnerFormationGetsAnExtraPoint()
        {
            using World world = new World(World.War + "[Squads]\nMinimum = 6\nMaximum = 6\n");
            world.Game.LoadNewGame();
            world.Frames(2);
            AISquad squad = world.Gunners.Squads[0];
            // The formation's private point list is read by reflection. Six members must fill six
            // points, each member holding one and all offsets at least 2 apart.
            var points = (System.Collections.Generic.List<AIHumanSquadFormation.FormationPoint>)
                AccessTools.Field(typeof(AIHumanSquadFormation), "_formationPoints").GetValue(squad.Formation);
            Assert.Equal(6, points.Count);
            Assert.All(squad.Members, member => Assert.Contains(points, point => point.Agent == member));
            foreach (var point in points)
                Assert.All(points.Where(other => other != point), other => Assert.True(Distance(point.Offset, other.Offset) >= 2f));
        }

        [Fact]
        public void RoamingRestChanceStopDurationAndCadence()
        {
            using World world = new World(World.War +
                "[Bases]\nGuardSharePercent = 10\nExtraGuards = 0\n[Roaming]\nRestChancePercent = 100\nOrderCheckSeconds = 4\n");
            // The first frame applies the settings and the 600-second frame adds squads. Ten guard
            // positions at 10% with no extras need ceil(1) + 0 = 1 guard, which leaves Squads[1]
            // roaming.
            world.Frames(1);
            world.Frames(1, 600f);
            AISquad roamer = world.Gunners.Squads[1];
            // RestChancePercent 100 makes the rest order certain, and its duration is 12.
            AISquadOrder order = Assert.IsType<AISquadOrderRestAtOutpost>(roamer.CurrentOrder);
            Assert.Equal(12f, order.Duration);
            // After the order is cleared, three 1-second frames pass without one and the fourth
            // brings one, matching OrderCheckSeconds = 4.
            roamer.CurrentOrder = null;
            world.Frames(3, 1f);
            Assert.Null(roamer.CurrentOrder);
            world.Frames(1, 1f);
            Assert.NotNull(roamer.CurrentOrder);
        }

        [Fact]
        public void EditedSettingsPickedUpWithinHalfASecond()
        {
            using World world = new World();
            world.Frames(1);
            world.Edit("Mode", "GunnerWar", "true");
            // By the time Edit returns, the summary line shows the War defaults (squads 8-10,
            // bonus 10, respawn 2x, campaigns 3x), the patches are in and the outpost holds 22.
            Assert.Contains("Mode=GUNNER WAR; new squads=8-10; base bonus=10; respawn=2x; campaigns=3x.", world.Log);
            Assert.True(Harmony.HasAnyPatches(WarPatches));
            Assert.Equal(22, world.GunnerPost.agentCapacity);
            // Turning War off again must remove every War patch and write all native values back.
            world.Edit("Mode", "GunnerWar", "false");
            Assert.Contains("Default restored: all War method patches removed.", world.Log);
            Assert.False(Harmony.HasAnyPatches(WarPatches));
            AssertNative(world);
        }

        [Fact]
        public void StatusEveryFifteenSecondsOfGameplay_ErrorsAreWarnings()
        {
            using World world = new World(World.War);
            world.Frames(2);
            // No census is logged while no gameplay scene is loaded, even in War.
            Assert.DoesNotContain("Faction census", world.Log);
            world.Game.LoadNewGame();
            world.Frames(1);
            // One frame after a game loads, the census names each faction manager, followed by the
            // Gunner mobility line.
            Assert.Contains("Faction census: AIGunnersFactionManagerSystem:instance=True,agents=", world.Log);
            Assert.Contains("; AIBanditsFactionManagerSystem:instance=True,agents=", world.Log);
            Assert.Contains("Gunner mobility: spaced=", world.Log);
            // A null squad list makes the next status read fail. It must show only as a warning,
            // on the 30th frame and not before, and must not disable the plugin.
            world.Gunners.Squads = null;
            world.Frames(29);
            Assert.DoesNotContain("Gunner status unavailable", world.Log);
            world.Frames(1);
            Assert.Contains("[Warning : GangLand - Gunner Director] Gunner status unavailable during world transition", world.Log);
            Assert.DoesNotContain("disabled", world.Log);
        }

        [Fact]
        public void FailureAndUnloadRestoreNativeAndRemoveEveryPatch()
        {
            using (World world = new World(World.War))
            {
                world.Frames(2);
                // Deleting the config file makes the next poll fail. The plugin logs the
                // exception, restores native values and removes both its War and its lifecycle
                // patches.
                File.Delete(world.ConfigFile);
                world.Frames(1);
                Assert.Contains("Gunner Director disabled: System.IO.FileNotFoundException", world.Log);
                AssertNative(world);
                Assert.False(Harmony.HasAnyPatches(WarPatches));
                Assert.False(Harmony.HasAnyPatches(ScavlandGunnerDirector.Plugin.Id + ".lifecycle"));
            }
            using (World world = new World(World.War))
            {
                world.Frames(2);
                // Destroying the plugin's own GameObject unloads it: native values come back and
                // no patches stay under either owner, nor under the GangLand owner id.
                Object.Destroy(world.Director.gameObject);
                AssertNative(world);
                Assert.False(Harmony.HasAnyPatches(WarPatches));
                Assert.False(Harmony.HasAnyPatches(ScavlandGunnerDirector.Plugin.Id + ".lifecycle"));
                Assert.False(Harmony.HasAnyPatches("com.brivolor.gangland"));
            }
        }

        /// <summary>
        /// The native Gunner values that every restore must bring back.
        /// </summary>
        private static void AssertNative(World world)
        {
            Assert.Equal(12, world.GunnerPost.agentCapacity);
            Assert.Equal(new Vector2Int(3, 5), world.Gunners.minMaxSquadCapacity);
            Assert.Equal(6f, world.Gunners.reinforcementSecondsPerAgent);
            Assert.Equal(new Vector2(10f, 20f), world.Gunners.investigatePOIDurationInMinutes);
        }

        [Fact]
        public void SettingsOutOfRangeAreClampedAndNonNumbersFallBack()
        {
            using World world = new World(World.War + "[Respawn]\nRateMultiplier = NaN\n[Bases]\nCapacityBonus = -3\n");
            world.Frames(1);
            // A NaN rate falls back to the War default, 6 / 2 = 3 seconds, and a negative capacity
            // bonus leaves the outpost at its native 12.
            Assert.Equal(3f, world.Gunners.reinforcementSecondsPerAgent);
            Assert.Equal(12, world.GunnerPost.agentCapacity);
        }
    }
}
