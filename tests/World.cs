/*
 * Builds the host for one test. It puts the build check behind, captures the console, points
 * BepInEx's paths at a fresh temp folder and optionally seeds the settings file. It then creates
 * the plugin and the game managers, grid, directors and one outpost each for Gunners and Bandits.
 * Tests move time with Frames and change settings with Edit. Dispose destroys every object and
 * resets static game state, so each test begins from the same state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using __Scripts;
using __Scripts.AI.Habitats;
using __Scripts.Script_Managers;
using __Scripts.Script_Managers.AI;
using __Scripts.Systems;
using __Scripts.Ui.AIOutposts;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host's part for one test, on the stand-ins: BepInEx's paths, the plugin's object, and a
    /// stand-in game world (factions with an outpost each, a walkable grid), with the log captured.
    /// </summary>
    public sealed class World : IDisposable
    {
        public const string War = "[Mode]\nGunnerWar = true\n";
        /// <summary>
        /// Each World gets its own folder, which Dispose deletes, so no settings file carries over
        /// to another test.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("gunner-director").FullName;
        public string ConfigFile => Path.Combine(Folder, ScavlandGunnerDirector.Plugin.Id + ".cfg");
        public string Log => log.ToString();
        public readonly ScavlandGunnerDirector.Plugin Director;
        public readonly GameManager Game;
        public readonly AIGunnersFactionManagerSystem Gunners;
        public readonly AIBanditsFactionManagerSystem Bandits;
        public readonly AIOutpost GunnerPost, BanditPost;
        public readonly OverworldAIDirectorSystem Overworld;
        public readonly AIOutpostCampaignDirector Campaigns;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public World(string settings = null)
        {
            // The check must be patched before AddComponent below, because Unity runs Awake as the
            // component is added.
            BuildCheck.Patch(true);
            Console.SetOut(log);
            Paths.ManagedPath = AppContext.BaseDirectory;
            Paths.ConfigPath = Folder;
            // The file is written before the plugin exists, so its first read sees these settings.
            // With null, no file is written.
            if (settings != null) File.WriteAllText(ConfigFile, settings);
            Director = new GameObject("BepInEx_Manager").AddComponent<ScavlandGunnerDirector.Plugin>();
            Game = Add<GameManager>();
            Add<DatabaseManager>();
            // The predicate returns true for every point, so the whole grid is walkable.
            Add<AstarPath>().Scan(new Vector2(-40f, -40f), 80, 80, point => true);
            Overworld = Add<OverworldAIDirectorSystem>();
            Campaigns = Add<AIOutpostCampaignDirector>();
            GunnerPost = Outpost(FactionName.gangsters_one, new Vector2(20f, 20f));
            BanditPost = Outpost(FactionName.bandits, new Vector2(-20f, -20f));
            Gunners = Add<AIGunnersFactionManagerSystem>();
            Bandits = Add<AIBanditsFactionManagerSystem>();
        }

        /// <summary>
        /// Each component gets its own new GameObject named after its type.
        /// </summary>
        public static T Add<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

        /// <summary>An outpost of capacity 12 with 4 sentinels, two patrols of 3 and 2 resting points.</summary>
        public static AIOutpost Outpost(FactionName owner, Vector2 at)
        {
            AIOutpost post = Add<AIOutpost>();
            post.transform.position = at;
            post.faction = owner;
            // Four sentinels plus two patrols of at most 3 fill 10 of these 12 places.
            post.agentCapacity = 12;
            post.SentinelPositions = new[] { new Vector2(3f, 0f), new Vector2(-3f, 0f), new Vector2(0f, 3f), new Vector2(0f, -3f) }
                .Select(v => new AIOutpost.SentinelPosition { Position = at + v }).ToArray();
            post.PatrolPoints = new[]
            {
                new AIOutpost.PatrolPoint { MaxAgents = 3, Points = new[] { at + new Vector2(6f, 6f), at + new Vector2(6f, -6f) } },
                new AIOutpost.PatrolPoint { MaxAgents = 3, Points = new[] { at + new Vector2(-6f, 6f), at + new Vector2(-6f, -6f) } },
            };
            post.RestingPoints = new[] { new AIOutpost.RestingPoint { Position = at + new Vector2(1.5f, 1.5f) } };
            return post;
        }

        public void Frames(int count, float seconds = 0.5f)
        {
            // Each pass hands `seconds` to PlayerLoop.Frame, so with the default, Frames(2) passes
            // 0.5 twice.
            for (int i = 0; i < count; i++) PlayerLoop.Frame(seconds);
        }

        /// <summary>Sets one key of the settings file, as a player editing it would, and waits one poll.</summary>
        public void Edit(string section, string key, string value)
        {
            string current = "";
            List<string> lines = new List<string>();
            foreach (string line in File.ReadAllLines(ConfigFile))
            {
                // A header line changes the current section, so only the key inside the named
                // section is replaced. For example, Edit("Mode", "GunnerWar", "false") turns
                // "GunnerWar = true" into "GunnerWar = false".
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                // Matching on key plus " =" keeps a shorter key from matching a longer one:
                // "CapacityBonus = 10" does not start with "Capacity =".
                lines.Add(current == section && line.StartsWith(key + " =") ? key + " = " + value : line);
            }
            File.WriteAllLines(ConfigFile, lines);
            // The write time is set one second ahead, so it differs from the earlier time even if
            // both writes fall within the file system's timestamp resolution.
            File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddSeconds(1));
            Frames(1);
        }

        public void Dispose()
        {
            // This includes the plugin's object, so the next World begins with no GameObjects.
            foreach (GameObject thing in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(thing);
            // These statics outlive the destroyed objects and would otherwise leak into the next
            // test.
            GameManager.IsLoadingGame = GameManager.IsGamePaused = false;
            InventoryController.playerInventory = null;
            ScavlandGangLand.RuntimeWindow.selected = false;
            Console.SetOut(console);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Tests begin behind the plugin's game-build check: in this test process alone, the one hash
    /// comparison in Plugin.Awake is patched to report a match. Unpatched, the check is in force.
    /// </summary>
    internal static class BuildCheck
    {
        /// <summary>
        /// A separate Harmony id lets Unpatch remove only this class's transpiler.
        /// </summary>
        private static readonly Harmony Harmony = new Harmony("tests.build-check");

        internal static void Patch(bool behind)
        {
            var awake = AccessTools.Method(typeof(ScavlandGunnerDirector.Plugin), "Awake");
            // Unpatching first stops repeated Patch(true) calls from stacking transpilers, and
            // leaves Awake unpatched after Patch(false).
            Harmony.Unpatch(awake, HarmonyPatchType.Transpiler, Harmony.Id);
            if (behind) Harmony.Patch(awake, transpiler: new HarmonyMethod(typeof(BuildCheck), nameof(Match)));
        }

        private static IEnumerable<CodeInstruction> Match(IEnumerable<CodeInstruction> code)
        {
            // Every string != call in Awake is replaced.
            var differs = AccessTools.Method(typeof(string), "op_Inequality");
            foreach (CodeInstruction instruction in code)
                if (!instruction.Calls(differs)) yield return instruction;
                else
                {
                    // The two Pops drop both strings and Ldc_I4_0 pushes false, so the values read
                    // as equal. Moving the labels makes branches that targeted the call land on
                    // the first Pop.
                    yield return new CodeInstruction(OpCodes.Pop).MoveLabelsFrom(instruction);
                    yield return new CodeInstruction(OpCodes.Pop);
                    yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                }
        }
    }
}
